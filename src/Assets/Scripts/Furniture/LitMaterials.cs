using UnityEngine;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Puts a loaded furniture model on the lit shader, so it takes the room's lights and
    /// the day/night tint. Each material keeps its colour and texture.
    /// </summary>
    public static class LitMaterials
    {
        public const string LitShader = "Universal Render Pipeline/Lit";

        public static void Apply(GameObject model)
        {
            if (model == null) return;
            Shader lit = Shader.Find(LitShader);
            if (lit == null) return;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || (m.shader != null && m.shader.name == LitShader)) continue;
                    Material litMat = new Material(lit);
                    litMat.name = m.name;
                    litMat.color = m.color;
                    litMat.mainTexture = m.mainTexture;
                    mats[i] = litMat;
                    changed = true;
                }
                if (changed) r.sharedMaterials = mats;
            }
        }
    }
}
