using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using NorsaVia.Network;

namespace NorsaVia.UI
{
    /// <summary>
    /// Deletes the signed-in account and everything it made.
    ///
    /// Order is the point. Every picture the account made or claimed is removed
    /// from storage first, while the database still lists the paths. The account
    /// rows are deleted only after every one is gone, because once a row is
    /// deleted its entry is gone and the file would be left behind with no way
    /// to find it. Anything that cannot be removed stops the whole thing before
    /// the account itself is touched.
    ///
    /// The rows and the login are removed by a database function. The files are
    /// removed here through the storage service.
    /// </summary>
    public static class AccountDeletion
    {
        /// <summary>
        /// When this is true, the run ends after the local clean-up and does not restart the app.
        /// </summary>
        public static bool SkipReload;
        public static bool Running { get; private set; }
        /// <summary>
        /// What the last attempt did: "running", "done" or "failed: " with the
        /// reason. Stays "" until the first run.
        /// </summary>
        public static string LastResult { get; private set; } = "";

        public static void Run(Action<string> onFailed)
        {
            SupabaseClient supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsAuthenticated)
            {
                onFailed?.Invoke("You are not signed in.");
                return;
            }
            // A second call while one is running returns without calling onFailed. The sign-in
            // check above still reports its failure.
            if (Running) return;
            Running = true;
            LastResult = "running";
            supa.StartCoroutine(Routine(supa, error =>
            {
                // Running is cleared before onFailed is called, so the handler can call Run again
                // at once.
                Running = false;
                LastResult = error == null ? "done" : "failed: " + error;
                if (error != null) onFailed?.Invoke(error);
            }));
        }

        static IEnumerator Routine(SupabaseClient supa, Action<string> finish)
        {
            string url = supa.SupabaseUrl;

            // The list first, while the rows still exist.
            string filesJson = null;
            string filesError = null;
            supa.PostJson($"{url}/rest/v1/rpc/my_account_files", "{}",
                j => filesJson = j ?? "[]", e => filesError = e ?? "error");
            while (filesJson == null && filesError == null) yield return null;
            if (filesError != null)
            {
                finish("Could not reach the server. Nothing was deleted. Please try again.");
                yield break;
            }

            FileRef[] files;
            // JsonUtility cannot read a top-level JSON array, so the reply is wrapped as the
            // "items" field of an object. A null reply was already turned into "[]", which gives
            // an empty array, and then only the account rows are deleted.
            try { files = JsonUtility.FromJson<FileRefList>("{\"items\":" + filesJson + "}")?.items ?? Array.Empty<FileRef>(); }
            catch (Exception) { finish("Could not read the answer of the server. Nothing was deleted."); yield break; }

            // Group by bucket, the storage call takes them one bucket at a time.
            var byBucket = new Dictionary<string, List<string>>();
            foreach (FileRef f in files)
            {
                // An entry with no bucket or no path is skipped, because there is nothing to
                // address in storage.
                if (string.IsNullOrEmpty(f.bucket) || string.IsNullOrEmpty(f.path)) continue;
                if (!byBucket.TryGetValue(f.bucket, out List<string> paths))
                    byBucket[f.bucket] = paths = new List<string>();
                // Repeated entries are sent once, so the same path is never in one request twice.
                if (!paths.Contains(f.path)) paths.Add(f.path);
            }

            foreach (KeyValuePair<string, List<string>> bucket in byBucket)
            {
                // Files are removed in small batches.
                const int chunk = 50;
                // Paths are sent in batches of 50. For example, 120 paths make three requests of
                // 50, 50 and 20.
                for (int start = 0; start < bucket.Value.Count; start += chunk)
                {
                    List<string> part = bucket.Value.GetRange(start, Math.Min(chunk, bucket.Value.Count - start));
                    var sb = new StringBuilder("{\"prefixes\":[");
                    for (int i = 0; i < part.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append('"').Append(SupabaseClient.EscapeJson(part[i])).Append('"');
                    }
                    sb.Append("]}");

                    using (var req = new UnityWebRequest($"{url}/storage/v1/object/{bucket.Key}", "DELETE"))
                    {
                        req.timeout = 15;
                        req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(sb.ToString()));
                        req.downloadHandler = new DownloadHandlerBuffer();
                        req.SetRequestHeader("apikey", supa.AnonKey);
                        req.SetRequestHeader("Authorization", "Bearer " + supa.AuthToken);
                        req.SetRequestHeader("Content-Type", "application/json");
                        yield return req.SendWebRequest();

                        if (req.result != UnityWebRequest.Result.Success)
                        {
                            Debug.LogWarning($"[Account] Storage delete failed: {req.error}");
                            finish("Your pictures could not be removed. Nothing else was deleted. Please try again.");
                            yield break;
                        }

                        // Storage returns one entry per object it removed. A path
                        // it did not list is checked, it may already be gone.
                        var removedNames = new HashSet<string>();
                        try
                        {
                            RemovedRef[] items = JsonUtility.FromJson<RemovedList>("{\"items\":" + req.downloadHandler.text + "}")?.items;
                            if (items != null)
                                foreach (RemovedRef r in items)
                                    if (r != null && r.name != null) removedNames.Add(r.name);
                        }
                        catch (Exception) { /* an unreadable reply is treated as nothing removed below */ }
                        foreach (string p in part)
                        {
                            // A path the reply lists as removed needs no check. Every other path
                            // gets a HEAD request, one at a time.
                            if (removedNames.Contains(p)) continue;
                            bool gone;
                            using (var head = UnityWebRequest.Head($"{url}/storage/v1/object/authenticated/{bucket.Key}/{EscapePath(p)}"))
                            {
                                head.timeout = 15;
                                head.SetRequestHeader("apikey", supa.AnonKey);
                                head.SetRequestHeader("Authorization", "Bearer " + supa.AuthToken);
                                yield return head.SendWebRequest();
                                // Only 404 or 400 counts as already gone. Any other status stops
                                // the run, including a timeout or no connection, where
                                // responseCode is 0.
                                gone = head.responseCode == 404 || head.responseCode == 400;
                            }
                            if (!gone)
                            {
                                Debug.LogWarning($"[Account] Storage kept {p} in {bucket.Key}");
                                finish("Some of your pictures could not be removed. Nothing else was deleted. Please try again.");
                                yield break;
                            }
                        }
                    }
                }
            }

            string answer = null;
            string callError = null;
            supa.PostJson($"{url}/rest/v1/rpc/delete_my_account", "{}",
                j => answer = j ?? "", e => callError = e ?? "error");
            while (answer == null && callError == null) yield return null;
            if (callError != null)
            {
                finish("Could not reach the server. Your account was not deleted. Please try again.");
                yield break;
            }

            Reply reply = null;
            try { reply = JsonUtility.FromJson<Reply>(answer); } catch (Exception) { }
            if (reply == null || !reply.ok)
            {
                // When the server sends its own reason, that text is shown instead of the generic
                // one.
                finish(!string.IsNullOrEmpty(reply?.error) ? reply.error : "Your account was not deleted. Please try again.");
                yield break;
            }

            // Forget every identity on this machine, so nothing points at the
            // deleted account.
            supa.ClearAuth();
            // This clears every saved preference of the app, not only the ones for the account.
            PlayerPrefs.DeleteAll();
            PlayerPrefs.Save();
            supa.ResetLocalIdentity();
            Debug.Log("[Account] Account deleted.");

            // Unless the caller asked to handle it, the app forgets the account
            // and restarts.
            finish(null);
            // finish(null) has already set LastResult to "done" before the restart. With
            // SkipReload set, the caller decides what happens next.
            if (SkipReload) yield break;
            DesktopSignIn.ForgetAccountAndRestart();
        }

        /// <summary>
        /// Each segment is escaped, but the slashes between them are kept. For example, "a b/c.png"
        /// becomes "a%20b/c.png".
        /// </summary>
        static string EscapePath(string path)
        {
            string[] segments = path.Split('/');
            for (int i = 0; i < segments.Length; i++) segments[i] = Uri.EscapeDataString(segments[i]);
            return string.Join("/", segments);
        }

        // Shapes of the server replies, read with JsonUtility.
        [Serializable] class FileRef { public string bucket; public string path; }
        [Serializable] class FileRefList { public FileRef[] items; }
        [Serializable] class RemovedRef { public string name; }
        [Serializable] class RemovedList { public RemovedRef[] items; }
        [Serializable] class Reply { public bool ok; public string error; }
    }
}
