using System;
using UnityEngine;
using NorsaVia.Furniture;
using NorsaVia.Network;

namespace NorsaVia.Pets
{
    // The pets a player OWNS (an inventory fact, stored in PlayerPrefs and mirrored to
    // Supabase) and their per-pet settings. Pet items derive from the inventory rather than
    // being stored a second time. None of it is gameplay: a pet only follows the player.
    public static class PetState
    {
        public static readonly string[] Kinds = { "dog", "cat", "hedgehog", "snake", "owl", "capybara" };
        public static readonly string[] KindLabels = { "Dog", "Cat", "Hedgehog", "Snake" };

        public static string ItemIdOf(string kind) { return "pet_" + kind; }
        public static bool IsPetItem(string itemId)
        {
            return itemId != null && itemId.StartsWith("pet_") && Array.IndexOf(Kinds, itemId.Substring(4)) >= 0;
        }
        public static string KindOfItem(string itemId) { return itemId.Substring(4); }

        // Pets can be owned more than once, so "hedgehog2" names the second hedgehog.
        // Every id is its own storage key, so when both a hedgehog and a
        // snake are owned "hedgehog2" and "snake2" must not share one: they would trade
        // their names, colours, positions and states. The kind is the leading letters and
        // the number what follows, so that is how an id is taken apart again.
        public static string KindOfId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            int i = id.Length;
            while (i > 0 && char.IsDigit(id[i - 1])) i--;
            return id.Substring(0, i);
        }

        public static int NumberOfId(string id)
        {
            string kind = KindOfId(id);
            return id != null && id.Length > kind.Length && int.TryParse(id.Substring(kind.Length), out int n) && n > 1 ? n : 1;
        }

        public static string IdOf(string kind, int n) { return n > 1 ? kind + n : kind; }

        public static bool IsKnownId(string id)
        {
            return Array.IndexOf(Kinds, KindOfId(id)) >= 0 && IdOf(KindOfId(id), NumberOfId(id)) == id;
        }

        // Every pet this player owns, as ids.
        public static System.Collections.Generic.List<string> Ids()
        {
            var list = new System.Collections.Generic.List<string>();
            var inv = InventoryManager.Instance;
            if (inv == null) return list;
            foreach (var kind in Kinds)
                for (int k = 1; k <= inv.GetCount(ItemIdOf(kind)); k++) list.Add(IdOf(kind, k));
            return list;
        }

        public static string[] ColoursOf(string kind)
        {
            switch (kind)
            {
                case "cat":      return new[] { "cream", "ginger", "grey", "black", "white", "chocolate" };
                case "hedgehog": return new[] { "brown", "sand", "grey", "dark", "snow", "rose" };
                case "snake":    return new[] { "green", "sand", "coral", "blue", "night", "snow" };
                case "capybara": return new[] { "classic", "chocolate", "golden", "ash", "snow" };
                case "owl":      return OwlColours;
                default:         return new[] { "golden", "chocolate", "ginger", "grey", "black", "snow" };
            }
        }

        // ----------------------- sound ------------------------

        public static bool Muted
        {
            get { return PlayerPrefs.GetInt("pets_muted", 0) == 1; }
            set { PlayerPrefs.SetInt("pets_muted", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public static string Sound(string kind)
        {
            switch (kind)
            {
                case "cat":      return "Miau!";
                case "hedgehog": return "Snff snff";
                case "snake":    return "Sssss!";
                case "owl":      return "Hoo-hoo!";
                case "capybara": return "Mmm.";
                default:         return "Wuff!";
            }
        }

        public static string DefaultName(string kind)
        {
            switch (kind)
            {
                case "cat":      return "Mimi";
                case "hedgehog": return "Pico";
                case "snake":    return "Noodle";
                case "owl":      return "Hootie";
                case "capybara": return "Mochi";
                default:         return "Buddy";
            }
        }

        public static string Label(string c) { return string.IsNullOrEmpty(c) ? "" : char.ToUpper(c[0]) + c.Substring(1); }

        public static bool Owns(string k) { var inv = InventoryManager.Instance; return inv != null && IsKnownId(k) && inv.GetCount(ItemIdOf(KindOfId(k))) >= NumberOfId(k); }

        // The current pet is stored under the whole id, not just the kind: with a second
        // hedgehog owned, "hedgehog" would show the settings of "hedgehog2". The old
        // kind-only key still counts for a pet placed before the id existed.
        public static string Kind
        {
            get
            {
                string stored = PlayerPrefs.GetString("pet_kind", "dog");
                if (Owns(stored)) return stored;
                var ids = Ids();
                return ids.Count > 0 ? ids[0] : stored;
            }
        }
        public static void SetKind(string kind)
        {
            if (!IsKnownId(kind)) return;
            foreach (var c in Kinds)
                if (!PlayerPrefs.HasKey("pet_out_" + c)) PlayerPrefs.SetInt("pet_out_" + c, LegacyOut(c) ? 1 : 0);
            PlayerPrefs.SetString("pet_kind", kind); Save();
        }

        // the out-state records migrate from the old single-pet key before the chosen pet
        // changes, so nobody's pet goes home on an update
        static bool LegacyOut(string k) { return PlayerPrefs.GetInt("pet_out", 0) == 1 && PlayerPrefs.GetString("pet_kind", "dog") == k; }
        public static bool IsOut(string k) { return Owns(k) && !Stays(k) && PlayerPrefs.GetInt("pet_out_" + k, LegacyOut(k) ? 1 : 0) == 1; }
        public static bool Follows(string k) { return PlayerPrefs.GetString("pet_mode_" + k, PlayerPrefs.GetString("pet_mode", "follow")) == "follow"; }

        public static event Action Changed;
        public static event Action StaysChanged;     // a stayer was claimed, refused or freed elsewhere

        public static bool Owned { get { return Ids().Count > 0; } }

        // ----------------------- stays ------------------------
        // A stayer stays in ONE room, placed by its owner.
        public static bool Stays(string k) { return StayRoom(k).Length > 0; }
        public static string StayRoom(string k) { return Owns(k) ? PlayerPrefs.GetString("pet_stay_" + k, "") : ""; }
        public static string StayRoomName(string k) { return PlayerPrefs.GetString("pet_stayname_" + k, "a room"); }

        public static string DefaultNameOf(string k) { return DefaultName(KindOfId(k)) + (NumberOfId(k) > 1 ? " " + NumberOfId(k) : ""); }

        public static string NameOf(string k) { return PlayerPrefs.GetString("pet_name_" + k, k == "dog" ? PlayerPrefs.GetString("pet_name", "Buddy") : DefaultNameOf(k)); }
        public static string ColourOf(string k)
        {
            var cols = ColoursOf(KindOfId(k));
            string c = PlayerPrefs.GetString("pet_colour_" + k, k == "dog" ? PlayerPrefs.GetString("pet_colour", "golden") : "");
            // the second pet of a kind wears a different colour so the pair read apart on site
            return Array.IndexOf(cols, c) < 0 ? cols[(NumberOfId(k) - 1) % cols.Length] : c;
        }

        // Each pet's home spot, kept here rather than in the scene so it survives a scene reload and so a pet's state can be read without finding it.
        static readonly System.Collections.Generic.Dictionary<string, Vector2> homes = new System.Collections.Generic.Dictionary<string, Vector2>();
        public static Vector2 HomeOf(string k)
        {
            if (homes.TryGetValue(k, out Vector2 h)) return h;
            return new Vector2(PlayerPrefs.GetFloat("pet_homex_" + k, 0f), PlayerPrefs.GetFloat("pet_homey_" + k, 0f));
        }
        static void SetHome(string k, Vector3 at) { homes[k] = new Vector2(at.x, at.z); PlayerPrefs.SetFloat("pet_homex_" + k, at.x); PlayerPrefs.SetFloat("pet_homey_" + k, at.z); }

        // the current pet, for AppUI and anything that deals in one at a time
        public static bool Out { get { return IsOut(Kind); } }
        public static bool Following { get { return Follows(Kind); } }
        public static string Name { get { return NameOf(Kind); } }
        public static string Colour { get { return ColourOf(Kind); } }

        static string Clean(string v)
        {
            // used inside a field of the snapshot, so none of the separators may appear
            return (v ?? "").Replace("|", "").Replace(";", "").Replace("\\", "").Replace("\"", "");
        }

        public static void LetOut(string k, Vector3 at)
        {
            EndStay(k);     // a stayer returns from its room here, the same step as others
            PlayerPrefs.SetInt("pet_out_" + k, 1);
            SetFollow(k, true, at);
        }

        public static void PickUp(string k)
        {
            EndStay(k);     // picking a stayer up is how it is brought home
            PlayerPrefs.SetInt("pet_out_" + k, 0);
            Save();
        }
        public static void SetFollow(string k, bool follow, Vector3 at)
        {
            if (Stays(k)) { EndStay(k); PlayerPrefs.SetInt("pet_out_" + k, 1); }
            PlayerPrefs.SetString("pet_mode_" + k, follow ? "follow" : "explore");
            SetHome(k, at); Save();
        }
        public static void SetName(string k, string name)
        {
            name = Clean(name).Trim();
            if (name.Length == 0) name = DefaultNameOf(k);
            if (name.Length > 16) name = name.Substring(0, 16);
            PlayerPrefs.SetString("pet_name_" + k, name); Save();
            if (Stays(k)) WriteStay(k, null);
        }
        public static void SetColour(string k, string c)
        {
            PlayerPrefs.SetString("pet_colour_" + k, c); Save();
            if (Stays(k)) WriteStay(k, null);
        }

        // Puts a pet somewhere and has it stay. A pet can only be left in YOUR room.
        // It answers "That does not work right now." rather than crash when there is no
        // room to claim or nobody is signed in.
        public static string StayHere(string k, Vector3 at)
        {
            var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            var fp = UnityEngine.Object.FindFirstObjectByType<NorsaVia.Furniture.FurniturePlacement>();
            var supa = NorsaVia.Network.SupabaseClient.Instance;
            if (gm == null || gm.CurrentRoomData == null || supa == null || !supa.IsAuthenticated) return "That does not work right now.";
            if (fp != null && !fp.CanEditRoom) return "Pets can only stay in your own rooms.";
            SetHome(k, at);
            PlayerPrefs.SetString("pet_stay_" + k, gm.CurrentRoomData.id);
            PlayerPrefs.SetString("pet_stayname_" + k, gm.CurrentRoomData.name ?? "a room");
            PlayerPrefs.SetInt("pet_out_" + k, 0);
            Save();
            WriteStay(k, at);
            return null;
        }

        // kind travels with the claim so the server knows whose pet each one is
        static void WriteStay(string k, Vector3? at)
        {
            var supa = NorsaVia.Network.SupabaseClient.Instance;
            if (supa == null || !supa.IsAuthenticated || !Stays(k)) return;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            string json = "{\"owner_id\":\"" + Clean(supa.UserId) + "\",\"kind\":\"" + k +
                "\",\"room_id\":\"" + Clean(StayRoom(k)) +
                "\",\"name\":\"" + Clean(NameOf(k)) +
                "\",\"colour\":\"" + Clean(ColourOf(k)) + "\"" +
                (at.HasValue ? ",\"home_x\":" + at.Value.x.ToString("0.##", ci) + ",\"home_y\":" + at.Value.z.ToString("0.##", ci) : "") + "}";
            // The server may refuse the claim; the pet then comes back out.
            supa.UpsertJson(supa.SupabaseUrl + "/rest/v1/room_pets?on_conflict=owner_id,kind", json, delegate(string r) { if (StaysChanged != null) StaysChanged(); }, delegate(string b)
            {
                PlayerPrefs.DeleteKey("pet_stay_" + k);
                PlayerPrefs.SetInt("pet_out_" + k, 1);
                Save();
            });
        }

        static void EndStay(string k)
        {
            if (!Stays(k)) return;
            PlayerPrefs.DeleteKey("pet_stay_" + k);
            var supa = NorsaVia.Network.SupabaseClient.Instance;
            if (supa == null || !supa.IsAuthenticated) return;
            supa.DeleteRaw(supa.SupabaseUrl + "/rest/v1/room_pets?owner_id=eq." + supa.UserId + "&kind=eq." + k,
                delegate { if (StaysChanged != null) StaysChanged(); });
        }

        // ----------------------- account sync -----------------------

        static void Save()
        {
            PlayerPrefs.Save();
            if (Changed != null) Changed();
            SaveToAccount();
        }

        static void SaveToAccount()
        {
            var supa = NorsaVia.Network.SupabaseClient.Instance;
            if (supa == null || !supa.IsAuthenticated || !Owned) return;     // never wipe the row for an unsigned-in or pet-less player
            // one row per owned pet
            var sb = new System.Text.StringBuilder("[");
            foreach (var k in Ids())
            {
                if (sb.Length > 1) sb.Append(',');
                sb.Append("{\"user_id\":\"" + Clean(supa.UserId) +
                    "\",\"name\":\"" + Clean(NameOf(k)) +
                    "\",\"colour\":\"" + Clean(ColourOf(k)) +
                    "\",\"kind\":\"" + k + "\",\"follow\":" + (Follows(k) ? "true" : "false") +
                    ",\"is_out\":" + (IsOut(k) ? "true" : "false") + "}");
            }
            sb.Append(']');
            supa.UpsertJson(supa.SupabaseUrl + "/rest/v1/player_pets?on_conflict=user_id,kind", sb.ToString(), null, null);
        }

        // A pet can be given away as well as sold back, and both of those write the inventory
        // rather than going through the shop. The pet has to go with it, or Ids() keeps
        // showing it (it comes from the inventory) and its sprite stays in the room.
        static bool releaseHooked;
        static void HookRelease()
        {
            if (releaseHooked) return;
            releaseHooked = true;
            InventoryManager.InventoryChanged += ReleaseUnowned;
        }
        // every pet owned this session, as one string; ReleaseUnowned compares it so it
        // only queries the database when the SET of pets actually changed rather than on
        // every inventory write of any item.
        static string releasedFor = null;
        static void ReleaseUnowned()
        {
            var supa = SupabaseClient.Instance;
            var inv = InventoryManager.Instance;
            if (supa == null || !supa.IsAuthenticated || inv == null || !inv.FromServer) return;
            string shown = supa.UserId + ":" + string.Join(",", Ids());
            if (shown == releasedFor) return;
            releasedFor = shown;
            supa.GetRaw(supa.SupabaseUrl + "/rest/v1/room_pets?owner_id=eq." + supa.UserId + "&select=kind,room_id,home_x,home_y", delegate(string json)
            {
                StayList list = null;
                try { list = UnityEngine.JsonUtility.FromJson<StayList>("{\"items\":" + json + "}"); } catch (System.Exception) { list = null; }
                if (list == null || list.items == null) return;
                foreach (var s in list.items)
                {
                    if (string.IsNullOrEmpty(s.kind) || Owns(s.kind)) continue;
                    // one given or sold away still has a stayer in the database, and the
                    // owner was still drawing it. Match on the owner too, so this cannot
                    // free somebody else's pet.
                    string k = s.kind;
                    PlayerPrefs.DeleteKey("pet_stay_" + k);
                    PlayerPrefs.SetInt("pet_out_" + k, 0);
                    PlayerPrefs.Save();
                    supa.DeleteRaw(supa.SupabaseUrl + "/rest/v1/room_pets?owner_id=eq." + supa.UserId + "&kind=eq." + Uri.EscapeDataString(k),
                        delegate { if (StaysChanged != null) StaysChanged(); });
                }
            }, null);
        }

        static string loadedFor;

        public static void LoadFromAccount()
        {
            HookRelease();
            ReleaseUnowned();
            var supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsAuthenticated || loadedFor == supa.UserId) return;
            loadedFor = supa.UserId;
            // every pet the player owns gets its own settings back, so a pet bought on one
            // device is not left at the defaults on the next
            supa.GetRaw(supa.SupabaseUrl + "/rest/v1/player_pets?user_id=eq." + supa.UserId + "&select=*", delegate(string rowsJson)
            {
                RowList list = null;
                try { list = UnityEngine.JsonUtility.FromJson<RowList>("{\"items\":" + rowsJson + "}"); } catch (System.Exception) { list = null; }
                if (list == null || list.items == null || list.items.Length == 0)
                {
                    SaveToAccount();   // first sign-in on a device that already owns pets
                    return;
                }
                foreach (var row in list.items)
                {
                    // a row with an unknown kind falls back to the dog's keys
                    string kind = IsKnownId(row.kind) ? row.kind : "dog";
                    PlayerPrefs.SetString("pet_name_" + kind, string.IsNullOrEmpty(row.name) ? DefaultNameOf(kind) : row.name);
                    if (System.Array.IndexOf(ColoursOf(KindOfId(kind)), row.colour) >= 0) PlayerPrefs.SetString("pet_colour_" + kind, row.colour);
                    PlayerPrefs.SetString("pet_mode_" + kind, row.follow ? "follow" : "explore");
                    PlayerPrefs.SetInt("pet_out_" + kind, row.is_out ? 1 : 0);
                }
                PlayerPrefs.Save();
                if (Changed != null) Changed();
            },
            delegate(string b) { loadedFor = null; });
            supa.GetRaw(supa.SupabaseUrl + "/rest/v1/room_pets?owner_id=eq." + supa.UserId + "&select=kind,room_id,home_x,home_y", delegate(string json)
            {
                StayList list = null;
                try { list = UnityEngine.JsonUtility.FromJson<StayList>("{\"items\":" + json + "}"); } catch (System.Exception) { list = null; }
                if (list == null || list.items == null) return;
                foreach (var k in Ids())
                {
                    StayRow found = null;
                    foreach (var s in list.items) if (s.kind == k) found = s;
                    if (found != null)
                    {
                        PlayerPrefs.SetString("pet_stay_" + k, found.room_id);
                        homes[k] = new Vector2(found.home_x, found.home_y);
                    }
                    else PlayerPrefs.DeleteKey("pet_stay_" + k);
                }
                PlayerPrefs.Save();
                if (Changed != null) Changed();
            }, null);
        }

        // ----------------------- snapshot in multiplayer -----------------------

        [Serializable] class Row { public string user_id; public string name; public string colour; public string kind; public bool follow; public bool is_out; }
        [Serializable] class RowList { public Row[] items; }
        [Serializable] class StayRow { public string kind; public string room_id; public float home_x; public float home_y; }
        [Serializable] class StayList { public StayRow[] items; }

        // Only isOut pets travel: a pet left at home is not "visible nearby".
        public static string FieldOf(string kind, string colour, bool follow, float hx, float hy, string name)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            return kind + "|" + colour + "|" + (follow ? "follow" : "explore") + "|" +
                   hx.ToString("0.##", ci) + "|" + hy.ToString("0.##", ci) + "|" + Clean(name);
        }
        public static string Field()
        {
            // Every pet out, not only the chosen one: a visitor has to be able to see them.
            var sb = new System.Text.StringBuilder();
            foreach (var k in Ids())
            {
                if (!IsOut(k)) continue;
                if (sb.Length > 0) sb.Append(';');
                var h = HomeOf(k);
                sb.Append(FieldOf(k, ColourOf(k), Follows(k), h.x, h.y, NameOf(k)));
            }
            return sb.ToString();
        }

        public struct Info { public string id; public string kind; public string colour; public string name; public bool follow; public Vector3 home; }

        public static bool TryParse(string field, out Info info)
        {
            info = default(Info);
            if (string.IsNullOrEmpty(field)) return false;
            string[] parts = field.Split('|');
            if (parts.Length < 6) return false;
            if (!IsKnownId(parts[0])) return false;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            float.TryParse(parts[3], System.Globalization.NumberStyles.Float, ci, out float hx);
            float.TryParse(parts[4], System.Globalization.NumberStyles.Float, ci, out float hz);
            info = new Info { id = parts[0], kind = KindOfId(parts[0]), colour = parts[1], follow = parts[2] == "follow",
                              home = new Vector3(hx, 0f, hz), name = parts[5] };
            return true;
        }

        static readonly string[] OwlColours = { "brown", "tawny", "snow", "grey", "night" };
    }
}
