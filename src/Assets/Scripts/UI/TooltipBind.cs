using TMPro;

namespace NorsaVia.UI
{
    /// <summary>
    /// A label that shows a value and explains it on hover: the value goes into the label,
    /// the explanation into the label's tooltip (the navigator's number seats use this).
    /// </summary>
    public static class TooltipBind
    {
        public static void Bind(this UITooltip tooltip, TextMeshProUGUI label, string value, string tip)
        {
            label.text = value;
            tooltip.text = string.IsNullOrEmpty(tip) ? value : tip;
        }
    }
}
