using System;
using System.Collections;
using NorsaVia.Network;
using UnityEngine;

namespace NorsaVia.Audio
{
    /// <summary>
    /// A room's jukebox state as read from jukebox_state_now: the playlist,
    /// the current index, whether it plays, and when the current track started
    /// on the server clock.
    /// </summary>
    [Serializable]
    public class JukeboxState
    {
        public string room_id;
        public string[] playlist;      // record IDs
        public int current_index;      // -1 when stopped/empty
        public bool playing;
        public string started_at;      // timestamptz, ISO string
        public string server_now;      // server clock at read time
        public string updated_by;
        public bool looping;

        /// <summary>Parses the jukebox_state_now REST response (an array of zero or one rows, or a bare row).</summary>
        public static JukeboxState FromJson(string json)
        {
            // Empty, "[]" and "null" bodies all mean no row; the caller treats null as stopped.
            if (string.IsNullOrEmpty(json) || json.Trim() == "[]" || json.Trim() == "null") return null;
            // REST returns an array with 0 or 1 items; reduce it to the first element.
            string trimmed = json.Trim();
            // Only the opening bracket is dropped. The closing one stays, which does not matter
            // because values are found by key.
            if (trimmed.StartsWith("["))
            {
                trimmed = trimmed.Substring(1).TrimStart();
                if (trimmed.StartsWith("]")) return null; // empty array
            }

            var state = new JukeboxState();
            state.room_id = ExtractValue(trimmed, "room_id");
            // A missing or non-numeric index reads as -1, the same as stopped.
            state.current_index = ParseInt(ExtractValue(trimmed, "current_index"), -1);
            // Only the text true counts; null, a missing key or anything else is false.
            state.playing = ExtractValue(trimmed, "playing") == "true";
            state.started_at = ParseTimestamp(ExtractValue(trimmed, "started_at"));
            state.server_now = ParseTimestamp(ExtractValue(trimmed, "server_now"));
            state.updated_by = ExtractValue(trimmed, "updated_by");
            state.looping = ExtractValue(trimmed, "looping") == "true";

            // playlist is a JSON array of strings; extract raw then split.
            string rawPlaylist = ExtractValue(trimmed, "playlist");
            state.playlist = ParsePlaylist(rawPlaylist);
            return state;
        }

        // Returns the raw string value for a quoted key or array key.
        private static string ExtractValue(string json, string key)
        {
            // Matches "key": ...
            string pattern = "\"" + key + "\"";
            // The match is textual: the first occurrence of the quoted key anywhere in the text
            // wins, even inside a nested value.
            int keyPos = json.IndexOf(pattern, StringComparison.Ordinal);
            if (keyPos < 0) return null;
            int colon = json.IndexOf(':', keyPos + pattern.Length);
            if (colon < 0) return null;
            int valStart = colon + 1;
            while (valStart < json.Length && char.IsWhiteSpace(json[valStart])) valStart++;
            if (valStart >= json.Length) return null;

            char first = json[valStart];
            if (first == '"')
            {
                // Quoted scalar; escaped characters are taken literally
                var sb = new System.Text.StringBuilder();
                int i = valStart + 1;
                while (i < json.Length)
                {
                    char c = json[i];
                    if (c == '\\' && i + 1 < json.Length) { sb.Append(json[i + 1]); i += 2; continue; }
                    if (c == '"') break;
                    sb.Append(c);
                    i++;
                }
                return sb.ToString();
            }
            // Brackets and braces share one depth counter. The result includes the outer brackets.
            // An unterminated value returns null.
            if (first == '[' || first == '{')
            {
                // Balanced extraction of a nested array or object.
                int depth = 0;
                int k = valStart;
                while (k < json.Length)
                {
                    char c = json[k];
                    if (c == '"')
                    {
                        // Skip over strings entirely so brackets inside quotes
                        // are never counted as structure.
                        k++;
                        while (k < json.Length && json[k] != '"') k += json[k] == '\\' ? 2 : 1;
                    }
                    else if (c == '[' || c == '{') depth++;
                    else if (c == ']' || c == '}')
                    {
                        depth--;
                        if (depth == 0) return json.Substring(valStart, k - valStart + 1);
                    }
                    k++;
                }
                return null;
            }
            // Bare scalar (true/false/null/number)
            int end = valStart;
            while (end < json.Length && json[end] != ',' && json[end] != '}' && json[end] != ']') end++;
            // A bare value runs up to the next comma or closing bracket; JSON null comes back as
            // the text "null".
            return json.Substring(valStart, end - valStart).Trim();
        }

        // Strips surrounding quotes from a timestamp; null for empty or JSON null.
        private static string ParseTimestamp(string value)
        {
            // Turns the bare text null into a real null so PositionSeconds falls back to 0.
            if (string.IsNullOrEmpty(value) || value == "null") return null;
            return value.Trim('"');
        }

        private static int ParseInt(string value, int fallback)
        {
            int result;
            return int.TryParse(value, out result) ? result : fallback;
        }

        private static string[] ParsePlaylist(string value)
        {
            if (string.IsNullOrEmpty(value) || value == "null" || value == "[]")
                return new string[0];
            // strip surrounding brackets
            string inner = value.Trim();
            if (inner.StartsWith("[") && inner.EndsWith("]"))
                inner = inner.Substring(1, inner.Length - 2);
            if (string.IsNullOrWhiteSpace(inner)) return new string[0];
            // Splits on every comma, including one inside an ID. Escapes inside IDs are kept as
            // written.
            string[] parts = inner.Split(',');
            string[] result = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                result[i] = parts[i].Trim().Trim('"');
            }
            return result;
        }

        /// <summary>Whether two playlists differ.</summary>
        public static bool ListsDiffer(string[] a, string[] b)
        {
            // Two nulls count as equal; exactly one null counts as a difference.
            if (a == null || b == null) return a != b;
            if (a.Length != b.Length) return true;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return true;
            }
            return false;
        }

        /// <summary>Seconds elapsed since started_at, as seen by the server.</summary>
        public double PositionSeconds
        {
            get
            {
                // Both times come from the server clock, so a skewed client clock does not shift
                // the position. With server_now 90 s after started_at, the result is 90.
                if (string.IsNullOrEmpty(started_at) || string.IsNullOrEmpty(server_now)) return 0;
                DateTime startedUtc, serverUtc;
                // Times without an offset are taken as UTC; times with one are converted to UTC.
                // An unparseable time gives 0, so the track starts from the top.
                if (!DateTime.TryParse(started_at, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out startedUtc)) return 0;
                if (!DateTime.TryParse(server_now, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out serverUtc)) return 0;
                // A started_at after server_now clamps to 0 rather than going negative.
                return Math.Max(0, (serverUtc - startedUtc).TotalSeconds);
            }
        }
    }

    // Polls the room's jukebox state and keeps local playback in sync with it:
    // plays the current track at the server-anchored position, corrects drift,
    // and lets the room owner advance to the next track when one ends.
    public class JukeboxManager : MonoBehaviour
    {
        private static JukeboxManager instance;
        public static JukeboxManager Instance => instance;

        private const float PollInterval = 4f;       // base poll interval
        private const float LivePollInterval = 30f;  // poll interval while the realtime room is joined
        /// <summary>
        /// Local playback is replayed only when it disagrees with the estimate by more than this.
        /// </summary>
        public const double DriftLimitSeconds = 1.0;
        private const float AdvanceRetrySeconds = 2f; // back off when the advance RPC fails

        private string roomId;
        private JukeboxState lastApplied;
        private float nextPollAt;
        /// <summary>
        /// The server position at the last applied poll, paired with pollApplyLocalTime
        /// (realtimeSinceStartup at that moment).
        /// </summary>
        private double extrapolatedPosition;
        private float pollApplyLocalTime;
        private Coroutine pollCoroutine;
        private bool advancing;
        private float advanceRetryAt;

        // After joining a room, audio for the first song waits this long;
        // the track is queued meanwhile and starts at its live position.
        private const float FirstSongDelaySeconds = 6f;
        private float startAudioAfter;
        private bool pendingFirstPlay;

        // A fetch that never reports back is abandoned after LivePollInterval
        // so the poll loop can't wedge.
        private bool fetchInFlight;
        private float fetchStartedAt;
        private float nextDriftReplayAt;

        /// <summary>Forces an immediate state fetch (next poll, without waiting out the interval).</summary>
        public void PollNow() { nextPollAt = 0f; }

        public string RoomId => roomId;
        public JukeboxState State => lastApplied;

        /// <summary>Local playback state, used by the panel UI.</summary>
        public string CurrentRecordId { get; private set; }
        public string QueuedRecordId { get; private set; } // what the server says is current, even if not playing locally
        public bool IsPlaying => CurrentRecordId != null;

        /// <summary>
        /// Best estimate of the current playback position: the server-anchored
        /// position, extrapolated for time since the last poll.
        /// </summary>
        public double EstimatedPosition
        {
            get
            {
                if (!IsPlaying) return 0;
                // Example: the server reported 40 s and that poll was applied 3.5 s ago, so the
                // estimate is 43.5 s.
                return extrapolatedPosition + (Time.realtimeSinceStartup - pollApplyLocalTime);
            }
        }

        private void Awake() { instance = this; }

        /// <summary>
        /// Start polling this room. Re-joining the current room is a no-op.
        /// Any previous room is left first, which stops its playback.
        /// </summary>
        public void JoinRoom(string id)
        {
            // This also returns when both are null, so JoinRoom(null) while outside a room does
            // nothing.
            if (roomId == id) return;
            LeaveRoom();
            roomId = id;
            lastApplied = null;
            CurrentRecordId = null;
            QueuedRecordId = null;
            nextPollAt = 0f;
            // The first-song delay runs from the join, not from the first response.
            startAudioAfter = Time.unscaledTime + FirstSongDelaySeconds;
            pendingFirstPlay = false;
            // A null or empty id leaves no room joined and nothing polling.
            if (!string.IsNullOrEmpty(id))
                pollCoroutine = StartCoroutine(PollLoop());
        }

        public void LeaveRoom()
        {
            pendingFirstPlay = false;
            fetchInFlight = false;
            if (pollCoroutine != null)
            {
                StopCoroutine(pollCoroutine);
                pollCoroutine = null;
            }
            roomId = null;
            lastApplied = null;
            CurrentRecordId = null;
            QueuedRecordId = null;
            if (MusicManager.Instance != null) MusicManager.Instance.Stop();
        }

        private IEnumerator PollLoop()
        {
            while (!string.IsNullOrEmpty(roomId))
            {
                if (UnityEngine.Time.unscaledTime >= nextPollAt)
                {
                    // The base interval is 30 s while the realtime room is joined and 4 s
                    // otherwise. NetPolicy also receives the failure count and 120.
                    nextPollAt = UnityEngine.Time.unscaledTime + NetPolicy.PollInterval(
                         NorsaVia.Network.RealtimeRoom.Instance != null &&
                         NorsaVia.Network.RealtimeRoom.Instance.Joined ? LivePollInterval : PollInterval,
                        NetHealth.Failures, 120f);

                    // nextPollAt is already advanced, so a fetch skipped because another is in
                    // flight waits a full interval.
                    FetchState();
                }

                if (pendingFirstPlay && UnityEngine.Time.unscaledTime >= startAudioAfter)
                {
                    pendingFirstPlay = false;
                    if (QueuedRecordId != null)
                        PlayRecord(QueuedRecordId, extrapolatedPosition + (Time.realtimeSinceStartup - pollApplyLocalTime));
                }

                // The end check runs before the drift check, so a finished track advances instead
                // of being replayed.
                CheckTrackEnd();
                CheckDrift();
                yield return null;
            }
        }

        private void FetchState()
        {
            var client = NorsaVia.Network.SupabaseClient.Instance;
            if (client == null || !client.IsConfigured) return;

            // If a request wedged without ever calling back, abandon it so
            // the cadence recovers instead of pinning this flag forever.
            if (fetchInFlight && Time.unscaledTime - fetchStartedAt < LivePollInterval) return;

            fetchInFlight = true;
            fetchStartedAt = Time.unscaledTime;
            // Captures the room, so replies that arrive after a room change are dropped. They also
            // leave that room's in-flight flag alone.
            string fetchRoom = roomId;
            // The room id is escaped for the query string, and limit=1 keeps the reply to at most
            // one row.
            string url = client.SupabaseUrl + "/rest/v1/jukebox_state_now?room_id=eq." +
                         System.Uri.EscapeDataString(roomId) + "&select=*&limit=1";

            client.GetRaw(url,
                json =>
                {
                    if (roomId != fetchRoom) return;
                    fetchInFlight = false;
                    var state = JukeboxState.FromJson(json);
                    if (state == null)
                    {
                        // No row while playing stops the music. Clearing lastApplied makes the
                        // next row count as a first apply again.
                        if (lastApplied != null && lastApplied.playing) ApplyStop();
                        lastApplied = null;
                        return;
                    }
                    ApplyState(state);
                },
                err =>
                {
                    if (roomId != fetchRoom) return;
                    fetchInFlight = false;
                });
        }

        private void ApplyState(JukeboxState state)
        {
            // A playlist edit can shift the current index without changing the
            // track; that alone does not count as a new station.
            bool listChanged = lastApplied == null || JukeboxState.ListsDiffer(lastApplied.playlist, state.playlist);

            if (state.playing && state.current_index >= 0 &&
                state.playlist != null && state.current_index < state.playlist.Length)
            {
                string recordId = state.playlist[state.current_index];
                // The same record at a new index restarts it when the list is unchanged, e.g. one
                // ID queued twice and skipped from 2 to 3. When the list changed, an index shift
                // with the same record keeps playing.
                bool isNewStation = lastApplied == null || !lastApplied.playing ||
                                    recordId != CurrentRecordId ||
                                    (lastApplied.current_index != state.current_index && !listChanged);

                if (isNewStation)
                {
                    // Within the join delay the track is only queued. Once pending, later polls
                    // keep it queued until PollLoop starts it.
                    if ((lastApplied == null || pendingFirstPlay) && UnityEngine.Time.unscaledTime < startAudioAfter)
                    {
                        // Just joined: queue the track; PollLoop starts it once the delay is over
                        pendingFirstPlay = true;
                    }
                    else
                    {
                        pendingFirstPlay = false;
                        PlayRecord(recordId, state.PositionSeconds);
                    }
                }
                QueuedRecordId = recordId;
                // The anchor is refreshed on every playing poll, even without a restart, so drift
                // is measured against the newest server position.
                extrapolatedPosition = state.PositionSeconds;
                pollApplyLocalTime = Time.realtimeSinceStartup;
            }
            else
            {
                pendingFirstPlay = false;
                // A stopped state as the very first apply also stops, which clears leftover audio
                // from before the join.
                if (lastApplied == null || lastApplied.playing) ApplyStop();
                QueuedRecordId = null;
            }
            lastApplied = state;
        }

        private void PlayRecord(string recordId, double position)
        {
            // Radio stations are live streams — no file, no seek.
            var station = RadioCatalog.Get(recordId);
            if (station != null)
            {
                if (CurrentRecordId == recordId &&
                    MusicManager.Instance != null && MusicManager.Instance.IsPlaying)
                    return;
                CurrentRecordId = recordId;
                if (MusicManager.Instance != null)
                    MusicManager.Instance.PlayStream(station.url);
                return;
            }

            // Resolve the record to its track URL and hand it to the music player.
            string url = RecordCatalog.TrackUrl(recordId);
            // An unknown record leaves CurrentRecordId and any current audio unchanged.
            if (url == null)
            {
                Debug.LogWarning("[Jukebox] Unknown record in playlist: " + recordId);
                return;
            }
            // Set before the download finishes, so IsPlaying is true while loading. CheckDrift
            // skips that time because there is no clip yet.
            CurrentRecordId = recordId;
            var music = MusicManager.Instance;
            if (music != null) music.PlayTrack(url, position);
        }

        private void ApplyStop()
        {
            CurrentRecordId = null;
            if (MusicManager.Instance != null) MusicManager.Instance.Stop();
        }

        /// <summary>Retries audible playback from the current estimate after a user gesture.</summary>
        public void RetryAfterGesture()
        {
            if (CurrentRecordId == null) return;
            PlayRecord(CurrentRecordId, EstimatedPosition);
        }

        // Drift control: compares the local playback position with the
        // estimated shared position and, when they differ by more than
        // DriftLimitSeconds, replays the track at the estimate. No replay
        // fires at or past the end of the track, and a cooldown keeps a
        // persistent disagreement from replaying every frame.
        private void CheckDrift()
        {
            if (!IsPlaying) return;
            // Live stream: no timeline to compare against.
            if (RadioCatalog.IsRadio(CurrentRecordId)) return;
            var music = MusicManager.Instance;
            if (music == null) return;
            double reported = music.CurrentPosition;
            // Also covers the download window after PlayTrack, which would otherwise read as
            // drift.
            if (reported < 0) return; // no local clip: no reported position
            double extrapolated = EstimatedPosition;
            double duration = music.TrackDuration;
            // At or past the end no replay happens; CheckTrackEnd handles the finish.
            if (duration > 0 && extrapolated >= duration) return;
            if (Math.Abs(reported - extrapolated) > DriftLimitSeconds)
            {
                if (UnityEngine.Time.unscaledTime < nextDriftReplayAt) return;
                // A 2 s cooldown, so a disagreement that persists reloads at most once every 2 s.
                nextDriftReplayAt = UnityEngine.Time.unscaledTime + 2f;
                // A replay goes through PlayTrack, which downloads the URL again.
                PlayRecord(CurrentRecordId, extrapolated);
            }
        }

        /// <summary>
        /// Whether a track counts as finished: the engine's own end signal, or
        /// playback stopped at or past the known duration.
        /// </summary>
        public static bool TrackEnded(bool ended, double position, bool enginePlaying, double duration)
        {
            if (ended) return true; // engine reports the end
            // Position 0 never counts as ended; a clip that has not started looks the same.
            if (position <= 0) return false;
            if (duration > 0 && position < duration - 0.05) return false;
            // Example: with duration 180, a stop at 179.9 counts as ended, while 179.9 still
            // playing does not. With an unknown duration (0), any stop past 0 counts.
            return !enginePlaying; // stopped at or past the known end
        }

        private void CheckTrackEnd()
        {
            // advancing keeps a second Skip from being sent while one is still outstanding.
            if (!IsPlaying || advancing) return;
            if (RadioCatalog.IsRadio(CurrentRecordId)) return; // continuous live stream, never "ends"
            // The same timer also spaces out non-owner poll nudges to one per 1.5 s.
            if (Time.unscaledTime < advanceRetryAt) return;
            var music = MusicManager.Instance;
            if (music == null) return;
            if (!TrackEnded(music.Ended, music.CurrentPosition, music.IsPlaying, music.TrackDuration)) return;

            var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            bool isOwner = gm != null && gm.IsCurrentRoomOwner();
            if (!isOwner)
            {
                // Only the owner advances; on a looping jukebox, poll now so
                // the owner's advance is picked up quickly.
                if (lastApplied != null && lastApplied.looping)
                {
                    PollNow();
                    advanceRetryAt = Time.unscaledTime + 1.5f;
                }
                return;
            }
            advancing = true;
            Skip(ok =>
            {
                advancing = false;
                // A failed advance waits 2 s before the end check may try again; a successful one
                // is picked up by the forced poll.
                if (!ok) advanceRetryAt = Time.unscaledTime + AdvanceRetrySeconds;
            });
        }

        // Room commands. Callbacks get true on success.

        public void SetPlaylist(string[] recordIds, Action<bool> onDone = null)
        {
            JukeboxRpc("jukebox_set_playlist",
                "{\"p_room_id\":\"" + Escape(roomId) + "\",\"p_playlist\":" + ToJsonArray(recordIds) + "}",
                onDone);
        }

        public void Play(int index, Action<bool> onDone = null)
        {
            JukeboxRpc("jukebox_play",
                "{\"p_room_id\":\"" + Escape(roomId) + "\",\"p_index\":" + index + "}",
                onDone);
        }

        public void Stop(Action<bool> onDone = null)
        {
            JukeboxRpc("jukebox_stop",
                "{\"p_room_id\":\"" + Escape(roomId) + "\"}",
                onDone);
        }

        public void Skip(Action<bool> onDone = null)
        {
            // Sends the index this client believes is current along with the request.
            int expectedIndex = lastApplied != null ? lastApplied.current_index : -1;
            JukeboxRpc("jukebox_next",
                "{\"p_room_id\":\"" + Escape(roomId) + "\",\"p_expected_index\":" + expectedIndex + "}",
                ok =>
                {
                    // Polls right away after success or failure, so the local state catches up
                    // with whatever the server did.
                    nextPollAt = 0f;
                    onDone?.Invoke(ok);
                });
        }

        private void JukeboxRpc(string rpcName, string body, Action<bool> onDone)
        {
            var client = NorsaVia.Network.SupabaseClient.Instance;
            // Without a configured client or a room, the callback gets false and no request is
            // sent.
            if (client == null || !client.IsConfigured || string.IsNullOrEmpty(roomId))
            {
                onDone?.Invoke(false);
                return;
            }
            client.PostJson(client.SupabaseUrl + "/rest/v1/rpc/" + rpcName, body,
                _ =>
                {
                    // On success the state is polled at once and MultiplayerManager is nudged.
                    nextPollAt = 0f;
                    UnityEngine.Object.FindFirstObjectByType<NorsaVia.Network.MultiplayerManager>()?.NudgeJukebox();
                    onDone?.Invoke(true);
                },
                _ => onDone?.Invoke(false));
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled again.
        /// </summary>
        private static string Escape(string s) => s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");

        private static string ToJsonArray(string[] ids)
        {
            // A null or empty list is sent as [], which sets an empty playlist.
            if (ids == null || ids.Length == 0) return "[]";
            var parts = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++) parts[i] = "\"" + Escape(ids[i]) + "\"";
            return "[" + string.Join(",", parts) + "]";
        }
    }
}
