/*
 * Spawns a sprite note every SpawnEvery seconds while JukeboxGlow.PlaysNow reports the matching
 * music. Each frame it moves every live note up and sideways and fades it over Life seconds, then
 * destroys it. Notes alternate between two pictures and two drift directions, chosen by the
 * spawned counter. The two pictures are built once and shared through static fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Music notes that rise and fade over a record player (or, with <see cref="forRadio"/>,
    /// the radio) while it plays. The note pictures are made in code.
    /// </summary>
    public class MusicNotes : MonoBehaviour
    {
        /// <summary>Set for the radio: it shows notes while a station plays instead of a record.</summary>
        public bool forRadio;

        private const float SpawnEvery = 0.8f;
        private const float Life = 1.6f;
        private const float Rise = 0.6f;
        private const float StartHeight = 0.7f;

        private class Note
        {
            public SpriteRenderer sr;
            public float age;
            public float drift;
        }

        /// <summary>
        /// Live notes owned by this component; each one's GameObject is a child that is destroyed
        /// when the note's life ends.
        /// </summary>
        private readonly List<Note> notes = new List<Note>();
        private float nextSpawn;
        private int spawned;

        private static Sprite noteA, noteB;

        /// <summary>A note picture: a filled head with a stem; the second kind has a flag too.</summary>
        public static Sprite NoteSprite(bool second)
        {
            // Each kind is drawn once and then reused by every MusicNotes.
            if (second ? noteB != null : noteA != null) return second ? noteB : noteA;
            const int size = 32;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // The head is an ellipse centred at pixel (11, 8): radius 6 across and about
                    // 4.6 up, since dy is stretched by 1.3.
                    float dx = x - 11f, dy = (y - 8f) * 1.3f;
                    bool head = dx * dx + dy * dy <= 36f;
                    bool stem = x >= 16 && x <= 17 && y >= 8 && y <= 28;
                    // The flag is a wedge right of the stem near its top. At y = 28 it reaches x =
                    // 19, and lower down it widens to x = 24.
                    bool flag = second && x > 17 && x <= 24 && y >= 22 && y <= 28 && (x - 17) <= (28 - y) + 2;
                    px[y * size + x] = head || stem || flag ? Color.white : new Color(1f, 1f, 1f, 0f);
                }
            Texture2D tex = new Texture2D(size, size);
            tex.SetPixels(px);
            tex.Apply();
            // At 100 pixels per unit, the 32-pixel picture is 0.32 units across.
            Sprite s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            s.name = second ? "NoteB" : "NoteA";
            if (second) noteB = s; else noteA = s;
            return s;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // nextSpawn starts at 0, so a note appears on the first frame the music plays. Notes
            // already out finish their rise after the music stops.
            if (JukeboxGlow.PlaysNow(forRadio) && Time.time >= nextSpawn)
            {
                nextSpawn = Time.time + SpawnEvery;
                Spawn();
            }
            // Iterates backwards so RemoveAt doesn't skip the next note.
            for (int i = notes.Count - 1; i >= 0; i--)
            {
                Note n = notes[i];
                n.age += dt;
                // Also drops notes whose renderer was destroyed elsewhere.
                if (n.sr == null || n.age >= Life)
                {
                    if (n.sr != null) Destroy(n.sr.gameObject);
                    notes.RemoveAt(i);
                    continue;
                }
                // E.g. at age 0.8, t = 0.5: height 0.7 + 0.3 = 1.0, sideways ±0.075, alpha 0.5.
                float t = n.age / Life;
                n.sr.transform.localPosition = new Vector3(n.drift * t, StartHeight + Rise * t, 0f);
                Color c = n.sr.color;
                c.a = 1f - t;
                n.sr.color = c;
            }
        }

        private void Spawn()
        {
            GameObject go = new GameObject("MusicNote");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, StartHeight, 0f);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            // Even counts get NoteA drifting right; odd counts get NoteB drifting left.
            sr.sprite = NoteSprite(spawned % 2 == 1);
            sr.color = forRadio ? new Color(0.6f, 0.85f, 1f) : new Color(1f, 0.8f, 0.45f);
            notes.Add(new Note { sr = sr, drift = (spawned % 2 == 0 ? 0.15f : -0.15f) });
            spawned++;
        }
    }
}
