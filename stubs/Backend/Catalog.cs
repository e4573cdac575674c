// Stand-in for the data the site's database starts with, taken from the game's own lists: the shop's
// catalogue, the achievements, a new account's starter set, the records' tracks; and the table triggers that count achievements.
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorsaVia.Audio;
using NorsaVia.Character;
using NorsaVia.Furniture;
using NorsaVia.Progression;
using NorsaVia.UI;
using UnityEngine;

namespace Backend
{
    /// <summary>The site's catalogues, read from the game, and the triggers over them.</summary>
    public static class Catalog
    {
        /// <summary>The keys the game sends to achievement_event besides "sit" (first_seat's key), with what each stands for.</summary>
        private static readonly (string key, string description)[] EventAchievements =
        {
            ("photo", "Take a photo"), ("teleport", "Use a teleporter"), ("guide", "Open the guide"), ("fortune_read", "Read a fortune"),
        };

        /// <summary>Fill the shop's catalogue (every item BeanShopData sells, every record, at the game's price;
        /// an item listed twice keeps its first price, as the game shows it) and the achievements.</summary>
        public static void Fill(Db db)
        {
            var offers = BeanShopData.ShopItems.Concat(BeanShopData.AchievementItems).Select(i => (i.furnitureId, i.beanPrice))
                .Concat(RecordCatalog.All.Select(r => (r.id, r.beanPrice)));
            foreach (var (id, price) in offers)
                if (db.First("shop_items", ("item_id", id)) == null)
                    db.Insert("shop_items", new JsonObject { ["item_id"] = id, ["price"] = price });

            int sort = 0;
            foreach (var q in FirstQuests.Quests.Where(q => q.Achievement != null))
                Achievement(db, q.Achievement, q.Step == FirstQuests.Step.Sit ? "sit" : q.Achievement, q.Title, ++sort);
            foreach (var (key, description) in EventAchievements)
                Achievement(db, key, key, description, ++sort);
        }

        /// <summary>A first-time achievement: unlocked by one count of its key, in "First steps", titled from its id.</summary>
        private static void Achievement(Db db, string id, string key, string description, int sort)
        {
            string title = char.ToUpperInvariant(id[0]) + id.Substring(1).Replace('_', ' ');
            db.Insert("achievements", new JsonObject
            {
                ["id"] = id, ["key"] = key, ["title"] = title, ["description"] = description, ["category"] = "First steps",
                ["beans"] = 0, ["threshold"] = 1, ["sort"] = sort, ["secret"] = false,
            });
        }

        /// <summary>A new account's starter set, the one the game's bag starts with, waiting as grants to be claimed.</summary>
        public static void GrantStarterSet(Db db, string uid)
        {
            var items = InventoryManager.StarterItems
                .Concat(RecordCatalog.StarterRecordIds.Concat(InventoryManager.ToyGiftIds).Select(id => (id, 1)));
            foreach (var (id, count) in items)
                db.Insert("inventory_grants", new JsonObject { ["user_id"] = uid, ["item_id"] = id, ["count"] = count });
        }

        /// <summary>One more count of an achievement key for a player.</summary>
        public static void Count(Db db, string uid, string key)
        {
            var row = db.First("achievement_progress", ("user_id", uid), ("key", key))
                      ?? db.Insert("achievement_progress", new JsonObject { ["user_id"] = uid, ["key"] = key, ["count"] = 0 });
            row["count"] = Db.Num(row["count"]) + 1;
        }

        /// <summary>The triggers after a row is stored (<paramref name="before"/> is null for a new row): a player's own
        /// chat line counts first_words; a look saved over an earlier, different one counts dress_up, and so does one saved
        /// over none unless it is the game's default look or the one the game deals the player and publishes at the first
        /// sign-in (<c>CharacterCustomization.SeededRandom</c> of the user id).</summary>
        public static void Stored(Db db, string table, JsonObject before, JsonObject row)
        {
            string uid = Db.Text(row["user_id"]);
            if (uid == null) return;
            if (table == "chat_messages" && row["is_keeper"]?.GetValueKind() != JsonValueKind.True)
                Count(db, uid, "first_words");
            string look = Db.Text(row["outfit"]), earlier = Db.Text(before?["outfit"]);
            if (table != "player_profiles" || look == null || look == earlier) return;
            if (earlier != null || (look != JsonUtility.ToJson(CharacterCustomization.Default())
                                    && look != JsonUtility.ToJson(CharacterCustomization.SeededRandom(uid))))
                Count(db, uid, "dress_up");
        }

        /// <summary>The records' tracks the public "records" bucket starts with: a blank placeholder for each record,
        /// twenty seconds of silence as a WAV, under the name the game downloads (records/&lt;id&gt;.ogg).</summary>
        public static void FillTracks(Storage storage)
        {
            const int rate = 8000, seconds = 20, bytes = rate * 2 * seconds;
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + bytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(bytes); w.Write(new byte[bytes]);
            byte[] track = wav.ToArray();
            foreach (var record in RecordCatalog.All)
                storage.Put("records/" + record.id + ".ogg", track, "audio/wav");
        }
    }
}
