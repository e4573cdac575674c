using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// Turns a wall door's data cell into a real threshold: a boxed frame around
    /// a dark opening and a welcome mat just outside.
    /// </summary>
    public static class RoomDoor
    {
        // How far from the cell centre the wall face sits.
        private const float WallFace = 0.38f;
        // The opening: narrower than a grid cell so the wall reads on both sides of
        // it, down to the floor, roughly a person's width. The frame surrounds it.
        private const float OpeningW = 0.62f;
        private const float OpeningH = 1.5f;
        private const float Frame = 0.07f;

        public static void Build(RoomManager room, Vector2Int cell, RoomManager.WallSide side)
        {
            if (room == null) return;
            var parent = new GameObject("RoomDoor").transform;
            // Passing false keeps local values, so positions below are in room space.
            parent.SetParent(room.transform, false);
            Vector3 c = room.transform.InverseTransformPoint(room.GridToWorld(cell.x, cell.y));
            // Any side but the right wall puts the door on the -Z face with yaw 180;
            // the right wall puts it on the +X face with yaw 90. The mat turns with it.
            bool backOr = side != RoomManager.WallSide.Right;
            var rot = backOr ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.Euler(0f, 90f, 0f);
            // This is where local -Z lands after rot: yaw 180 sends it to +Z, yaw 90 to -X.
            // Offsets along it pull the quads off the wall, into the room.
            var across = backOr ? Vector3.forward : Vector3.left;
            Vector3 wall = backOr ? Vector3.back : Vector3.right;

            // Both quads are centred half their height up, plus 0.01: the frame at (1.5 + 0.07) /
            // 2 + 0.01 = 0.795, the opening at 0.75 + 0.01 = 0.76. Both bottoms sit 0.01 above the
            // floor, and the frame shows 0.07 above and on each side. The opening is 0.01 further
            // out, so it draws over the frame.
            Vector3 corner = c + wall * WallFace;
            // The frame: slightly proud of the opening, a warm bronze.
            Quad(parent, "Frame",
                 corner + across * 0.02f + Vector3.up * 0.795f,
                 rot, OpeningW + Frame * 2f, OpeningH + Frame,
                 new Color32(210, 154, 92, 255), 0.25f);
            // The opening itself — a dark void, so the door reads as a doorway
            // rather than a blank patch of wall.
            Quad(parent, "Opening",
                 corner + across * 0.03f + Vector3.up * 0.76f,
                 rot, OpeningW, OpeningH, new Color32(8, 10, 20, 255), 0.05f);
            // The mat, just outside the threshold, on the floor.
            var matRot = Quaternion.Euler(90f, backOr ? 0f : 90f, 0f);
            // The centre is 0.18 toward the wall; with a depth of 0.34, the mat's wall edge stops
            // at 0.35, short of the face at 0.38.
            var mat = Quad(parent, "Mat", c + wall * (WallFace - 0.2f) + Vector3.up * 0.015f,
                           matRot, 0.72f, 0.34f, new Color32(122, 85, 64, 255), 0.1f);
            mat.GetComponent<MeshRenderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private static GameObject Quad(Transform parent, string name, Vector3 pos,
            Quaternion rot, float w, float h, Color color, float smooth)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = new Vector3(w, h, 1f);
            // One cached mesh is shared by every quad; editing it changes all doors.
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh;
            var mr = go.AddComponent<MeshRenderer>();
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            var mat = new Material(shader) { name = "RoomDoorSurface" };
            // URP Lit reads _BaseColor; otherwise the main colour is used.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            else mat.color = color;
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smooth);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        private static Mesh quadMesh;
        private static Mesh QuadMesh
        {
            get
            {
                if (quadMesh != null) return quadMesh;
                quadMesh = new Mesh { name = "RoomDoorQuad" };
                quadMesh.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                    new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0),
                };
                quadMesh.uv = new[]
                {
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1)
                };
                // Wound clockwise as seen from -Z, so the visible face and its recalculated normal
                // point along local -Z. The rotations in Build turn that face into the room, and
                // from behind it is culled.
                quadMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                quadMesh.RecalculateNormals();
                return quadMesh;
            }
        }
    }
}
