using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace NorsaVia.Network {

    /// <summary>
    /// Asks the preview server for chat completions. Never talks to OpenAI
    /// directly: the client sends only the conversation, and the server makes
    /// the completion call.
    ///
    /// Callers build their own {"role":"system"/...,"content":...} messages
    /// array as a JSON string.
    /// </summary>
    public class OpenAIClient : MonoBehaviour {
        private static OpenAIClient instance;
        public static OpenAIClient Instance { get { return instance; } }

        /// <summary>Always true: the server owns the key, so there is nothing
        /// to configure client-side.</summary>
        public bool IsConfigured { get { return true; } }

        private void Awake() {
            instance = this;
        }

        private const float REQUEST_TIMEOUT = 20f;

        [Serializable]
        private class ProxyRequest {
            public string messages;
        }

        [Serializable]
        private class ProxyResponse {
            public string content;
        }

        /// <summary>
        /// Send a chat completion request. The messages array is a compact JSON
        /// string of {"role":"system"/"user"/"assistant","content":...} objects.
        /// </summary>
        public void ChatCompletion(string messagesJson, Action<string> onSuccess, Action<string> onError = null) {
            StartCoroutine(DoRequest(messagesJson, onSuccess, onError));
        }

        IEnumerator DoRequest(string messagesJson, Action<string> onSuccess, Action<string> onError) {
            string baseUrl;
            try {
                baseUrl = new Uri(NorsaVia.Platform.DesktopPlatform.Absolute).GetLeftPart(UriPartial.Authority);
            } catch (Exception) {
                onError?.Invoke("Could not determine the preview server URL.");
                yield break;
            }

            string body = JsonUtility.ToJson(new ProxyRequest { messages = messagesJson });

            using (UnityWebRequest req = new UnityWebRequest(baseUrl + "/api/bot-reply", "POST")) {
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                req.uploadHandler = new UploadHandlerRaw(bodyBytes);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.timeout = (int)REQUEST_TIMEOUT;
                req.SetRequestHeader("Content-Type", "application/json");

                // Identify the caller; anonymous players share one identity.
                SupabaseClient cli = SupabaseClient.Instance;
                req.SetRequestHeader("X-Player-Id", cli != null ? cli.UserId : "anonymous");
                // Signed-in callers also send their session token.
                if (cli != null && !string.IsNullOrEmpty(cli.AuthToken))
                    req.SetRequestHeader("Authorization", "Bearer " + cli.AuthToken);

                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success) {
                    onError?.Invoke($"Bot server request failed (HTTP {req.responseCode}).");
                    yield break;
                }

                var resp = JsonUtility.FromJson<ProxyResponse>(req.downloadHandler.text);
                string content = resp?.content;
                if (string.IsNullOrWhiteSpace(content)) {
                    onError?.Invoke("Empty completion from the bot server.");
                    yield break;
                }

                onSuccess?.Invoke(content);
            }
        }

        // Room keeper: unlike ChatCompletion above, the server answers on behalf
        // of the room's keeper and names the sender itself. Identity rides in
        // both places: the player id header plus the session token.

        [Serializable]
        private class KeeperRequest {
            public string room_id;
            public string question;
            public string kind;
            public string user_name;
        }

        [Serializable]
        private class KeeperResponse {
            public string content;
            public string sender;
        }

        /// <summary>
        /// Answer in character AS this room's keeper. <paramref name="kind"/> is
        /// the kind of request (for example "orient" or "question");
        /// <paramref name="question"/> carries the player's own words, if any.
        /// Fires onSuccess(senderName, text) with the sender the SERVER names.
        /// </summary>
        public void RoomKeeperReply(string roomId, string question, string kind,
                                    Action<string, string> onSuccess, Action<string> onError = null) {
            StartCoroutine(DoKeeperRequest(roomId, question, kind, onSuccess, onError));
        }

        IEnumerator DoKeeperRequest(string roomId, string question, string kind,
                                    Action<string, string> onSuccess, Action<string> onError) {
            string baseUrl;
            try {
                baseUrl = new Uri(NorsaVia.Platform.DesktopPlatform.Absolute).GetLeftPart(UriPartial.Authority);
            } catch (Exception) {
                onError?.Invoke("Could not determine the preview server URL.");
                yield break;
            }

            SupabaseClient cli = SupabaseClient.Instance;
            if (cli == null || string.IsNullOrEmpty(cli.AuthToken)) {
                // Without a session there is nothing to ask with.
                onError?.Invoke("Sign in to use the room keeper.");
                yield break;
            }

            string body = JsonUtility.ToJson(new KeeperRequest {
                room_id = roomId,
                question = question ?? "",
                kind = kind,
                user_name = cli.UserName,
            });

            using (UnityWebRequest req = new UnityWebRequest(baseUrl + "/api/room-keeper", "POST")) {
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                req.uploadHandler = new UploadHandlerRaw(bodyBytes);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.timeout = (int)REQUEST_TIMEOUT;
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("Authorization", "Bearer " + cli.AuthToken);
                req.SetRequestHeader("X-Player-Id", cli.UserId);

                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success) {
                    onError?.Invoke($"Room keeper request failed (HTTP {req.responseCode}).");
                    yield break;
                }

                var resp = JsonUtility.FromJson<KeeperResponse>(req.downloadHandler.text);
                if (string.IsNullOrWhiteSpace(resp?.content) || string.IsNullOrWhiteSpace(resp.sender)) {
                    onError?.Invoke("Empty completion from the room keeper.");
                    yield break;
                }

                onSuccess?.Invoke(resp.sender, resp.content);
            }
        }
    }
}
