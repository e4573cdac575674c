// A small floating debug menu for swapping the whole UI's icon style on
// the fly, plus a few test helpers.
using System.Collections.Generic;
using NorsaVia.Furniture;
using NorsaVia.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    public class DebugMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Made on the first Toggle and then kept; later Toggles only show or hide its panel.
        /// </summary>
        private static DebugMenuUI instance;

        private GameObject panelGo;
        /// <summary>
        /// One entry per icon set, added in UIIcons.Sets order, so index i also points into
        /// UIIcons.SetLabels when Refresh relabels the rows.
        /// </summary>
        private readonly List<(string set, Button button, TextMeshProUGUI label)> rows = new List<(string, Button, TextMeshProUGUI)>();

        public static void Toggle()
        {
            if (instance == null)
            {
                // The menu is parented beside the bean shop UI so it lands in that canvas; without
                // a bean shop in the scene Toggle does nothing.
                BeanShopUI host = FindFirstObjectByType<BeanShopUI>();
                if (host == null) return;
                GameObject go = new GameObject("DebugMenuUI", typeof(RectTransform));
                go.transform.SetParent(host.transform.parent, false);
                CafeCanvasUI.StretchFill(go.GetComponent<RectTransform>());
                instance = go.AddComponent<DebugMenuUI>();
                instance.Build();
                // The first Toggle leaves the newly built panel showing; later ones flip it.
                return;
            }
            instance.panelGo.SetActive(!instance.panelGo.activeSelf);
            // Moved to the end of its siblings when shown so it draws above them.
            if (instance.panelGo.activeSelf) instance.transform.SetAsLastSibling();
        }

        private void Build()
        {
            // Panel height grows by 30 units per icon set on top of fixed section heights, so
            // three sets give 564.
            float pH = 70f + UIIcons.Sets.Length * 30f + 26f + 68f + 26f + 102f + 26f + 60f + 26f + 70f;
            (GameObject panel, Image _, RectTransform panelRt) = GlassKit.Panel(transform, "DebugPanel", 250f, pH, 44f, 0.5f, 16, null);
            panelGo = panel;
            panelRt.anchorMin = panelRt.anchorMax = new Vector2(1f, 1f);
            panelRt.pivot = new Vector2(1f, 1f);
            // Top-right anchor and pivot place the panel's top-right corner 14 units left of and 8
            // below the canvas corner.
            panelRt.anchoredPosition = new Vector2(-14f, -8f);

            // The close button only hides the panel; the next Toggle shows it again.
            GameObject header = GlassKit.Header(panel, "Debug", () => panelGo.SetActive(false), 44f).Item1;

            // Draggable by the header like the other floating panels, and
            // the position is remembered between runs.
            CafeCanvasUI.MakeDraggable(header, panelRt, "ui_pos_debug");
            RectTransform body = KitMain.Rect(panel.transform, "Body");
            KitMain.PinBand(body, 50f, 8f, 12f, 12f);
            CafeCanvasUI.AddVerticalLayout(body.gameObject, 0f, 0f, 0f, 0f, 4f);

            GlassKit.CapsLabel(body, "Icon style", 11f, null);
            for (int i = 0; i < UIIcons.Sets.Length; i++)
            {
                string set = UIIcons.Sets[i];
                (_, Button rowBtn, TextMeshProUGUI rowLabel) =
                    GlassKit.Btn(body, UIIcons.SetLabels[i], () => Choose(set), 'c', null, 26f, true, null);
                rows.Add((set, rowBtn, rowLabel));
            }

            // Beans and inventory.
            GlassKit.Spacer(body, 4f);
            GlassKit.CapsLabel(body, "Beans", 11f, null);
            GlassKit.Btn(body, "Get 10,000 beans", () => Beans(10000), 'c', null, 30f, true, null);
            GlassKit.Btn(body, "Set beans to 0", () =>
            {
                ProgressionManager p = ProgressionManager.Instance;
                // Subtracts the whole balance through the same delta path, skipped when the
                // balance is already zero or below.
                if (p != null && p.Beans > 0) Beans(-p.Beans);
            }, 'c', null, 30f, true, null);
            GlassKit.Spacer(body, 4f);
            GlassKit.CapsLabel(body, "Inventory", 11f, null);
            GlassKit.Btn(body, "Fill with everything", FillInventory, 'c', null, 30f, true, null);
            GlassKit.Btn(body, "Empty inventory", EmptyInventory, 'c', null, 30f, true, null);
            GlassKit.Btn(body, "Starter items only", StarterInventory, 'c', null, 30f, true, null);
            GlassKit.Spacer(body, 4f);
            // Fake players for the crowd test.
            GlassKit.CapsLabel(body, "Crowd test (only on this screen)", 11f, null);
            RectTransform crowd = KitMain.Rect(body, "CrowdRow");
            CafeCanvasUI.AddHorizontalLayout(crowd.gameObject, 4f, true, false);
            crowd.gameObject.AddComponent<LayoutElement>().preferredHeight = 32f;
            // Each button asks the crowd test for that many fake players, zero clearing them.
            foreach (int n in new[] { 0, 10, 30, 50, 100 })
            {
                int c = n;
                GlassKit.Btn(crowd, n.ToString(), () => NorsaVia.Testing.CrowdTest.Set(c), 'c', null, 32f, false, null);
            }
            fpsLabel = GlassKit.Label(body, "", 11.5f, GlassKit.Text, GlassKit.Weight.Regular);
            fpsLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            NorsaVia.Testing.CrowdTest.Ensure();

            // Live traffic readout, sampled every 10s.
            GlassKit.Spacer(body, 4f);
            GlassKit.CapsLabel(body, "Traffic (per minute)", 11f, null);
            trafficLabel = GlassKit.Label(body, "measuring...", 11.5f, GlassKit.Text, GlassKit.Weight.Regular);
            trafficLabel.textWrappingMode = TextWrappingModes.Normal;
            trafficLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 46f;

            // Marks the active icon set's row before the panel is first seen.
            Refresh();
        }

        private TextMeshProUGUI fpsLabel;

        // The crowd-test body count and how choppy the frames are right now.
        private void Update()
        {
            // The readout changes only while the panel is visible; TrafficTick runs every frame
            // and makes its own early-return checks.
            if (fpsLabel != null && panelGo.activeSelf)
                fpsLabel.text = "Fake players: " + NorsaVia.Testing.CrowdTest.Count +
                                "   " + Mathf.RoundToInt(NorsaVia.Testing.CrowdTest.Fps) + " frames/s   " +
                                "slowest frame " + Mathf.RoundToInt(NorsaVia.Testing.CrowdTest.WorstFrameMs) + " ms";
            TrafficTick();
        }

        // ----- Test helpers ------------------------------------------------

        /// <summary>Replace the whole inventory with one named bundle - so a
        /// test can set up "only three bean bags" without fighting leftovers.
        /// Mirrors the server's debug_set_inventory.</summary>
        private static void SetInventory(Dictionary<string, int> wanted)
        {
            InventoryManager inv = InventoryManager.Instance;
            NorsaVia.Network.SupabaseClient cloud =
                NorsaVia.Network.SupabaseClient.Instance;
            // Without an inventory nothing changes, locally or on the server.
            if (inv == null) return;

            // The local inventory is replaced first, so the change shows even when there is no
            // cloud client.
            inv.AdoptCounts(wanted);

            if (cloud == null) return;
            // The server call takes a list of ids and one shared count: only ids with a positive
            // count are sent, and p_count holds the count of the last such entry enumerated. For
            // {chair: 1, lamp: 1} the body is {"p_items":["chair","lamp"],"p_count":1}; an empty
            // bundle sends an empty list and 0.
            int common = 0;
            System.Text.StringBuilder items = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, int> kv in wanted)
                if (kv.Value > 0)
                {
                    common = kv.Value;
                    if (items.Length > 0) items.Append(',');
                    // Each id is JSON-escaped and quoted, with commas only between ids.
                    items.Append('"').Append(NorsaVia.Network.SupabaseClient.EscapeJson(kv.Key)).Append('"');
                }
            // The response is ignored.
            cloud.PostJson(cloud.SupabaseUrl + "/rest/v1/rpc/debug_set_inventory",
                "{\"p_items\":[" + items + "],\"p_count\":" + common + "}", _ => { }, null);
        }

        private static void FillInventory()
        {
            Dictionary<string, int> all = new Dictionary<string, int>();
            InventoryManager inv = InventoryManager.Instance;
            foreach (KeyValuePair<string, FurnitureData> kv in FurnitureCatalog.All)
            {
                // Items hidden from the shop are left out; the rest get at least five, so an owned
                // count of 12 stays 12 and 2 becomes 5.
                if (kv.Value.hiddenInShop) continue;
                // At least five of each, more if already owned.
                all[kv.Key] = Mathf.Max(5, inv != null ? inv.GetCount(kv.Key) : 0);
            }
            // Every record gets a count of 1, written after the furniture, so an id shared with
            // furniture would end up at 1.
            foreach (NorsaVia.Audio.RecordCatalog.Record r in NorsaVia.Audio.RecordCatalog.All) all[r.id] = 1;
            SetInventory(all);
            // The count is the number of distinct ids, furniture and records together.
            Say("Debug", "Inventory filled: " + all.Count + " different items");
        }

        private static void EmptyInventory()
        {
            SetInventory(new Dictionary<string, int>());
            Say("Debug", "Inventory emptied (placed furniture stays)");
        }

        /// <summary>Put a tester back at the start instead of with 400 items.</summary>
        private static void StarterInventory()
        {
            Dictionary<string, int> starter = new Dictionary<string, int>();
            foreach (string id in NorsaVia.Audio.RecordCatalog.StarterRecordIds) starter[id] = 1;
            // Fixed starter furniture ids, each added only if the catalog knows it.
            foreach (string id in new[] { "ccc_chair_bar", "ccc_table_tall", "ccc_sofa_olive", "ccc_plant_bush", "project_stand" })
                if (FurnitureCatalog.Get(id) != null) starter[id] = 1;
            SetInventory(starter);
            Say("Debug", "Inventory reset to a few starter items");
        }

        private TextMeshProUGUI trafficLabel;
        private float nextTraffic;
        /// <summary>
        /// Totals at the previous sample, used to turn the running totals into per-interval
        /// differences.
        /// </summary>
        private int lastReq, lastSent, lastRecv;

        private static void Say(string title, string sub)
        {
            ToastNotificationUI t = FindFirstObjectByType<ToastNotificationUI>();
            // Without a toast UI in the scene the message is dropped.
            if (t != null) t.ShowToast("bean", title, sub, GlassKit.Amber);
        }

        private static void Beans(int delta)
        {
            ProgressionManager p = ProgressionManager.Instance;
            if (p == null) return;
            p.DebugAdjustBeans(delta);
            // Positive deltas get a plus sign: 10000 shows "+10000 beans", -250 shows "-250
            // beans".
            Say("Debug", (delta > 0 ? "+" : "") + delta + " beans");
        }

        private void TrafficTick()
        {
            // Unscaled time keeps the 10-second rhythm when the game's time scale changes or
            // stops.
            if (trafficLabel == null || !panelGo.activeSelf || Time.unscaledTime < nextTraffic) return;
            nextTraffic = Time.unscaledTime + 10f;
            int req = NorsaVia.Network.SupabaseClient.RequestCount;
            int sent = NorsaVia.Network.RealtimeRoom.SentTotal;
            int recv = NorsaVia.Network.RealtimeRoom.ReceivedTotal;
            // Each sample spans 10 seconds, so differences are multiplied by 6: 25 requests since
            // the last sample read as 150 per minute.
            float perMin = 60f / 10f;
            NorsaVia.Network.MultiplayerManager mp = FindFirstObjectByType<NorsaVia.Network.MultiplayerManager>();
            trafficLabel.text =
                "Database requests: " + (int)((req - lastReq) * perMin) + "\n" +
                "Live sent: " + (int)((sent - lastSent) * perMin) + ", received: " + (int)((recv - lastRecv) * perMin) + "\n" +
                "Live channel: " + (mp != null && mp.IsLive ? "connected" : "off (old polling)");
            // The current totals become the baseline for the next sample.
            lastReq = req; lastSent = sent; lastRecv = recv;
        }

        private void Choose(string set)
        {
            // Switches the active set, then Refresh moves the "(on)" mark and the amber colour to
            // the chosen row.
            UIIcons.SetActiveSet(set);
            Refresh();
        }

        private void Refresh()
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // Rows match by set id; the label text comes from SetLabels at the same index.
                bool active = rows[i].set == UIIcons.ActiveSet;
                rows[i].label.text = UIIcons.SetLabels[i] + (active ? "  (on)" : "");
                rows[i].label.color = active ? GlassKit.Amber : GlassKit.Text;
            }
        }
    }
}
