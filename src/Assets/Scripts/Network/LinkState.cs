namespace NorsaVia.Network
{
    /// <summary>Where the desktop sign-in link stands: nothing running, asking the site for a
    /// code, waiting for the player to confirm it in the browser, or signed in.</summary>
    public enum LinkState
    {
        Idle,
        Starting,
        Waiting,
        Success
    }
}
