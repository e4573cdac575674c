using System;

namespace NorsaVia.Network
{
    /// <summary>
    /// One focus-session message on the room's live channel, kept short on the wire:
    /// a = action (start, sync, join, leave, stop), u = sender, s = session start (unix ms),
    /// l = length in seconds, n = sender's name, h/hn = host id and name, m = members, comma separated.
    /// </summary>
    [Serializable]
    public class FocusMsg
    {
        public string a;
        public string u;
        public long s;
        public int l;
        public string n;
        public string h;
        public string hn;
        public string m;
    }
}
