using System;

namespace NorsaVia.Network
{
    /// <summary>People: profiles, friends, message requests, conversations, stats and badges,
    /// reports, a room's questions, and the owner's away report.</summary>
    public partial class SupabaseClient
    {
        /// <summary>Raised after the player's own profile or outfit was saved.</summary>
        public static event Action ProfileSaved;

        /// <summary>The signed-in player's profile as last loaded or saved.</summary>
        public ProfileData CachedProfile { get; private set; }
        public bool IsAdmin => CachedProfile != null && CachedProfile.IsAdmin;
        public bool ShowsAdminBadge => CachedProfile != null && CachedProfile.ShowsAdminBadge;

        // ---------------- profiles ----------------

        /// <summary>A player's profile; null when they have none.</summary>
        public void GetProfile(string userId, Action<ProfileData> onSuccess, Action<string> onError = null)
        {
            GetFirst("player_profiles?user_id=" + Eq(userId) + "&select=*", onSuccess, onError);
        }

        /// <summary>
        /// Loads the signed-in player's profile, making it on the first visit, and keeps it as
        /// <see cref="CachedProfile"/>. Signed out there is nothing to load: onSuccess gets null.
        /// </summary>
        public void EnsureProfileExists(Action<ProfileData> onSuccess, Action<string> onError)
        {
            if (!SessionRules.AddressHasLogin(AuthToken, UserId)) { onSuccess?.Invoke(null); return; }
            string uid = UserId;
            GetProfile(uid, profile =>
            {
                if (profile != null) { AdoptProfile(uid, profile); onSuccess?.Invoke(profile); return; }
                string name = string.IsNullOrWhiteSpace(UserName) ? "New Dev" : UserName;
                Upsert("player_profiles", "user_id", Obj("user_id", uid, "display_name", name), json =>
                {
                    ProfileData made = One<ProfileData>(json);
                    if (made == null) { onError?.Invoke("The profile was not made | HTTP 200: " + json); return; }
                    AdoptProfile(uid, made);
                    onSuccess?.Invoke(made);
                }, onError);
            }, onError);
        }

        private void AdoptProfile(string uid, ProfileData profile)
        {
            if (uid != UserId) return;
            CachedProfile = profile;
            if (!string.IsNullOrWhiteSpace(profile.display_name)) SetUserName(profile.display_name);
        }

        /// <summary>Saves what the player wrote on their profile (role and outfit stay as they are).</summary>
        public void UpsertProfile(ProfileData p, Action onSuccess, Action<string> onError)
        {
            Upsert("player_profiles", "user_id", Obj("user_id", UserId, "display_name", p.display_name,
                    "avatar_color", p.avatar_color, "bio", p.bio, "skills", p.skills,
                    "current_project_title", p.current_project_title, "current_project_url", p.current_project_url,
                    "github_url", p.github_url, "twitter_url", p.twitter_url, "website_url", p.website_url,
                    "open_for_work", p.open_for_work, "open_to", p.open_to, "show_admin_badge", p.show_admin_badge),
                json =>
                {
                    ProfileData saved = One<ProfileData>(json);
                    if (saved != null) CachedProfile = saved;
                    ProfileSaved?.Invoke();
                    onSuccess?.Invoke();
                }, onError);
        }

        /// <summary>Publishes the player's look so the others see it.</summary>
        public void SaveOutfit(string outfit, Action onSuccess, Action<string> onError)
        {
            Upsert("player_profiles", "user_id", Obj("user_id", UserId, "outfit", outfit), _ =>
            {
                if (CachedProfile != null) CachedProfile.outfit = outfit;
                ProfileSaved?.Invoke();
                onSuccess?.Invoke();
            }, onError);
        }

        // ---------------- friends and messages ----------------

        /// <summary>Every friendship the player is part of, asked or asking, pending or accepted.</summary>
        public void GetFriendships(Action<FriendshipRow[]> onSuccess, Action<string> onError)
        {
            GetRows("friendships?or=(requester_id." + Eq(UserId) + ",addressee_id." + Eq(UserId) + ")&select=*",
                onSuccess, onError);
        }

        public void SendFriendRequest(string addresseeId, Action onSuccess, Action<string> onError = null)
        {
            Insert("friendships", Obj("requester_id", UserId, "addressee_id", addresseeId, "status", "pending"),
                _ => onSuccess?.Invoke(), onError);
        }

        public void AcceptFriendRequest(string friendshipId, Action onSuccess, Action<string> onError = null)
        {
            Patch("friendships?id=" + Eq(friendshipId), Obj("status", "accepted"), onSuccess, onError);
        }

        public void DeclineFriendRequest(string friendshipId, Action onSuccess, Action<string> onError = null)
        {
            Delete("friendships?id=" + Eq(friendshipId), onSuccess, onError);
        }

        /// <summary>The message requests to and from the player, and who already said yes.</summary>
        public void GetMessageRequests(Action<MessageRequestsData> onSuccess, Action<string> onError)
        {
            Rpc("my_message_requests", "{}", json => onSuccess?.Invoke(MessageRequests.ParseData(json)), onError);
        }

        /// <summary>Every ordinary outcome ("sent", "pending", "can_message", ...) is a reply.</summary>
        public void SendMessageRequest(string toUserId, string body, Action<MessageRequestReply> onSuccess, Action<string> onError)
        {
            Rpc("send_message_request", Obj("p_to", toUserId, "p_body", body),
                json => onSuccess?.Invoke(MessageRequests.ParseReply(json)), onError);
        }

        public void AnswerMessageRequest(string requestId, bool accept, Action<MessageRequestReply> onSuccess,
                                         Action<string> onError = null)
        {
            Rpc("answer_message_request", Obj("p_id", requestId, "p_accept", accept),
                json => onSuccess?.Invoke(MessageRequests.ParseReply(json)), onError);
        }

        /// <summary>Notes that the two have talked, once per pair.</summary>
        public void RecordConversation(string userId, string otherUserId, Action onSuccess, Action<string> onError = null)
        {
            Send("POST", Rest("conversations?on_conflict=user_id,other_user_id"),
                Obj("user_id", userId, "other_user_id", otherUserId), "resolution=ignore-duplicates",
                _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>How many different people the player has talked to.</summary>
        public void GetConversationCount(string userId, Action<int> onSuccess, Action<string> onError = null)
        {
            GetRows<AnyRow>("conversations?user_id=" + Eq(userId) + "&select=other_user_id",
                rows => onSuccess?.Invoke(rows.Length), onError);
        }

        // ---------------- stats and badges ----------------

        /// <summary>A player's progress row; null before their first save.</summary>
        public void GetUserStats(string userId, Action<UserStatsData> onSuccess, Action<string> onError = null)
        {
            GetFirst("user_stats?user_id=" + Eq(userId) + "&select=*", onSuccess, onError);
        }

        /// <summary>Saves the player's progress. Beans are left out: only the server's own
        /// functions change them.</summary>
        public void UpsertUserStats(UserStatsData s, Action onSuccess, Action<string> onError)
        {
            Upsert("user_stats", "user_id", Obj("user_id", s.user_id, "current_streak", s.current_streak,
                    "longest_streak", s.longest_streak, "last_login_date", s.last_login_date, "login_days", s.login_days,
                    "total_furniture_placed", s.total_furniture_placed, "total_rooms_created", s.total_rooms_created,
                    "unique_conversations", s.unique_conversations, "unique_visitors", s.unique_visitors),
                _ => onSuccess?.Invoke(), onError);
        }

        public void GetUserBadges(string userId, Action<BadgeRow[]> onSuccess, Action<string> onError = null)
        {
            GetRows("user_badges?user_id=" + Eq(userId) + "&select=badge_id,earned_at", onSuccess, onError);
        }

        // ---------------- reports ----------------

        /// <summary>Files a report about a player, a room or a piece, with the reported player's
        /// recent chat lines. Refusals ("already_reported", ...) come as a reply.</summary>
        public void FileReport(string kind, string targetUserId, string roomId, string furnitureId, string reasonCode,
                               string text, string chatJson, Action<Reply> onSuccess, Action<string> onError)
        {
            RpcOne("file_report", Obj("p_kind", kind, "p_target_user", targetUserId, "p_room", roomId,
                "p_furniture", furnitureId, "p_reason", reasonCode, "p_text", text,
                "p_chat", new RawJson(string.IsNullOrEmpty(chatJson) ? "[]" : chatJson)), onSuccess, onError);
        }

        /// <summary>For admins: the open reports, or the closed ones, newest first.</summary>
        public void GetAdminReports(bool closed, Action<ReportRow[]> onSuccess, Action<string> onError)
        {
            RpcRows("admin_reports", Obj("p_closed", closed), onSuccess, onError);
        }

        public void CloseReport(string reportId, string note, Action onSuccess, Action<string> onError)
        {
            Patch("reports?id=" + Eq(reportId),
                Obj("status", "closed", "admin_note", note, "closed_at", Iso(DateTime.UtcNow)), onSuccess, onError);
        }

        public void GetOpenReportCount(Action<int> onSuccess, Action<string> onError)
        {
            GetRows<AnyRow>("reports?status=eq.open&select=id", rows => onSuccess?.Invoke(rows.Length), onError);
        }

        // ---------------- a room's questions ----------------

        /// <summary>The room's questions, newest first (hidden ones included; the board decides).</summary>
        public void GetQuestions(string roomId, Action<QuestionRow[]> onSuccess, Action<string> onError = null)
        {
            GetRows("questions?room_id=" + Eq(roomId) + "&select=*&order=created_at.desc", onSuccess, onError);
        }

        public void PostQuestion(string roomId, string question, Action onSuccess, Action<string> onError)
        {
            Insert("questions", Obj("room_id", roomId, "user_id", UserId, "user_name", UserName, "question", question),
                _ => onSuccess?.Invoke(), onError);
        }

        public void AnswerQuestion(long questionId, string answer, Action onSuccess, Action<string> onError)
        {
            Patch("questions?id=eq." + questionId, Obj("answer", answer, "answered_at", Iso(DateTime.UtcNow)), onSuccess, onError);
        }

        public void UpdateQuestion(long questionId, string question, Action onSuccess, Action<string> onError)
        {
            Patch("questions?id=eq." + questionId, Obj("question", question), onSuccess, onError);
        }

        public void HideQuestion(long questionId, Action onSuccess, Action<string> onError, bool hide)
        {
            Patch("questions?id=eq." + questionId, Obj("hidden", hide), onSuccess, onError);
        }

        public void DeleteQuestion(long questionId, Action onSuccess, Action<string> onError)
        {
            Delete("questions?id=eq." + questionId, onSuccess, onError);
        }

        // ---------------- while the owner was away ----------------

        /// <summary>The owner's unread report of what happened in their rooms; null when there is none.</summary>
        public void GetOwnerAwayReport(Action<AwayReportData> onSuccess, Action<string> onError)
        {
            RpcOne("owner_away_report", "{}", onSuccess, onError);
        }

        public void MarkOwnerAwayReportRead(string reportId, Action onSuccess, Action<string> onError)
        {
            Patch("away_reports?id=" + Eq(reportId), Obj("read_at", Iso(DateTime.UtcNow)), onSuccess, onError);
        }

        /// <summary>What changed since <paramref name="sinceUtc"/>, as the server's JSON (read by SinceVisit).</summary>
        public void GetSinceLastVisit(DateTime sinceUtc, Action<string> onSuccess, Action<string> onError)
        {
            Rpc("since_last_visit", Obj("p_since", Iso(sinceUtc.ToUniversalTime())), onSuccess, onError);
        }
    }
}
