using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace NorsaVia.Network
{
    /// <summary>
    /// YouTube's own thumbnail of a video, fetched once per video id and kept for the
    /// session, so displays and cards that show the same video share one texture.
    /// </summary>
    public static class YouTubePreview
    {
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        /// <summary>The thumbnail when it was already fetched.</summary>
        public static bool TryGetCached(string id, out Texture2D texture)
        {
            texture = null;
            return !string.IsNullOrEmpty(id) && cache.TryGetValue(id, out texture) && texture != null;
        }

        /// <summary>Fetches the thumbnail (or takes the cached one) and hands it over; null when
        /// it can't be had. The texture belongs to the cache: callers never destroy it.</summary>
        public static IEnumerator Load(string id, Action<Texture2D> done)
        {
            if (string.IsNullOrEmpty(id)) { done?.Invoke(null); yield break; }
            if (TryGetCached(id, out Texture2D cached)) { done?.Invoke(cached); yield break; }
            string url = "https://img.youtube.com/vi/" + Uri.EscapeDataString(id) + "/hqdefault.jpg";
            using (var request = UnityWebRequestTexture.GetTexture(url))
            {
                request.timeout = (int)NetPolicy.MediaTimeoutSeconds;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[YouTubePreview] " + id + ": " + request.error);
                    done?.Invoke(null);
                    yield break;
                }
                Texture2D texture = DownloadHandlerTexture.GetContent(request);
                if (texture != null) cache[id] = texture;
                done?.Invoke(texture);
            }
        }
    }
}
