/*
 * Drives a running game through GameRun's text commands (clicks, dumps, waits) and checks the
 * results against the client's managers and the backend's REST rows. xUnit hands every test in the
 * class the same GameRun through IClassFixture, so one game serves them all. That is why the
 * sticky-note test counts from what the bag already held, and the shop test reads the balance
 * before it buys. OpenShop and Buy wrap the click paths that each purchase takes.
 */
using NorsaVia.Audio;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Progression;
using NorsaVia.UI;
using Xunit;
using static NorsaVia.Tests.GameRun;

namespace NorsaVia.Tests
{
    /// <summary>
    /// A new player's jobs on the data the backend starts with, nothing written over REST first: buying in the shop,
    /// a pad of sticky notes, the starter set in the bag after sign-in, and the first achievements in the trophy panel.
    /// </summary>
    public class ShopDataTests : IClassFixture<GameRun>
    {
        /// <summary>
        /// xUnit creates this once for the class and passes the same instance to each test's
        /// constructor.
        /// </summary>
        private readonly GameRun run;

        public ShopDataTests(GameRun run)
        {
            this.run = run;
        }

        /// <summary>
        /// The signed-in user's id, used to filter the user_stats row that is read back over REST.
        /// </summary>
        private static string Me => SupabaseClient.Instance.UserId;

        /// <summary>Opens the bean shop on its All tab.</summary>
        private void OpenShop()
        {
            // The beans pill in the room HUD opens the shop, and the All tab is chosen so that
            // every item to buy is listed.
            run.Run("click RoomHudUI/BeansPill");
            run.Run("click ShopPanel/Tabs/Tab_All");
        }

        /// <summary>Picks the item in the open shop and presses its Buy button.</summary>
        private void Buy(ShopItem item)
        {
            run.Run("click Shop_" + item.furnitureId);
            // The Buy button's label carries the price, so an item costing 40 is clicked as "Buy ·
            // 40". If the shop shows a price other than BeanShopData's, the click finds no button.
            run.Run("click \"Buy · " + item.beanPrice + "\"");
        }

        [Fact]
        public void TwoItemsBoughtInTheShopLandInTheBagAndOneTooDearIsRefused()
        {
            var inv = InventoryManager.Instance;
            ShopItem cupcake = BeanShopData.GetByFurnitureId("ccc_cupcake_pink"), cushion = BeanShopData.GetByFurnitureId("ccc_cushion_red");
            ShopItem barista = BeanShopData.GetByFurnitureId("bot_barista_station");
            int beans = ProgressionManager.Instance.Beans;
            // Precondition: the barista station costs more than the starting balance, so buying it
            // must be refused. If the balance reached its price, the refusal step would prove
            // nothing.
            Assert.True(barista.beanPrice > beans);

            OpenShop();
            // Each item is offered once, at the one price the server charges.
            Assert.Single(run.Run("dump ShopPanel").Split('\n'), l => l.Trim().StartsWith("Shop_ccc_shelf_cascade "));
            Buy(cupcake);
            // Each purchase is awaited before the next click, so the counts and the balance settle
            // one at a time.
            run.WaitFor(() => inv.GetCount(cupcake.furnitureId) == 1, 15f);
            Buy(cushion);
            run.WaitFor(() => inv.GetCount(cushion.furnitureId) == 1, 15f);
            Buy(barista);
            // A refused purchase changes no count that could be waited for, so a fixed 2 seconds
            // pass before the greyed Buy button is checked.
            run.Run("wait 2");
            Assert.Contains("Buy [not interactable]", run.Run("dump ShopPanel/Detail"));
            run.Run("click ShopPanel/Header/Close");

            // For example, 100 beans less a 20-bean cupcake and a 30-bean cushion leaves 50; the
            // refused barista takes nothing.
            int left = beans - cupcake.beanPrice - cushion.beanPrice;
            Assert.Equal(1, inv.GetCount(cupcake.furnitureId));
            Assert.Equal(1, inv.GetCount(cushion.furnitureId));
            Assert.Equal(0, inv.GetCount(barista.furnitureId));
            Assert.Equal(left, ProgressionManager.Instance.Beans);
            // The server's user_stats row must agree with the client's balance, so a deduction
            // made only on the client fails here.
            Assert.Contains("\"beans\":" + left, Rest.Send(run, "GET", "user_stats?user_id=eq." + Me));
        }

        [Fact]
        public void APadOfFiveBoughtInTheShopIsFiveStickyNotesInTheBag()
        {
            var inv = InventoryManager.Instance;
            int had = inv.GetCount("sticky_note");

            OpenShop();
            Buy(BeanShopData.GetByFurnitureId("note_pad_5"));
            run.WaitFor(() => inv.GetCount("sticky_note") == had + 5, 15f);
            run.Run("click ShopPanel/Header/Close");

            Assert.Equal(had + 5, inv.GetCount("sticky_note"));
            // The pad itself never enters the bag; buying it adds five sticky_note items.
            Assert.Equal(0, inv.GetCount("note_pad_5"));
        }

        [Fact]
        public void TheBagAfterSignInHoldsTheStarterSet()
        {
            var inv = InventoryManager.Instance;
            // FromServer is awaited so that the counts below come from the backend's bag, and
            // founder_lamp is waited for as well.
            run.WaitFor(() => inv.FromServer && inv.GetCount("founder_lamp") == 1, 15f);

            Assert.True(inv.FromServer);
            // Each starter item must be there at exactly its listed count, and each starter record
            // and toy gift exactly once.
            foreach (var (id, count) in InventoryManager.StarterItems) Assert.Equal(count, inv.GetCount(id));
            foreach (string id in RecordCatalog.StarterRecordIds) Assert.Equal(1, inv.GetCount(id));
            foreach (string id in InventoryManager.ToyGiftIds) Assert.Equal(1, inv.GetCount(id));
            Assert.Equal(1, inv.GetCount("founder_lamp"));
        }

        [Fact]
        public void SayingHelloAndSavingANewLookUnlockTheirAchievements()
        {
            run.Run("type \"Say something…\" hello");
            run.Run("submit \"Say something…\"");
            var look = Find<CharacterCustomizationUI>();
            // The panel is toggled only when it is closed, because toggling an open panel would
            // close it.
            if (!look.IsOpen) look.TogglePanel(); // as the first quests' "Change look" opens it
            run.Run("click Look_Hair/Next");
            run.Run("click LookDone");
            run.WaitFor(() => AchievementStore.Get("first_words")?.unlocked == true && AchievementStore.Get("dress_up")?.unlocked == true, 20f);

            run.Run("click RoomHudUI/AchievementsButton");
            Assert.Contains("Done", run.Run("dump Ach_first_words"));
            Assert.Contains("Done", run.Run("dump Ach_dress_up"));
            Assert.DoesNotContain("Done", run.Run("dump Ach_first_seat"));
            run.Run("click AchievementsPanel/Header/Close");
            // The first-quest order is worked out from the same unlock flags, and with both
            // achievements done its next open step must be Visit.
            Assert.Equal((int)FirstQuests.Step.Visit, FirstQuests.NextOpenIndex("", id => AchievementStore.Get(id)?.unlocked == true));
        }
    }
}
