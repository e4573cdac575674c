using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// The small pictures of catalog pieces that shop, bag and trade tiles show: a plain
    /// square in the piece's placeholderColor, made once per id.
    /// </summary>
    public static class FurnitureIconStore
    {
        private const int Size = 32;
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        public static Sprite GetIcon(FurnitureData data)
        {
            if (data == null) return null;
            if (icons.TryGetValue(data.id, out Sprite icon) && icon != null) return icon;
            Texture2D tex = new Texture2D(Size, Size);
            Color[] px = new Color[Size * Size];
            for (int i = 0; i < px.Length; i++) px[i] = data.placeholderColor;
            tex.SetPixels(px);
            tex.Apply();
            icon = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
            icon.name = "Icon_" + data.id;
            icons[data.id] = icon;
            return icon;
        }
    }
}
