/*
 * Builds and runs a three-step dialog for creating a room: project, layout, then room details with
 * a create button. OpenCreateDialog resets the wizard state and builds the dialog shell once, with
 * a draggable panel, a header, a scrolling body and a footer holding Back. After that,
 * BuildWizardStep clears only the body and the footer's forward button, then rebuilds them for the
 * value in createStep. Typed text is copied into draft fields before each rebuild and written back
 * afterwards, so it survives step changes. CloseCreateDialog destroys the dialog and nulls the
 * references the step builders use, which lets the dialog open again.
 */
using System;
using NorsaVia.Network;
using NorsaVia.Progression;
using NorsaVia.Room;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The New Room wizard.
    ///
    /// Three steps: project, layout and details. The current step is
    /// shown at the top. Back moves between steps, and Next appears on
    /// steps 1 and 2. The final step shows the create button.
    ///
    /// "Just a hangout room" skips the project step. Typed fields survive
    /// switching steps.
    /// </summary>
    public partial class NavigatorUI : MonoBehaviour
    {
        public void OpenCreateDialog()
        {
            // Only one wizard at a time; a second call would otherwise overwrite the references
            // that point at the live dialog.
            if (createDialog != null) return;
            if (GuestGate.Block("create your own room")) return;
            RoomSlots.Refresh(OnRoomSlotsKnown);
            SetDialogFocus(true);

            createStep = 1;
            skipProjectStep = false;
            ClearProjectFields();
            // Keeps the previous layout pick within the list; with 5 layouts, a stored index of 7
            // becomes 4.
            selectedLayoutIndex = Mathf.Clamp(selectedLayoutIndex, 0, RoomLayoutCount() - 1);
            selectedMusicId = "none";
            // createBaseForm stays null here and is captured the first time a step of 2 or higher
            // is built.
            createBaseLayout = selectedLayoutIndex;
            createBaseForm = null;
            // Drops any project image still pending from an earlier wizard, so it does not carry
            // over to this room.
            ProjectImageUpload.TakePending();
            wizardForm = new RoomForm();

            createDialog = new GameObject("CreateDialog", typeof(RectTransform));
            createDialog.transform.SetParent(modalRoot.transform, false);
            CafeCanvasUI.StretchFill(createDialog.GetComponent<RectTransform>());
            var dim = createDialog.AddComponent<Image>();
            dim.sprite = CafeCanvasUI.WhiteSprite;
            // The layer is fully transparent and ignores raycasts, so it neither darkens the scene
            // nor blocks clicks behind the panel.
            dim.color = new Color(0f, 0f, 0f, 0f);
            dim.raycastTarget = false;

            var (panel, _, pr) = GlassKit.Panel(createDialog.transform, "CreatePanel", 340, 462,
                44);
            CafeCanvasUI.DockToSide(pr, 340, 462, false, 0f);

            var (header, _) = GlassKit.Header(panel, "New room", () =>
                RequestCloseCreate(), 44);
            CafeCanvasUI.MakeDraggable(header, pr, "ui_pos_create");
            GlassKit.HeaderBack(header, () => { if (createStep > 1) WizardBack(); else RequestCloseCreate(); });
            wizardStepLabel = null;
            var credArea = new GameObject("WizardArea", typeof(RectTransform));
            credArea.transform.SetParent(panel.transform, false);
            var credRT = credArea.GetComponent<RectTransform>();
            credRT.anchorMin = Vector2.zero;
            credRT.anchorMax = Vector2.one;
            // The insets leave 70 px at the bottom for the footer and 45 px at the top for the
            // header.
            credRT.offsetMin = new Vector2(1, 70);
            credRT.offsetMax = new Vector2(-1, -45);

            var bodyRT = GlassKit.Scroll(credArea.transform, "WizardBody").Item3;
            var bodyVL = CafeCanvasUI.AddVerticalLayout(bodyRT.gameObject, 16, 16, 12, 12, 0f);
            bodyVL.childControlWidth = true;
            bodyVL.childControlHeight = true;
            bodyVL.childForceExpandWidth = true;
            bodyVL.childForceExpandHeight = false;
            // wizardBody is the only container BuildWizardStep clears; the header and footer
            // persist across steps.
            wizardBody = bodyRT;

            var foot = GlassKit.Footer(panel, TextAnchor.UpperLeft);
            foot.name = "WizardFooter";
            // Back is made once per dialog. BuildWizardStep hides it on step 1 with a CanvasGroup
            // instead of removing it, so it keeps its footer width.
            var (backBtn, _, _) = GlassKit.Btn(foot.transform, "Back", () => WizardBack(), 'g');
            var flex = new GameObject("Flex", typeof(RectTransform));
            flex.transform.SetParent(foot.transform, false);
            // The flexible spacer pushes the forward button, which is added after it on every
            // rebuild, to the right edge.
            flex.AddComponent<LayoutElement>().flexibleWidth = 1;
            // Stays null until step 3 builds the real create button.
            wizardForm.createButton = null;
            wizardBackHolder = backBtn;
            wizardNextHolder = null;
            BuildWizardStep();
        }

        /// <summary>
        /// Loads the layout list on first use and caches it in allLayouts.
        /// </summary>
        int RoomLayoutCount()
        {
            if (allLayouts == null) allLayouts = RoomLayouts.GetAll();
            return allLayouts.Count;
        }

        // Only the current step is visible.
        void BuildWizardStep()
        {
            // Saves before clearing, because ClearChildren destroys the input fields that hold the
            // outgoing step's text.
            SaveRoomFormDraft();
            SaveProjectDraft();
            ClearChildren(wizardBody);
            // Only the project step makes a new error label, so clearing it here keeps other steps
            // from writing to a destroyed one.
            wizardStepError = null;
            BuildStepDots();
            // The purchase notice appears above every step while an extra slot must be bought.
            if (RoomSlots.NeedsPurchase)
            {
                GlassStyle.Gap(wizardBody, 12);
                GlassStyle.Text(wizardBody,
                    $"Your free room is used. An extra room costs {RoomSlots.Price} beans. You pay on the last step.",
                    GlassStyle.Role.Small, GlassKit.Amber);
                GlassStyle.Gap(wizardBody, 12);
            }

            if (createStep == 1)
            {
                BuildProjectStep();
            }
            else if (createStep == 2)
            {
                BuildCreateStep1();
            }
            else
            {
                // The room name is defaulted before the form is built, and the saved form draft is
                // restored after it.
                DefaultRoomNameFromProject();
                BuildCreateStep2();
                RestoreRoomFormDraft();
            }

            if (wizardBackHolder != null)
            {
                var backg = GlassKit.GetOrAdd<CanvasGroup>(wizardBackHolder);
                // Hidden but kept in layout on step 1; on steps 2 and 3 it is visible and
                // clickable.
                backg.alpha = createStep > 1 ? 1f : 0f;
                backg.interactable = backg.blocksRaycasts = createStep > 1;
            }
            if (wizardNextHolder != null)
            {
                // Destroy only takes effect at the end of the frame, so the old button is
                // deactivated first to stop two forward buttons showing at once. Outside play mode
                // Destroy is not allowed, so DestroyImmediate is used.
                wizardNextHolder.SetActive(false);
                if (Application.isPlaying) Destroy(wizardNextHolder);
                else DestroyImmediate(wizardNextHolder);
            }
            // The footer is reached through Back's parent, because no separate reference to it is
            // stored.
            var foot = wizardBackHolder.transform.parent;
            if (createStep == 1)
            {
                var (nextBtn, _, _) = GlassKit.Btn(foot, "Next", () =>
                {
                    SaveProjectDraft();
                    // The title is trimmed, so a name made only of spaces is treated as empty.
                    if (EffectiveProjectTitle().Length == 0)
                    {
                        if (wizardStepError != null)
                            wizardStepError.text = "Name your project, or choose “Just a hangout room”.";
                        return;
                    }
                    var err = ValidateProjectStep();
                    if (err != null)
                    {
                        if (wizardStepError != null) wizardStepError.text = err;
                        return;
                    }
                    // Clears the hangout flag in case the user chose it earlier, came back and
                    // then typed a project name.
                    skipProjectStep = false;
                    createStep = 2;
                    BuildWizardStep();
                }, 'p', icon: "kit-chev");
                wizardNextHolder = nextBtn;
            }
            else if (createStep == 2)
            {
                var (nextBtn, _, _) = GlassKit.Btn(foot, "Next", () =>
                {
                    createStep = 3;
                    BuildWizardStep();
                }, 'p', icon: "kit-chev");
                wizardNextHolder = nextBtn;
            }
            else
            {
                // On the last step the forward slot holds the create button, and the form keeps
                // its button and label.
                var (createBtn, btn, lbl) = GlassKit.Btn(foot, CreateButtonText(), CreateRoom, 'p');
                wizardNextHolder = createBtn;
                wizardForm.createButton = btn;
                wizardForm.createButtonLabel = lbl;
            }
            wizardNextHolder.name = "NextHolder";
            // The snapshot is taken only once per dialog, on the first arrival at step 2.
            if (createStep >= 2 && createBaseForm == null)
                createBaseForm = CreateSnapshot();
            // Forces layout now so the rebuilt content is sized before it is drawn.
            Canvas.ForceUpdateCanvases();
        }

        void BuildStepDots()
        {
            var dots = new GameObject("StepDots", typeof(RectTransform));
            dots.transform.SetParent(wizardBody, false);
            var dl = CafeCanvasUI.AddHorizontalLayout(dots, 6, false, false);
            dl.childAlignment = TextAnchor.MiddleLeft;
            var dle = dots.AddComponent<LayoutElement>();
            dle.minHeight = dle.preferredHeight = 22;
            string[] stepNames = { "Project", "Layout", "Details" };
            for (int i = 0; i < 3; i++)
            {
                int step = i + 1;
                // 1 means done, 2 means current and 0 means upcoming; with createStep 2 the dots
                // read 1, 2, 0.
                int state = step < createStep ? 1 : step == createStep ? 2 : 0;
                var dotGo = new GameObject("Step" + step, typeof(RectTransform));
                dotGo.transform.SetParent(dots.transform, false);
                var dotImg = dotGo.AddComponent<Image>();
                dotImg.sprite = GlassKit.StepSprite(state);
                dotImg.raycastTarget = false;
                var dotLE = dotGo.AddComponent<LayoutElement>();
                dotLE.minWidth = dotLE.preferredWidth = 22;
                dotLE.minHeight = dotLE.preferredHeight = 22;
                var num = GlassKit.Label(dotGo.transform, step.ToString(), 11,
                    state == 2 ? GlassKit.Ink : state == 1 ? GlassKit.AmberHover : GlassKit.Muted,
                    GlassKit.Weight.Bold);
                num.alignment = TMPro.TextAlignmentOptions.Center;
                // One glyph has no width to wrap.
                num.overflowMode = TMPro.TextOverflowModes.Overflow;
                CafeCanvasUI.StretchFill(num.rectTransform);
                var txt = GlassKit.Label(dots.transform, stepNames[i], 12,
                    state == 2 ? GlassKit.Text : GlassKit.Muted, GlassKit.Weight.SemiBold);
                txt.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                txt.overflowMode = TMPro.TextOverflowModes.Overflow;
                // The label's width is set from its measured text, so the flexible lines share the
                // leftover width and the labels are never squeezed.
                var lblSize = txt.GetPreferredValues(stepNames[i]);
                var lbl = txt.gameObject.AddComponent<LayoutElement>();
                lbl.minWidth = lbl.preferredWidth = Mathf.Ceil(lblSize.x);
                lbl.preferredHeight = 15;
                // A line goes between dots only, giving two lines for three steps.
                if (i < 2)
                {
                    var line = new GameObject("StepLine", typeof(RectTransform));
                    line.transform.SetParent(dots.transform, false);
                    var lineImg = line.AddComponent<Image>();
                    lineImg.sprite = CafeCanvasUI.WhiteSprite;
                    lineImg.color = GlassKit.Line;
                    lineImg.raycastTarget = false;
                    var ll = line.AddComponent<LayoutElement>();
                    ll.flexibleWidth = 1;
                    ll.minHeight = ll.preferredHeight = 1;
                }
            }
            GlassKit.Spacer(wizardBody, 16);
        }

        void WizardBack()
        {
            // No step below 1 exists, so Back does nothing on the first step.
            if (createStep > 1)
            {
                createStep--;
                BuildWizardStep();
            }
        }

        void CloseCreateDialog()
        {
            if (createDialog == null) return;
            SetDialogFocus(false);
            if (Application.isPlaying) Destroy(createDialog);
            else DestroyImmediate(createDialog);
            // Nulling these lets OpenCreateDialog's guard pass next time and keeps the step code
            // off destroyed objects.
            createDialog = null;
            wizardForm = null;
            wizardBody = null;
            wizardBackHolder = wizardNextHolder = null;
            wizardStepError = null;
            ClearProjectFields();
            ProjectImageUpload.TakePending();
        }

        void ClearProjectFields()
        {
            projTitle = projPitch = null;
            // lastDefaultRoomName is reset too, so the next wizard's name default starts fresh.
            projTitleDraft = projPitchDraft = lastDefaultRoomName = "";
        }

        void BuildCreateStep1()
        {
            if (allLayouts == null) allLayouts = RoomLayouts.GetAll();
            GlassStyle.Small(wizardBody, "Pick a floor plan for your room.");
            GlassStyle.Gap(wizardBody, 12);

            var grid = new GameObject("LayoutGrid", typeof(RectTransform));
            grid.transform.SetParent(wizardBody, false);
            var gl = grid.AddComponent<GridLayoutGroup>();
            // Three cards plus two 8 px gaps total about 306 px. That equals the 340 px panel
            // minus 1 px insets on each side and 16 px padding on each side.
            const float cardW = 96.666664f, cardH = 103f;
            gl.cellSize = new Vector2(cardW, cardH);
            gl.spacing = new Vector2(8, 8);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gl.constraintCount = 3;
            // With 7 layouts: ceil(7/3) = 3 rows, so the height is 3·103 + 2·8 = 325.
            int rows = Mathf.CeilToInt(allLayouts.Count / 3f);
            var gle = grid.AddComponent<LayoutElement>();
            gle.preferredHeight = rows * cardH + Mathf.Max(0, rows - 1) * 8;

            for (int i = 0; i < allLayouts.Count; i++)
            {
                int idx = i;
                var layout = allLayouts[i];
                bool sel = idx == selectedLayoutIndex;
                var (card, cardImg, _) = CafeCanvasUI.CreatePanel(grid.transform,
                    "Layout_" + layout.id, cardW, cardH,
                    sel ? GlassKit.CardSelectedSprite : GlassKit.ChipSprite);
                cardImg.type = Image.Type.Sliced;
                var vl = CafeCanvasUI.AddVerticalLayout(card, 6, 6, 6, 6, 0);
                vl.childForceExpandWidth = true;
                // The preview width is the card width minus the 6 px left and right padding.
                var prevHolder = CreateIsoLayoutPreview(card.transform, layout, 84.666664f, 58);
                var prevLE = prevHolder.AddComponent<LayoutElement>();
                prevLE.minHeight = prevLE.preferredHeight = 58;
                GlassKit.Spacer(card.transform, 4);
                var nameT = GlassStyle.Text(card.transform, layout.displayName, GlassStyle.Role.H3);
                FitCardText(nameT, 9f);
                nameT.gameObject.AddComponent<LayoutElement>().preferredHeight = 15;
                // Locked cards show the rank that unlocks them in place of the tile size.
                bool locked = LayoutLocked(layout);
                var sizeT = GlassStyle.Text(card.transform,
                    locked ? PlayerStatus.NameForNeeded(layout.minAchievements) + " and up"
                        : $"{layout.previewWidth}×{layout.previewHeight} tiles",
                    GlassStyle.Role.Small);
                FitCardText(sizeT, 8f);
                sizeT.gameObject.AddComponent<LayoutElement>().preferredHeight = 14;
                if (locked)
                {
                    // A locked card is dimmed but still gets a button, so clicking it explains the
                    // lock rather than selecting it.
                    card.AddComponent<CanvasGroup>().alpha = 0.5f;
                    var lockBadge = UIIcons.Create(card.transform, "kit-lock", 14, GlassKit.Amber).Item1;
                    // ignoreLayout lets the badge be pinned to the top-right corner instead of
                    // stacking in the card's vertical layout.
                    lockBadge.AddComponent<LayoutElement>().ignoreLayout = true;
                    var lockRT = (RectTransform)lockBadge.transform;
                    lockRT.anchorMin = lockRT.anchorMax = new Vector2(1, 1);
                    lockRT.pivot = new Vector2(1, 1);
                    lockRT.anchoredPosition = new Vector2(-8, -8);
                }

                var btn = card.AddComponent<Button>();
                btn.targetGraphic = cardImg;
                btn.transition = Selectable.Transition.None;
                btn.onClick.AddListener(() =>
                {
                    // The lock is checked again at click time, because the achievement count can
                    // change after the grid was built.
                    if (LayoutLocked(layout)) { ExplainLockedLayout(layout); return; }
                    selectedLayoutIndex = idx;
                    // The whole step is rebuilt so the selected card's sprite is redrawn.
                    BuildWizardStep();
                });
            }
        }

        static void FitCardText(TMPro.TextMeshProUGUI t, float minSize)
        {
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            t.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            t.enableAutoSizing = true;
            // Auto-sizing shrinks the text from its designed size down to minSize, and the
            // ellipsis only appears past that.
            t.fontSizeMax = t.fontSize;
            t.fontSizeMin = minSize;
        }

        static bool LayoutLocked(RoomLayout layout)
        {
            // A layout with no requirement is never locked, and admins bypass every requirement.
            if (layout == null || layout.minAchievements <= 0) return false;
            var sb = SupabaseClient.Instance;
            if (sb != null && sb.IsAdmin) return false;
            return AchievementStore.Unlocked < layout.minAchievements;
        }

        static void ExplainLockedLayout(RoomLayout layout)
        {
            // The message states the shortfall; a layout needing 10 achievements with 4 unlocked
            // reads "6 more to go".
            int has = AchievementStore.Unlocked;
            string rank = PlayerStatus.NameForNeeded(layout.minAchievements);
            NorsaVia.UI.MiniDialog.Show(new NorsaVia.UI.MiniDialog.Spec
            {
                title = layout.displayName + " is locked",
                body = "This floor plan opens at " + rank + ", which needs "
                       + layout.minAchievements + " achievements. You have " + has + ", so "
                       + (layout.minAchievements - has) + " more to go. You earn them by "
                       + "playing; your profile lists them all.",
                width = 340,
                buttons =
                {
                    new NorsaVia.UI.MiniDialog.Button { label = "OK", primary = true, onClick = (t, s) => false }
                }
            });
        }

        void BuildCreateStep2()
        {
            var form = wizardForm;
            // The chosen music is written back into selectedMusicId, so it survives step rebuilds
            // and Back.
            BuildRoomForm(wizardBody, form, withMusic: true,
                musicId: selectedMusicId, onMusic: id => selectedMusicId = id);
        }

        void BuildProjectStep()
        {
            GlassStyle.Body(wizardBody, "What are you making?");
            GlassStyle.Small(wizardBody,
                "Your room is home to it. Visitors see the name and one line.");
            GlassStyle.Gap(wizardBody, 12);
            projTitle = AddProjectField("Project name", "My Awesome Game", 60);
            projPitch = AddProjectField("One line about it", "A cozy game about...", 120, counter: true);
            // Restores what was typed before the user left this step.
            projTitle.text = projTitleDraft ?? "";
            projPitch.text = projPitchDraft ?? "";
            projTitle.gameObject.name = "WizardProjectName";
            projPitch.gameObject.name = "WizardProjectLine";
            GlassStyle.Gap(wizardBody, 12);

            var err = GlassStyle.Text(wizardBody, "", GlassStyle.Role.Small, GlassKit.ErrorText);
            // Empty until a check fails.
            HideWhenEmpty.Apply(err);
            // Stored so step 1's Next handler can show validation messages here.
            wizardStepError = err;
            GlassStyle.Gap(wizardBody, 12);

            GlassKit.Btn(wizardBody, "Just a hangout room", () =>
            {
                // The flag stops DefaultRoomNameFromProject from naming the room, and the drafts
                // are emptied so no project data carries forward.
                skipProjectStep = true;
                projTitleDraft = projPitchDraft = "";
                // A room without a project keeps no project image.
                ProjectImageUpload.TakePending();
                createStep = 2;
                BuildWizardStep();
            }, 'c', fullWidth: true);
        }

        void SaveProjectDraft()
        {
            // Copies text out of the fields when they exist; otherwise the stored drafts are left
            // unchanged.
            if (projTitle != null) projTitleDraft = projTitle.text;
            if (projPitch != null) projPitchDraft = projPitch.text;
        }

        string EffectiveProjectTitle()
        {
            // Reads the live field if present, otherwise the draft, and a null draft counts as
            // empty.
            string raw = projTitle != null ? projTitle.text : (projTitleDraft ?? "");
            return raw.Trim();
        }

        string EffectiveProjectPitch()
        {
            string raw = projPitch != null ? projPitch.text : (projPitchDraft ?? "");
            return raw.Trim();
        }

        void DefaultRoomNameFromProject()
        {
            var form = wizardForm;
            if (form == null || skipProjectStep) return;
            string title = EffectiveProjectTitle();
            // Cut to NameMaxLen, then trailing spaces are trimmed so the cut does not end in a
            // blank.
            if (title.Length > NameMaxLen) title = title.Substring(0, NameMaxLen).TrimEnd();
            string curName = (form.savedName ?? "").Trim();
            // The name is replaced only when it is empty or still equal to the last default.
            // Project "Moon Bakery" gives that room name, and a later rename to "Moon Cafe"
            // updates it, unless the user has typed their own name.
            if (title.Length > 0 && (curName.Length == 0 || curName == lastDefaultRoomName))
            {
                form.savedName = title;
                lastDefaultRoomName = title;
            }
        }

        TMPro.TMP_InputField AddProjectField(string label, string placeholder, int maxChars,
                                             bool counter = false, string note = null)
        {
            // A gap is added only when something is already above the field.
            if (wizardBody.childCount > 0) GlassStyle.Gap(wizardBody, 16);
            var field = GlassStyle.Field(wizardBody, label,
                counter ? $"0/{maxChars}" : note);
            var cnt = field.counter;
            var input = GlassKit.KitInput(field.root, placeholder, maxChars, 40).Item2;
            if (counter && cnt != null)
                input.onValueChanged.AddListener(v => cnt.text = $"{v.Length}/{maxChars}");
            return input;
        }

        /// <summary>
        /// Adds an empty block of fixed height to a layout group.
        /// </summary>
        static void AddSpacer(RectTransform parent, float height)
        {
            var go = new GameObject("Spacer", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<LayoutElement>().preferredHeight = height;
        }
    }
}
