/*
 * Builds and runs a modal confirmation for deleting the account, where the delete button is
 * enabled only once the trimmed input matches Word exactly. Open creates at most one instance,
 * parented beside the furniture info panel or else under the first Canvas, and records it in the
 * static current, which CloseCurrent and OnDestroy clear. Input events feed Refresh, which derives
 * every button's state from Typed and busy. StartDelete sets busy, locks the input and close
 * paths, and hands off to AccountDeletion.Run, whose callback unlocks everything and shows any
 * returned text as an error. StateJson, TestType and StartDeleteFromTest let outside code read and
 * drive the open dialog.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using NorsaVia.Network;

namespace NorsaVia.UI
{
    // Asks once more before deleting an account, because this one really is done for
    // good and cannot be undone. You have to type the word in, which is the standard
    // way to make sure nobody does this by accident.
    public class AccountDeleteDialog : MonoBehaviour
    {
        public static bool IsOpen { get { return current != null; } }

        private const string Word = "DELETE";

        /// <summary>
        /// The single live instance, set in Open and cleared by CloseCurrent or OnDestroy.
        /// </summary>
        private static AccountDeleteDialog current;

        private TMP_InputField input;
        private Button deleteBtn;
        private Button keepBtn;
        private Image deleteImg;
        private TextMeshProUGUI deleteLabel;
        private TextMeshProUGUI messageLabel;
        /// <summary>
        /// True from StartDelete until the Run callback, and blocks every close path and a second
        /// start.
        /// </summary>
        private bool busy;

        public static void Open()
        {
            // A second Open while one is showing does nothing, so only one dialog exists.
            if (current != null) { return; }
            FurnitureInfoPanelUI infoPanel = UnityEngine.Object.FindFirstObjectByType<FurnitureInfoPanelUI>();
            Transform parent = infoPanel != null ? infoPanel.transform.parent : null;
            if (parent == null)
            {
                Canvas canvas = UnityEngine.Object.FindFirstObjectByType<Canvas>();
                // With no info panel and no Canvas, nothing is created and current stays null.
                if (canvas == null) { return; }
                parent = canvas.transform;
            }
            GameObject go = new GameObject("AccountDeleteDialog", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Moved to the end of the sibling list so it draws over the other UI under the same
            // parent.
            go.transform.SetAsLastSibling();
            CafeCanvasUI.StretchFill((RectTransform)go.transform);
            current = go.AddComponent<AccountDeleteDialog>();
            current.Build();
        }

        public static void CloseCurrent()
        {
            // Refuses while busy, so the dialog cannot be removed mid-deletion. current is nulled
            // right away because Destroy only runs at the end of the frame.
            if (current == null || current.busy) { return; }
            UnityEngine.Object.Destroy(current.gameObject);
            current = null;
        }

        public static string StateJson()
        {
            // Every field falls back to false or an empty string when closed, but result still
            // reports AccountDeletion.LastResult.
            AccountDeleteDialog d = current;
            string msg = d != null && d.messageLabel != null ? d.messageLabel.text : "";
            return "{\"open\":" + (d != null ? "true" : "false") +
                ",\"typed\":\"" + SupabaseClient.EscapeJson(d != null && d.input != null ? d.input.text : "") + "\"" +
                ",\"deleteEnabled\":" + (d != null && d.deleteBtn != null && d.deleteBtn.interactable ? "true" : "false") +
                ",\"busy\":" + (d != null && d.busy ? "true" : "false") +
                ",\"message\":\"" + SupabaseClient.EscapeJson(msg) + "\"" +
                ",\"result\":\"" + SupabaseClient.EscapeJson(AccountDeletion.LastResult) + "\"" +
                "}";
        }

        public static void TestType(string text)
        {
            // Null becomes empty, and setting text fires onValueChanged, so Refresh runs just as
            // it does when typing.
            if (current != null && current.input != null) { current.input.text = text ?? ""; }
        }

        private void Build()
        {
            var panel = GlassKit.Panel(transform, "AccountDeletePanel",
                340f, 200f, 44f,
                0.5f, 16, true);
            GameObject card = panel.Item1;
            RectTransform cardRT = panel.Item3;
            CafeCanvasUI.CenterAnchored(cardRT, 340f, 200f);
            GlassKit.Header(card, "Delete account", delegate
            {
                if (!busy) { CloseCurrent(); }
            }, 44f);
            var parts = GlassKit.CardBodyAndFooter(card, true);
            GameObject body = parts.Item1;
            GameObject footer = parts.Item2;

            GlassStyle.H2(body.transform, "Delete your account?");
            GlassStyle.Gap(body.transform, 8f);
            GlassStyle.Body(body.transform, "Your rooms, furniture, beans, friends and pictures are removed for good. This cannot be undone.").richText = false;
            GlassStyle.Gap(body.transform, 16f);

            GlassStyle.Small(body.transform, "Type DELETE to confirm.");
            GlassStyle.Gap(body.transform, 8f);

            var inputParts = GlassKit.InputField(body.transform, Word, 12, 14, 40f, false);
            GameObject inputObj = inputParts.Item1;
            TMP_InputField field = inputParts.Item2;
            LayoutElement inputLE = inputObj.GetComponent<LayoutElement>();
            if (inputLE == null) { inputLE = inputObj.AddComponent<LayoutElement>(); }
            inputLE.minHeight = inputLE.preferredHeight = 40f;
            input = field;
            // The limit of 12 is above Word's six letters, so a match padded with spaces, which
            // Typed trims away, still fits.
            input.characterLimit = 12;
            input.onValueChanged.AddListener(delegate (string _) { Refresh(); });
            input.onSubmit.AddListener(delegate (string _)
            {
                // Enter only deletes when the button is already enabled, the same gate as
                // clicking.
                if (deleteBtn != null && deleteBtn.interactable) { StartDelete(); }
            });

            messageLabel = GlassStyle.Text(body.transform, "", GlassStyle.Role.Small, GlassKit.ErrorText);
            messageLabel.gameObject.SetActive(false);

            var keepParts = GlassKit.SecondaryButton(footer.transform, "Keep my account", delegate
            {
                if (!busy) { CloseCurrent(); }
            }, null, 36f, null);
            GameObject keepObj = keepParts.Item1;
            keepBtn = keepParts.Item2;
            TextMeshProUGUI keepLabel = keepParts.Item3;
            Image keepImg = keepObj.GetComponent<Image>();
            if (keepImg != null) { keepImg.sprite = GlassKit.ChipSprite; keepImg.type = Image.Type.Sliced; }
            LayoutElement keepLE = keepObj.GetComponent<LayoutElement>();
            if (keepLE == null) { keepLE = keepObj.AddComponent<LayoutElement>(); }
            keepLE.preferredHeight = 36f;
            // The label's measured width rounded up plus 28, so a width of 101.3 gives 130 and the
            // text is not clipped.
            keepLE.minWidth = Mathf.Ceil(keepLabel.GetPreferredValues("Keep my account").x) + 28f;

            var deleteParts = GlassKit.PrimaryButton(footer.transform, "Delete for good", StartDelete, null, 36f);
            GameObject deleteObj = deleteParts.Item1;
            TextMeshProUGUI labelT = deleteParts.Item3;
            deleteBtn = deleteParts.Item2;
            deleteImg = deleteObj.GetComponent<Image>();
            deleteLabel = labelT;
            LayoutElement deleteLE = deleteObj.GetComponent<LayoutElement>();
            if (deleteLE == null) { deleteLE = deleteObj.AddComponent<LayoutElement>(); }
            deleteLE.preferredHeight = 36f;
            deleteLE.minWidth = Mathf.Ceil(labelT.GetPreferredValues("Delete for good").x) + 28f;
            // Only the delete button is given flexible width here, so it takes up the footer width
            // left over.
            deleteLE.flexibleWidth = 1f;

            GlassKit.FitCard(cardRT, body, true);
            // Runs once with the empty input, so the delete button starts disabled.
            Refresh();
            input.Select();
            input.ActivateInputField();
        }

        private bool Typed
        {
            // The comparison is case-sensitive: "delete" fails while " DELETE " passes after Trim.
            get { return input != null && (input.text ?? "").Trim() == Word; }
        }

        private void Refresh()
        {
            bool on = Typed && !busy;
            if (deleteBtn == null) { return; }
            deleteBtn.interactable = on;
            if (deleteImg != null) { deleteImg.sprite = on ? GlassKit.PrimarySprite : GlassKit.PrimaryDisabledSprite; }
            // The label switches between Ink when enabled and a separate fixed color when
            // disabled, matching the sprite swap above.
            if (deleteLabel != null) { deleteLabel.color = on ? GlassKit.Ink : GlassKit.FromHex(242, 166, 90, 0.6f); }
            // Keep is disabled only while a deletion is running.
            if (keepBtn != null) { keepBtn.interactable = !busy; }
        }

        private void SetMessage(string text, bool error)
        {
            if (messageLabel == null) { return; }
            messageLabel.text = text ?? "";
            messageLabel.color = error ? GlassKit.ErrorText : GlassKit.Muted;
            // A null or empty text hides the label entirely, so an empty error from the callback
            // leaves no message showing.
            messageLabel.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        public static void StartDeleteFromTest()
        {
            // Goes through the same guards as the button, so it cannot skip typing the word.
            if (current != null) { current.StartDelete(); }
        }

        private void StartDelete()
        {
            // Typed is checked again here because onSubmit and the test hook also call this, and
            // busy stops a second request.
            if (busy || !Typed) { return; }
            busy = true;
            input.interactable = false;
            SetMessage("Deleting your account...", false);
            Refresh();
            AccountDeletion.Run(delegate (string error)
            {
                // Unity reports a destroyed component as null, so a callback that arrives after
                // the dialog was destroyed does nothing.
                if (this == null) { return; }
                busy = false;
                if (input != null) { input.interactable = true; }
                // Whatever text comes back is shown in the error color.
                SetMessage(error, true);
                Refresh();
            });
        }

        private void Update()
        {
            // Escape is ignored while busy, and CloseCurrent checks busy too.
            if (Input.GetKeyDown(KeyCode.Escape) && !busy) { CloseCurrent(); }
        }

        private void OnDestroy()
        {
            // Clears current only if it still points at this instance, so destroying an older
            // dialog never clears a newer one.
            if (current == this) { current = null; }
        }
    }
}
