using System;

namespace NorsaVia.Network
{
    /// <summary>The shapes of the rows and replies the calls hand back, read with JsonUtility.
    /// Column names are the backend's.</summary>
    public partial class SupabaseClient
    {
        /// <summary>A room's project (projects).</summary>
        [Serializable]
        public class ProjectData
        {
            public string id;
            public string room_id;
            public string owner_id;
            public string owner_name;
            public string title;
            public string pitch;
            public string image_url;
            public string[] tags;
            /// <summary>The launch day, YYYY-MM-DD (UTC), or null.</summary>
            public string launch_date;
            public string[] looking_for;
            public string link_steam;
            public string link_github;
            public string link_website;
            public string link_itch;
            public string link_appstore;
            public string link_play;
            public string link_producthunt;
            public string link_kickstarter;
        }

        /// <summary>One launch of launches_today. phase is "today" or "week".</summary>
        [Serializable]
        public class LaunchRow
        {
            public string id;
            public string room_id;
            public string room_name;
            public string owner_name;
            public string title;
            public string thumbnail_url;
            public string launch_date;
            public string phase;
            public bool live;
            public string[] looking_for;
            public int present_now;
            public int supports_today;
            public int supports_total;
        }

        /// <summary>Offers of help a launch got, per looking-for kind.</summary>
        [Serializable]
        public class LaunchOffers
        {
            public int testers;
            public int feedback;
            public int customers;
            public int cofounder;
            public int mentor;
            public int hiring;
        }

        /// <summary>A project's launch numbers as the player sees them (project_launch_info).</summary>
        [Serializable]
        public class LaunchInfo
        {
            public int supports_total;
            public int supports_today;
            public bool supported_today;
            /// <summary>The kinds of help this player has offered.</summary>
            public string[] offered;
            /// <summary>For the owner: the offers per kind.</summary>
            public LaunchOffers offers;
        }

        /// <summary>The answer of a server function that can refuse: ok, or a reason.</summary>
        [Serializable]
        public class Reply
        {
            public bool ok;
            public string reason;
            /// <summary>It had been done before (a support today, an offer).</summary>
            public bool already;
            public int supports_total;
            public int supports_today;
        }

        /// <summary>The owner's numbers for the project stand.</summary>
        [Serializable]
        public class StandStats
        {
            public int total_visits;
            public int unique_visitors;
        }

        /// <summary>A question on a room's board (questions).</summary>
        [Serializable]
        public class QuestionRow
        {
            public long id;
            public string room_id;
            public string user_id;
            public string user_name;
            public string question;
            public string answer;
            public string created_at;
            public string answered_at;
            public bool hidden;
            /// <summary>Answered by the room keeper bot.</summary>
            public bool via_keeper;
        }

        /// <summary>A report as admins read it (admin_reports).</summary>
        [Serializable]
        public class ReportRow
        {
            public string id;
            public string created_at;
            public string kind;
            public string reason;
            public string text;
            public string status;
            public string reporter_name;
            public string target_name;
            public string room_name;
            /// <summary>The reported player's captured chat lines.</summary>
            public string[] chat;
            public string admin_note;
            public string closed_at;
        }

        /// <summary>What a display shows (display_media), one row per display piece.</summary>
        [Serializable]
        public class DisplayMediaData
        {
            public string furniture_id;
            public string room_id;
            /// <summary>"image", "video" or "youtube".</summary>
            public string media_type;
            public string media_url;
            public string poster_url;
            public string title;
            public string tagline;
            public string link_url;
            public string youtube_id;
            public int youtube_start;
        }

        /// <summary>What happened in the owner's rooms while they were away (owner_away_report).</summary>
        [Serializable]
        public class AwayReportData
        {
            public string id;
            public string away_from;
            public string away_to;
            public int unique_visitors;
            public int active_minutes;
            public int display_views;
            public int display_clicks;
            public int arcade_plays;
            public int new_followers;
            public int open_questions;
            public int beans_awarded;
        }

        /// <summary>One day of a room's numbers (room_stats_7d).</summary>
        [Serializable]
        public class RoomStatsDay
        {
            public string day;
            public int unique_visitors;
            public int active_minutes;
            public int display_views;
            public int display_clicks;
            public int arcade_plays;
            public int new_followers;
            public int open_questions;
        }

        /// <summary>A player's progress (user_stats).</summary>
        [Serializable]
        public class UserStatsData
        {
            public string user_id;
            public int beans;
            public int current_streak;
            public int longest_streak;
            public string last_login_date;
            public int login_days;
            public int total_furniture_placed;
            public int total_rooms_created;
            public int unique_conversations;
            public int unique_visitors;
        }

        /// <summary>A badge a player earned (user_badges).</summary>
        [Serializable]
        public class BadgeRow
        {
            public string badge_id;
            public string earned_at;
        }

        /// <summary>How many of an item the player owns (furniture_inventory).</summary>
        [Serializable]
        public class FurnitureInventoryRow
        {
            public string item_id;
            public int count;
        }

        /// <summary>A placed piece (room_furniture), on the fine grid.</summary>
        [Serializable]
        public class FurniturePlacementData
        {
            public string id;
            public string room_id;
            public string item_id;
            public int grid_x;
            public int grid_y;
            public int rotation;
            /// <summary>The piece it stands on; null on the floor.</summary>
            public string support_item_id;
            public string colour;
            public string placed_by;
            public bool locked;
            /// <summary>An arcade cabinet's game.</summary>
            public string game_url;
        }

        /// <summary>A trade between two players (trade_sessions). status: pending, open,
        /// accepted, completed, cancelled.</summary>
        [Serializable]
        public class TradeSessionData
        {
            public string id;
            public string room_id;
            public string status;
            public string initiator_id;
            public string initiator_name;
            public string target_id;
            public string target_name;
            public int initiator_beans;
            public int target_beans;
            public bool initiator_accepted;
            public bool target_accepted;
            public bool initiator_confirmed;
            public bool target_confirmed;
            public string created_at;
        }

        /// <summary>One offered item of a trade (trade_items).</summary>
        [Serializable]
        public class TradeItemData
        {
            public string trade_id;
            public string owner_id;
            public string item_id;
            public int count;
        }

        /// <summary>A direct message (direct_messages).</summary>
        [Serializable]
        public class DirectMessageRow
        {
            public long id;
            public string from_user_id;
            public string to_user_id;
            public string message;
            public string created_at;
        }

        [Serializable]
        public class DirectMessageRowList
        {
            public DirectMessageRow[] items;
        }

        /// <summary>The room keeper bot's settings (room_keepers).</summary>
        [Serializable]
        public class KeeperSettings
        {
            public string room_id;
            public bool enabled;
            public string faq;
        }

        /// <summary>A scheduled room event (room_events).</summary>
        [Serializable]
        public class RoomEventRow
        {
            public string id;
            public string room_id;
            public string title;
            public string starts_at;
        }

        /// <summary>People in one room now (room_people_now).</summary>
        [Serializable]
        private class RoomCount
        {
            public string room_id;
            public int people;
        }

        /// <summary>A room's growth numbers (room_growth_attribution).</summary>
        [Serializable]
        private class Growth
        {
            public long brought;
            public long sent;
        }

        /// <summary>A row read only to be counted.</summary>
        [Serializable]
        private class AnyRow
        {
        }
    }
}
