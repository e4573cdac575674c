using UIImage = UnityEngine.UI.Image;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using NorsaVia.Network;

namespace NorsaVia.UI
{
    // An arcade cabinet's game, opened in the player's browser: the
    // URL is handed to OutLink.
    public static class ArcadeGameOverlayUI
    {
        public static bool IsOpen => false;

        public static void Open(Furniture.FurnitureObject cabinet, string url)
        {
            if (string.IsNullOrWhiteSpace(url) || cabinet == null) return;
            OutLink.Open(url, "arcade");

            // Count the play per cabinet.
            var db = SupabaseClient.Instance;
            if (db != null && db.IsConfigured && !string.IsNullOrEmpty(cabinet.DbId))
                db.IncrementArcadePlays(cabinet.DbId);
        }

        public static void Close()
        {
        }
    }
}
