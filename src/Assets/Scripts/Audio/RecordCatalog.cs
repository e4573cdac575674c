using System.Collections.Generic;
using NorsaVia.Network;
using UnityEngine;

namespace NorsaVia.Audio
{
    /// <summary>
    /// The vinyl records a record player plays and the bean shop sells. A record is an
    /// inventory item under its id; its track is a file in the backend's public
    /// "records" storage bucket. Live stations are in <see cref="RadioCatalog"/>.
    /// </summary>
    public static class RecordCatalog
    {
        /// <summary>One record: its inventory id, title, genre line, shop price and the
        /// genre group the jukebox filters by.</summary>
        public class Record
        {
            public string id, title, genre;
            public int beanPrice;

            /// <summary>One of <see cref="Groups"/>.</summary>
            public string Group { get; }

            public Record(string id, string title, string genre, string group, int beanPrice)
            {
                this.id = id; this.title = title; this.genre = genre; Group = group; this.beanPrice = beanPrice;
            }
        }

        /// <summary>The genre groups, in the order the jukebox shows them.</summary>
        public static readonly string[] Groups = { "Lo-fi", "Jazz", "Acoustic", "Synth" };

        public static readonly List<Record> All = new List<Record>
        {
            new Record("record_rainy_window", "Rainy Window", "Lo-fi beats", "Lo-fi", 0),
            new Record("record_morning_brew", "Morning Brew", "Lo-fi beats", "Lo-fi", 0),
            new Record("record_late_shift", "Late Shift", "Lo-fi hip hop", "Lo-fi", 40),
            new Record("record_blue_corner", "Blue Corner", "Smooth jazz", "Jazz", 60),
            new Record("record_cafe_swing", "Cafe Swing", "Swing jazz", "Jazz", 60),
            new Record("record_porch_strings", "Porch Strings", "Acoustic guitar", "Acoustic", 50),
            new Record("record_neon_drive", "Neon Drive", "Synthwave", "Synth", 80),
        };

        /// <summary>Records every new bag starts with.</summary>
        public static readonly string[] StarterRecordIds = { "record_rainy_window", "record_morning_brew" };

        // One sleeve colour per group, in the order of Groups.
        private static readonly Color[] SleeveColours =
        {
            new Color(0.55f, 0.62f, 0.78f), new Color(0.78f, 0.58f, 0.35f),
            new Color(0.52f, 0.70f, 0.48f), new Color(0.80f, 0.42f, 0.70f)
        };

        private static readonly Dictionary<string, Sprite> sleeves = new Dictionary<string, Sprite>();

        public static Record Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return All.Find(r => r.id == id);
        }

        /// <summary>Where the record's track is downloaded from, or null for an unknown record
        /// or when no backend is configured.</summary>
        public static string TrackUrl(string id)
        {
            SupabaseClient sb = SupabaseClient.Instance;
            if (Get(id) == null || sb == null || string.IsNullOrEmpty(sb.SupabaseUrl)) return null;
            return sb.SupabaseUrl + "/storage/v1/object/public/records/" + id + ".ogg";
        }

        /// <summary>The record's sleeve: a plain square in a colour picked from its group,
        /// made once per record.</summary>
        public static Sprite GetSleeveIcon(Record record)
        {
            if (record == null) return null;
            if (sleeves.TryGetValue(record.id, out Sprite cached)) return cached;
            int g = System.Array.IndexOf(Groups, record.Group);
            Color c = SleeveColours[g < 0 ? 0 : g];
            const int size = 32;
            Texture2D tex = new Texture2D(size, size);
            Color[] px = new Color[size * size];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            tex.SetPixels(px);
            tex.Apply();
            Sprite s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            sleeves[record.id] = s;
            return s;
        }
    }
}
