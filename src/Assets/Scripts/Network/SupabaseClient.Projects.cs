using System;
using System.Globalization;

namespace NorsaVia.Network
{
    /// <summary>A room's project (its pitch, links and launch day), launches and the help a
    /// launch looks for, supports, and the project stand's numbers.</summary>
    public partial class SupabaseClient
    {
        /// <summary>What a launch can look for: key, label, and the visitor's offer button.</summary>
        public static readonly string[][] LookingForKinds =
        {
            new[] { "customers", "Customers", "I'd use it" },
            new[] { "cofounder", "Co-founder", "I'm interested" },
            new[] { "mentor", "Mentor", "Offer to mentor" },
            new[] { "hiring", "Hiring", "I'm interested" },
        };

        /// <summary>The label of a looking-for key; an unknown key is shown as it is.</summary>
        public static string LookingForLabel(string kind)
        {
            foreach (string[] k in LookingForKinds)
                if (k[0] == kind) return k[1];
            return kind;
        }

        /// <summary>Reads a typed launch day as YYYY-MM-DD. Blank is fine and gives null (no day).</summary>
        public static bool TryNormalizeLaunchDate(string text, out string normalized)
        {
            normalized = null;
            string t = (text ?? "").Trim();
            if (t.Length == 0) return true;
            if (!DateTime.TryParseExact(t, new[] { "yyyy-MM-dd", "yyyy-M-d" }, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime day)) return false;
            normalized = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>A new launch day may be today up to 60 days ahead (UTC); no day at all is fine.</summary>
        public static bool LaunchDateInWindow(string date, DateTime utcNow)
        {
            if (string.IsNullOrEmpty(date)) return true;
            if (!TryParseDay(date, out DateTime day)) return false;
            double ahead = (day - utcNow.Date).TotalDays;
            return ahead >= 0 && ahead <= 60;
        }

        public static bool IsLaunchDateTodayUtc(string date, DateTime utcNow)
        {
            return TryParseDay(date, out DateTime day) && day == utcNow.Date;
        }

        /// <summary>Launched in the six days before today (launch day itself is "today").</summary>
        public static bool IsLaunchedThisWeekUtc(string date, DateTime utcNow)
        {
            if (!TryParseDay(date, out DateTime day)) return false;
            double ago = (utcNow.Date - day).TotalDays;
            return ago >= 1 && ago <= 6;
        }

        private static bool TryParseDay(string date, out DateTime day)
        {
            day = default(DateTime);
            if (string.IsNullOrEmpty(date) || date.Length < 10) return false;
            return DateTime.TryParseExact(date.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out day);
        }

        // ---------------- projects ----------------

        /// <summary>The room's project; null when it has none.</summary>
        public void GetProject(string roomId, Action<ProjectData> onSuccess, Action<string> onError = null)
        {
            GetFirst("projects?room_id=" + Eq(roomId) + "&select=*", onSuccess, onError);
        }

        private string ProjectJson(ProjectData p)
        {
            return Obj("room_id", p.room_id, "owner_id", UserId, "owner_name", UserName, "title", p.title, "pitch", p.pitch,
                "image_url", p.image_url, "tags", p.tags ?? new string[0], "launch_date", p.launch_date,
                "looking_for", p.looking_for, "link_steam", p.link_steam, "link_github", p.link_github,
                "link_website", p.link_website, "link_itch", p.link_itch, "link_appstore", p.link_appstore,
                "link_play", p.link_play, "link_producthunt", p.link_producthunt, "link_kickstarter", p.link_kickstarter);
        }

        /// <summary>A new room's project; onSuccess gets it as stored.</summary>
        public void CreateProject(ProjectData project, Action<ProjectData> onSuccess, Action<string> onError)
        {
            Insert("projects", ProjectJson(project), json =>
            {
                ProjectData made = One<ProjectData>(json);
                if (made == null) onError?.Invoke("The project was not saved | HTTP 200: " + json);
                else onSuccess?.Invoke(made);
            }, onError);
        }

        /// <summary>Saves the room's project, one per room.</summary>
        public void SaveProject(ProjectData project, Action onSuccess, Action<string> onError)
        {
            Upsert("projects", "room_id", ProjectJson(project), _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>A project's picture, PNG, JPG or GIF up to 4 MB, for accounts only; onSuccess
        /// gets its public address.</summary>
        public void UploadProjectImage(string roomId, byte[] data, string ext, Action<string> onSuccess, Action<string> onError)
        {
            if (!IsAuthenticated || IsGuestAccount) { onError?.Invoke("Uploads need a free account."); return; }
            if (data == null || data.Length > 4 * 1024 * 1024) { onError?.Invoke("The file is too big. Use a picture up to 4 MB."); return; }
            Upload("project-images", roomId + "/" + Guid.NewGuid().ToString("N") + "." + ext, data, MimeOf(ext), onSuccess, onError);
        }

        /// <summary>The owner's numbers for the room's project stand.</summary>
        public void GetProjectStandStats(string roomId, Action<StandStats> onSuccess, Action<string> onError)
        {
            RpcOne("project_stand_stats", Obj("p_room", roomId), onSuccess, onError);
        }

        // ---------------- launches ----------------

        /// <summary>Today's launches and this week's, with their supports and who is there.</summary>
        public void GetLaunches(Action<LaunchRow[]> onSuccess, Action<string> onError)
        {
            RpcRows("launches_today", "{}", onSuccess, onError);
        }

        /// <summary>A project's supports, whether the player supported it today, the help they
        /// offered and (for the owner) the offers per kind.</summary>
        public void GetProjectLaunchInfo(string projectId, Action<LaunchInfo> onSuccess, Action<string> onError)
        {
            RpcOne("project_launch_info", Obj("p_project", projectId), onSuccess, onError);
        }

        /// <summary>One support a day per player; the reply carries the new counts.</summary>
        public void SupportProject(string projectId, Action<Reply> onSuccess, Action<string> onError = null)
        {
            RpcOne("support_project", Obj("p_project", projectId), onSuccess, onError);
        }

        /// <summary>Offers the maker the help of one looking-for kind.</summary>
        public void OfferHelp(string projectId, string kind, Action<Reply> onSuccess, Action<string> onError = null)
        {
            RpcOne("offer_help", Obj("p_project", projectId, "p_kind", kind), onSuccess, onError);
        }
    }
}
