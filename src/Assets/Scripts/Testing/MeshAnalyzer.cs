/*
 * Reads world-space vertices of furniture prefabs to separate the floor-level base from the full
 * mesh. At start, a coroutine visits each 3D kitchen item and takes the lowest 30% of its height
 * as the base. It stores that base's X/Z size and the offset from base center to full-mesh center
 * on the item's data, then raises IsCalibrated. On F7, a fixed list of bar and counter items goes
 * through the same slicing, but the results are only logged. That pass compares the bottom slice
 * with the top slice to show countertop overhang.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using NorsaVia.Furniture;

namespace NorsaVia.Testing
{
    /// <summary>
    /// Analyzes individual mesh vertices from furniture prefabs to find
    /// actual base footprint and countertop overhang dimensions.
    /// Especially important for bar/counter modules where child nodes aren't separated.
    /// </summary>
    public class MeshAnalyzer : MonoBehaviour
    {
        /// <summary>
        /// Turns true only once AutoCalibrate has gone through every kitchen item; nothing resets
        /// it.
        /// </summary>
        public static bool IsCalibrated { get; private set; }

        private void Start()
        {
            StartCoroutine(AutoCalibrate());
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F7))
                StartCoroutine(AnalyzeKitchenMeshes());
        }

        private IEnumerator AutoCalibrate()
        {
            // Waits one frame before the first prefab is loaded.
            yield return null;
            
            foreach (var kv in FurnitureCatalog.All)
            {
                var data = kv.Value;
                if (!data.Is3D || data.category != FurnitureCategory.Kitchen)
                    continue;
                
                // Measuring is synchronous. The yield after each item spreads the
                // instantiate-and-destroy work over frames.
                var offset = MeasureBaseCenterOffset(data);
                if (offset.HasValue)
                {
                    data.baseCenterOffset = offset.Value;
                }
                yield return null;
            }
            
            IsCalibrated = true;
            Debug.Log($"[MeshAnalyzer] Auto-calibrated {FurnitureCatalog.All.Count} kitchen items");
        }

        /// <summary>
        /// Returns null when the prefab fails to load or no enabled, readable mesh supplies
        /// vertices; the item's baseCenterOffset is then left unchanged. On success it also
        /// overwrites data.baseSize as a side effect.
        /// </summary>
        private Vector3? MeasureBaseCenterOffset(FurnitureData data)
        {
            var prefab = Resources.Load<GameObject>(data.modelPath);
            if (prefab == null) return null;
            
            var instance = Object.Instantiate(prefab);
            // Every vertex is shifted equally by this position. Because the result subtracts one
            // center from another, the shift cancels out of the offset.
            instance.transform.position = new Vector3(0, -300, 0);
            
            // Same subset selection as the measuring tool: all renderers off, then only those
            // under the named node and its ".001" sibling on.
            if (!string.IsNullOrEmpty(data.modelChildNode))
            {
                var allR = instance.GetComponentsInChildren<Renderer>(true);
                foreach (var r in allR) r.enabled = false;
                var child = FindChildRecursive(instance.transform, data.modelChildNode);
                if (child != null)
                    foreach (var r in child.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                var child2 = FindChildRecursive(instance.transform, data.modelChildNode + ".001");
                if (child2 != null)
                    foreach (var r in child2.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            }
            
            var allVerts = new List<Vector3>();
            // Vertices come from mesh data rather than renderer bounds, so no frame wait is
            // needed. Meshes whose renderer is disabled are skipped, while a MeshFilter with no
            // Renderer is still read.
            foreach (var mf in instance.GetComponentsInChildren<MeshFilter>())
            {
                var rend = mf.GetComponent<Renderer>();
                if (rend != null && !rend.enabled) continue;
                var mesh = mf.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                foreach (var v in mesh.vertices)
                    allVerts.Add(mf.transform.TransformPoint(v));
            }
            
            // The vertices have already been copied into allVerts, so destroying the instance here
            // loses nothing.
            Object.Destroy(instance);
            
            if (allVerts.Count == 0) return null;
            
            // Find bottom 30% based on Y height
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var v in allVerts)
            {
                if (v.y < minY) minY = v.y;
                if (v.y > maxY) maxY = v.y;
            }
            float totalH = maxY - minY;
            // Example: minY 0 and maxY 0.9 give a threshold of 0.27, so vertices up to that height
            // count as base.
            float bottomThresh = minY + totalH * 0.3f;
            
            // Bottom 30% = BASE (floor level, footprint)
            float baseMinX = float.MaxValue, baseMaxX = float.MinValue;
            float baseMinZ = float.MaxValue, baseMaxZ = float.MinValue;
            
            // Full mesh bounds for center calibration
            float fullMinX = float.MaxValue, fullMaxX = float.MinValue;
            float fullMinZ = float.MaxValue, fullMaxZ = float.MinValue;
            
            // A single pass builds the full X/Z extent from every vertex and the base extent from
            // those at or below the threshold. The lowest vertex always qualifies, so the base
            // bounds never stay at their sentinel values.
            foreach (var v in allVerts)
            {
                if (v.x < fullMinX) fullMinX = v.x;
                if (v.x > fullMaxX) fullMaxX = v.x;
                if (v.z < fullMinZ) fullMinZ = v.z;
                if (v.z > fullMaxZ) fullMaxZ = v.z;
                
                if (v.y <= bottomThresh)
                {
                    if (v.x < baseMinX) baseMinX = v.x;
                    if (v.x > baseMaxX) baseMaxX = v.x;
                    if (v.z < baseMinZ) baseMinZ = v.z;
                    if (v.z > baseMaxZ) baseMaxZ = v.z;
                }
            }
            
            // Base center (center of base footprint)
            float baseCenterX = (baseMinX + baseMaxX) / 2f;
            float baseCenterZ = (baseMinZ + baseMaxZ) / 2f;
            
            // Full mesh center
            float meshCenterX = (fullMinX + fullMaxX) / 2f;
            float meshCenterZ = (fullMinZ + fullMaxZ) / 2f;
            
            // Update base size from bottom portion
            data.baseSize = new Vector2(baseMaxX - baseMinX, baseMaxZ - baseMinZ);
            
            // Offset: mesh center - base center
            return new Vector3(meshCenterX - baseCenterX, 0f, meshCenterZ - baseCenterZ);
        }

        /// <summary>
        /// Log-only counterpart of the calibration: it writes nothing back to the catalog data, and
        /// it waits a frame per item.
        /// </summary>
        private IEnumerator AnalyzeKitchenMeshes()
        {
            Debug.Log("=== MESH VERTEX ANALYSIS ===");
            Debug.Log("Analyzing base vs countertop dimensions from mesh vertices...");
            
            // Focus on bar modules and kitchen items
            string[] targetIds = new string[]
            {
                "ccc_bar_single", "ccc_bar_straight", "ccc_bar_corner",
                "ccc_bar_round", "ccc_bar_sink", "ccc_bar_end_flat",
                "ccc_bar_end_round", "ccc_bar_kitchen_straight",
                "ccc_bar_kitchen_angled", "ccc_bar_kitchen_long"
            };
            
            // Ids that are missing from the catalog, not 3D, or without a loadable prefab are
            // skipped without a log line.
            foreach (var itemId in targetIds)
            {
                var data = FurnitureCatalog.Get(itemId);
                if (data == null || !data.Is3D) continue;
                
                var prefab = Resources.Load<GameObject>(data.modelPath);
                if (prefab == null) continue;
                
                var instance = Object.Instantiate(prefab);
                instance.transform.position = new Vector3(0, -200, 0);
                
                // Handle child node activation
                if (!string.IsNullOrEmpty(data.modelChildNode))
                {
                    var allR = instance.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in allR) r.enabled = false;
                    var child = FindChildRecursive(instance.transform, data.modelChildNode);
                    if (child != null)
                        foreach (var r in child.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                    var child2 = FindChildRecursive(instance.transform, data.modelChildNode + ".001");
                    if (child2 != null)
                        foreach (var r in child2.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                }
                
                yield return null;
                
                // Collect all vertices from all meshes
                var allVerts = new List<Vector3>();
                foreach (var mf in instance.GetComponentsInChildren<MeshFilter>())
                {
                    var renderer = mf.GetComponent<Renderer>();
                    if (renderer != null && !renderer.enabled) continue;
                    
                    var mesh = mf.sharedMesh;
                    if (mesh == null) continue;
                    
                    foreach (var v in mesh.vertices)
                    {
                        var worldV = mf.transform.TransformPoint(v);
                        allVerts.Add(worldV);
                    }
                }
                
                // The continue bypasses the Destroy at the end of the loop, so the instance is
                // destroyed here instead.
                if (allVerts.Count == 0)
                {
                    Object.Destroy(instance);
                    continue;
                }
                
                // Find Y level thresholds — base is below this, countertop is above
                float minY = float.MaxValue, maxY = float.MinValue;
                foreach (var v in allVerts)
                {
                    if (v.y < minY) minY = v.y;
                    if (v.y > maxY) maxY = v.y;
                }
                
                float totalH = maxY - minY;
                
                // Threshold: bottom 30% of height = base mesh, top 30% = countertop
                float bottomThresh = minY + totalH * 0.3f;
                float topThresh = maxY - totalH * 0.3f;
                
                // Bottom portion bounds (base mesh)
                float baseMinX = float.MaxValue, baseMaxX = float.MinValue;
                float baseMinZ = float.MaxValue, baseMaxZ = float.MinValue;
                int baseCount = 0;
                
                // Top portion bounds (countertop overhang)
                float topMinX = float.MaxValue, topMaxX = float.MinValue;
                float topMinZ = float.MaxValue, topMaxZ = float.MinValue;
                int topCount = 0;
                
                // Both tests run for every vertex, so a vertex can add to baseCount and topCount
                // at once.
                foreach (var v in allVerts)
                {
                    if (v.y <= bottomThresh)
                    {
                        if (v.x < baseMinX) baseMinX = v.x;
                        if (v.x > baseMaxX) baseMaxX = v.x;
                        if (v.z < baseMinZ) baseMinZ = v.z;
                        if (v.z > baseMaxZ) baseMaxZ = v.z;
                        baseCount++;
                    }
                    if (v.y >= topThresh)
                    {
                        if (v.x < topMinX) topMinX = v.x;
                        if (v.x > topMaxX) topMaxX = v.x;
                        if (v.z < topMinZ) topMinZ = v.z;
                        if (v.z > topMaxZ) topMaxZ = v.z;
                        topCount++;
                    }
                }
                
                float baseW = baseMaxX - baseMinX; // base width
                float baseD = baseMaxZ - baseMinZ; // base depth
                // The overhang logged below is top minus base: a top width of 1.2 over a base
                // width of 1.0 logs 0.200, and a negative value means the top slice is narrower.
                float topW = topMaxX - topMinX;    // countertop width (might be wider due to overhang)
                float topD = topMaxZ - topMinZ;    // countertop depth (might be deeper due to overhang)
                
                Debug.Log($"[MeshAnalysis] {itemId} ({data.displayName}):");
                Debug.Log($"  Height: {totalH:F3} (Y: {minY:F3} to {maxY:F3})");
                Debug.Log($"  BASE (bottom 30%): W={baseW:F3} D={baseD:F3} ({baseCount} verts)");
                Debug.Log($"  TOP  (top 30%):    W={topW:F3} D={topD:F3} ({topCount} verts)");
                Debug.Log($"  Overhang X: {topW - baseW:F3}, Overhang Z: {topD - baseD:F3}");
                // Uses the bottom slice only, so it can be read against the full-bounds W/cell
                // that FurnitureMeasurer logs.
                Debug.Log($"  Base W per grid cell: {(baseW / data.gridSize.x):F3}");
                
                Object.Destroy(instance);
            }
            
            Debug.Log("=== MESH VERTEX ANALYSIS DONE ===");
        }

        /// <summary>
        /// Depth-first, checking each child before its descendants, and returns the first name
        /// match or null; the parent itself is not compared.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                var found = FindChildRecursive(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
