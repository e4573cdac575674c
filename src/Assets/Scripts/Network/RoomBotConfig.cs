/*
 * Holds the settings for one room's chat bot and turns them into behaviour values: name, greeting,
 * idle lines, topics, allowed dances, roaming, home tile and talk rate. Load fetches the room's
 * row and Save stores one through a remote procedure. Load, Save, SetPreview and Clear all replace
 * the single shared Current row that every getter reads. When Current is null, each getter falls
 * back to a default: the coffee_dev topic, all dances, roaming and waving on, and the normal talk
 * rate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using NorsaVia.Character;

namespace NorsaVia.Network
{
    public static class RoomBotConfig
    {
        public const int MaxOwnLines = 30;
        public const int MaxLineChars = 120;
        public const int MaxNameChars = 20;
        public const int MaxAboutChars = 600;
        public const string DefaultName = "CoffeBot";

        [Serializable]
        public class Row
        {
            public string room_id;
            public string name = "CoffeBot";
            public string greeting = "";
            public string custom_lines = "";
            public string about = "";
            public string outfit = "";
            public string topics = "coffee_dev";
            public string talk_rate = "normal";
            public bool do_dance = true;
            public bool do_wave = true;
            public string dances = "";
            public bool roam = true;
            public int home_x = -1;
            public int home_y = -1;

            /// <summary>
            /// Deep copy by a JSON round trip, so changes made to the copy leave this row
            /// untouched.
            /// </summary>
            public Row Copy() { return JsonUtility.FromJson<Row>(JsonUtility.ToJson(this)); }
        }

        [Serializable]
        class RowList
        {
            public Row[] items;
        }

        public static Row Current { get; private set; }
        public static bool Roams { get { return Current == null || Current.roam; } }
        public static Vector2Int? Home
        {
            get
            {
                // A value of -1 in either coordinate means no home. Load rewrites JSON null
                // coordinates to -1, so those also land here.
                if (Current == null || Current.home_x < 0 || Current.home_y < 0) return null;
                return new Vector2Int(Current.home_x, Current.home_y);
            }
        }
        public static string Name
        {
            get { return Current != null && !string.IsNullOrWhiteSpace(Current.name) ? Current.name.Trim() : DefaultName; }
        }

        public static string Greeting
        {
            get { return Current != null && !string.IsNullOrWhiteSpace(Current.greeting) ? Current.greeting.Trim() : ""; }
        }

        public static string[] SplitLines(string text)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return lines.ToArray();
            // Carriage returns are removed before splitting, so CRLF text splits cleanly. Blank
            // lines are skipped, each kept line is trimmed, and anything after the thirtieth kept
            // line is ignored.
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                if (!string.IsNullOrWhiteSpace(raw) && lines.Count < MaxOwnLines)
                    lines.Add(raw.Trim());
            }
            return lines.ToArray();
        }

        public static string[] OwnLines
        {
            get { return Current != null ? SplitLines(Current.custom_lines) : new string[0]; }
        }

        public static string[] SplitIds(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv)) return new string[0];
            var ids = new List<string>();
            foreach (string raw in csv.Split(','))
            {
                if (!string.IsNullOrWhiteSpace(raw))
                    ids.Add(raw.Trim());
            }
            return ids.ToArray();
        }

        public static string[] TopicIds
        {
            get { return Current != null ? SplitIds(Current.topics) : new[] { "coffee_dev" }; }
        }

        public static bool DoesDance { get { return Current == null || Current.do_dance; } }
        public static bool DoesWave { get { return Current == null || Current.do_wave; } }
        public static string[] AllowedDances
        {
            get
            {
                // An empty list, or one with only unknown ids, falls back to every dance;
                // otherwise unknown ids are filtered out, so "spin,foo" yields just spin when spin
                // is a known id.
                string[] all = CharacterActs.DanceIds();
                if (Current == null)
                    return all;
                string[] picked = SplitIds(Current.dances);
                if (picked.Length == 0)
                    return all;
                var valid = new List<string>();
                foreach (string id in picked)
                {
                    if (Array.IndexOf(all, id) >= 0)
                        valid.Add(id);
                }
                return valid.Count > 0 ? valid.ToArray() : all;
            }
        }

        public static float IdleSeconds
        {
            get
            {
                // Any talk_rate other than quiet or chatty, including null, takes the default gap
                // of 180 seconds.
                switch (Current != null ? Current.talk_rate : "normal")
                {
                    case "quiet": return 600f;
                    case "chatty": return 70f;
                    default: return 180f;
                }
            }
        }

        public static float ReactionCooldownFactor
        {
            get
            {
                // Reads the same talk_rate as IdleSeconds: quiet multiplies by 4, chatty by 0.6,
                // and anything else by 1.
                switch (Current != null ? Current.talk_rate : "normal")
                {
                    case "quiet": return 4f;
                    case "chatty": return 0.6f;
                    default: return 1f;
                }
            }
        }

        public static string NextIdleLine()
        {
            string[] owned = OwnLines;
            string[] topics = TopicIds;
            // When custom lines exist, they are used half the time, or every time if no topics are
            // set; otherwise a topic idle line is produced.
            if (owned.Length > 0 && (topics.Length == 0 || UnityEngine.Random.value < 0.5f))
                return BotLines.Pick(owned, null, Name);
            return BotTopics.Idle(topics, Name);
        }

        public static string PromptExtra()
        {
            if (Current == null) return "";
            // The name is mentioned only when it differs from the default. Without coffee_dev
            // among the topics, the text forbids raising coffee or programming unprompted; the
            // owner's about text is appended last.
            string me = Name != DefaultName ? " In this room your name is " + Name + "." : "";
            string topicsText = BotTopics.Describe(TopicIds);
            if (Array.IndexOf(TopicIds, "coffee_dev") < 0)
                me += " In this room you are not a coffee-and-coding bot: do not bring up coffee or programming on your own." +
                      (topicsText.Length > 0 ? " You like to talk about: " + topicsText + "." : "");
            else if (topicsText.Length > 0)
                me += " You also like to talk about: " + topicsText + ".";
            if (!string.IsNullOrWhiteSpace(Current.about))
                me += " The owner of this room wants visitors to know the following about their product. Use it to answer questions and mention it when it fits, without being pushy: " + Current.about.Trim();
            return me;
        }

        public static void Clear() { Current = null; }

        public static void Load(string roomId, Action onDone)
        {
            SupabaseClient c = SupabaseClient.Instance;
            if (c == null || string.IsNullOrEmpty(roomId))
            {
                Current = null;
                if (onDone != null) onDone();
                return;
            }
            // Asks for at most one row whose room_id equals the URL-escaped id.
            c.GetRaw(c.SupabaseUrl + "/rest/v1/room_bots?room_id=eq." + Uri.EscapeDataString(roomId) + "&select=*&limit=1",
                (json) =>
                {
                    Row found = null;
                    try
                    {
                        // Null home coordinates are turned into -1, the value Home reads as no
                        // home, before the int fields are parsed.
                        json = json.Replace("\"home_x\":null", "\"home_x\":-1").Replace("\"home_y\":null", "\"home_y\":-1");
                        // The reply is wrapped in an items object so RowList can read it. Any
                        // parse failure leaves found null, which clears Current.
                        RowList list = JsonUtility.FromJson<RowList>("{\"items\":" + json + "}");
                        if (list != null && list.items != null && list.items.Length > 0)
                            found = list.items[0];
                    }
                    catch (Exception) { }
                    // An empty result, a parse error and a request error all end with Current
                    // null, and onDone is called exactly once on each path.
                    Current = found;
                    if (onDone != null) onDone();
                },
                (err) =>
                {
                    Current = null;
                    if (onDone != null) onDone();
                });
        }

        public static void SetPreview(Row row) { Current = row; }

        /// <summary>
        /// Returns the text of the first "message":" field in an error body, where 11 is the length
        /// of that search string. Anything without the field, or with an empty message, gets the
        /// generic retry text.
        /// </summary>
        public static string ReadError(string err)
        {
            if (string.IsNullOrEmpty(err)) return "Could not save. Try again.";
            int i = err.IndexOf("\"message\":\"", StringComparison.Ordinal);
            if (i >= 0)
            {
                i += 11;
                int end = err.IndexOf('"', i);
                if (end > i) return err.Substring(i, end - i);
            }
            return "Could not save. Try again.";
        }

        public static void Save(string roomId, Row row, Action<bool, string> onDone)
        {
            SupabaseClient c = SupabaseClient.Instance;
            if (c == null) { if (onDone != null) onDone(false, null); return; }
            string body = "{\"p_room_id\":\"" + SupabaseClient.EscapeJson(roomId) + "\",\"p_data\":" + JsonUtility.ToJson(row) + "}";
            c.PostJson(c.SupabaseUrl + "/rest/v1/rpc/save_room_bot", body,
                (json) =>
                {
                    // The row becomes Current only after the save succeeds, and room_id is set
                    // first because the caller's row may not carry it.
                    row.room_id = roomId;
                    Current = row;
                    if (onDone != null) onDone(true, null);
                },
                (err) => { if (onDone != null) onDone(false, ReadError(err)); });
        }
    }
}
