using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using NorsaVia.Furniture;

namespace NorsaVia.Testing
{
    /// <summary>
    /// Measures each furniture mesh at runtime to find pivot offset and bounds.
    /// Computes the exact offset needed to center meshes on their grid footprint.
    /// Write results to FurnitureCalibrator.Calibrations dictionary.
    /// </summary>
    public class FurnitureCalibrator : MonoBehaviour
    {
        public static readonly Dictionary<string, CalibrationData> Calibrations = new Dictionary<string, CalibrationData>();
        private static bool calibrationDone = false;
        public static bool IsCalibrated => calibrationDone;

        public struct CalibrationData
        {
            public Vector3 pivotOffset;  // subtract from model position to center on footprint
            public Vector3 meshSize;     // world bounds size of the mesh
            public bool calibrated;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F8))
                StartCoroutine(CalibrateAll());
        }

        private IEnumerator CalibrateAll()
        {
            Debug.Log("=== AUTO-CALIBRATION START ===");
            Calibrations.Clear();

            foreach (var kv in FurnitureCatalog.All)
            {
                var data = kv.Value;
                if (!data.Is3D) continue;

                GameObject tempObj = new GameObject("Calibrate_" + data.id);
                tempObj.transform.position = new Vector3(0, -200, 0);
                tempObj.AddComponent<FurnitureObject>().Initialize(data, Vector2Int.zero, 0);
                yield return null;
                yield return null; // wait 2 frames for the model to load

                // Measure bounds
                var renderers = tempObj.GetComponentsInChildren<Renderer>();
                Bounds combined = new Bounds();
                bool first = true;
                foreach (var r in renderers)
                {
                    if (!r.enabled) continue;
                    if (first) { combined = r.bounds; first = false; }
                    else combined.Encapsulate(r.bounds);
                }

                if (!first) // found something
                {
                    // combined.center is the world AABB center of all renderers
                    // tempObj.transform.position is (0,-200,0)
                    // The mesh center relative to model position = combined.center - tempObj.transform.position
                    Vector3 meshCenterRelative = combined.center - tempObj.transform.position;

                    var calib = new CalibrationData
                    {
                        pivotOffset = meshCenterRelative,
                        meshSize = combined.size,
                        calibrated = true
                    };
                    Calibrations[data.id] = calib;
                    Debug.Log($"[Calibrate] {data.id}: pivot=({meshCenterRelative.x:F3},{meshCenterRelative.y:F3},{meshCenterRelative.z:F3}) size=({combined.size.x:F3},{combined.size.y:F3},{combined.size.z:F3})");
                }

                Destroy(tempObj);
            }

            calibrationDone = true;
            Debug.Log($"=== AUTO-CALIBRATION DONE: {Calibrations.Count} items ===");
        }

        /// <summary>
        /// Call this after placing furniture to apply calibration.
        /// Shifts the model so its mesh center aligns with the grid footprint center.
        /// </summary>
        public static void ApplyCalibration(FurnitureObject furniture, Transform modelInstance)
        {
            if (furniture?.Data == null || modelInstance == null) return;
            if (!Calibrations.TryGetValue(furniture.Data.id, out var calib)) return;
            if (!calib.calibrated) return;

            // Apply rotation to pivot offset
            float totalRot = furniture.Data.modelRotationOffset + (furniture.Rotation * 90f);
            Vector3 rotatedPivot = Quaternion.Euler(0f, totalRot, 0f) * calib.pivotOffset;

            // Y is left unchanged.
            modelInstance.localPosition = new Vector3(
                -rotatedPivot.x,
                modelInstance.localPosition.y,
                -rotatedPivot.z
            );
        }

        public static Vector3 GetMeshSize(string itemId)
        {
            if (Calibrations.TryGetValue(itemId, out var calib) && calib.calibrated)
                return calib.meshSize;
            return Vector3.one;
        }
    }
}
