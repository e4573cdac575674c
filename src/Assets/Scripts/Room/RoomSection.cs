namespace NorsaVia.Room
{
    /// <summary>The parts the room navigator lists rooms in.</summary>
    public enum RoomSection
    {
        Live,
        News,
        Connect,
        Categories,
        Hangout,
        Launches,
        MyRooms
    }
}
