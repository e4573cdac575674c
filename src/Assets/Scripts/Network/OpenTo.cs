using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace NorsaVia.Network {
    /// <summary>
    /// What a person is open to — the closed set behind the checkboxes, the
    /// profile's "Open to" chips, and the directory's filters. Each row is
    /// { kind, full label, short chip label }; <c>Label</c> returns the full
    /// phrase.
    /// </summary>
    public static class OpenTo {
        public static readonly string[][] Kinds = {
            new[] { "mentoring",  "Mentoring others", "Mentoring" },
            new[] { "find_mentor","Finding a mentor", "Find a mentor" },
            new[] { "collab",     "Collaborating",    "Collaborating" },
            new[] { "testing",    "Testing others' apps", "Testing" },
            new[] { "chat",       "Just chatting",    "Chatting" },
        };

        public static string Label(string kind) {
            foreach (var k in Kinds) if (k[0] == kind) return k[1];
            return kind;
        }

        /// <summary>The kinds, normalized to the closed order above, so two
        /// arrays with the same kinds never differ by order. Null stays null
        /// ("never chose" is not "nothing").</summary>
        public static string[] Normalize(IEnumerable<string> values) {
            if (values == null) return null;
            var set = new HashSet<string>(values);
            var list = new List<string>();
            foreach (var k in Kinds) if (set.Contains(k[0])) list.Add(k[0]);
            return list.ToArray();
        }

        public static bool Has(string[] values, string kind) =>
            values != null && Array.IndexOf(values, kind) >= 0;

        /// <summary>`["a","b"]` for the directory API — normalized, so a
        /// caller's array order never reaches the endpoint.</summary>
        public static string Json(string[] values) {
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (var v in Normalize(values) ?? new string[0]) {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(v).Append('"');
            }
            return sb.Append(']').ToString();
        }

        /// <summary>"Mentoring others, Collaborating" for a profile line.</summary>
        public static string Summary(string[] values) {
            var parts = new List<string>();
            foreach (var v in Normalize(values) ?? new string[0]) parts.Add(Label(v));
            return string.Join(", ", parts);
        }
    }

    /// <summary>A row from the people directory. The shape is separate from
    /// ProfileData: people = discoverable; beacon = walk-up.</summary>
    [Serializable]
    public class PersonRow {
        public string user_id;
        public string display_name;
        // The kinds behind the "Looking to: ..." line and the directory's filters.
        public string[] open_to;
        public string project_title;
        // Connected to the server right now.
        public bool online;
        // Where they are, if known; "" otherwise.
        public string room_name;
        // When they were last seen at all.
        public string seen_at;
    }

    [Serializable]
    public class PersonRowList {
        public PersonRow[] items;
    }

    /// <summary>What changed since you last sat down — the SINCE LAST VISIT
    /// summary: new feedback, visitors, friends now online, and launches.</summary>
    [Serializable]
    public class SinceVisit {
        public int feedback;
        public int visitors;
        public string[] friends;
        // Count only; launches are never named.
        public int launches;

        public static SinceVisit Parse(string json) {
            try { return JsonUtility.FromJson<SinceVisit>(string.IsNullOrEmpty(json) ? "{}" : json) ?? new SinceVisit(); }
            catch (Exception) { return new SinceVisit(); }
        }

        /// <summary>The lines of the SINCE LAST VISIT summary: feedback, then
        /// visitors, then friends, then launches.</summary>
        public System.Collections.Generic.List<string> Lines() {
            var l = new System.Collections.Generic.List<string>();
            if (feedback > 0) l.Add(feedback == 1 ? "1 new piece of feedback on your project" : feedback + " new pieces of feedback on your project");
            if (visitors > 0) l.Add(visitors == 1 ? "1 person visited your room" : visitors + " people visited your room");
            if (friends != null && friends.Length > 0) {
                // Name the first few; say "and N more" for the rest.
                int shown = Math.Min(3, friends.Length);
                var named = string.Join(", ", friends, 0, shown);
                if (friends.Length > shown) named += " and " + (friends.Length - shown) + " more";
                l.Add(named + (friends.Length == 1 ? " is online now" : " are online now"));
            }
            if (launches > 0) l.Add(launches == 1 ? "1 launch today" : launches + " launches today");
            return l;
        }
    }

    /// <summary>Sleep/wake decisions: detecting a wake, the grace window
    /// after it, and whether to keep last-known details while waiting for a
    /// fresh answer. Pure helpers.</summary>
    public static class PresenceWake {
        // Grace window after a wake, in seconds.
        public const double GraceSeconds = 15.0;
        // A frame at least this late can only mean the machine slept/froze
        // (Update does not run while asleep).
        public const double FrameGapSeconds = 5.0;
        public static bool IsWake(int wakeCount, int lastWakeCount, double secondsSinceLastFrame)
            => wakeCount != lastWakeCount || secondsSinceLastFrame > FrameGapSeconds;
        // True while the grace window is still open.
        public static bool InGrace(System.DateTime nowUtc, System.DateTime graceUntilUtc)
            => nowUtc < graceUntilUtc;
        // Keep what is already shown only when it is stale and still in grace.
        public static bool KeepWhileWaiting(bool alreadyShown, bool rowStale, bool inGrace)
            => alreadyShown && rowStale && inGrace;
    }

    /// <summary>A creator profile from the shared board. Every field except
    /// user_id may come back null or missing, and JsonUtility simply leaves
    /// absent fields at their defaults.</summary>
    [Serializable]
    public class ProfileData {
        public string id;
        public string user_id;
        public string display_name;
        public string avatar_color;
        public string outfit;
        public string bio;
        public string current_project_title;
        public string current_project_url;
        public string github_url;
        public string twitter_url;
        public string website_url;
        public string skills;
        public string joined_at;
        public string last_seen_at;
        // Null means not admin.
        public string role;
        // When the creator last opted in to walk-ups: a timestamp within the
        // current UTC day marks them open for walk-up. Every decision goes
        // through IsOpenForWorkToday / IsTimestampOpenForWorkToday; keep the
        // rule in ONE place.
        public string open_for_work;
        // The kinds behind the "Looking to: ..." line and the directory's
        // filters. null on a row predating the field.
        public string[] open_to;

        public bool IsOpenForWorkToday => IsTimestampOpenForWorkToday(open_for_work, DateTime.UtcNow);

        public static bool IsTimestampOpenForWorkToday(string value, DateTime utcNow) {
            // A timestamp whose UTC instant lands on another day is not "today".
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var opened)) return false;
            return opened.UtcDateTime.Date == utcNow.ToUniversalTime().Date;
        }

        public bool IsAdmin => role == "admin";

        // Every admin badge decision reads ShowsAdminBadge, so gate changes
        // land in one place.
        public bool show_admin_badge = true;
        public bool ShowsAdminBadge => IsAdmin && show_admin_badge;

        public bool IsModerator => role == "moderator" || role == "admin";
    }

    /// <summary>
    /// Envelope for list-shaped replies: JsonUtility cannot parse a bare JSON
    /// array, so these endpoints return an "items" wrapper.
    /// </summary>
    [Serializable]
    public class ProfileDataList {
        public ProfileData[] items;
    }

    /// <summary>
    /// One visitor's walk-up beacon: where they are and when they opted in.
    /// </summary>
    [Serializable]
    public class OpenForWorkUser {
        public string user_id;
        public string display_name;
        public string open_for_work;
        public string room_id;
        public float pos_x;
        public float pos_y;
        public string last_seen_at;

        public bool IsVisible(DateTime utcNow) {
            if (!ProfileData.IsTimestampOpenForWorkToday(open_for_work, utcNow))
                return false;
            if (!DateTimeOffset.TryParse(last_seen_at, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var seen))
                return false;
            var age = utcNow.ToUniversalTime() - seen.UtcDateTime;
            return age >= TimeSpan.Zero && age < TimeSpan.FromSeconds(30);
        }
    }

    public static class OpenForWorkUsers {
        public static OpenForWorkUser[] Filter(OpenForWorkUser[] users, DateTime utcNow) =>
            (users ?? System.Array.Empty<OpenForWorkUser>())
                .Where(user => user != null && user.IsVisible(utcNow))
                .OrderByDescending(user =>
                    DateTimeOffset.Parse(user.open_for_work, CultureInfo.InvariantCulture)
                        .UtcDateTime)
                .ToArray();
    }

    [Serializable]
    public class OpenForWorkUserList {
        public OpenForWorkUser[] items;
    }
}
