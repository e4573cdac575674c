/*
 * Holds the fixed milestone table as a lazily built list, and also as a per-type index. The first
 * call to All or GetByType runs Build, which fills both collections through Add in declaration
 * order. Within each type, the entries appear in the order listed, which here is by ascending
 * threshold.
 */
using System.Collections.Generic;

namespace NorsaVia.Progression
{
    public class MilestoneDefinition
    {
        public string id;
        public MilestoneType type;
        /// <summary>
        /// The count of the milestone's type at which it applies, such as 7 login days for login_7.
        /// </summary>
        public int threshold;
        public int beanReward;
        /// <summary>
        /// Optional; null when the milestone gives only beans.
        /// </summary>
        public string badgeId;

        public MilestoneDefinition(string id, MilestoneType type, int threshold, int beanReward, string badgeId = null)
        {
            this.id = id;
            this.type = type;
            this.threshold = threshold;
            this.beanReward = beanReward;
            this.badgeId = badgeId;
        }
    }

    public static class MilestoneDefinitions
    {
        private static List<MilestoneDefinition> milestones;
        /// <summary>
        /// Groups the same instances held in milestones by type; built together with it, so neither
        /// is used before Build.
        /// </summary>
        private static Dictionary<MilestoneType, List<MilestoneDefinition>> byType;

        public static List<MilestoneDefinition> All
        {
            get
            {
                if (milestones == null) Build();
                // Returns the shared list itself, so changes made by a caller change the table for
                // every later caller.
                return milestones;
            }
        }

        public static List<MilestoneDefinition> GetByType(MilestoneType type)
        {
            if (milestones == null) Build();
            // A type with no entries gets a fresh empty list on each call, and that list is not
            // stored in byType.
            return byType.TryGetValue(type, out List<MilestoneDefinition> list) ? list : new List<MilestoneDefinition>();
        }

        private static void Build()
        {
            milestones = new List<MilestoneDefinition>();
            byType = new Dictionary<MilestoneType, List<MilestoneDefinition>>();

            // First login
            Add(new MilestoneDefinition("first_login", MilestoneType.FirstLogin, 1, 10, "fresh_brew"));

            // Login days
            Add(new MilestoneDefinition("login_daily", MilestoneType.LoginDays, 1, 5));
            // A reward of 0 means this milestone grants only its badge.
            Add(new MilestoneDefinition("login_7", MilestoneType.LoginDays, 7, 0, "regular"));
            Add(new MilestoneDefinition("login_30", MilestoneType.LoginDays, 30, 0, "local"));
            Add(new MilestoneDefinition("login_100", MilestoneType.LoginDays, 100, 0, "fixture"));

            // Login streak
            Add(new MilestoneDefinition("streak_3", MilestoneType.LoginStreak, 3, 10));
            Add(new MilestoneDefinition("streak_7", MilestoneType.LoginStreak, 7, 25));
            Add(new MilestoneDefinition("streak_30", MilestoneType.LoginStreak, 30, 100));

            // Conversations (chatted with someone new)
            Add(new MilestoneDefinition("chat_1", MilestoneType.UniqueConversations, 1, 5, "first_sip"));
            Add(new MilestoneDefinition("chat_5", MilestoneType.UniqueConversations, 5, 15));
            Add(new MilestoneDefinition("chat_15", MilestoneType.UniqueConversations, 15, 30, "conversationalist"));
            Add(new MilestoneDefinition("chat_50", MilestoneType.UniqueConversations, 50, 75, "social_butterfly"));

            // Rooms
            Add(new MilestoneDefinition("room_1", MilestoneType.RoomsCreated, 1, 15, "landlord"));

            // Furniture
            Add(new MilestoneDefinition("furniture_1", MilestoneType.FurniturePlaced, 1, 5));
            Add(new MilestoneDefinition("furniture_10", MilestoneType.FurniturePlaced, 10, 15));
            Add(new MilestoneDefinition("furniture_50", MilestoneType.FurniturePlaced, 50, 30, "decorator"));
            Add(new MilestoneDefinition("furniture_100", MilestoneType.FurniturePlaced, 100, 75, "interior_designer"));

            // Friends
            Add(new MilestoneDefinition("friend_1", MilestoneType.FriendsMade, 1, 10));
            Add(new MilestoneDefinition("friend_5", MilestoneType.FriendsMade, 5, 20));
            Add(new MilestoneDefinition("friend_10", MilestoneType.FriendsMade, 10, 30, "connector"));
            Add(new MilestoneDefinition("friend_25", MilestoneType.FriendsMade, 25, 50));

            // Profile
            Add(new MilestoneDefinition("profile_complete", MilestoneType.ProfileComplete, 1, 25, "completionist"));

            // Visitors
            Add(new MilestoneDefinition("visitor_1", MilestoneType.UniqueVisitors, 1, 15));
            Add(new MilestoneDefinition("visitor_5", MilestoneType.UniqueVisitors, 5, 30));
            Add(new MilestoneDefinition("visitor_25", MilestoneType.UniqueVisitors, 25, 75, "hot_spot"));
            Add(new MilestoneDefinition("visitor_100", MilestoneType.UniqueVisitors, 100, 150, "destination"));

            // Invites
            Add(new MilestoneDefinition("invite_1", MilestoneType.InvitesConverted, 1, 50));
            Add(new MilestoneDefinition("invite_3", MilestoneType.InvitesConverted, 3, 100, "ambassador"));
            Add(new MilestoneDefinition("invite_10", MilestoneType.InvitesConverted, 10, 250));
        }

        private static void Add(MilestoneDefinition m)
        {
            milestones.Add(m);
            // Creates each type's list on first use, so byType only has keys for types that appear
            // in the table.
            if (!byType.ContainsKey(m.type)) byType[m.type] = new List<MilestoneDefinition>();
            byType[m.type].Add(m);
        }
    }
}
