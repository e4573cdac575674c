namespace NorsaVia.Audio
{
    /// <summary>The short interface sounds UISoundManager plays.</summary>
    public enum UISound
    {
        ButtonClick,
        ChatMessage,
        FocusDone,
        FurniturePlace,
        Sit
    }
}
