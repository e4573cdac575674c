/*
 * Pressing F4 toggles a top-down debug view that compares each furniture piece's grid footprint
 * with its rendered size. Opening saves the main camera's pitch, yaw and orthographic size, points
 * the camera straight down, and builds line outlines and text labels. Closing restores the saved
 * camera values and destroys everything that was built. All created objects are collected in one
 * list, so ClearDebug can remove them on close, before a redraw and when the component is
 * destroyed.
 */
using UnityEngine;
using System.Collections.Generic;
using NorsaVia.Room;
using NorsaVia.Furniture;

namespace NorsaVia.UI
{
    public class FurnitureGridDebugUI : MonoBehaviour
    {
        /// <summary>
        /// True while the debug view is shown; each F4 press flips it.
        /// </summary>
        private bool isOpen;
        private bool wasOpen;
        /// <summary>
        /// Captured when the view opens and applied again when it closes.
        /// </summary>
        private float savedPitch;
        private float savedYaw;
        private float savedSize;
        /// <summary>
        /// Holds every GameObject the drawing methods create, so they can all be destroyed
        /// together.
        /// </summary>
        private readonly List<GameObject> debugObjects = new List<GameObject>();

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.F4))
            {
                isOpen = !isOpen;
                var mainCam = Camera.main;
                // With no main camera, or one without an IsometricCamera component, nothing is
                // saved, drawn or changed.
                if (mainCam?.GetComponent<IsometricCamera>() == null) return;

                if (isOpen)
                {
                    // Save current camera state
                    Transform ct = mainCam.transform;
                    // Roll is not saved; the restore rebuilds the rotation from pitch and yaw with
                    // zero roll.
                    savedPitch = ct.eulerAngles.x;
                    savedYaw = ct.eulerAngles.y;
                    savedSize = mainCam.orthographicSize;

                    // Flip to top-down
                    ct.rotation = Quaternion.Euler(90f, 0f, 0f);
                    mainCam.orthographicSize = 8f;

                    DrawDebug();
                }
                else
                {
                    // Also restores the zoom and removes the outlines and labels.
                    Camera.main.transform.rotation = Quaternion.Euler(savedPitch, savedYaw, 0f);
                    Camera.main.orthographicSize = savedSize;
                    ClearDebug();
                }
            }

            // Keep pitch at 90 while debugging for guaranteed top-down
            if (isOpen)
            {
                // This runs after the toggle block, so it also applies in the frame the view
                // opens.
                Camera.main.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            }
        }

        private void DrawDebug()
        {
            // Clearing first keeps repeated draws from stacking duplicate outlines.
            ClearDebug();

            var roomManager = Object.FindFirstObjectByType<RoomManager>();
            // Without a RoomManager no outlines are drawn, but the camera stays top-down.
            if (roomManager == null) return;

            float cellSize = roomManager.CellSize;

            // Draw full grid bounds (subtle gray)
            DrawGrid(roomManager, cellSize);

            // Draw each furniture's occupied cells (green) and mesh bounds (red)
            FurnitureObject[] furnitureList = Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None);
            foreach (var furniture in furnitureList)
            {
                DrawFurnitureBounds(furniture, roomManager, cellSize);
            }
        }

        // ─── Drawing ───

        private void DrawGrid(RoomManager roomManager, float cellSize)
        {
            // Only a fixed 20 by 20 range is scanned, and IsValidCell decides which of those cells
            // get a gray outline.
            for (int x = 0; x < 20; x++)
            {
                for (int z = 0; z < 20; z++)
                {
                    if (roomManager.IsValidCell(x, z))
                    {
                        Vector3 worldPos = roomManager.GridToWorld(x, z);
                        // Outline heights rise from 0.02 for the grid to 0.05 for footprint cells
                        // and 0.08 for mesh bounds, so each layer sits above the one before.
                        worldPos.y = 0.02f;

                        var quad = CreateWireQuad($"Grid_{x}_{z}", worldPos, cellSize, cellSize, new Color(0.5f, 0.5f, 0.5f, 0.5f));
                        debugObjects.Add(quad);
                    }
                }
            }
        }

        private void DrawFurnitureBounds(FurnitureObject furniture, RoomManager roomManager, float cellSize)
        {
            // Ids, sizes and names all come from Data, so furniture without it is skipped.
            if (furniture.Data == null) return;

            // 1. Grid cell markers (green)
            Vector2Int[] cells = furniture.GetOccupiedCells();
            foreach (var cell in cells)
            {
                Vector3 cellWorld = roomManager.GridToWorld(cell.x, cell.y);
                cellWorld.y = 0.05f;

                // The 0.95 scale insets the green square inside the gray cell; with cellSize 1 it
                // is 0.95 wide, leaving 0.025 on each side.
                var gridQuad = CreateWireQuad(
                    $"GridCell_{furniture.Data.id}_{cell.x}_{cell.y}",
                    cellWorld,
                    cellSize * 0.95f, cellSize * 0.95f,
                    new Color(0f, 1f, 0f, 0.6f)
                );
                debugObjects.Add(gridQuad);
            }

            // 2. Mesh bounds (red)
            Bounds meshBounds = new Bounds();
            // Starting from the first enabled renderer's bounds keeps a default box at the origin
            // from being pulled into the union.
            bool first = true;
            var renderers = furniture.GetComponentsInChildren<Renderer>();
            foreach (var r in renderers)
            {
                if (!r.enabled) continue;
                if (first) { meshBounds = r.bounds; first = false; }
                else meshBounds.Encapsulate(r.bounds);
            }

            // With no enabled renderers there is no red box and no label.
            if (!first)
            {
                Vector3 meshCenter = meshBounds.center;
                meshCenter.y = 0.08f;
                var meshQuad = CreateWireQuad(
                    $"Bounds_{furniture.Data.id}",
                    meshCenter,
                    meshBounds.size.x, meshBounds.size.z,
                    new Color(1f, 0.3f, 0.3f, 0.7f)
                );
                debugObjects.Add(meshQuad);

                // 3. Text label
                var labelGo = new GameObject($"Label_{furniture.Data.id}");
                // The label sits 0.3 past the box's minimum-Z edge, 0.5 above the floor.
                labelGo.transform.position = new Vector3(meshCenter.x, 0.5f, meshBounds.min.z - 0.3f);
                var tmp = labelGo.AddComponent<TMPro.TextMeshPro>();

                // The footprint in world units, to compare with the mesh size; gridSize 2x3 with
                // cellSize 0.5 gives 1.00x1.50.
                float gridWorldW = furniture.Data.gridSize.x * cellSize;
                float gridWorldD = furniture.Data.gridSize.y * cellSize;
                // Rotation is shown both as a step count and in degrees; a value of 3 prints 270°.
                tmp.text = $"<b>{furniture.Data.displayName}</b>\n" +
                           $"Grid: {furniture.Data.gridSize.x}x{furniture.Data.gridSize.y} ({gridWorldW:F2}x{gridWorldD:F2})\n" +
                           $"Mesh: {meshBounds.size.x:F2}x{meshBounds.size.z:F2}\n" +
                           $"Rot: {furniture.Rotation} ({furniture.Rotation * 90}°)\n" +
                           $"Pos: ({furniture.transform.position.x:F2}, {furniture.transform.position.z:F2})";
                tmp.fontSize = 2f;
                tmp.alignment = TMPro.TextAlignmentOptions.Center;
                tmp.color = Color.white;
                tmp.richText = true;
                tmp.rectTransform.sizeDelta = new Vector2(5f, 3f);

                // Face the text toward the top-down camera (local -Z = floor, away from camera)
                labelGo.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

                debugObjects.Add(labelGo);
            }
        }

        /// <summary>
        /// Builds a flat rectangle outline in the XZ plane at center's height, with width along X
        /// and depth along Z.
        /// </summary>
        private GameObject CreateWireQuad(string name, Vector3 center, float width, float depth, Color color)
        {
            GameObject quad = new GameObject(name);
            LineRenderer lr = quad.AddComponent<LineRenderer>();

            // The fifth point repeats the first, which closes the rectangle while loop stays
            // false.
            lr.positionCount = 5; // Closed quad
            float hw = width / 2f;
            float hd = depth / 2f;
            lr.SetPosition(0, center + new Vector3(-hw, 0f, -hd));
            lr.SetPosition(1, center + new Vector3(hw, 0f, -hd));
            lr.SetPosition(2, center + new Vector3(hw, 0f, hd));
            lr.SetPosition(3, center + new Vector3(-hw, 0f, hd));
            lr.SetPosition(4, center + new Vector3(-hw, 0f, -hd));

            lr.startWidth = 0.02f;
            lr.endWidth = 0.02f;
            lr.useWorldSpace = true;
            lr.loop = false;

            // Each outline gets its own new material tinted with the given color.
            Material lineMaterial = new Material(Shader.Find("Sprites/Default"));
            lineMaterial.color = color;
            lr.material = lineMaterial;
            lr.startColor = color;
            lr.endColor = color;

            return quad;
        }

        private void ClearDebug()
        {
            // Unity's overloaded null check skips objects that were already destroyed elsewhere.
            foreach (var go in debugObjects)
                if (go != null) Destroy(go);
            debugObjects.Clear();
        }

        void OnDestroy() => ClearDebug();

        /// <summary>
        /// Draws a one-line legend in the corner only while the view is open.
        /// </summary>
        void OnGUI()
        {
            if (!isOpen) return;

            GUI.Label(new Rect(10f, 10f, 400f, 25f), "FURNITURE GRID DEBUG (F4) — Green=grid footprint, Red=mesh bounds",
                new GUIStyle(GUI.skin.label) { normal = { textColor = Color.white }, fontSize = 14, fontStyle = FontStyle.Bold });
        }
    }
}
