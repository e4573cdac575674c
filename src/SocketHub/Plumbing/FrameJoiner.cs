using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorsaVia.Network
{
    // Frames can be fragmented: read to the end of the message before decoding.
    public static class FrameJoiner
    {
        public static string Decode(MemoryStream whole)
        {
            // GetBuffer avoids a ToArray copy per frame: Length is the valid prefix, so no trim needed.
            return Encoding.UTF8.GetString(whole.GetBuffer(), 0, (int)whole.Length);
        }

        public static string Join(IEnumerable<byte[]> pieces)
        {
            using (var whole = new MemoryStream())
            {
                foreach (var piece in pieces) whole.Write(piece, 0, piece.Length);
                return Decode(whole);
            }
        }
    }
}
