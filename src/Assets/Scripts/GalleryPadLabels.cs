using System.Collections.Generic;
using NorsaVia.Network;
using TMPro;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// Floating labels over the pads of the gallery, one per pad: "1  title",
    /// "2  ...". Back pads are marked as the way back to the hall. Positions
    /// go through RoomManager's grid so they follow the room's layout.
    /// </summary>
    public class GalleryPadLabels : MonoBehaviour
    {
        static GalleryPadLabels current;

        public static void Clear()
        {
            if (current != null) Destroy(current.gameObject);
            current = null;
        }

        public static void Setup(RoomData data, RoomManager rm)
        {
            Clear();
            if (data == null || rm == null) return;
            if (!GalleryFeed.IsGalleryRoomName(data.name)) return;
            if (!GalleryFeed.IsGalleryLayout(rm.Layout)) return;
            var go = new GameObject("GalleryPadLabels");
            current = go.AddComponent<GalleryPadLabels>();
            current.room = rm;
        }

        /// <summary>One pad's label text.</summary>
        public static string LabelFor(int pad, GalleryFeed.Slot slot)
        {
            int back = pad / 2 + 1;
            if (pad % 2 == 1) return "Back to the hall";
            string title = slot != null ? GalleryFeed.Cut(slot.title, 18) : "Free chamber";
            return back + "  " + title;
        }

        readonly List<TextMeshPro> labels = new List<TextMeshPro>();
        RoomManager room;

        void Update()
        {
            LevelTeleporter t = LevelTeleporter.Current;
            if (t == null || room == null) return;
            var cells = t.Cells;
            while (labels.Count < cells.Count) labels.Add(MakeLabel(labels.Count));
            for (int i = 0; i < cells.Count; i++)
            {
                var tm = labels[i];
                // Floating above the pad and facing the camera rather than
                // printed on the floor.
                tm.transform.position = room.GridToWorld(cells[i].x, cells[i].y) + Vector3.up * 0.75f;
                if (Camera.main != null) tm.transform.rotation = Camera.main.transform.rotation;
                string want = LabelFor(i, GalleryFeed.SlotFor(i / 2 + 1));
                if (tm.text != want) tm.text = want;
            }
        }

        TextMeshPro MakeLabel(int i)
        {
            var go = new GameObject("PadLabel " + i, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(3.2f, 0.5f);
            var tm = go.AddComponent<TextMeshPro>();
            tm.fontSize = 1.1f;
            tm.fontStyle = FontStyles.Bold;
            tm.alignment = TextAlignmentOptions.Center;
            tm.enableWordWrapping = false;
            tm.overflowMode = TextOverflowModes.Overflow;
            // Pale cyan.
            tm.color = new Color(0.55f, 0.95f, 1f);
            tm.sortingOrder = 10;
            return tm;
        }
    }
}
