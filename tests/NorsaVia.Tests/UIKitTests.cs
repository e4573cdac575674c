/*
 * Builds a MiniDialog from a Spec on a bare canvas and finds its title, input and button by text
 * and by name, as a player's commands would. It then checks that the typed text reaches the
 * button's callback and that the dialog ends up closed.
 */
using System.IO;
using System.Linq;
using NorsaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorsaVia.Tests
{
    public class UIKitTests
    {
        [Fact]
        public void MiniDialogBuiltThroughTheKitsIsFoundByItsTextsAndNamesAndPassesTheTypedText()
        {
            var player = new UnityPlayer.Player(TextWriter.Null);
            // A canvas is created first, for the dialog to be built under.
            new GameObject("KitTestCanvas", typeof(RectTransform)).AddComponent<Canvas>();
            string saved = null;
            var spec = new MiniDialog.Spec { title = "Rename the kit room", inputPlaceholder = "A new kit name" };
            spec.buttons.Add(new MiniDialog.Button
            {
                label = "Keep this name",
                primary = true,
                onClick = (text, swatch) => { saved = text; return false; }
            });

            MiniDialog dialog = MiniDialog.Show(spec);

            Assert.Contains(dialog.GetComponentsInChildren<TextMeshProUGUI>(true), t => t.text == "Rename the kit room");
            // The input field is named after its placeholder, and that name is how the type
            // command finds it.
            TMP_InputField input = dialog.GetComponentsInChildren<TMP_InputField>(true).Single(f => f.name == "A new kit name");
            Assert.Equal("A new kit name", ((TMP_Text)input.placeholder).text);
            Assert.Single(dialog.GetComponentsInChildren<Button>(true), b => b.name == "Keep this name");

            player.Run("type \"A new kit name\" Cosy corner");
            player.Run("click \"Keep this name\"");

            Assert.Equal("Cosy corner", saved);
            Assert.False(MiniDialog.IsOpen);
        }
    }
}
