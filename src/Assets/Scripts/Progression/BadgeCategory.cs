namespace NorsaVia.Progression
{
    /// <summary>Group a badge of AchievementStore is shown under.</summary>
    public enum BadgeCategory
    {
        Journey,
        Social,
        Creator,
        Secret
    }
}
