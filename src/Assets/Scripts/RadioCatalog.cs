/*
 * Resolves jukebox playlist ids to entries in a fixed station list. An id counts as radio only
 * when it starts with Prefix, and Get strips that prefix and looks up the rest by exact id in All,
 * returning null for non-radio ids or unknown keys.
 */
using System.Collections.Generic;

namespace NorsaVia.Audio
{
    /// <summary>
    /// Fixed station list for the jukebox's radio picker —
    /// <see cref="RecordCatalog"/>'s sibling for live streams. Stations ride
    /// in the jukebox playlist as <see cref="Prefix"/>-prefixed ids.
    /// </summary>
    public static class RadioCatalog
    {
        public const string Prefix = "radio:";

        public class Station
        {
            public string id, name, genre, url;
            public Station(string id, string name, string genre, string url)
            {
                this.id = id; this.name = name; this.genre = genre; this.url = url;
            }
        }

        public static readonly List<Station> All = new List<Station>
        {
            new Station("coderadio", "Code Radio", "Chill beats (freeCodeCamp)", "https://coderadio-admin-v2.freecodecamp.org/listen/coderadio/radio.mp3"),
            new Station("chillsynth", "Chillsynth FM", "Calm synth music", "https://stream.nightride.fm/chillsynth.mp3"),
            new Station("nightride", "Nightride FM", "Synthwave", "https://stream.nightride.fm/nightride.mp3"),
            new Station("rektory", "Rektory", "Techno and dark electro", "https://stream.nightride.fm/rektory.mp3"),
            new Station("kexp", "KEXP", "Indie and rock (Seattle public radio)", "https://kexp-mp3-128.streamguys1.com/kexp128.mp3"),
        };

        public static bool IsRadio(string playlistId)
        {
            // The null check runs first, so a null id yields false instead of throwing.
            return playlistId != null && playlistId.StartsWith(Prefix);
        }

        public static Station Get(string playlistId)
        {
            if (!IsRadio(playlistId)) return null;
            // For example, "radio:kexp" gives the key "kexp", while "radio:" alone gives an empty
            // key that matches no station.
            string key = playlistId.Substring(Prefix.Length);
            // Find returns the first station whose id equals the key (case-sensitive), or null
            // when none does.
            return All.Find(s => s.id == key);
        }
    }
}
