/*
 * Enumerates the counters milestones track: logins, social contacts, building, invites and profile
 * completion.
 */
namespace NorsaVia.Progression
{
    /// <summary>What a milestone in MilestoneDefinitions counts.</summary>
    public enum MilestoneType
    {
        /// <summary>
        /// First member, so it is value 0 and the default of an unset field.
        /// </summary>
        FirstLogin,
        LoginDays,
        LoginStreak,
        UniqueConversations,
        UniqueVisitors,
        RoomsCreated,
        FurniturePlaced,
        FriendsMade,
        InvitesConverted,
        ProfileComplete
    }
}
