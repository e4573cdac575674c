using System;
using System.Collections.Generic;
using NorsaVia.Network;

namespace NorsaVia.Room
{
    /// <summary>
    /// The navigator's and the room menu's sections: their order, names, icons and
    /// which room list (the navigator's roomCategory number) each shows. Categories
    /// is a menu item whose page is a strip of sub-sections.
    /// </summary>
    public static class RoomSections
    {
        // The navigator's room lists by number.
        private const int PopularList = 0;
        private const int LaunchesList = 6;
        private const int ConnectList = 7;
        private const int HangoutList = 8;
        private const int NewsList = 9;

        /// <summary>The section menu, top to bottom.</summary>
        public static readonly RoomSection[] Order =
        {
            RoomSection.Live, RoomSection.News, RoomSection.Connect, RoomSection.Categories, RoomSection.MyRooms
        };

        /// <summary>The sub-sections on the Categories page, in strip order.</summary>
        public static readonly RoomSection[] CategorySubs = { RoomSection.Hangout, RoomSection.Launches };

        public static string Label(RoomSection section)
        {
            switch (section)
            {
                case RoomSection.Live: return "Live";
                case RoomSection.News: return "News";
                case RoomSection.Connect: return "Connect";
                case RoomSection.Categories: return "Categories";
                case RoomSection.Hangout: return "Hangout";
                case RoomSection.Launches: return "Launches";
                default: return "My rooms";
            }
        }

        /// <summary>The heading over a section's list.</summary>
        public static string Title(RoomSection section)
        {
            switch (section)
            {
                case RoomSection.Live: return "Live now";
                case RoomSection.News: return "News rooms";
                case RoomSection.Connect: return "People looking for help";
                case RoomSection.Categories: return "Categories";
                case RoomSection.Hangout: return "Hang out";
                case RoomSection.Launches: return "Launches";
                default: return "My rooms";
            }
        }

        /// <summary>One line under the heading saying what the section holds.</summary>
        public static string Blurb(RoomSection section)
        {
            switch (section)
            {
                case RoomSection.Live: return "Rooms with people in them right now, busiest first.";
                case RoomSection.News: return "Rooms with a newsdesk reading the latest stories.";
                case RoomSection.Connect: return "Rooms whose makers are looking for mentoring, collabs, testing or a chat.";
                case RoomSection.Categories: return "Rooms by kind.";
                case RoomSection.Hangout: return "The cafe's own rooms and rooms made for hanging out.";
                case RoomSection.Launches: return "Projects launching today and this week.";
                default: return "The rooms you made.";
            }
        }

        /// <summary>The UIIcons name of a section's menu icon.</summary>
        public static string Icon(RoomSection section)
        {
            switch (section)
            {
                case RoomSection.Live: return "flame";
                case RoomSection.News: return "megaphone";
                case RoomSection.Connect: return "users";
                case RoomSection.Categories: return "kit-map";
                case RoomSection.Hangout: return "coffee";
                case RoomSection.Launches: return "kit-star";
                default: return "home";
            }
        }

        /// <summary>The room list a section shows. Categories shows its current
        /// sub-section's list, <paramref name="categoriesSub"/>.</summary>
        public static int Category(RoomSection section, int categoriesSub = HangoutList)
        {
            switch (section)
            {
                case RoomSection.News: return NewsList;
                case RoomSection.Connect: return ConnectList;
                case RoomSection.Categories: return categoriesSub;
                case RoomSection.Hangout: return HangoutList;
                case RoomSection.Launches: return LaunchesList;
                default: return PopularList;
            }
        }

        /// <summary>The section a room list belongs to; lists without their own
        /// section fall under Categories.</summary>
        public static RoomSection SectionOf(int category)
        {
            switch (category)
            {
                case PopularList: return RoomSection.Live;
                case NewsList: return RoomSection.News;
                case ConnectList: return RoomSection.Connect;
                case HangoutList: return RoomSection.Hangout;
                case LaunchesList: return RoomSection.Launches;
                default: return RoomSection.Categories;
            }
        }

        public static bool IsCategorySub(RoomSection section)
        {
            return Array.IndexOf(CategorySubs, section) >= 0;
        }

        /// <summary>The menu item that is lit while a section shows.</summary>
        public static RoomSection MenuItemOf(RoomSection section)
        {
            return IsCategorySub(section) ? RoomSection.Categories : section;
        }

        /// <summary>A section's place in <see cref="Order"/>, or -1.</summary>
        public static int IndexOf(RoomSection section)
        {
            return Array.IndexOf(Order, section);
        }

        /// <summary>Whether a section's list can be narrowed by room tags.</summary>
        public static bool ShowsTagFilter(RoomSection section)
        {
            return section != RoomSection.News && section != RoomSection.Launches && section != RoomSection.MyRooms;
        }

        /// <summary>A count as badge text: nothing for none, 99+ past 99.</summary>
        public static string BadgeText(int count)
        {
            if (count <= 0) return "";
            return count > 99 ? "99+" : count.ToString();
        }

        /// <summary>A news item as one line of at most <paramref name="maxChars"/>.</summary>
        public static string HeadlineLine(string source, string title, int maxChars)
        {
            return NewsFeed.Headline(new NewsFeed.Item { source = source, title = title ?? "" }, maxChars);
        }

        /// <summary>A feed room by its name, or one whose newsdesk the navigator found.</summary>
        public static bool IsNewsRoom(RoomData room, HashSet<string> anchorRoomIds)
        {
            if (room == null) return false;
            if (NewsFeed.IsFeedRoomName(room.name)) return true;
            return anchorRoomIds != null && room.id != null && anchorRoomIds.Contains(room.id);
        }

        public static bool IsGalleryRoom(RoomData room)
        {
            return room != null && (room.layout_id == "launch_gallery" || GalleryFeed.IsGalleryRoomName(room.name));
        }

        /// <summary>What a room's maker is looking for, as labels in the fixed order.</summary>
        public static List<string> ConnectLabels(RoomData room, string[] lookingFor)
        {
            var labels = new List<string>();
            if (room == null || lookingFor == null) return labels;
            foreach (string[] kind in SupabaseClient.LookingForKinds)
                if (Array.IndexOf(lookingFor, kind[0]) >= 0) labels.Add(kind[1]);
            return labels;
        }

        /// <summary>
        /// The rooms a section lists. A search lists every room that matches it by
        /// name, description, owner or tag, whatever the section.
        /// </summary>
        public static List<RoomData> Filter(RoomSection section, RoomData[] rooms, string search,
            HashSet<string> newsAnchorRoomIds, HashSet<string> connectRoomIds)
        {
            var result = new List<RoomData>();
            if (rooms == null) return result;
            foreach (RoomData room in rooms)
            {
                if (room == null) continue;
                bool keep;
                if (!string.IsNullOrEmpty(search)) keep = Matches(room, search);
                else if (section == RoomSection.News) keep = IsNewsRoom(room, newsAnchorRoomIds);
                else if (section == RoomSection.Connect) keep = room.id != null && connectRoomIds != null && connectRoomIds.Contains(room.id);
                else if (section == RoomSection.Hangout) keep = IsOfficial(room) || HasTag(room, "hangout");
                else if (section == RoomSection.Live) keep = room.present_now > 0;
                else keep = true;
                if (keep) result.Add(room);
            }
            return result;
        }

        /// <summary>Busiest first; rooms with as many people keep their order.</summary>
        public static void SortByPeopleKeepOrder(List<RoomData> rooms)
        {
            var order = new Dictionary<RoomData, int>();
            for (int i = 0; i < rooms.Count; i++) order[rooms[i]] = i;
            rooms.Sort((a, b) => a.present_now != b.present_now
                ? b.present_now.CompareTo(a.present_now)
                : order[a].CompareTo(order[b]));
        }

        private static bool IsOfficial(RoomData room)
        {
            return room.owner_id != null && room.owner_id.StartsWith("norsavia-official-");
        }

        private static bool HasTag(RoomData room, string tag)
        {
            if (room.tags == null) return false;
            foreach (string t in room.tags)
                if (string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool Matches(RoomData room, string search)
        {
            if (Contains(room.name, search) || Contains(room.description, search) || Contains(room.owner_name, search))
                return true;
            if (room.tags != null)
                foreach (string t in room.tags)
                    if (Contains(t, search)) return true;
            return false;
        }

        private static bool Contains(string text, string part)
        {
            return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
