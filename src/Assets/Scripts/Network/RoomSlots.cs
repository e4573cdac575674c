/*
 * Tracks how many room slots the player owns, how many they may have and what one costs, filled
 * from the my_room_slots call. Callers read this state to decide whether another room needs a
 * purchase.
 */
using UnityEngine;

namespace NorsaVia.Network
{
    public static class RoomSlots
    {
        [System.Serializable]
        class Reply
        {
            public int owned;
            public int allowed;
            public int price;
            public bool exempt;
        }

        public const int DefaultPrice = 300;
        public const string ItemId = "room_slot";

        public static bool Known { get; private set; }
        public static int Owned { get; private set; }
        public static int Allowed { get; private set; }
        public static int Price { get; private set; } = DefaultPrice;
        public static bool Exempt { get; private set; }
        /// <summary>
        /// Stays false until a valid reply has arrived, so an unknown state never asks for a
        /// purchase.
        /// </summary>
        public static bool NeedsPurchase { get { return Known && !Exempt && Owned >= Allowed; } }

        public static void Parse(string json)
        {
            Reply r = null;
            try { r = JsonUtility.FromJson<Reply>(json); } catch (System.Exception) { }
            // A reply that fails to parse, or whose allowed is zero or less, is ignored and
            // earlier values stay; a price of zero or less falls back to 300.
            if (r == null || r.allowed <= 0) return;
            Owned = r.owned;
            Allowed = r.allowed;
            Exempt = r.exempt;
            Price = r.price > 0 ? r.price : DefaultPrice;
            Known = true;
        }

        public static void Refresh(System.Action onDone = null)
        {
            SupabaseClient c = SupabaseClient.Instance;
            if (c == null || !c.IsConfigured) { if (onDone != null) onDone(); return; }
            c.CallBeanRpc("my_room_slots", "{}",
                (json) => { Parse(json); if (onDone != null) onDone(); },
                (err) => { Debug.LogWarning("[RoomSlots] " + err); if (onDone != null) onDone(); });
        }

        /// <summary>A slot was just bought, so capacity is known to have grown by one.</summary>
        public static void NoteBought()
        {
            if (Known) Allowed += 1;
        }
    }
}
