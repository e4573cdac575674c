/*
 * Drives room creation through the wizard form and room editing through a settings dialog, plus
 * test hooks that script those dialogs and dump layout as JSON. CreateRoom validates the wizard
 * form, checks the one-public-room rule locally and then again against the server, may hand off to
 * a slot purchase, then creates the room and an optional project, joins it and closes the
 * Navigator. OpenEditDialog fills a RoomForm from room data, builds the panel under modalRoot,
 * fetches missing looks and darkness asynchronously, and takes a baseline snapshot so EditDirty
 * can detect unsaved edits. The fields editDialog, editForm, editingRoom, editBaseline and
 * settingsFromRoom are shared across these methods, and CloseEditDialog resets them and ends the
 * lighting and looks previews. Failures surface as toasts through ShowDataError, with server text
 * shortened by FriendlyRoomSaveError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using UnityEngine.Networking;
using NorsaVia.Network;
using NorsaVia.Room;

namespace NorsaVia.UI
{
    public partial class NavigatorUI : MonoBehaviour
    {
        /// <summary>
        /// Test hook that loads the full room, opens its settings, overwrites description and tags,
        /// repaints the tag pills and saves. Progress is reported only through LastSaveResult:
        /// "opening" until the fetch returns, or an "error: ..." string.
        /// </summary>
        public void TestSaveRoomTexts(string roomId, string description, string[] tags)
        {
            var supabase = SupabaseClient.Instance;
            if (supabase == null || !supabase.IsConfigured || string.IsNullOrEmpty(roomId))
            {
                LastSaveResult = "error: no client or room";
                return;
            }
            LastSaveResult = "opening";
            supabase.GetRoomFull(roomId, full =>
            {
                // OpenEditDialog returns early while a dialog exists, so any open one is closed
                // first. If that dialog came from the room, closing it also closes the Navigator,
                // which is why Open is called again below.
                if (editDialog != null)
                {
                    CloseEditDialog();
                }
                settingsFromRoom = true;
                if (!isOpen)
                {
                    Open();
                }
                OpenEditDialog(full);
                // A null form here means OpenEditDialog bailed out, for example because the
                // fetched room was null.
                if (editForm == null)
                {
                    LastSaveResult = "error: settings did not open";
                    return;
                }
                if (editForm.description != null)
                {
                    editForm.description.text = description ?? "";
                }
                // Tags are replaced wholesale, not merged with what the room already had.
                editForm.tags.Clear();
                if (tags != null)
                {
                    editForm.tags.AddRange(tags);
                }
                // Each pill is (tag, button, label); the highlight is recomputed so the pills
                // match the new tag list before saving.
                foreach (var pill in editForm.pills)
                {
                    GlassKit.SetTagOn(pill.Item2.image, pill.Item3, editForm.tags.Contains(pill.Item1));
                }
                SaveEditRoom();
            }, err => { LastSaveResult = "error: " + err; });
        }

        /// <summary>Test hook: press a swatch circle in the settings panel. <paramref name="which"/> is walls, floor or background.</summary>
        public string TestPickLook(string which, int index)
        {
            if (editForm == null)
            {
                return "settings not open";
            }
            // Maps the row name to its swatch row; any other string gives null and the "no such
            // row" answer.
            SwatchRow row = which == "walls" ? editForm.wallRow
                : which == "floor" ? editForm.floorRow
                : which == "background" ? editForm.backdropRow
                : null;
            if (row == null)
            {
                return "no such row";
            }
            // The index counts the row's child transforms, and each child is treated as a Button
            // whose onClick runs the same handler a tap would.
            if (index < 0 || index >= row.transform.childCount)
            {
                return "no such circle";
            }
            row.transform.GetChild(index).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            return "picked " + which + " " + index;
        }

        /// <summary>
        /// Saves whatever the open settings hold and returns LastSaveResult as it stands right
        /// after SaveEditRoom returns.
        /// </summary>
        public string TestSaveOpenSettings()
        {
            if (editForm == null)
            {
                return "settings not open";
            }
            SaveEditRoom();
            return LastSaveResult;
        }

        /// <summary>Test hook: what the room form is holding for the looks, and what its swatch rows look like.</summary>
        public string DescribeLookForTest()
        {
            // Local helper: a missing row prints "none" rather than rect JSON.
            string Row(SwatchRow r) => r == null ? "none" : PhoneTestHooks.RectJson("row", r.transform as RectTransform, true);
            if (editForm == null)
            {
                return "settings closed";
            }
            // The null-conditional on the name labels means a missing label prints as empty text
            // between the pipes.
            return "form wall=" + editForm.wall + " floor=" + editForm.floor
                + " backdrop=" + editForm.backdrop + " live=" + editForm.livePreview
                + " names=" + editForm.wallName?.text + "|" + editForm.floorName?.text + "|" + editForm.backdropName?.text
                + " save=" + LastSaveResult
                + " rows=" + Row(editForm.wallRow) + " " + Row(editForm.floorRow) + " " + Row(editForm.backdropRow);
        }

        /// <summary>Test hook: the Navigator's real layout, each room card with its text and pixel rect.</summary>
        public string DescribeRowsForTest()
        {
            // JSON is built by hand: the open flag, screen size, window rect, a rows array, then a
            // text dump of everything outside the cards.
            StringBuilder u = new StringBuilder();
            u.Append("{\"open\":").Append(isOpen ? "true" : "false");
            u.Append(",\"screen\":{\"w\":").Append(Screen.width).Append(",\"h\":").Append(Screen.height).Append('}');
            if (navPanel != null)
            {
                u.Append(",\"window\":").Append(PhoneTestHooks.RectJson("window", navPanel.transform as RectTransform, true));
            }
            u.Append(",\"rows\":[");
            bool first = true;
            if (navPanel != null)
            {
                // Inactive objects are skipped, so hidden cards are not listed; cards are
                // recognised only by the object name "RoomCard".
                foreach (Transform t in navPanel.GetComponentsInChildren<Transform>(false))
                {
                    if (t.name != "RoomCard")
                    {
                        continue;
                    }
                    // A comma goes before every entry except the first, keeping the array valid.
                    if (!first)
                    {
                        u.Append(',');
                    }
                    first = false;
                    TextMeshProUGUI lead = t.Find("Text/NameRow/RoomName")?.GetComponent<TextMeshProUGUI>();
                    u.Append("{\"row\":").Append(PhoneTestHooks.RectJson("row", t as RectTransform, true));
                    if (lead != null)
                    {
                        u.Append(",\"name\":").Append(PhoneTestHooks.TextJson("name", lead));
                    }
                    // Badges are looked for under Text/BadgeRow, falling back to Text/NameRow for
                    // cards without a separate badge row.
                    Transform badges = t.Find("Text/BadgeRow");
                    if (badges == null)
                    {
                        badges = t.Find("Text/NameRow");
                    }
                    u.Append(",\"marks\":[");
                    bool firstMark = true;
                    // The three marks are checked in fixed order, and any that are absent are left
                    // out of the array.
                    foreach (string name in new[] { "PublicBadge", "FullBadge", "HereChip" })
                    {
                        Transform mark = badges != null ? badges.Find(name) : null;
                        if (mark == null)
                        {
                            continue;
                        }
                        if (!firstMark)
                        {
                            u.Append(',');
                        }
                        firstMark = false;
                        u.Append(PhoneTestHooks.RectJson(name, mark as RectTransform, true));
                    }
                    u.Append(']');
                    // The last active text under Text is reported as the card's subtitle.
                    TextMeshProUGUI[] texts = t.Find("Text")?.GetComponentsInChildren<TextMeshProUGUI>(false);
                    if (texts != null && texts.Length > 0)
                    {
                        u.Append(",\"sub\":").Append(PhoneTestHooks.TextJson("sub", texts[texts.Length - 1]));
                    }
                    u.Append('}');
                }
            }
            // With no panel, DumpTexts gets a null root; "RoomCard" is passed so card texts are
            // kept apart from the general dump.
            u.Append("],\"texts\":").Append(PhoneTestHooks.DumpTexts(navPanel != null ? navPanel.transform : null, "RoomCard"));
            u.Append('}');
            return u.ToString();
        }

        /// <summary>
        /// Opens the create wizard and, for step 2 or more, jumps straight to that step; step 1 or
        /// less leaves the wizard on its first step.
        /// </summary>
        public void OpenCreateForTest(int step)
        {
            if (!isOpen)
            {
                Open();
            }
            OpenCreateDialog();
            if (step > 1 && wizardForm != null)
            {
                createStep = step;
                BuildWizardStep();
            }
        }

        /// <summary>
        /// Ignored while a dialog is already open or without a configured client.
        /// </summary>
        public void OpenRoomSettings(string roomId)
        {
            SupabaseClient supabase = SupabaseClient.Instance;
            if (editDialog != null || string.IsNullOrEmpty(roomId) || supabase == null || !supabase.IsConfigured)
            {
                return;
            }
            supabase.GetRoomFull(roomId, full =>
            {
                // Checked again because a dialog may have opened while the fetch was in flight.
                if (editDialog != null)
                {
                    return;
                }
                settingsFromRoom = true;
                if (!isOpen)
                {
                    Open();
                }
                OpenEditDialog(full);
            }, err => ShowDataError("Could not open room settings: " + err));
        }

        /// <summary>
        /// Both roots are null while their object is absent, so callers must check before use.
        /// </summary>
        public Transform EditDialogRoot => editDialog != null ? editDialog.transform : null;
        public Transform NavPanelRoot => navPanel != null ? navPanel.transform : null;

        /// <summary>
        /// No-op when no dialog exists.
        /// </summary>
        public void CloseEditDialog()
        {
            if (editDialog == null)
            {
                return;
            }
            SetDialogFocus(false);
            // Destroy is deferred to the end of the frame in play mode; DestroyImmediate is used
            // outside it.
            if (Application.isPlaying)
            {
                Destroy(editDialog);
            }
            else
            {
                DestroyImmediate(editDialog);
            }
            // Nulling editForm is what makes late looks and darkness callbacks from OpenEditDialog
            // discard their results.
            editDialog = null;
            editForm = null;
            editingRoom = null;
            RoomLighting.EndPreview();
            RoomLooks.EndPreview();
            // Settings opened from inside the room also close the whole Navigator, so the player
            // returns to the room.
            if (settingsFromRoom)
            {
                settingsFromRoom = false;
                Close();
            }
        }

        /// <summary>
        /// Runs the create checks in order: form fields, layout, public-room limit, password,
        /// project step, slot purchase, then the server calls.
        /// </summary>
        private void CreateRoom()
        {
            RoomForm fm = wizardForm;
            if (fm == null)
            {
                return;
            }
            // The flag is read and cleared before any check, so one purchase covers only this
            // attempt even when a later check returns early.
            bool bought = slotJustBought;
            slotJustBought = false;
            if (!ValidateRoomForm(fm, wizardStepError))
            {
                return;
            }
            // Layouts load lazily; with none available the method returns without any message.
            if (allLayouts == null)
            {
                allLayouts = RoomLayouts.GetAll();
            }
            if (allLayouts.Count == 0)
            {
                return;
            }
            // An out-of-range selection falls back to the first layout.
            if (selectedLayoutIndex < 0 || selectedLayoutIndex >= allLayouts.Count)
            {
                selectedLayoutIndex = 0;
            }

            // First check uses the cached myRooms list; public rooms are checked again against the
            // server below.
            if (fm.isPublic && HasPublicRoom(myRooms))
            {
                SetRoomServerError(fm, "You already have a public room. You can have one public room; make this one link only or edit your existing room.");
                ShowDataError("Room creation failed: You already have a public room. You can have one public room; make this one link only or edit your existing room.");
                return;
            }

            string passwordError = PasswordError(fm);
            if (passwordError != null)
            {
                SetRoomServerError(fm, passwordError);
                return;
            }

            // Invite-only rooms always send an empty password, whatever the field holds.
            string newPassword = fm.access == "invite" ? "" : fm.password;

            RoomLayout layoutToSend = allLayouts[selectedLayoutIndex];
            if (LayoutLocked(layoutToSend))
            {
                ExplainLockedLayout(layoutToSend);
                return;
            }

            // darkness is floored at 0, so an unknown level of -1 is sent as 0.
            RoomData roomData = new RoomData
            {
                name = EffectiveRoomName(fm),
                layout_id = layoutToSend.id,
                description = EffectiveRoomDescription(fm),
                tags = fm.tags.ToArray(),
                is_public = fm.isPublic,
                access = fm.access,
                max_players = fm.maxPeople,
                music_id = selectedMusicId,
                darkness = Mathf.Max(0, fm.darkness)
            };

            // Project validation comes after the room data is built, but both checks finish before
            // any server call.
            string projectError = ValidateProjectStep();
            if (projectError != null)
            {
                SetRoomServerError(fm, projectError);
                return;
            }
            SupabaseClient.ProjectData stepProject = BuildProjectFromStep();

            // When a slot must be bought and none was just bought, BuySlotThenCreate takes over
            // and this call ends.
            if (!bought && RoomSlots.NeedsPurchase)
            {
                BuySlotThenCreate(fm);
                return;
            }
            SupabaseClient supabase = SupabaseClient.Instance;

            if (supabase != null && supabase.IsConfigured)
            {
                // Public rooms fetch the owner's rooms again before creating; the Create button is
                // disabled and relabelled while waiting, and restored on a conflict or a fetch
                // error.
                if (fm.isPublic)
                {
                    if (fm.createButton != null)
                    {
                        fm.createButton.interactable = false;
                    }
                    if (fm.createButtonLabel != null)
                    {
                        fm.createButtonLabel.text = "Checking...";
                    }
                    supabase.GetMyRooms(rooms =>
                    {
                        if (HasPublicRoom(rooms))
                        {
                            SetRoomServerError(fm, "You already have a public room. You can have one public room; make this one link only or edit your existing room.");
                            ShowDataError("Room creation failed: You already have a public room. You can have one public room; make this one link only or edit your existing room.");
                            if (fm.createButton != null)
                            {
                                fm.createButton.interactable = true;
                            }
                            if (fm.createButtonLabel != null)
                            {
                                fm.createButtonLabel.text = "Create Room";
                            }
                            return;
                        }
                        CreateWithProject();
                    }, err =>
                    {
                        if (fm.createButton != null)
                        {
                            fm.createButton.interactable = true;
                        }
                        if (fm.createButtonLabel != null)
                        {
                            fm.createButtonLabel.text = "Create Room";
                        }
                        string message = FriendlyRoomSaveError(err);
                        SetRoomServerError(fm, message);
                        ShowDataError("Room creation failed: " + message);
                    });
                }
                else
                {
                    CreateWithProject();
                }
            }
            else
            {
                SetRoomServerError(fm, "Supabase is not configured");
                ShowDataError("Room creation failed: Supabase is not configured");
            }

            // Local function sharing roomData, newPassword, stepProject, supabase and fm. The room
            // is inserted first because the project needs the new room's id.
            void CreateWithProject()
            {
                supabase.CreateRoom(roomData, newPassword, inserted =>
                {
                    if (stepProject != null)
                    {
                        stepProject.room_id = inserted.id;
                        supabase.CreateProject(stepProject, project =>
                        {
                            stepProject.id = project.id;
                            // Joining happens in the toast's callback, and only when it supplies a
                            // GameManager.
                            ShowProjectRoomToast("Room created", " — project live!", runner =>
                            {
                                if (runner != null)
                                {
                                    runner.JoinRoom(inserted);
                                }
                            });
                            Close();
                        }, err =>
                        {
                            if (fm.createButton != null)
                            {
                                fm.createButton.interactable = true;
                            }
                            if (fm.createButtonLabel != null)
                            {
                                fm.createButtonLabel.text = "Create Room";
                            }
                            ShowDataError("Project for a new room could not be saved: " + err);
                        });
                    }
                    else
                    {
                        // Without a project the new room is joined directly, if a GameManager is
                        // in the scene.
                        ShowDataToast("Room created");
                        GameManager runner = FindFirstObjectByType<GameManager>();
                        if (runner != null)
                        {
                            runner.JoinRoom(inserted);
                        }
                        Close();
                    }
                }, err =>
                {
                    if (fm.createButton != null)
                    {
                        fm.createButton.interactable = true;
                    }
                    if (fm.createButtonLabel != null)
                    {
                        fm.createButtonLabel.text = "Create Room";
                    }
                    string message = FriendlyRoomSaveError(err);
                    SetRoomServerError(fm, message);
                    ShowDataError("Room creation failed: " + message);
                });
            }
        }

        /// <summary>
        /// The project is optional, so a skipped step or an empty title gives no error. Limits:
        /// title 60 characters, pitch 120; a 61-character title returns the first message.
        /// </summary>
        string ValidateProjectStep()
        {
            if (skipProjectStep) { return null; }
            string t = EffectiveProjectTitle();
            if (t.Length == 0) { return null; }
            if (t.Length > 60) { return "The project name must be 60 characters or less."; }
            if (EffectiveProjectPitch().Length > 120) { return "The line must be 120 characters or less."; }
            return null;
        }

        SupabaseClient.ProjectData BuildProjectFromStep()
        {
            // Returns null under the same conditions that make the project optional, so CreateRoom
            // then creates the room alone.
            if (skipProjectStep || EffectiveProjectTitle().Length == 0) { return null; }
            return new SupabaseClient.ProjectData
            {
                title = EffectiveProjectTitle(),
                pitch = EffectiveProjectPitch(),
                tags = new string[0]
            };
        }

        static string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// Silent when no toast component is in the scene.
        /// </summary>
        static void ShowDataToast(string message)
        {
            ToastNotificationUI toast = FindFirstObjectByType<ToastNotificationUI>();
            if (toast != null)
            {
                toast.ShowToast("bean", message, "", CafeUI.AccentGreen);
            }
        }

        static void ShowDataError(string message)
        {
            // Only text before the first '|' is shown, trimmed. For example "Room creation failed:
            // 409|{json}" shows as "Room creation failed: 409".
            string clean = string.IsNullOrWhiteSpace(message) ? "Request failed" : message.Split('|')[0].Trim();
            // Anything over 90 characters is cut to 87 plus an ellipsis, 88 characters in all.
            if (clean.Length > 90)
            {
                clean = clean.Substring(0, 87) + "…";
            }
            ToastNotificationUI toast = FindFirstObjectByType<ToastNotificationUI>();
            if (toast != null)
            {
                toast.ShowToast("!", "Could not save", clean, CafeUI.AccentRed);
            }
        }

        /// <summary>
        /// Writes to the form's own error label, or to the wizard step label when the form is the
        /// wizard's and has none.
        /// </summary>
        void SetRoomServerError(RoomForm form, string message)
        {
            if (form.serverError != null)
            {
                form.serverError.text = message ?? "";
            }
            else if (form == wizardForm && wizardStepError != null)
            {
                wizardStepError.text = message ?? "";
            }
            // The make-private controls are shown only for the public-room conflict message and
            // hidden for any other message, including an empty one.
            bool isPublicConflict = !string.IsNullOrEmpty(message) && message.Contains("already have a public room");
            if (form.makePrivateHolder != null)
            {
                form.makePrivateHolder.SetActive(isPublicConflict);
            }
        }

        static string FriendlyRoomSaveError(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "Saving failed. Please try again.";
            }
            // The server's one-public-room constraint name is mapped to the same friendly message
            // used by the local check.
            if (raw.Contains("rooms_one_public_per_owner"))
            {
                return "You already have a public room. You can have one public room; make this one link only or edit your existing room.";
            }
            // Errors may come as "code|body". Show the message field, not the
            // raw JSON, whenever one is there.
            string body = raw;
            int sep = raw.IndexOf('|');
            if (sep >= 0)
            {
                body = raw.Substring(sep + 1);
            }
            // Pulls out the string after the "message" key. Example:
            // 400|{"code":"x","message":"Name taken"} becomes body {"code":"x","message":"Name
            // taken"}, then Name taken.
            int key = body.IndexOf("\"message\"");
            if (key >= 0)
            {
                int colon = body.IndexOf(':', key);
                int open = colon >= 0 ? body.IndexOf('"', colon) : -1;
                // When no colon is found both indexes are -1, so this test is false and the body
                // is left as it is.
                if (open > colon)
                {
                    int close = body.IndexOf('"', open + 1);
                    if (close > open)
                    {
                        body = body.Substring(open + 1, close - open - 1);
                    }
                }
            }
            // Strips leftover outer braces and quotes when no message field was found.
            body = body.Trim().TrimStart('{', '"').TrimEnd('}', '"');
            if (body.Length > 90)
            {
                body = body.Substring(0, 87) + "…";
            }
            // An empty result falls back to the generic retry message.
            return string.IsNullOrEmpty(body) ? "Saving failed. Please try again." : body;
        }

        static string PasswordError(RoomForm form)
        {
            // No password, or an invite-only room, means nothing to check.
            if (form == null || form.access == "invite" || string.IsNullOrEmpty(form.password))
            {
                return null;
            }
            // One or two characters is rejected; "abc" passes.
            return form.password.Length < 3
                ? "A password needs at least 3 characters."
                : null;
        }

        static bool HasPublicRoom(NorsaVia.Room.RoomData[] rooms)
        {
            // A null array or null entries count as no public room.
            if (rooms == null)
            {
                return false;
            }
            for (int i = 0; i < rooms.Length; i++)
            {
                if (rooms[i] != null && rooms[i].is_public)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the wizard to step 1 with no music, forgets the form and its error label, and
        /// clears the project fields.
        /// </summary>
        void ResetWizard()
        {
            createStep = 1;
            selectedMusicId = "none";
            wizardForm = null;
            wizardStepError = null;
            ClearProjectFields();
        }

        public void OpenEditDialog(RoomData room)
        {
            // Only one settings dialog can exist, and a null room opens nothing.
            if (editDialog != null || room == null)
            {
                return;
            }
            SetDialogFocus(true);
            // Baseline stays null until the form is built, so async callbacks arriving earlier
            // skip re-snapshotting; the final snapshot below includes their values.
            editBaseline = null;
            editingRoom = room;
            editMusicId = room.music_id ?? "none";
            editForm = new RoomForm
            {
                access = room.EffectiveAccess,
                hasPassword = room.has_password,
                darkness = RoomLighting.DarknessOf(room),
                maxPeople = room.max_players > 0 ? Mathf.Clamp(room.max_players, 2, MaxPeople) : MaxPeople,
                livePreview = IsHere(room),
                wall = room.wall_colour,
                floor = room.floor_style,
                backdrop = room.backdrop
            };
            // A room with no stored wall takes the live looks when the player is in it, otherwise
            // asks the server.
            if (editForm.wall == null && editForm.livePreview)
            {
                // Already standing here — what is around you is what the form shows.
                editForm.wall = RoomLooks.Wall;
                editForm.floor = RoomLooks.Floor;
                editForm.backdrop = RoomLooks.Backdrop;
            }
            else if (editForm.wall == null && SupabaseClient.Instance != null && SupabaseClient.Instance.IsConfigured)
            {
                // The form is captured so the callback drops its result if the dialog closed or
                // was reopened meanwhile.
                RoomForm askedLook = editForm;
                SupabaseClient.Instance.GetRoomLooks(room.id, (w, f, b) =>
                {
                    if (askedLook == null || askedLook != editForm)
                    {
                        return;
                    }
                    // If the form had no unsaved edits, the baseline is retaken so server-filled
                    // values do not count as edits.
                    bool wasClean = !EditDirty;
                    askedLook.wall = w;
                    askedLook.floor = f;
                    askedLook.backdrop = b;
                    RefreshLookControls(askedLook);
                    if (wasClean && editBaseline != null)
                    {
                        editBaseline = FormSnapshot(editForm, editMusicId);
                    }
                }, null);
            }
            // A null tag array counts as no tags.
            editForm.tags.AddRange(room.tags ?? new string[0]);
            // A negative darkness marks the level as unknown; a negative server answer is ignored
            // too.
            if (editForm.darkness < 0 && SupabaseClient.Instance != null && SupabaseClient.Instance.IsConfigured)
            {
                // Ask the server what this room's light actually is, and keep the
                // form clean if it was clean before.
                RoomForm askedFor = editForm;
                SupabaseClient.Instance.GetRoomDarkness(room.id, d =>
                {
                    if (askedFor == null || askedFor != editForm || d < 0)
                    {
                        return;
                    }
                    bool wasClean = !EditDirty;
                    askedFor.darkness = d;
                    RefreshLightControls(askedFor);
                    if (wasClean && editBaseline != null)
                    {
                        editBaseline = FormSnapshot(editForm, editMusicId);
                    }
                }, null);
            }

            // Full-screen overlay dimming the view to 45% black behind the panel.
            editDialog = new GameObject("EditDialog", typeof(RectTransform));
            editDialog.transform.SetParent(modalRoot.transform, false);
            CafeCanvasUI.StretchFill((RectTransform)editDialog.transform);
            Image dim = editDialog.AddComponent<Image>();
            dim.sprite = CafeCanvasUI.OverlaySprite;
            dim.color = new Color(0f, 0f, 0f, 0.45f);

            // The width is read right after stretching. The dialog is at most 420 wide with 12 px
            // each side, so a 360 px screen gives 336; height is capped at 600 the same way.
            float roomW = ((RectTransform)editDialog.transform).rect.width;
            float dialogW = Mathf.Min(420f, roomW - 24f);

            float dialogH = Mathf.Min(600f,
                ((RectTransform)editDialog.transform).rect.height - 24f);
            (GameObject panel, Image _, RectTransform panelRt) = GlassKit.Panel(editDialog.transform, "EditPanel", dialogW,
                dialogH, 44f, 0.5f, 16);
            CafeCanvasUI.DockToSide(panelRt, dialogW, dialogH, true, 0f);
            // The header's close button goes through RequestCloseEdit, the same path Cancel uses.
            CafeCanvasUI.MakeDraggable(GlassKit.Header(panel, "Room settings · " + room.name, () => RequestCloseEdit(false), 48f).Item1, panelRt,
                "ui_pos_edit");
            (GameObject scroll, ScrollRect _, RectTransform body) = GlassStyle.ScrollBody(panel.transform, "EditBody");
            RectTransform scrollRect = scroll.GetComponent<RectTransform>();
            // The scroll body fills the panel except 49 px at the top below the 48 px header and
            // 69 px at the bottom for the button row.
            scrollRect.anchorMin = Vector2.zero;
            scrollRect.anchorMax = Vector2.one;
            scrollRect.offsetMin = new Vector2(1f, 69f);
            scrollRect.offsetMax = new Vector2(-1f, -49f);

            // The callback keeps editMusicId in step with the music picker.
            BuildRoomForm(body, editForm, true, editMusicId, id => editMusicId = id);
            if (editForm.name != null)
            {
                editForm.name.text = room.name;
            }
            if (editForm.description != null)
            {
                editForm.description.text = room.description ?? "";
            }

            foreach ((string, Button, TextMeshProUGUI) entry in editForm.pills)
            {
                string tag = entry.Item1;
                Button b = entry.Item2;
                TextMeshProUGUI t = entry.Item3;
                GlassKit.SetTagOn(b.image, t, editForm.tags.Contains(tag));
            }
            if (editForm.tagCount != null)
            {
                // Shows the current count against the three-tag limit, for example "2 of 3".
                editForm.tagCount.text = $"{editForm.tags.Count} of 3";
            }
            UpdateVisLabels(editForm);
            RefreshLightControls(editForm);
            AddRoomFeedbackSection(formRoot, room);
            AddRoomShareSection(formRoot, room);
            // Taken after every control is filled, so the baseline matches what the player first
            // sees.
            editBaseline = FormSnapshot(editForm, editMusicId);

            GameObject bottom = GlassStyle.ButtonRow(panel, scrollRect, 0f).gameObject;
            (GameObject _, Button saveButton, TextMeshProUGUI saveLabel) = GlassKit.Btn(bottom.transform, "Save", () => SaveEditRoom(), 'p', null, 36f);
            // The Save button is stored as the form's create button so shared error code can
            // disable and relabel it.
            editForm.createButton = saveButton;
            editForm.createButtonLabel = saveLabel;
            // The id is copied because CloseEditDialog clears editingRoom before the project
            // editor opens.
            string settingsRoomId = room.id;
            // With unsaved edits, DiscardGuard asks before the dialog closes and the project
            // editor opens.
            GlassKit.Btn(bottom.transform, "Edit project", () => DiscardGuard.Ask(EditDirty, () =>
            {
                CloseEditDialog();
                ProjectCardUI proj = FindFirstObjectByType<ProjectCardUI>();
                if (proj != null)
                {
                    proj.OpenEditorFor(settingsRoomId);
                }
            }, null, false), 'c', null, 36f);
            GlassKit.Btn(bottom.transform, "Cancel", () => RequestCloseEdit(false), 'c', null, 36f);
        }

        void AddRoomFeedbackSection(RectTransform parent, NorsaVia.Room.RoomData room)
        {
            GameManager runner = FindFirstObjectByType<GameManager>();
            // Feedback is offered only when the GameManager's current room is the one being
            // edited.
            if (room == null || runner == null || runner.CurrentRoomData == null || runner.CurrentRoomData.id != room.id)
            {
                return;
            }
            RectTransform section = GlassStyle.Section(parent, "Feedback", false);
            GlassStyle.Small(section, "Visitors can always leave free feedback. You can pay beans for faster answers.");
            GameObject buy = GlassKit.Btn(section, "Pay for feedback", () =>
            {
                CloseEditDialog();
                Close();
                FindFirstObjectByType<ProjectCardUI>()?.OpenFeedbackTab();
            }, 'c', "kit-msg", 36f, true).Item1;
            buy.name = "Settings_PayForFeedback";
        }

        /// <summary>
        /// With a known slug the links are built at once; otherwise the slug is fetched, and a
        /// blank result adds nothing under the heading.
        /// </summary>
        void AddRoomShareSection(RectTransform parent, NorsaVia.Room.RoomData room)
        {
            RectTransform share = GlassStyle.Section(parent, "Share your cafe", false);
            GlassStyle.Small(share, "Copy a live room link or embed your visit badge.");
            string slug = room.slug;
            Action<string> addLinks = resolvedSlug =>
            {
                if (string.IsNullOrWhiteSpace(resolvedSlug))
                {
                    return;
                }
                string roomUrl = RoomShareLinks.RoomUrl(resolvedSlug);
                string badgeUrl = RoomShareLinks.BadgeUrl(resolvedSlug);
                string previewUrl = RoomShareLinks.PreviewUrl(resolvedSlug);
                GameObject previewGo = new GameObject("SharePreview", typeof(RectTransform), typeof(RawImage));
                previewGo.transform.SetParent(share, false);
                previewGo.AddComponent<LayoutElement>().preferredHeight = 116f;
                RawImage preview = previewGo.GetComponent<RawImage>();
                // The preview is fully transparent and ignores clicks until its texture arrives.
                preview.color = new Color(1f, 1f, 1f, 0f);
                preview.raycastTarget = false;
                StartCoroutine(LoadSharePreviewRoutine(previewGo, previewUrl));
                // The same room link in three forms: plain URL, Markdown badge and HTML badge.
                string[] values =
                {
                    roomUrl,
                    "[![Visit my cafe](" + badgeUrl + ")](" + roomUrl + ")",
                    "<a href=\"" + roomUrl + "\"><img src=\"" + badgeUrl + "\" alt=\"Visit my cafe\"></a>"
                };
                string[] labels = { "Room link", "Markdown badge", "HTML badge" };
                for (int i = 0; i < values.Length; i++)
                {
                    GameObject row = new GameObject("Share" + labels[i], typeof(RectTransform));
                    row.transform.SetParent(share, false);
                    row.AddComponent<LayoutElement>().preferredHeight = 36f;
                    CafeCanvasUI.AddHorizontalLayout(row, 8f, true, true);
                    TextMeshProUGUI label = GlassStyle.Small(row.transform, labels[i]);
                    label.alignment = TextAlignmentOptions.MidlineLeft;
                    label.gameObject.AddComponent<LayoutElement>().preferredWidth = 96f;
                    (GameObject button, Button b, TextMeshProUGUI copyLabel) = GlassKit.Btn(row.transform, "Copy", null, 'c', null, 36f);
                    GlassKit.GetOrAdd<LayoutElement>(button).flexibleWidth = 1f;
                    // Copied to a local so each button's closure copies its own value, not
                    // whatever the loop index holds when clicked.
                    string value = values[i];
                    b.onClick.AddListener(() =>
                    {
                        ClipboardUtil.Copy(value);
                        copyLabel.text = "Copied";
                    });
                }
            };
            if (!string.IsNullOrWhiteSpace(slug))
            {
                addLinks(slug);
            }
            else
            {
                // With no client instance the section stays empty.
                SupabaseClient.Instance?.GetRoomSlug(room.id, addLinks, null);
            }
        }

        /// <summary>
        /// Downloads the preview with a 45-second timeout; on failure the preview object is hidden.
        /// </summary>
        IEnumerator LoadSharePreviewRoutine(GameObject previewGo, string previewUrl)
        {
            using (UnityWebRequest request = UnityWebRequestTexture.GetTexture(previewUrl))
            {
                request.timeout = 45;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[NavigatorUI] Share preview failed to load: " + request.error);
                    if (previewGo != null)
                    {
                        previewGo.SetActive(false);
                    }
                    yield break;
                }
                Texture2D texture = DownloadHandlerTexture.GetContent(request);
                // The preview object is gone when the dialog closed during the download, so the
                // texture is destroyed instead of being left unused.
                if (previewGo == null)
                {
                    Destroy(texture);
                    yield break;
                }
                RawImage preview = previewGo.GetComponent<RawImage>();
                preview.texture = texture;
                // Restores full opacity only once the texture is set.
                preview.color = Color.white;
            }
        }
    }
}
