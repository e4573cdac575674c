/*
 * On F9, loads each 3D catalog item's prefab as authored, places it below the scene, and measures
 * the combined world bounds of its enabled renderers. Results are collected into a list and sorted
 * by category, then by display name. Each item is then logged with its per-grid-cell width and
 * depth. A summary follows, giving min, max, average and median of those ratios and a fit count
 * for each candidate cell size. The work runs as a coroutine so that each instance gets a frame
 * before it is measured.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using NorsaVia.Furniture;

namespace NorsaVia.Testing
{
    /// <summary>
    /// Quick measurement tool — press F9 to log all furniture mesh bounds to Console.
    /// Reports mesh dimensions vs grid-cell-derived suggested sizes.
    /// </summary>
    public class FurnitureMeasurer : MonoBehaviour
    {
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F9))
                StartCoroutine(MeasureAll());
        }

        private IEnumerator MeasureAll()
        {
            Debug.Log("=== FURNITURE MEASUREMENT START ===");
            Debug.Log("ID | Name | Category | GridSize | MeshW | MeshD | MeshH | W/cell | D/cell");
            Debug.Log("-------------------------------------------------------------------");

            var catalog = FurnitureCatalog.All;
            var results = new List<(string id, string name, string cat, Vector2Int grid, float w, float d, float h)>();

            foreach (var kv in catalog)
            {
                var data = kv.Value;
                if (!data.Is3D) continue;

                // Load the model prefab
                var prefab = Resources.Load<GameObject>(data.modelPath);
                if (prefab == null) continue;

                // Instantiate WITHOUT Initialize — no scale, no rotation, no child node hiding
                var instance = Object.Instantiate(prefab);
                instance.transform.position = new Vector3(0, -100, 0); // off-screen

                // If we need to measure child_node subsets (for multi-node prefabs like isometric_apartment),
                // enable/disable the right renderers first
                if (!string.IsNullOrEmpty(data.modelChildNode))
                {
                    // Every renderer, including those on inactive objects, is switched off first.
                    // Only the renderers under the named node and its ".001" sibling are then
                    // switched back on, so the enabled check below measures just that subset. If
                    // neither node exists, nothing is enabled and the item is left out of the
                    // results.
                    var allRenderers = instance.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in allRenderers) r.enabled = false;

                    var childNode = FindChildRecursive(instance.transform, data.modelChildNode);
                    if (childNode != null)
                        foreach (var r in childNode.GetComponentsInChildren<Renderer>(true))
                            r.enabled = true;

                    // Also enable the second child node named with the ".001" suffix
                    var secondNode = FindChildRecursive(instance.transform, data.modelChildNode + ".001");
                    if (secondNode != null)
                        foreach (var r in secondNode.GetComponentsInChildren<Renderer>(true))
                            r.enabled = true;
                }

                yield return null; // wait one frame for bounds to calculate

                // Get combined bounds of all renderers
                var renderers = instance.GetComponentsInChildren<Renderer>();
                // The combined box is seeded from the first enabled renderer rather than the
                // default Bounds. The default is a zero box at the origin, and encapsulating it
                // would stretch the height by roughly 100 units, since the instance sits at y
                // -100.
                Bounds combined = new Bounds();
                bool first = true;
                foreach (var r in renderers)
                {
                    if (!r.enabled) continue; // skip disabled renderers
                    if (first)
                    {
                        combined = r.bounds;
                        first = false;
                    }
                    else
                        combined.Encapsulate(r.bounds);
                }

                // Only the float sizes are kept from the bounds, so the instance can be destroyed
                // before the result is recorded.
                Object.Destroy(instance);

                if (!first) // found at least one renderer
                {
                    float w = combined.size.x;
                    float d = combined.size.z;
                    float h = combined.size.y;
                    results.Add((data.id, data.displayName, data.category.ToString(), data.gridSize, w, d, h));
                }
            }

            // Sort by category then name
            results.Sort((a, b) =>
            {
                int cat = a.cat.CompareTo(b.cat);
                if (cat != 0) return cat;
                return a.name.CompareTo(b.name);
            });

            // First pass: collect per-cell ratios for statistics
            var allRatios = new List<float>();
            var allDepths = new List<float>();

            foreach (var (id, name, cat, grid, w, d, h) in results)
            {
                // Each ratio divides the mesh extent by the cell count: W=1.6 on a grid 2 cells
                // wide gives 0.800.
                float wPerCell = w / grid.x;
                float dPerCell = d / grid.y;

                Debug.Log($"{id} | {name} | {cat} | {grid.x}x{grid.y} | " +
                          $"W={w:F3} | D={d:F3} | H={h:F3} | W/cell={wPerCell:F3} | D/cell={dPerCell:F3}");

                allRatios.Add(wPerCell);
                allDepths.Add(dPerCell);
            }

            Debug.Log("-------------------------------------------------------------------");
            Debug.Log($"Total items measured: {results.Count}");
            if (allRatios.Count > 0)
            {
                Debug.Log($"Width per cell — min={System.Linq.Enumerable.Min(allRatios):F3} " +
                          $"max={System.Linq.Enumerable.Max(allRatios):F3} " +
                          $"avg={System.Linq.Enumerable.Average(allRatios):F3} " +
                          $"median={Median(allRatios):F3}");
                Debug.Log($"Depth per cell — min={System.Linq.Enumerable.Min(allDepths):F3} " +
                          $"max={System.Linq.Enumerable.Max(allDepths):F3} " +
                          $"avg={System.Linq.Enumerable.Average(allDepths):F3} " +
                          $"median={Median(allDepths):F3}");

                // Strategy: try cellSize values and count how many items fit
                Debug.Log("=== SUGGESTED CELL SIZES ===");
                // For each candidate, an item fits when both its width and depth are within its
                // footprint plus 0.05. A 2x1 item at 0.80 has a 1.60 x 0.80 footprint, so a 1.62 x
                // 0.82 mesh fits (1.62 ≤ 1.65 and 0.82 ≤ 0.85).
                float[] candidates = { 0.70f, 0.75f, 0.78f, 0.80f, 0.83f, 0.85f, 0.90f, 1.00f };
                foreach (float cs in candidates)
                {
                    int fit = 0, overflow = 0;
                    foreach (var (id, name, cat, grid, w, d, h) in results)
                    {
                        float footpW = grid.x * cs;
                        float footpD = grid.y * cs;
                        if (w <= footpW + 0.05f && d <= footpD + 0.05f) fit++;
                        else overflow++;
                    }
                    Debug.Log($"  cellSize={cs:F2}: {fit}/{results.Count} fit, {overflow} overflow");
                }
            }
            Debug.Log("=== FURNITURE MEASUREMENT END ===");
        }

        /// <summary>
        /// Sorts a copy, so the caller's list keeps its order. An odd count returns the middle
        /// value, and an even count averages the two middle values: [0.7, 0.8, 0.9, 1.0] gives (0.8
        /// + 0.9) / 2 = 0.85.
        /// </summary>
        private float Median(List<float> values)
        {
            var sorted = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(values, v => v));
            int count = sorted.Count;
            if (count % 2 != 0) return sorted[count / 2];
            return (sorted[count / 2 - 1] + sorted[count / 2]) / 2f;
        }

        /// <summary>
        /// Depth-first search that tests each child's name before descending into it. It returns
        /// the first match in hierarchy order, or null; the parent's own name is never compared.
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
