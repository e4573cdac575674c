/*
 * A developer panel, toggled with B, for placing test furniture and hand-tuning each item's model
 * offset and scale. Update handles the toggle, reports the panel area to WindowInputGate, turns
 * tuner-mode clicks into a selection with ray-versus-bounds tests, and writes the tuner values
 * onto the selected item's first child every frame. OnGUI draws the panel with IMGUI and edits the
 * shared directPos/directScale buffer through DrawTunableValue. Tuned values go into the static
 * SavedTuning table, keyed by furniture id and rotation, which ApplyTuning reads when furniture is
 * instantiated.
 */
using System.Collections.Generic;
using UnityEngine;
using NorsaVia.Furniture;
using NorsaVia.Room;
using NorsaVia.UI;
using NorsaVia.Player;

namespace NorsaVia.Testing
{
    /// <summary>
    /// Developer tool for rapid furniture placement and testing.
    /// Toggle with B key.
    /// </summary>
    public class BuilderModeUI : MonoBehaviour
    {
        /// <summary>
        /// Read by both Update and OnGUI. Closing the panel in Update also releases the player
        /// input block, leaves tuner mode and drops the selection.
        /// </summary>
        private bool isOpen = false;
        private Vector2 scrollPos;
        private string lastLog = "";
        /// <summary>
        /// Set only by a tuner-mode click in Update. While it is non-null, Update copies
        /// directPos/directScale onto its first child every frame.
        /// </summary>
        private FurnitureObject selectedFurniture;
        /// <summary>
        /// The edit buffer behind the tuner sliders. It is pre-filled from the model's local
        /// transform when an item is selected, so that selecting an item does not move it.
        /// </summary>
        private Vector3 directPos = Vector3.zero;
        private Vector3 directScale = Vector3.one;
        /// <summary>
        /// Holds the text-field contents keyed by label, such as "Pos X". Every selected item
        /// reuses the same six entries, and DrawTunableValue resyncs them from the current value.
        /// </summary>
        private Dictionary<string, string> inputFields = new Dictionary<string, string>();
        private bool tunerMode;
        private bool guiHasFocus;

        // Saved tuning overrides: key = "furnitureId_rotation", value = (localPos, localScale)
        public static readonly Dictionary<string, (Vector3 pos, Vector3 scale)> SavedTuning =
            new Dictionary<string, (Vector3, Vector3)>
        {
            {"ccc_bar_single_0", (new Vector3(-0.022f, 0, 0.039f), new Vector3(1.202f, 1, 1.498f))},
            {"ccc_bar_single_1", (new Vector3(-0.927f, 0, -0.057f), new Vector3(1.464f, 1, 1.201f))},
            {"ccc_bar_single_2", (new Vector3(-0.831f, 0, 0.848f), new Vector3(1.190f, 1, 1.439f))},
            {"ccc_bar_single_3", (new Vector3(-0.117f, 0, 0.801f), new Vector3(1.476f, 1, 1.213f))},
            {"ccc_bar_straight_1", (new Vector3(0, 0, 0), new Vector3(1.089f, 1, 1.189f))},
            {"ccc_bar_straight_2", (new Vector3(-0.048f, 0, 0.953f), new Vector3(1.172f, 1, 1.510f))},
            {"ccc_bar_corner_0", (new Vector3(0, 0, 0.096f), new Vector3(1.039f, 1, 1.251f))},
            {"ccc_bar_corner_1", (new Vector3(0, 0, 0.654f), new Vector3(1.039f, 1, 1.239f))},
            {"ccc_bar_corner_2", (new Vector3(0.476f, 0, 0.654f), new Vector3(1.039f, 1, 1.227f))},
            {"ccc_bar_corner_3", (new Vector3(0.476f, 0, 0.082f), new Vector3(1.039f, 1, 1.251f))},
            {"ccc_bar_kitchen_angled_0", (new Vector3(-0.051f, 0, 0.051f), new Vector3(1.025f, 1, 0.847f))},
            {"ccc_bar_kitchen_angled_2", (new Vector3(-2.220f, 0, 0.889f), new Vector3(1.024f, 1, 0.964f))},
            {"ccc_bar_kitchen_angled_3", (new Vector3(-0.622f, 0, 1.598f), new Vector3(0.929f, 1, 1.024f))},
            {"ccc_bar_kitchen_long_3", (new Vector3(-0.234f, 0, 1.986f), new Vector3(0.964f, 1, 0.881f))},
        };

        /// <summary>Apply saved tuning when furniture is instantiated.</summary>
        public static bool ApplyTuning(FurnitureObject furniture, Transform model)
        {
            // Returns false, leaving the model untouched, when the furniture, its Data or the
            // model is null, or when no entry matches. For example, id ccc_bar_corner at rotation
            // 2 looks up "ccc_bar_corner_2".
            if (furniture?.Data == null || model == null) return false;
            string key = $"{furniture.Data.id}_{furniture.Rotation}";
            if (SavedTuning.TryGetValue(key, out var tuning))
            {
                // Only local position and scale are replaced. The model's local rotation is left
                // as it was.
                model.localPosition = tuning.pos;
                model.localScale = tuning.scale;
                return true;
            }
            return false;
        }

        void Update()
        {
            // The toggle is ignored while any IMGUI control or canvas input field has keyboard
            // focus, so typing a "b" into a tuner text field does not close the panel.
            if (Input.GetKeyDown(KeyCode.B) && !CafeCanvasUI.IsTypingInInputField && GUIUtility.keyboardControl == 0)
            {
                isOpen = !isOpen;
                // OnGUI sets guiBlocksInput to true on every call while the panel is open. Only
                // this branch sets it back to false, so closing the panel is what returns control
                // to the player.
                if (!isOpen)
                {
                    PlayerController.guiBlocksInput = false;
                    tunerMode = false;
                    selectedFurniture = null;
                }
            }

            if (isOpen)
            {
                var rect = PanelRect;
                // Report the panel rect (IMGUI = top-left origin → convert to
                // bottom-left for WindowInputGate) so clicks landing on the
                // panel are not forwarded to the scene.
                var bttRect = new Rect(rect.x, Screen.height - rect.y - rect.height, rect.width, rect.height);
                WindowInputGate.Report("builder-mode", bttRect, true);
                // The panel has its own scroll view (GUILayout.BeginScrollView) —
                // flag the inner list too so wheel scroll over it works.
                WindowInputGate.ReportScrollable("builder-mode-list",
                    new Rect(bttRect.x + 8f, bttRect.y, bttRect.width - 16f, bttRect.height - 40f), true);
            }
            else
            {
                // Reporting an empty, inactive rect when closed stops the gate from swallowing
                // clicks and wheel input in that screen area.
                WindowInputGate.Report("builder-mode", Rect.zero, false);
                WindowInputGate.ReportScrollable("builder-mode-list", Rect.zero, false);
            }

            // Uses the same flipped-y conversion as OnGUI, so a click on a panel button is not
            // also treated as a click on furniture behind the panel.
            bool uiHovered = isOpen &&
                PanelRect.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));

            // Tuner mode: click furniture to select it
            if (isOpen && tunerMode && Input.GetMouseButtonDown(0) && Camera.main != null && !uiHovered)
            {
                Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                // Check all furniture primitives
                var allFurniture = Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None);
                foreach (var f in allFurniture)
                {
                    if (f.Data == null) continue;
                    var renderers = f.GetComponentsInChildren<Renderer>();
                    foreach (var r in renderers)
                    {
                        // Disabled renderers are skipped, so hidden parts of a model cannot catch
                        // the click.
                        if (!r.enabled) continue;
                        if (r.bounds.IntersectRay(ray))
                        {
                            selectedFurniture = f;
                            // Pre-populate save fields with current tuned values
                            if (f.transform.childCount > 0)
                            {
                                var model = f.transform.GetChild(0);
                                directPos = model.localPosition;
                                directScale = model.localScale;
                            }
                            lastLog = $"Selected: {f.Data.displayName} (rot={f.Rotation})";
                            // This break leaves only the renderer loop. The check after the loop
                            // then stops the search over furniture.
                            break;
                        }
                    }
                    if (selectedFurniture == f) break;
                }
            }

            // Apply tuner values
            if (selectedFurniture != null && selectedFurniture.transform != null && selectedFurniture.Data != null)
            {
                if (selectedFurniture.transform.childCount > 0)
                {
                    var model = selectedFurniture.transform.GetChild(0);
                    // Always apply tuner values, then save
                    model.localPosition = directPos;
                    model.localScale = directScale;
                    // Also save to runtime so ApplyTuning picks it up next placement
                    string key = $"{selectedFurniture.Data.id}_{selectedFurniture.Rotation}";
                    // Writing on every frame means the latest values persist for later placements
                    // of the same id and rotation even without pressing save. They are kept in
                    // memory only.
                    SavedTuning[key] = (directPos, directScale);
                }
            }
        }

        void OnGUI()
        {
            // Nothing is drawn while closed. guiHasFocus is cleared so it does not keep a stale
            // hover state.
            if (!isOpen) { guiHasFocus = false; return; }

            PlayerController.guiBlocksInput = true;

            var rect = PanelRect;
            Vector2 guiMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            guiHasFocus = rect.Contains(guiMouse);

            // Every Begin call here is paired with an End call at the bottom of the method. An
            // early return between them would unbalance IMGUI's layout stack.
            GUILayout.BeginArea(rect, GUI.skin.box);
            GUILayout.Label("<b>BUILDER MODE (B)</b>", new GUIStyle(GUI.skin.label) { richText = true, fontSize = 16 });
            GUILayout.Space(5);

            scrollPos = GUILayout.BeginScrollView(scrollPos);

            // ROOM TOOLS
            GUILayout.Label("— Room Tools —");
            // Clears the local furniture first. The server clear runs only when there is current
            // room data and a configured client, and it is keyed by the room id.
            if (GUILayout.Button("Clear All Furniture"))
            {
                var placement = Object.FindFirstObjectByType<FurniturePlacement>();
                var gm = Object.FindFirstObjectByType<GameManager>();
                if (placement != null)
                {
                    placement.ClearAllFurniture();
                    if (gm != null && gm.CurrentRoomData != null)
                    {
                        var client = Network.SupabaseClient.Instance;
                        if (client != null && client.IsConfigured)
                            client.ClearRoomFurniture(gm.CurrentRoomData.id);
                    }
                    lastLog = "Cleared all furniture (local + server)";
                }
            }
            // Nothing happens unless GameManager has current room data. The placement and room
            // managers found here are passed through as they are.
            if (GUILayout.Button("Reset Default Room Setup"))
            {
                var gm = Object.FindFirstObjectByType<GameManager>();
                if (gm != null && gm.CurrentRoomData != null)
                {
                    DefaultRoomSetup.ForceSetup(gm.CurrentRoomData.name,
                        Object.FindFirstObjectByType<FurniturePlacement>(),
                        Object.FindFirstObjectByType<RoomManager>());
                    lastLog = "Reset default room";
                }
            }

            GUILayout.Space(10);
            GUILayout.Label("— Item Tuner —");
            // Leaving tuner mode clears the selection, which stops Update from writing tuner
            // values onto the model.
            if (GUILayout.Button(tunerMode ? "EXIT TUNER (click items to select)" : "Enter Tuner Mode"))
            {
                tunerMode = !tunerMode;
                if (!tunerMode) selectedFurniture = null;
            }

            if (tunerMode && selectedFurniture != null && selectedFurniture.Data != null)
            {
                GUILayout.Label($"<b>SELECTED: {selectedFurniture.Data.displayName}</b> (rot={selectedFurniture.Rotation})",
                    new GUIStyle(GUI.skin.label) { richText = true });
                if (GUILayout.Button("Deselect")) selectedFurniture = null;

                GUILayout.Label("<b>Position</b>", new GUIStyle(GUI.skin.label) { richText = true });
                // Positions run from -3 to 3 on X and Z and from -1 to 1 on Y. Scales run from 0.1
                // to 3. Because DrawTunableValue clamps its result, a model whose scale was 0.05
                // becomes 0.1 as soon as this draws.
                directPos.x = DrawTunableValue("Pos X", directPos.x, -3f, 3f);
                directPos.y = DrawTunableValue("Pos Y", directPos.y, -1f, 1f);
                directPos.z = DrawTunableValue("Pos Z", directPos.z, -3f, 3f);

                GUILayout.Space(5);
                GUILayout.Label("<b>Scale</b>", new GUIStyle(GUI.skin.label) { richText = true });
                directScale.x = DrawTunableValue("Scale X", directScale.x, 0.1f, 3f);
                directScale.y = DrawTunableValue("Scale Y", directScale.y, 0.1f, 3f);
                directScale.z = DrawTunableValue("Scale Z", directScale.z, 0.1f, 3f);

                GUILayout.Space(3);
                // Stores the model's current local values, which Update has already set from the
                // buffer. It also logs them to three decimals alongside the enabled-bounds size,
                // with rotation shown in degrees; rotation 3 is logged as 270°.
                if (GUILayout.Button("SAVE & LOG CONFIG"))
                {
                    // Save to SavedTuning dictionary for persistence across placements
                    if (selectedFurniture.transform.childCount > 0)
                    {
                        var model = selectedFurniture.transform.GetChild(0);
                        string key = $"{selectedFurniture.Data.id}_{selectedFurniture.Rotation}";
                        SavedTuning[key] = (model.localPosition, model.localScale);
                    }
                    var b = selectedFurniture.GetEnabledBounds();

                    var lp = Vector3.zero;
                    var ls = Vector3.one;
                    if (selectedFurniture.transform.childCount > 0)
                    {
                        var t = selectedFurniture.transform.GetChild(0);
                        lp = t.localPosition;
                        ls = t.localScale;
                    }
                    Debug.Log($"TUNED: (\"{selectedFurniture.Data.id}\", {selectedFurniture.Rotation}, " +
                        $"localPos=({lp.x:F3}, {lp.y:F3}, {lp.z:F3}), " +
                        $"localScale=({ls.x:F3}, {ls.y:F3}, {ls.z:F3})) " +
                        $"// {selectedFurniture.Data.displayName} rot={selectedFurniture.Rotation * 90}° mesh={b.size.x:F2}x{b.size.z:F2}");
                    lastLog = "Config logged";
                }
            }
            else if (tunerMode)
            {
                GUILayout.Label("Click on a furniture item to select it");
            }

            GUILayout.Space(10);

            // TEST LAYOUTS
            GUILayout.Label("— Test Layouts —");
            // Each test layout goes through ClearAndPlace, so pressing one removes all furniture
            // that is already placed.
            if (GUILayout.Button("Place Bar Test Row"))
            {
                PlaceTestLayout_BarRow();
            }
            if (GUILayout.Button("Place Kitchen Bar Combo"))
            {
                PlaceTestLayout_KitchenCombo();
            }
            if (GUILayout.Button("Place All 1x1 Items (grid)"))
            {
                PlaceTestLayout_AllSmallItems();
            }
            if (GUILayout.Button("Place Size Comparison"))
            {
                PlaceTestLayout_SizeComparison();
            }

            GUILayout.Space(10);

            // DEBUG
            GUILayout.Label("— Debug —");
            if (GUILayout.Button("Toggle Grid View (F4)"))
            {
                var gridUI = Object.FindFirstObjectByType<FurnitureGridDebugUI>();
                if (gridUI != null)
                {
                    Input.simulateMouseWithTouches = !Input.simulateMouseWithTouches; // hack: no direct toggle
                }
                lastLog = "Press F4 for grid view";
            }
            if (GUILayout.Button("Measure All Items (F9)"))
            {
                var measurer = Object.FindFirstObjectByType<FurnitureMeasurer>();
                // The message is set only when a FurnitureMeasurer exists in the scene.
                if (measurer != null) lastLog = "Press F9 to measure";
            }
            if (GUILayout.Button("Log Placed Furniture"))
            {
                LogPlacedFurniture();
            }
            if (GUILayout.Button("Log Room Info"))
            {
                LogRoomInfo();
            }

            GUILayout.Space(10);
            GUILayout.Label("— Quick Place —");
            // Ids not found in FurnitureCatalog get no button. The && short-circuits before
            // GUILayout.Button is called, so the missing item is skipped without any error.
            string[] quickItems = { "ccc_bar_single", "ccc_bar_straight", "ccc_bar_corner",
                "ccc_bar_kitchen_straight", "ccc_bar_kitchen_angled", "ccc_bar_kitchen_long",
                "ccc_sofa_blue", "ccc_sofa2_blue", "ccc_cushion_blue", "ccc_table_short", "ccc_table_tall", "ccc_bar_chair" };
            foreach (string id in quickItems)
            {
                var data = FurnitureCatalog.Get(id);
                if (data != null && GUILayout.Button($"Place: {data.displayName}"))
                {
                    var placement = Object.FindFirstObjectByType<FurniturePlacement>();
                    if (placement != null)
                    {
                        // Hands the item to the placement tool. The actual placement happens later
                        // through that tool's own click handling.
                        placement.SelectItem(data);
                        lastLog = $"Selected {data.displayName} — click to place";
                    }
                }
            }

            GUILayout.Space(10);
            if (!string.IsNullOrEmpty(lastLog))
            {
                GUILayout.Label($"<i>{lastLog}</i>", new GUIStyle(GUI.skin.label) { richText = true });
            }

            // Closes the scroll view and then the area, in the reverse order to how they were
            // opened.
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        private Rect PanelRect
        {
            get
            {
                // Clear of the top-left readouts. Tool lists scroll inside
                // the panel, so it can be tall without covering the room.
                float x = 76f, y = 74f;
                float w = 280f;
                // The top offset of 74 plus a 20 px bottom margin gives 94. For example, on a 400
                // px screen the height is min(306, 420) = 306.
                float h = Mathf.Min(Screen.height - 94f, 420f);
                return new Rect(x, y, w, h);
            }
        }

        /// <summary>
        /// Draws a text field, a slider and six step buttons, and returns the edited value clamped
        /// to [min, max]. The three inputs apply in a fixed order: text edit, then slider, then
        /// buttons. The caller must assign the return value back for any change to stick.
        /// </summary>
        private float DrawTunableValue(string label, float value, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + ":", GUILayout.Width(55));

            // Get or create the text field for this label
            if (!inputFields.ContainsKey(label))
                inputFields[label] = value.ToString("F4");

            // Auto-update text field when value changed by buttons/slider
            float fieldVal;
            // Text that fails to parse, such as a lone "-" typed part way through, is left alone.
            // Text that parses to a number differing from value by more than 0.00001 is replaced
            // with the value at four decimals.
            if (float.TryParse(inputFields[label], out fieldVal) && Mathf.Abs(fieldVal - value) > 0.00001f)
                inputFields[label] = value.ToString("F4");

            string newText = GUILayout.TextField(inputFields[label], GUILayout.Width(70));
            if (newText != inputFields[label])
            {
                inputFields[label] = newText;
                float parsed;
                // A parsed entry is clamped at once. For example, typing 5 into Pos X gives 3, and
                // the next draw rewrites the field to "3.0000".
                if (float.TryParse(newText, out parsed))
                    value = Mathf.Clamp(parsed, min, max);
            }

            GUILayout.EndHorizontal();
            // The slider is drawn after the text field, so a typed value moves the slider in the
            // same frame.
            value = GUILayout.HorizontalSlider(value, min, max);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("-.01")) value -= 0.01f;
            if (GUILayout.Button("-.005")) value -= 0.005f;
            if (GUILayout.Button("-.001")) value -= 0.001f;
            if (GUILayout.Button("+.001")) value += 0.001f;
            if (GUILayout.Button("+.005")) value += 0.005f;
            if (GUILayout.Button("+.01")) value += 0.01f;
            GUILayout.EndHorizontal();

            // The step buttons can push the value past either bound, and this final clamp pulls it
            // back. For example, a scale of 0.1 minus 0.01 stays at 0.1.
            return Mathf.Clamp(value, min, max);
        }

        private void PlaceTestLayout_BarRow()
        {
            // Each tuple is an id, a grid x, a grid y and a rotation, which is the shape
            // ClearAndPlace expects.
            var items = new List<(string, int, int, int)>
            {
                ("ccc_bar_single", 2, 5, 0),
                ("ccc_bar_straight", 3, 5, 0),
                ("ccc_bar_corner", 4, 5, 0),
                ("ccc_bar_round", 5, 5, 0),
                ("ccc_bar_sink", 6, 5, 0),
            };
            ClearAndPlace(items);
            lastLog = "Placed bar test row at y=5";
        }

        private void PlaceTestLayout_KitchenCombo()
        {
            var items = new List<(string, int, int, int)>
            {
                ("ccc_bar_kitchen_straight", 2, 5, 0),
                ("ccc_bar_kitchen_angled", 5, 5, 0),
                ("ccc_bar_single", 8, 5, 0),
                ("ccc_bar_straight", 9, 5, 0),
                ("ccc_bar_kitchen_straight", 2, 8, 0),
                ("ccc_bar_kitchen_long", 5, 7, 0),
            };
            ClearAndPlace(items);
            lastLog = "Placed kitchen combo test";
        }

        private void PlaceTestLayout_AllSmallItems()
        {
            var items = new List<(string, int, int, int)>();
            // Items are spaced two cells apart. X runs 1, 3, 5, 7, 9, 11, then wraps back to 1
            // with y raised by 2, so the seventh item lands at (1,3).
            int x = 1, y = 1;
            foreach (var kvp in FurnitureCatalog.All)
            {
                var data = kvp.Value;
                // Only items whose catalog grid size is at most 1 by 1 are placed, in the order
                // FurnitureCatalog.All enumerates them.
                if (data.gridSize.x <= 1 && data.gridSize.y <= 1)
                {
                    items.Add((data.id, x, y, 0));
                    x += 2;
                    if (x > 12) { x = 1; y += 2; }
                }
            }
            ClearAndPlace(items);
            lastLog = $"Placed {items.Count} small items in grid";
        }

        private void PlaceTestLayout_SizeComparison()
        {
            // Rows are grouped by kind at grid y 8, 6, 4 and 2, with every item at rotation 0.
            var items = new List<(string, int, int, int)>
            {
                // Row 1 — bars
                ("ccc_bar_single", 1, 8, 0),
                ("ccc_bar_straight", 2, 8, 0),
                ("ccc_bar_corner", 3, 8, 0),
                ("ccc_bar_round", 4, 8, 0),
                ("ccc_bar_sink", 5, 8, 0),
                
                // Row 2 — seating
                ("ccc_sofa_blue", 1, 6, 0),
                ("ccc_sofa2_blue", 2, 6, 0),
                ("ccc_cushion_blue", 4, 6, 0),
                ("ccc_bar_chair", 5, 6, 0),
                
                // Row 3 — tables
                ("ccc_table_short", 1, 4, 0),
                ("ccc_table_tall", 2, 4, 0),
                ("ccc_table_kitchen", 3, 4, 0),
                
                // Row 4 — kitchen bars
                ("ccc_bar_kitchen_straight", 1, 2, 0),
                ("ccc_bar_kitchen_angled", 4, 2, 0),
            };
            ClearAndPlace(items);
            lastLog = "Placed size comparison layout";
        }

        /// <summary>
        /// Returns before clearing anything if either the FurniturePlacement or the RoomManager is
        /// missing. Unknown ids are skipped without a message, and items refused by CanPlace are
        /// logged as warnings.
        /// </summary>
        private void ClearAndPlace(List<(string, int, int, int)> items)
        {
            var placement = Object.FindFirstObjectByType<FurniturePlacement>();
            var roomMgr = Object.FindFirstObjectByType<RoomManager>();
            if (placement == null || roomMgr == null) return;

            // Clear existing
            placement.ClearAllFurniture();

            foreach (var (id, gx, gy, rot) in items)
            {
                var data = FurnitureCatalog.Get(id);
                if (data == null) continue;

                // Place is given the grid coordinates multiplied by 4, while CanPlace receives
                // them unscaled. For example, (3,5) becomes (12,20).
                var worldPos = new Vector2Int(gx * 4, gy * 4);
                var size = new Vector2Int(gx, gy);

                if (placement.CanPlace(data, size, rot))
                {
                    placement.Place(data, worldPos, rot);
                }
                else
                {
                    Debug.LogWarning($"[Builder] Can't place {id} at ({gx},{gy})");
                }
            }
        }

        private void LogPlacedFurniture()
        {
            // The header count includes objects with null Data, but those are skipped in the
            // per-item lines below.
            var furniture = Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None);
            Debug.Log($"=== {furniture.Length} PLACED FURNITURE ===");
            foreach (var f in furniture)
            {
                if (f.Data == null) continue;
                var b = f.GetEnabledBounds();
                // Each line logs the id, the catalog grid size, the rotation, the world X/Z
                // position and the X/Z extents of the enabled bounds, all at two decimals.
                Debug.Log($"{f.Data.id} | grid={f.Data.gridSize.x}x{f.Data.gridSize.y} | rot={f.Rotation} | " +
                    $"pos=({f.transform.position.x:F2},{f.transform.position.z:F2}) | " +
                    $"bounds X=[{b.min.x:F2},{b.max.x:F2}] Z=[{b.min.z:F2},{b.max.z:F2}]");
            }
            lastLog = $"Logged {furniture.Length} items to console";
        }

        private void LogRoomInfo()
        {
            var rm = Object.FindFirstObjectByType<RoomManager>();
            // Returns without logging anything or updating lastLog when no RoomManager exists.
            if (rm == null) return;
            Debug.Log($"=== ROOM INFO ===");
            Debug.Log($"CellSize: {rm.CellSize}");
            Debug.Log($"FloorSurfaceY: {rm.FloorSurfaceY}");

            int validCount = 0;
            // Only the fixed 20×20 block of cells from (0,0) to (19,19) is checked. Valid cells
            // outside that block are not counted.
            for (int x = 0; x < 20; x++)
            {
                for (int y = 0; y < 20; y++)
                {
                    if (rm.IsValidCell(x, y)) validCount++;
                }
            }
            Debug.Log($"Valid cells: {validCount}");
            lastLog = "Logged room info";
        }
    }
}
