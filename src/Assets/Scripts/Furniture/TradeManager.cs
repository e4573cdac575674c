using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using NorsaVia.Network;
using NorsaVia.Progression;
using NorsaVia.UI;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Server-validated player-to-player trades.
    ///
    /// - Inventory lives in Supabase (furniture_inventory) and is mirrored
    ///   into the local InventoryManager so the normal Decorate menu shows
    ///   everything the player owns, from any device.
    /// - A trade is negotiated through a trade_sessions row; both sides
    ///   poll it. Confirmation and the actual ownership swap happen on the
    ///   server when the trade is completed, so a modified client cannot take
    ///   anything it does not own or log an item in the other player's name.
    /// </summary>
    public class TradeManager : MonoBehaviour
    {
        private static TradeManager instance;
        public static TradeManager Instance { get { return instance; } }

        private SupabaseClient supabase;
        private MultiplayerManager multiplayer;
        private SupabaseClient.TradeSessionData trade;

        private List<SupabaseClient.TradeItemData> myOffer = new List<SupabaseClient.TradeItemData>();
        private List<SupabaseClient.TradeItemData> theirOffer = new List<SupabaseClient.TradeItemData>();

        private readonly HashSet<string> noticedRequests = new HashSet<string>();
        private bool swapInFlight;
        private float swapStartedAt;
        private bool inventorySynced;
        private Dictionary<string, int> lastPushed = new Dictionary<string, int>();

        private float pollTimer;
        private const float PollInterval = 3f;

        /// <summary>Trade id whose completion was refused by the sender-gift
        /// limit; completion is not retried for it while it stays accepted.</summary>
        private string completeBlockedFor;

        // -------------------- Realtime pokes --------------------
        private bool tradePoked;

        private void PokeNow()
        {
            // This sends a single immediate poke, unlike PokeOther's two delayed ones.
            if (trade == null || supabase == null) return;
            RealtimeRoom.Poke(trade.initiator_id == supabase.UserId
                ? trade.target_id : trade.initiator_id, "trade");
        }
        /// <summary>A trade request we just sent has this long to be answered
        /// before the sender's card clears.</summary>
        public const float RequestTimeout = 45f;
        private float pendingSince = -1f;

        /// <summary>Poke the trade partner after a short delay so they re-fetch,
        /// then once more ~2s later for good measure. `otherId` may be
        /// explicit; otherwise it is derived from the current trade.</summary>
        private void PokeOther(string otherId = null)
        {
            // The partner id is resolved now, before the callers that go on to EndTradeLocally
            // null the trade. PokeLater would otherwise have no one to poke.
            if (otherId == null && trade != null && supabase != null)
                otherId = trade.initiator_id == supabase.UserId
                    ? trade.target_id : trade.initiator_id;
            StartCoroutine(PokeLater(otherId));
        }

        private IEnumerator PokeLater(string otherId)
        {
            // PokeOther runs before the matching server call is issued. The delay gives that call
            // time to finish before the partner re-fetches, and the second poke covers a fetch
            // that came too early.
            yield return new WaitForSeconds(0.8f);
            RealtimeRoom.Poke(otherId, "trade");
            yield return new WaitForSeconds(2f);
            RealtimeRoom.Poke(otherId, "trade");
        }

        // -------------------- Public state --------------------
        public bool IsInTrade => trade != null;
        /// <summary>Target of an outgoing (ours, pending) request.</summary>
        public string PendingOutgoingTargetId
        {
            get
            {
                if (trade == null || trade.status != "pending" || supabase == null ||
                    trade.initiator_id != supabase.UserId)
                    return null;
                return trade.target_id;
            }
        }
        public SupabaseClient.TradeSessionData CurrentTrade => trade;
        public IReadOnlyList<SupabaseClient.TradeItemData> MyOffer => myOffer;
        public IReadOnlyList<SupabaseClient.TradeItemData> TheirOffer => theirOffer;

        /// <summary>True if this item is already locked into my side of an
        /// active trade — the Decorate menu uses this to stop double-offers.</summary>
        public bool IsItemLocked(string itemId)
        {
            if (trade == null) return false;
            foreach (var o in myOffer)
                if (o.item_id == itemId) return true;
            return false;
        }

        /// <summary>Fired on every change to the trade or either offer while a
        /// trade is open; the UI panel renders off these.</summary>
        public event Action TradeUpdated;
        /// <summary>Fired when the trade ends by any route (declined,
        /// cancelled, completed, left the room) so the panel returns to
        /// neutral without every caller knowing about it.</summary>
        public event Action TradeEnded;
        /// <summary>Fired once (per trade id) when a request addressed to us is
        /// discovered — the contextual-alert / banner hook.</summary>
        public event Action<SupabaseClient.TradeSessionData> TradeRequestReceived;
        /// <summary>Fired when the proposed trade becomes 'open' for both
        /// sides — the panel listens for this to pop itself open on the
        /// responder's side, who never explicitly opens anything.</summary>
        public event Action TradeOpened;

        private void Awake()
        {
            instance = this;
        }

        private void OnEnable()
        {
            InventoryManager.InventoryChanged += PushInventoryDiff;
        }

        private void OnDisable()
        {
            InventoryManager.InventoryChanged -= PushInventoryDiff;
        }

        private void Start()
        {
            StartCoroutine(InitSync());
        }

        private IEnumerator InitSync()
        {
            supabase = SupabaseClient.Instance;
            // Checks once per frame until a SupabaseClient exists.
            while (supabase == null)
            {
                supabase = FindFirstObjectByType<SupabaseClient>();
                yield return null;
            }
            // GetInventory refuses while signed out, which would leave
            // inventorySynced false and freeze every later sync push for
            // the whole session. Auth can resolve after this runs, so wait
            // for it (up to 30s).
            float waitedAuth = 0f;
            while (!supabase.IsAuthenticated && waitedAuth < 30f)
            {
                waitedAuth += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }

            // Identify this install so later reports are attributable to a player.
            Analytics.Identify(supabase.UserId);
            MuteList.Load();
            Analytics.Track("session_start", "guest", supabase.IsGuestAccount);

            // Ask the server to hand out any pending grants, then re-fetch the
            // inventory whether that call succeeded or not.
            supabase.PostJson(supabase.SupabaseUrl + "/rest/v1/rpc/inventory_claim_grants", "{}",
                _ => ResyncInventory(),
                _ => ResyncInventory());

            StartCoroutine(TradePollLoop());
        }

        // -------------------- Inventory sync --------------------

        /// <summary>Mirrors the server's ownership into the local
        /// InventoryManager and remembers it as the last pushed state.</summary>
        private void AdoptServerInventory(SupabaseClient.FurnitureInventoryRow[] rows)
        {
            // Rows with a count of 0 or less are dropped, so both the local inventory and
            // lastPushed hold owned items only. Example: rows {a:2, b:0} give {a:2}.
            var serverItems = new Dictionary<string, int>();
            foreach (var row in rows)
            {
                if (row.count > 0) serverItems[row.item_id] = row.count;
            }
            var inv = InventoryManager.Instance;
            if (inv != null) inv.AdoptCounts(serverItems);
            // lastPushed gets its own copy, so later push bookkeeping does not share the map
            // handed to AdoptCounts.
            lastPushed = new Dictionary<string, int>(serverItems);
            inventorySynced = true;
        }

        /// <summary>Public wrapper: re-fetch owned items and adopt them.</summary>
        public void ResyncInventory()
        {
            // When signed out or when the fetch fails, local counts become the baseline.
            // inventorySynced still turns true, so later pushes are not blocked.
            if (supabase == null || !supabase.IsAuthenticated) { SyncFromHere(); return; }
            supabase.GetInventory(rows =>
            {
                if (InventoryManager.Instance != null) AdoptServerInventory(rows);
            },
            err =>
            {
                Debug.LogWarning("[Trade] Inventory sync unavailable: " + err);
                SyncFromHere();
            });
        }

        /// <summary>With no server counts to start from, what this device holds now counts as
        /// pushed: only what changes from here on goes up, not every count it holds.</summary>
        private void SyncFromHere()
        {
            var inv = InventoryManager.Instance;
            if (inv != null)
                foreach (var id in inv.GetOwnedItemIds()) lastPushed[id] = inv.GetCount(id);
            inventorySynced = true;
        }

        /// <summary>Pushes every local count that changed since the last
        /// push or pull to the server; items no longer owned are pushed as 0.</summary>
        private void PushInventoryDiff()
        {
            // Nothing is pushed until a pull or SyncFromHere has set the baseline; before that,
            // every local count would look changed.
            if (!inventorySynced || supabase == null || !supabase.IsAuthenticated) return;

            var inv = InventoryManager.Instance;
            if (inv == null) return;

            var current = new Dictionary<string, int>();
            foreach (var id in inv.GetOwnedItemIds())
                current[id] = inv.GetCount(id);

            foreach (var kvp in current)
            {
                // Only new or changed counts are sent. lastPushed is updated before the request
                // returns, and a failed upsert is only logged, so that item is not sent again
                // until its count changes.
                if (!lastPushed.TryGetValue(kvp.Key, out var prev) || prev != kvp.Value)
                {
                    lastPushed[kvp.Key] = kvp.Value;
                    string itemId = kvp.Key;
                    int count = kvp.Value;
                    supabase.UpsertInventoryItem(itemId, count, null,
                        err => Debug.LogWarning($"[Trade] Inventory sync failed ({itemId}): {err}"));
                }
            }

            // Removed ids are collected first because lastPushed cannot be modified while it is
            // being enumerated. Each one is pushed as a count of 0, not deleted.
            List<string> removed = new List<string>();
            foreach (var kvp in lastPushed)
            {
                if (!current.ContainsKey(kvp.Key))
                {
                    removed.Add(kvp.Key);
                    string itemId = kvp.Key;
                    supabase.UpsertInventoryItem(itemId, 0, null,
                        err => Debug.LogWarning($"[Trade] Inventory sync failed ({itemId}): {err}"));
                }
            }
            foreach (var r in removed) lastPushed.Remove(r);
        }

        // -------------------- Trade lifecycle --------------------

        /// <summary>Sends a trade request from this device to a specific,
        /// chosen player in the current room.</summary>
        public void RequestTrade(string targetUserId, string targetName)
        {
            if (supabase == null || trade != null) return;
            if (GuestGate.Block("trade")) return;

            var mm = FindFirstObjectByType<MultiplayerManager>();
            string roomId = mm != null ? mm.CurrentRoomId : null;
            if (string.IsNullOrEmpty(roomId))
            {
                ShowToast("!", "Trade failed", "Join a room first", ErrorColor());
                return;
            }

            supabase.TradeRequest(targetUserId, roomId, supabase.UserName, targetName,
                tradeId =>
                {
                    // Let the target know right away that a request is waiting.
                    RealtimeRoom.Poke(targetUserId, "trade");

                    supabase.GetTrade(tradeId, session =>
                    {
                        trade = session;
                        myOffer.Clear();
                        theirOffer.Clear();
                        noticedRequests.Add(tradeId);
                        TradeUpdated?.Invoke();
                        ShowToast("bean", "Trade request sent",
                            $"Waiting for {targetName} to answer.", CafeUI.AccentGreen);
                    },
                    err => ShowToast("!", "Trade failed", ShortError(err), ErrorColor()));
                },
                err => ShowToast("!", "Trade failed", ShortError(err), ErrorColor()));
        }

        public void AcceptRequest()
        {
            if (trade == null) return;
            PokeOther(null);
            supabase.TradeRespond(trade.id, true, () =>
            {
                // Status is set to open locally so the responder's panel opens at once. The next
                // poll sees no status change and does not fire TradeOpened again.
                trade.status = "open";
                TradeUpdated?.Invoke();
                TradeOpened?.Invoke();
            },
            err => ShowToast("!", "Trade failed", ShortError(err), ErrorColor()));
        }

        public void DeclineRequest()
        {
            if (trade == null) return;
            PokeOther(null);
            // The server's reply is ignored, and the trade ends locally either way.
            supabase.TradeRespond(trade.id, false, null, null);
            EndTradeLocally("Trade declined");
        }

        public void CancelTrade()
        {
            if (trade == null) return;
            PokeOther(null);
            supabase.TradeRespond(trade.id, false, null, null);
            EndTradeLocally("Trade cancelled");
        }

        public void SetMyOffer(List<SupabaseClient.TradeItemData> offer)
        {
            if (trade == null) return;
            // The caller's list is copied, so edits the caller makes later do not change the
            // offer. It is set optimistically, and the server may still reject it.
            myOffer = new List<SupabaseClient.TradeItemData>(offer);
            PokeOther(null);
            supabase.TradeSetOffer(trade.id, myOffer,
                () => tradePoked = true,
                err =>
                {
                    string m = ShortError(err);
                    // On a gift-limit refusal the local offer is emptied and the note shown
                    // inline. Other errors only toast, and the next RefreshOffers replaces the
                    // local offer with the server's.
                    if (IsGiftLimit(m))
                    {
                        // sender protection: drop the gift and explain it
                        BeanGiftNote = m;
                        myOffer.Clear();
                        tradePoked = true;
                        TradeUpdated?.Invoke();
                    }
                    else ShowToast("!", "Offer rejected", m, ErrorColor());
                });
            TradeUpdated?.Invoke();
        }

        /// <summary>Minutes until this account can give gifts/items/beans (0 =
        /// allowed now). Server truth; refreshed on trade join and the panel's
        /// post-abuse paths — not every poll.</summary>
        public int GiveWaitMinutes { get; private set; }
        private float giveWaitAt = -999f;

        /// <summary>Re-reads the give wait from the server, at most every 30s
        /// unless forced.</summary>
        public void RefreshGiveWait(bool force = false)
        {
            if (supabase == null || !supabase.IsConfigured) return;
            // At most one request per 30s of unscaled time. giveWaitAt starts at -999, so the
            // first call always goes through.
            if (!force && Time.unscaledTime - giveWaitAt < 30f) return;
            giveWaitAt = Time.unscaledTime;
            supabase.CallBeanRpc("trade_give_wait_minutes", "{}",
                json =>
                {
                    // A blank or non-numeric reply parses as 0, meaning no wait.
                    int.TryParse((json ?? "").Trim(), out int w);
                    if (w != GiveWaitMinutes) { GiveWaitMinutes = w; TradeUpdated?.Invoke(); }
                },
                _ => { /* keep the last known wait */ });
        }

        public string GiveWaitLine
        {
            get
            {
                if (GiveWaitMinutes <= 0) return null;
                return "New accounts can give items and beans after their first hour " +
                       $"(about {GiveWaitMinutes} min left).";
            }
        }

        /// <summary>Set when an offer, bean stake or completion is rejected by
        /// sender-gift limits — shown inline on the panel rather than as a toast.
        /// Cleared when the trade ends or leaves the accepted state.</summary>
        public string BeanGiftNote { get; private set; }

        public static bool IsGiftLimit(string message)
        {
            // Gift-limit refusals are recognised only by this message prefix, the same one
            // GiveWaitLine uses. Server messages for this limit have to keep it.
            return !string.IsNullOrEmpty(message) && message.StartsWith("New accounts can give");
        }

        /// <summary>This device's own current bean stake in the open trade
        /// (0 outside one) — clamped server-side too, never trusted alone.</summary>
        public int MyBeans
        {
            get
            {
                if (trade == null || supabase == null) return 0;
                // Sides are chosen by comparing initiator_id with this user; anyone else reads as
                // the target.
                return trade.initiator_id == supabase.UserId
                    ? trade.initiator_beans : trade.target_beans;
            }
        }

        public int TheirBeans
        {
            get
            {
                if (trade == null || supabase == null) return 0;
                return trade.initiator_id == supabase.UserId
                    ? trade.target_beans : trade.initiator_beans;
            }
        }

        public void SetMyBeans(int beans)
        {
            if (trade == null) return;
            // The amount is clamped to 0..2000 and an unchanged amount sends nothing. Example:
            // 2500 becomes 2000.
            beans = Mathf.Clamp(beans, 0, 2000);
            if (beans == MyBeans) return;
            // Optimistic, server-validated like SetMyOffer.
            if (trade.initiator_id == supabase.UserId) trade.initiator_beans = beans;
            else trade.target_beans = beans;
            PokeOther(null);
            BeanGiftNote = null;
            supabase.TradeSetBeans(trade.id, beans, () => tradePoked = true,
                err =>
                {
                    string m = ShortError(err);
                    if (IsGiftLimit(m)) { BeanGiftNote = m; TradeUpdated?.Invoke(); }
                    else ShowToast("!", "Beans not set", m, ErrorColor());
                    tradePoked = true;   // re-poll to resync the real amount
                });
            TradeUpdated?.Invoke();
        }

        public void AcceptTrade()
        {
            if (trade == null) return;
            PokeOther(null);
            supabase.TradeAccept(trade.id, true, () =>
            {
                // The trade may have ended before this reply arrived.
                if (trade == null) return;
                if (trade.initiator_id == supabase.UserId) trade.initiator_accepted = true;
                else trade.target_accepted = true;
                TradeUpdated?.Invoke();
                tradePoked = true;
            },
            err => ShowToast("!", "Trade failed", ShortError(err), ErrorColor()));
        }

        /// <summary>Withdraw a pending accept (no confirmation prompt). Clears
        /// accepted/confirmed flags and returns the session to 'open'.</summary>
        public void WithdrawAccept()
        {
            if (trade == null) return;
            PokeOther(null);
            supabase.TradeAccept(trade.id, false, () =>
            {
                if (trade == null) return;
                if (trade.initiator_id == supabase.UserId) trade.initiator_accepted = false;
                else trade.target_accepted = false;
                // Withdrawing clears both confirmations locally, and an accepted trade falls back
                // to open.
                trade.initiator_confirmed = trade.target_confirmed = false;
                if (trade.status == "accepted") trade.status = "open";
                TradeUpdated?.Invoke();
                tradePoked = true;
            },
            err => { ShowToast("!", "Trade", ShortError(err), ErrorColor()); tradePoked = true; });
        }

        public void ConfirmTrade()
        {
            if (trade == null) return;
            PokeOther(null);
            supabase.TradeConfirm(trade.id, () =>
            {
                if (trade == null) return;
                if (trade.initiator_id == supabase.UserId) trade.initiator_confirmed = true;
                else trade.target_confirmed = true;
                TradeUpdated?.Invoke();
                tradePoked = true;
            },
            err => ShowToast("!", "Trade failed", ShortError(err), ErrorColor()));
        }

        // -------------------- Polling --------------------

        private IEnumerator TradePollLoop()
        {
            // Pokes wake the loop early; the poll itself stays the
            // reconciliation backbone, and the 0.4s settle delay keeps
            // double-fetch traffic low.
            RealtimeRoom.OnPoke += k => { if (k == "trade") tradePoked = true; };
            while (true)
            {
                // The base wait is 1.5s while open or accepted, and 30s when the realtime room is
                // live since pokes carry the updates; otherwise it is PollInterval (3s). NetPolicy
                // then adjusts it using the failure count and a floor of 10s in a trade or 60s
                // otherwise.
                bool inTrade = trade != null && (trade.status == "open" || trade.status == "accepted");
                bool roomLive = RealtimeRoom.IsLive;
                float baseWait = inTrade ? 1.5f
                    : roomLive ? 30f
                    : PollInterval;
                float floor = inTrade ? 10f : 60f;
                float wait = NetPolicy.PollInterval(baseWait, NetHealth.Failures, floor);

                // The wait counts down frame by frame, so a poke ends it on the next frame.
                while (wait > 0f && !tradePoked)
                {
                    wait -= Time.deltaTime;
                    yield return null;
                }
                if (tradePoked) { tradePoked = false; yield return new WaitForSeconds(0.4f); }
                PollTrade();
            }
        }

        private void PollTrade()
        {
            if (supabase == null || !supabase.IsAuthenticated) return;

            if (trade == null)
            {
                supabase.GetActiveTrades(sessions =>
                {
                    // Only the first session returned is considered. A trade picked up in the
                    // meantime takes precedence.
                    if (trade != null || sessions == null || sessions.Length == 0) return;
                    var session = sessions[0];
                    // Guests never pick up a trade session.
                    if (GuestGate.IsGuest) return;
                    // Pending requests from muted players are declined without being stored or
                    // announced. noticedRequests makes that decline go out once per id, not on
                    // every poll.
                    if (session.target_id == supabase.UserId && session.status == "pending"
                        && MuteList.IsMuted(session.initiator_id))
                    {
                        if (noticedRequests.Add(session.id))
                            supabase.TradeRespond(session.id, false, null, null);
                        return;
                    }
                    trade = session;
                    RefreshOffers();
                    if (session.target_id == supabase.UserId && session.status == "pending")
                    {
                        // Announce each incoming request only once.
                        if (noticedRequests.Add(session.id))
                            TradeRequestReceived?.Invoke(session);
                    }
                    else if (session.status == "open" || session.status == "accepted")
                    {
                        // we're already a participant (joined mid-trade, or
                        // the session changed while we weren't looking) —
                        // land straight on the trade screen
                        TradeUpdated?.Invoke();
                        TradeOpened?.Invoke();
                    }
                },
                null);
                return;
            }

            multiplayer = multiplayer != null ? multiplayer : FindFirstObjectByType<MultiplayerManager>();
            // Leaving the room the trade belongs to cancels it for both sides. A trade with no
            // room_id skips this check.
            if (multiplayer != null && !string.IsNullOrEmpty(trade.room_id) && trade.room_id != multiplayer.CurrentRoomId)
            {
                CancelTrade();
                return;
            }

            // Client-side request timeout for requests nobody answers.
            if (trade.status == "pending")
            {
                // The first pending poll only records the start time. The 45s timeout is measured
                // from the first poll that saw the request pending, not from when it was sent.
                if (pendingSince < 0f) pendingSince = Time.unscaledTime;
                else if (Time.unscaledTime - pendingSince > RequestTimeout)
                {
                    // Only the sender gets the timeout toast.
                    bool iSent = supabase != null && trade.initiator_id == supabase.UserId;
                    PokeOther(null);
                    supabase.TradeRespond(trade.id, false, null, null);
                    // Both sides decline on timeout. Only the sender gets a message; null ends the
                    // trade without a toast.
                    EndTradeLocally(iSent ? "No answer to your trade request" : null);
                    return;
                }
            }
            else pendingSince = -1f;

            supabase.GetTrade(trade.id, fresh =>
            {
                // A null session means the row no longer exists; the trade ends without a toast.
                if (fresh == null) { EndTradeLocally(null); return; }

                bool statusChanged = fresh.status != trade.status;
                // A completion request with no answer after 15s counts as lost. Clearing
                // swapInFlight lets the check below send it again.
                if (swapInFlight && (Time.unscaledTime - swapStartedAt) > 15f)
                    swapInFlight = false;   // stuck request; allow a retry
                // The gift-limit block only holds while the trade stays accepted. Once the status
                // moves anywhere else, the block and its note are dropped, so a later re-accept
                // can complete.
                if (fresh.status != "accepted" && completeBlockedFor != null)
                {
                    completeBlockedFor = null;
                    BeanGiftNote = null;
                }

                trade = fresh;
                RefreshOffers();

                // The swap already happened on the server. ApplySwapResult refreshes progression
                // and inventory and then ends the trade.
                if (fresh.status == "completed") { TradeUpdated?.Invoke(); ApplySwapResult(); return; }
                if (fresh.status == "declined") { EndTradeLocally("Trade declined"); return; }
                if (fresh.status == "cancelled") { EndTradeLocally("Trade cancelled"); return; }

                // Completion is sent only when both sides have confirmed, no completion request is
                // running, and this trade id has not been refused by the gift limit. Both clients
                // can reach this point. When they race, the loser gets a "cannot be completed"
                // error, which only triggers another poll.
                if (fresh.status == "accepted" && !swapInFlight
                    && fresh.initiator_confirmed && fresh.target_confirmed
                    && completeBlockedFor != fresh.id)
                {
                    swapInFlight = true;
                    swapStartedAt = Time.unscaledTime;
                    supabase.CompleteTrade(fresh.id, completed =>
                    {
                        swapInFlight = false;
                        // False means an offered item could not be transferred. The trade stays
                        // open so both sides can re-offer.
                        if (!completed)
                        {
                            ShowToast("!", "Trade stalled",
                                "Something offered is no longer available. Please offer again.",
                                ErrorColor());
                            TradeUpdated?.Invoke();
                        }
                        // Poke the partner immediately so they pick up the
                        // completion now, not on their next slow poll.
                        if (completed) { PokeNow(); tradePoked = true; }
                    },
                    err =>
                    {
                        swapInFlight = false;
                        string shortErr = ShortError(err);
                        if (IsGiftLimit(shortErr))
                        {
                            BeanGiftNote = shortErr;
                            completeBlockedFor = fresh.id;   // stop retrying
                            TradeUpdated?.Invoke();
                        }
                        else if (shortErr.Contains("cannot be completed"))
                            tradePoked = true;   // confirms raced — poll again
                        else ShowToast("!", "Trade failed", shortErr, ErrorColor());
                    });
                }

                // Open and accepted trades fire TradeUpdated on every poll even without a status
                // change, so the partner's offers, beans and flags reach the panel.
                if (statusChanged || fresh.status == "open" || fresh.status == "accepted")
                    TradeUpdated?.Invoke();
                // TradeOpened fires only on the poll that sees the move into open. The responder
                // already set "open" locally in AcceptRequest, so on that side this does not fire
                // a second time.
                if (statusChanged && fresh.status == "open")
                    TradeOpened?.Invoke();
            },
            err => Debug.LogWarning($"[Trade] Trade poll failed: {err}"));
        }

        private void RefreshOffers()
        {
            if (trade == null || supabase == null) return;
            supabase.GetTradeItems(trade.id, items =>
            {
                // Offers are rebuilt from the server's list, replacing any optimistic local offer.
                // Items not owned by this user count as theirs.
                myOffer.Clear();
                theirOffer.Clear();
                // If the trade ended while the request was in flight, both offers stay empty.
                if (items != null && trade != null)
                {
                    foreach (var item in items)
                    {
                        if (item.owner_id == supabase.UserId) myOffer.Add(item);
                        else theirOffer.Add(item);
                    }
                }
                TradeUpdated?.Invoke();
            },
            null);
        }

        private void ApplySwapResult()
        {
            // A completed trade can change achievements, Beans and XP server-side.
            AchievementStore.Poke();
            NorsaVia.Progression.ProgressionManager.Instance?.RefreshFromServer();
            supabase.GetInventory(rows =>
            {
                // A partial/empty payload shouldn't be adopted.
                if (rows != null && rows.Length > 0) AdoptServerInventory(rows);

                // The trade may already be null if it ended during the inventory fetch; the name
                // is then empty.
                string otherName = trade != null
                    ? (trade.initiator_id == supabase.UserId ? trade.target_name : trade.initiator_name)
                    : "";
                EndTradeLocally($"Trade complete with {otherName}");
            },
            err =>
            {
                Debug.LogWarning($"[Trade] Post-trade inventory refresh failed: {err}");
                EndTradeLocally("Trade complete");
            });
        }

        private void EndTradeLocally(string message)
        {
            // Every per-trade field is reset here, including the gift-limit block and the pending
            // timer, so the next trade starts from defaults.
            trade = null;
            BeanGiftNote = null;
            completeBlockedFor = null;
            pendingSince = -1f;
            myOffer.Clear();
            theirOffer.Clear();
            swapInFlight = false;
            TradeEnded?.Invoke();
            if (!string.IsNullOrEmpty(message))
                ShowToast("bean", "Trade", message, CafeUI.AccentGreen);
        }

        // -------------------- Helpers --------------------

        private static void ShowToast(string icon, string title, string body, Color color)
        {
            var toast = FindFirstObjectByType<ToastNotificationUI>();
            if (toast != null) toast.ShowToast(icon, title, body, color);
            else Debug.Log($"[Trade] {title}: {body}");
        }

        private static Color ErrorColor() => new Color(0.75f, 0.25f, 0.2f);

        /// <summary>
        /// JSON errors are reduced to their "message" field; anything else is cut to 120
        /// characters. Example: a 300-character body keeps its first 120.
        /// </summary>
        private static string ShortError(string err)
        {
            if (string.IsNullOrEmpty(err)) return "";
            if (err.IndexOf('{') >= 0)
            {
                string msg = SupabaseClient.ExtractJsonValue(err, "message");
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
            return err.Length > 120 ? err.Substring(0, 120) : err;
        }
    }
}
