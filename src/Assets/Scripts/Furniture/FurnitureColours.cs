using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// The colours a 3D piece can be tinted in. A colour is a lower-case name; null is the
    /// piece's natural look (its catalog placeholderColor on the swatch). The last colour
    /// chosen for a catalog item is what the next copy of it is placed in.
    /// </summary>
    public static class FurnitureColours
    {
        private static readonly string[] Names = { "red", "blue", "green", "yellow" };
        private static readonly Color[] Tints =
        {
            new Color(0.78f, 0.30f, 0.28f), new Color(0.32f, 0.47f, 0.72f),
            new Color(0.38f, 0.62f, 0.38f), new Color(0.92f, 0.76f, 0.32f)
        };

        // How far a tint pulls a material's own colour toward it.
        private const float TintStrength = 0.75f;

        private static readonly Dictionary<string, string> chosen = new Dictionary<string, string>();

        /// <summary>True when the piece can be recoloured: only 3D models take a tint.</summary>
        public static bool Supports(FurnitureData data) => data != null && data.Is3D;

        /// <summary>The options for the piece's colour circles, natural (null) first; empty
        /// when the piece cannot be recoloured.</summary>
        public static string[] Options(FurnitureData data)
        {
            if (!Supports(data)) return new string[0];
            string[] options = new string[Names.Length + 1];
            System.Array.Copy(Names, 0, options, 1, Names.Length);
            return options;
        }

        /// <summary>Lower-case trimmed name; null for empty or "natural".</summary>
        public static string Normalize(string colour)
        {
            if (string.IsNullOrWhiteSpace(colour)) return null;
            colour = colour.Trim().ToLowerInvariant();
            return colour == "natural" ? null : colour;
        }

        /// <summary>True when the piece can show this colour (natural always).</summary>
        public static bool Offers(FurnitureData data, string colour)
        {
            colour = Normalize(colour);
            return colour == null || (Supports(data) && System.Array.IndexOf(Names, colour) >= 0);
        }

        /// <summary>The swatch colour of an option.</summary>
        public static Color Circle(FurnitureData data, string option)
        {
            int i = System.Array.IndexOf(Names, Normalize(option));
            if (i >= 0) return Tints[i];
            return data != null ? data.placeholderColor : Color.white;
        }

        /// <summary>Remembers the colour last chosen for this catalog item.</summary>
        public static void Choose(FurnitureData data, string colour)
        {
            if (data == null) return;
            chosen[data.id] = Offers(data, colour) ? Normalize(colour) : null;
        }

        /// <summary>The colour a new copy of the item is placed in: the last chosen, else natural.</summary>
        public static string Choice(FurnitureData data)
        {
            return data != null && chosen.TryGetValue(data.id, out string c) ? c : null;
        }

        /// <summary>Tints every material of the model toward the colour. The caller restores
        /// the natural materials first, so tints don't add up.</summary>
        public static void Apply(GameObject model, FurnitureData data, string colour)
        {
            int i = System.Array.IndexOf(Names, Normalize(colour));
            if (model == null || i < 0 || !Supports(data)) return;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                Material[] tinted = new Material[mats.Length];
                for (int k = 0; k < mats.Length; k++)
                {
                    if (mats[k] == null) continue;
                    tinted[k] = new Material(mats[k]);
                    tinted[k].color = Color.Lerp(mats[k].color, Tints[i], TintStrength);
                }
                r.sharedMaterials = tinted;
            }
        }
    }
}
