using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using NorsaVia.Network;
using NorsaVia.Furniture;

namespace NorsaVia.Progression
{
/// <summary>
/// Server-authoritative client for progression. Server functions apply the
/// bean rewards on the player's authenticated request; the client only
/// displays what the server says.
/// </summary>
public class ProgressionManager : MonoBehaviour
{
    private static ProgressionManager instance;
    public static ProgressionManager Instance => instance;

    /// <summary>Beans for a new visitor.</summary>
    public const int BeansPerNewVisitor = 3;

    public event Action<int> OnBeansChanged;

    [Serializable]
    private class BuyResult
    {
        public bool ok;
        public int balance;
        public string error;
    }

    private SupabaseClient.UserStatsData stats;
    private HashSet<string> earnedBadges = new HashSet<string>();
    private HashSet<string> claimedMilestones = new HashSet<string>();
    private bool initialized;

    public int Beans => stats?.beans ?? 0;
    public SupabaseClient.UserStatsData Stats => stats;
    public HashSet<string> EarnedBadges => earnedBadges;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        BeanShopData.RegisterShopFurniture();
        AchievementStore.Ensure();
        FoundingMembers.Ensure();
        if (SupabaseClient.Instance == null || !SupabaseClient.Instance.IsConfigured) return;

        StartCoroutine(LoadWhenSignedIn());
    }

    // The player may still be on the sign-in card: the day's claim needs the session.
    private System.Collections.IEnumerator LoadWhenSignedIn()
    {
        while (!SupabaseClient.Instance.IsAuthenticated)
            yield return new WaitForSeconds(0.5f);
        LoadProgression();
    }

    private void LoadProgression()
    {
        SupabaseClient supabase = SupabaseClient.Instance;
        string uid = supabase.UserId;
        supabase.GetUserStats(uid, loadedStats =>
        {
            if (loadedStats != null)
            {
                stats = loadedStats;
            }
            else
            {
                stats = new SupabaseClient.UserStatsData
                {
                    user_id = uid,
                    beans = 0,
                    last_login_date = ""
                };
            }

            OnBeansChanged?.Invoke(stats.beans);

            supabase.GetUserBadges(uid, badges =>
            {
                earnedBadges.Clear();
                foreach (var b in badges)
                    earnedBadges.Add(b.badge_id);

                // Restore client-side milestone claims from PlayerPrefs.
                string claimed = PlayerPrefs.GetString("midnight_milestones_" + uid, "");
                if (!string.IsNullOrEmpty(claimed))
                {
                    foreach (string id in claimed.Split(','))
                    {
                        if (id != "first_login" && id != "furniture_1")
                            claimedMilestones.Add(id);
                    }
                }

                initialized = true;
                ProcessLogin();
            });
        });
    }

    private void ProcessLogin()
    {
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd");

        if (stats.last_login_date == today)
            return; // Already logged in today

        string yesterday = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd");

        stats.login_days++;
        if (stats.last_login_date == yesterday)
        {
            stats.current_streak++;
        }
        else
        {
            stats.current_streak = 1; // Reset streak
        }
        if (stats.current_streak > stats.longest_streak)
            stats.longest_streak = stats.current_streak;

        stats.last_login_date = today;

        // First visit of the day: claim the daily bean gift on the server.
        if (!claimedMilestones.Contains("login_daily_" + today))
        {
            claimedMilestones.Add("login_daily_" + today);
            DailyStreak.Claim(paid =>
            {
                if (paid <= 0) return;
                Debug.Log($"[Progression] +{paid} beans (Daily visit)");
                UI.RoomHudUI.PopBeans(paid);
                RefreshStats(SupabaseClient.Instance);
                AchievementStore.Poke();
            });
        }

        SaveStats();
    }

    // --- Progress triggers ---

    /// <summary>Called by ChatApp when the player sends a message. Only the
    /// first conversation with each user counts as a milestone.</summary>
    public void OnChatSent(string otherUserId)
    {
        if (!initialized || stats == null) return;

        SupabaseClient supabase = SupabaseClient.Instance;
        if (supabase == null) return;

        supabase.RecordConversation(supabase.UserId, otherUserId, () =>
        {
            supabase.GetConversationCount(supabase.UserId, count =>
            {
                stats.unique_conversations = count;
                AchievementStore.Poke();
                SaveStats();
            });
        });
    }

    /// <summary>Called by FurnitureItem when a piece is placed in a room.</summary>
    public void OnFurniturePlaced()
    {
        if (!initialized || stats == null) return;

        stats.total_furniture_placed++;
        AchievementStore.Poke();
        SaveStats();
    }

    /// <summary>Called by RoomManager whenever the player owns a room (on start and on create).</summary>
    public void OnRoomCreated()
    {
        if (!initialized || stats == null) return;

        SupabaseClient supabase = SupabaseClient.Instance;
        if (supabase == null) return;

        supabase.GetMyRooms(rooms =>
        {
            stats.total_rooms_created = Math.Max(stats.total_rooms_created, rooms.Length);
            AchievementStore.Poke();
            SaveStats();
        }, null);
    }

    /// <summary>Called by FriendsManager when a friendship completes. This
    /// only refreshes the achievements and saves the stats.</summary>
    public void OnFriendMade()
    {
        if (!initialized || stats == null) return;
        AchievementStore.Poke();
        SaveStats();
    }

    /// <summary>Records the player as a visitor of someone else's room.</summary>
    public void OnRoomJoined(string roomId, string roomOwnerId)
    {
        if (!initialized || stats == null) return;

        SupabaseClient supabase = SupabaseClient.Instance;
        if (supabase == null) return;
        string me = supabase.UserId;
        if (me == roomOwnerId) return; // own room

        supabase.RecordRoomVisitor(roomId, me, null, null);
    }

    // --- Live visitor awareness + per-visit rewards ---

    private float nextVisitorCheck = 20f; // first check soon after entering

    private void LateUpdate()
    {
        if (!initialized || Time.unscaledTime < nextVisitorCheck) return;
        nextVisitorCheck = Time.unscaledTime + 60f;
        RefreshVisitorCount();
    }

    public void RefreshVisitorCount()
    {
        if (!initialized || stats == null) return;
        SupabaseClient supabase = SupabaseClient.Instance;
        if (supabase == null) return;

        supabase.GetRoomVisitorCount(supabase.UserId, count =>
        {
            // The server pays for every visitor id it has not paid for yet.
            ServerReward("claim_visitor_beans", "New visitors in your room");
            stats.unique_visitors = count;
            AchievementStore.Poke();
            SaveStats();
        });
    }

    /// <summary>Calls an argument-free server reward function and applies the bean delta.</summary>
    private void ServerReward(string rpcName, string label)
    {
        SupabaseClient supabase = SupabaseClient.Instance;
        if (supabase == null || UI.GuestGate.IsGuest) return;

        supabase.CallBeanRpc(rpcName, "{}", value =>
        {
            if (int.TryParse(value, out int reward) && reward > 0)
            {
                Debug.Log($"[Progression] +{reward} beans ({label})");
                // Reward pop: the balance arrives here.
                UI.RoomHudUI.PopBeans(reward);
                RefreshStats(supabase);
            }
        }, err => Debug.LogWarning($"[Progression] {rpcName} failed: {err}"));
    }

    /// <summary>Debug arrows in the shop: adjusts through the server-side
    /// debug_adjust_beans function.</summary>
    public void DebugAdjustBeans(int delta)
    {
        SupabaseClient supabase = SupabaseClient.Instance;
        if (supabase == null) return;
        supabase.CallBeanRpc("debug_adjust_beans",
            "{\"p_delta\":" + delta + "}",
            value =>
            {
                if (int.TryParse(value, out int balance)) SetBeanBalance(balance);
            },
            err => UnityEngine.Object.FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>()?.ShowToast(
                "!", "Debug tools are off", "This server does not allow them.",
                new Color(0.75f, 0.25f, 0.2f)));
    }

    private void SetBeanBalance(int balance)
    {
        if (stats == null) return;
        bool changed = stats.beans != balance;
        stats.beans = balance;
        if (changed) OnBeansChanged?.Invoke(balance);
    }

    /// <summary>Re-reads the stats row so the bean balance is current.</summary>
    public void RefreshBeans()
    {
        SupabaseClient supabase = SupabaseClient.Instance;
        if (supabase == null || string.IsNullOrEmpty(supabase.UserId)) return;
        supabase.GetUserStats(supabase.UserId, refreshed =>
        {
            if (refreshed == null) return;
            bool changed = stats == null || stats.beans != refreshed.beans;
            stats = refreshed;
            if (changed) OnBeansChanged?.Invoke(stats.beans);
        });
    }

    /// <summary>Called when the profile changes; refreshes the achievements.</summary>
    public void OnProfileUpdated()
    {
        AchievementStore.Poke();
    }

    /// <summary>Purchase from the furniture shop. The server charges and
    /// returns the authoritative balance.</summary>
    public void TryPurchase(ShopItem item, System.Action<bool, string> onComplete)
    {
        if (stats == null || stats.beans < item.beanPrice)
        {
            onComplete?.Invoke(false, null);
            return;
        }

        // Only people who deserve a badge can buy its item.
        if (!string.IsNullOrEmpty(item.requiredBadge))
        {
            if (item.requiredBadge == "ten_badges")
            {
                if (earnedBadges.Count < 10)
                {
                    onComplete?.Invoke(false, null);
                    return;
                }
            }
            else if (!earnedBadges.Contains(item.requiredBadge))
            {
                onComplete?.Invoke(false, null);
                return;
            }
        }

        // Optimistic UI, reconciled by the server response.
        int previousBeans = stats.beans;
        stats.beans -= item.beanPrice;
        OnBeansChanged?.Invoke(stats.beans);

        SupabaseClient sb = SupabaseClient.Instance;
        if (sb == null) { stats.beans = previousBeans; OnBeansChanged?.Invoke(stats.beans); onComplete?.Invoke(false, "Progression service unavailable"); return; }

        sb.PostJson(
            sb.SupabaseUrl + "/rest/v1/rpc/shop_buy",
            "{\"p_item\":\"" + SupabaseClient.EscapeJson(item.furnitureId) + "\"}",
            json =>
            {
                BuyResult result = null;
                try { result = JsonUtility.FromJson<BuyResult>(json); } catch (System.Exception) { }
                if (result == null || !result.ok)
                {
                    stats.beans = previousBeans;
                    OnBeansChanged?.Invoke(stats.beans);
                    onComplete?.Invoke(false, result != null && !string.IsNullOrEmpty(result.error)
                        ? result.error : "The shop did not answer");
                    return;
                }
                // Server applied the price and the item.
                SetBeanBalance(result.balance);
                AchievementStore.Poke();
                SaveStats();
                Analytics.Track("item_bought", "item", item.furnitureId, "price", item.beanPrice);

                // Inventory mirrors what the server granted.
                if (item.furnitureId == "room_slot")
                {
                    RoomSlots.NoteBought();
                }
                else if (StickyNotes.IsNotePad(item.furnitureId))
                {
                    TradeManager.Instance?.ResyncInventory();
                }
                else
                {
                    InventoryManager inventory = InventoryManager.Instance;
                    if (inventory != null) inventory.AddItem(item.furnitureId, 1);
                }
                onComplete?.Invoke(true, null);
            },
            err =>
            {
                // Transport failure: restore the display.
                stats.beans = previousBeans;
                OnBeansChanged?.Invoke(stats.beans);
                onComplete?.Invoke(false, err != null && err.Contains("reload")
                    ? "Please reload the page" : err);
            });
    }

    // --- Internal ---

    private void SaveStats()
    {
        SupabaseClient supabase = SupabaseClient.Instance;
        if (supabase != null && stats != null && supabase.IsAuthenticated)
        {
            stats.user_id = supabase.UserId;
            supabase.UpsertUserStats(stats, () => RefreshStats(supabase), err =>
                UnityEngine.Object.FindFirstObjectByType<UI.ToastNotificationUI>()?.ShowToast(
                    "!", "Progress not saved", ShortError(err),
                    new Color(0.75f, 0.25f, 0.2f)));
        }
    }

    /// <summary>Pull-to-refresh hook for the beans panel.</summary>
    public void RefreshFromServer() { RefreshStats(SupabaseClient.Instance); }

    /// <summary>Re-read the stats row (the server pays visitor beans through
    /// its own function, so the balance can change after our own writes).</summary>
    private void RefreshStats(SupabaseClient supabase)
    {
        if (supabase == null || stats == null) return;
        supabase.GetUserStats(supabase.UserId, refreshed =>
        {
            if (refreshed == null) return;
            bool changed = stats.beans != refreshed.beans;
            stats = refreshed;
            if (changed) OnBeansChanged?.Invoke(stats.beans);
        });
    }

    private static string ShortError(string error)
    {
        if (string.IsNullOrWhiteSpace(error)) return "Request failed";
        string first = error.Split('|')[0].Trim();
        return first.Length > 80 ? first.Substring(0, 77) + "…" : first;
    }
}
}
