namespace NorsaVia.Network
{
    /// <summary>
    /// Where one chat line stands on its way to the server: waiting in the outbox,
    /// visibly on its way, stored, refused by the server, or given up on.
    /// </summary>
    public enum ChatDelivery
    {
        None,
        Queued,
        Sending,
        Delivered,
        Rejected,
        GaveUp
    }
}
