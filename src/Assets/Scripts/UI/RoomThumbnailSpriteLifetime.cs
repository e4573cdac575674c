using UnityEngine;

namespace NorsaVia.UI
{
    /// <summary>Destroys a room thumbnail's sprite and texture together with the object showing them.</summary>
    internal sealed class RoomThumbnailSpriteLifetime : MonoBehaviour
    {
        private Sprite sprite;
        private Texture2D texture;

        public void Set(Sprite ownedSprite, Texture2D ownedTexture)
        {
            sprite = ownedSprite;
            texture = ownedTexture;
        }

        /// <summary>
        /// Both are destroyed because destroying a sprite does not free the texture it was built
        /// from.
        /// </summary>
        private void OnDestroy()
        {
            if (sprite != null) Destroy(sprite);
            if (texture != null) Destroy(texture);
        }
    }
}
