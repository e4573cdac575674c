/*
 * Holds a static catalog of named character acts and plays them on a character rig. Perform looks
 * an act up by id with Find, picks the standing or sitting clip, sets the mouth mood and either
 * plays the clip directly or chains it behind an intro clip. PerformLocal runs Perform on the
 * first player controller in the scene and, only when that succeeds, sends the act id to other
 * players as a "[act]"-prefixed chat message. TryChatCommand maps slash commands and their aliases
 * onto act ids and routes them through PerformLocal.
 */
using UnityEngine;
using System.Collections.Generic;

namespace NorsaVia.Character
{
    /// <summary>
    /// Act catalog. Act ids map to default rig clips.
    /// </summary>
    public static class CharacterActs
    {
        /// <summary>
        /// One catalog entry: clip plays while standing and sitClip while sitting, held is passed
        /// to the rig with the clip, mouth is applied for 2.5 seconds, intro plays before clip for
        /// introSeconds, hidden keeps the act out of chat commands, and dance marks it for
        /// DanceIds.
        /// </summary>
        public class Act {
            public string id; public string label; public string clip; public string sitClip;
            public string held; public string mouth; public string intro;
            public bool loop; public float seconds; public bool hidden;
            public float introSeconds;
            public bool dance;
        }
        /// <summary>
        /// Find scans this array in order, so ids must stay unique for each to stay reachable;
        /// "stop" has no clips because Perform handles it before any clip lookup.
        /// </summary>
        public static readonly Act[] All = new Act[] {
            new Act{ id="wave",   label="Wave",       clip="Social_WaveHello",      mouth="Smile" },
            new Act{ id="bye",    label="Bye",        clip="Social_WaveBye",        mouth="Smile" },
            new Act{ id="thumbs", label="Thumbs up",  clip="Social_ThumbsUp",       mouth="Smile" },
            new Act{ id="joy",    label="Cheer",      clip="Social_Jump_Joy",       mouth="Smile" },
            new Act{ id="yes",    label="Yes",        clip="Social_Stand_YES" },
            new Act{ id="no",     label="No",         clip="Social_Stand_NO",       mouth="Upset" },
            new Act{ id="think",  label="Think",      clip="Social_Relaxed_Thinking", mouth="Thinking" },
            new Act{ id="shake",  label="Handshake",  clip="Social_Handshake",      mouth="Smile" },
            new Act{ id="read",   label="Read",       clip="Book_Stand_Read_Idle1", sitClip="Book_Read_Sitting_Idle1",
                     held="item_Book_Open_col1", loop=true, seconds=45f },
            new Act{ id="type",   label="Type",       clip="Computer_Typing_Loop", loop=true, seconds=20f },
            new Act{ id="eat",    label="Eat",        sitClip="Sofa_Food_Eat_Loop", held="held_Cupcake_RedVelvet", loop=true, seconds=20f },

            // Dance showroom. Dances loop until the next command.
            new Act{ id="dance",  label="Salsa",      clip="Dance_Salsa",    dance=true, loop=true, seconds=0f, mouth="Smile" },
            new Act{ id="macarena", label="Macarena", dance=true, clip="Dance_Macarena", loop=true, seconds=0f, mouth="Smile" },
            new Act{ id="groove", label="Groove",     dance=true, clip="Dance_Groove",  loop=true, seconds=0f, mouth="Smile" },
            new Act{ id="hiphop", label="Hip hop",    dance=true, clip="Dance_Hiphop",  loop=true, seconds=0f, mouth="Smile" },
            new Act{ id="hiphop2",label="Hip hop 2",  dance=true, clip="Dance_Hiphop2", loop=true, seconds=0f, mouth="Smile" },
            new Act{ id="silly",  label="Silly dance",dance=true, clip="Dance_Silly",   loop=true, seconds=0f, mouth="Smile" },
            new Act{ id="zombie", label="Zombie dance",dance=true,clip="Dance_Thriller",loop=true, seconds=0f },
            // hidden: vending machine routine
            new Act{ id="vend", label="Snack", hidden=true, intro="MC_Vend_Start", introSeconds=5f, clip="MC_Vend_Grab" },
            new Act{ id="vendfail", label="Snack", hidden=true, intro="MC_Vend_Start", introSeconds=5f, clip="MC_Vend_Hit" },
            new Act{ id="stop",   label="Stop" }
        };
        /// <summary>
        /// Returns dance ids in catalog order, currently salsa through zombie, read from the dance
        /// flag rather than a fixed list.
        /// </summary>
        public static string[] DanceIds()
        {
            var l = new System.Collections.Generic.List<string>();
            foreach (var a in All) if (a.dance) l.Add(a.id);
            return l.ToArray();
        }
        /// <summary>
        /// Exact, case-sensitive linear match; returns null for unknown ids, and TryChatCommand
        /// lowercases input first to match.
        /// </summary>
        public static Act Find(string id) {
            foreach (var a in All) if (a.id == id) return a;
            return null;
        }
        /// <summary>Plays an act on a character. Returns false if the rig has no such clip.</summary>
        public static bool Perform(Character3DDirect ch, string id, float secondsOverride = -1f)
        {
            var act = Find(id);
            // A missing character or unknown id both yield false before anything is played.
            if (ch == null || act == null) return false;
            // Checked before the clip lookup because "stop" has neither clip nor sitClip and would
            // otherwise return false.
            if (act.id == "stop") { ch.CancelAction(); return true; }
            // An act lacking the clip for the current pose fails here: "wave" while sitting has no
            // sitClip, and "eat" while standing has no clip.
            string clip = ch.IsSitting ? act.sitClip : act.clip;
            if (clip == null) return false;
            // Applied only after a usable clip is confirmed, so a failed act leaves the face
            // unchanged.
            if (!string.IsNullOrEmpty(act.mouth)) ch.SetMouthMood(act.mouth, 2.5f);
            // Any negative override means use the catalog duration; with the default -1, "read"
            // runs 45 seconds and dances pass 0.
            float secs = secondsOverride >= 0 ? secondsOverride : act.seconds;
            // The intro is used only when standing and only if the rig can find the intro clip;
            // then the main clip, its loop flag and duration are passed as the follow-up to play
            // after it.
            if (act.intro != null && !ch.IsSitting && Character3DDirect.FindClip(act.intro) != null)
                return ch.PlayAction(act.intro, false, act.introSeconds, act.held,
                                     null, clip, act.loop, secs);
            // Without an intro, the clip plays directly with the same duration rule as secs.
            return ch.PlayAction(clip, act.loop, secondsOverride >= 0 ? secondsOverride : act.seconds, act.held);
        }
        /// <summary>Convenience: act the local player and broadcast the id on chat.</summary>
        public static bool PerformLocal(string id)
        {
            // Uses whichever PlayerController the scene search returns first; no player means
            // nothing plays or is sent.
            var pc = Object.FindFirstObjectByType<Player.PlayerController>();
            if (pc == null) return false;
            // A player without a Character3DDirect makes Perform see null and return false.
            if (!Perform(pc.GetComponent<Character3DDirect>(), id)) return false;
            var net = Object.FindFirstObjectByType<Network.MultiplayerManager>();
            // "[act]<id>" broadcasts the act to the other players
            if (net != null) net.SendChatMessage("[act]" + id, pc.CurrentPosition);
            return true;
        }
        /// <summary>
        /// "/wave /joy /stop ..." chat commands, same ids as the act list
        /// (with friendly aliases). Returns true when consumed so it is not shown as chat.
        /// </summary>
        public static bool TryChatCommand(string message)
        {
            // Only messages starting with '/' are considered; anything else is left for normal
            // chat.
            if (string.IsNullOrEmpty(message) || message[0] != '/') return false;
            // Example: "/Cheer " becomes "cheer", which the alias below turns into "joy".
            string c = message.Substring(1).Trim().ToLowerInvariant();
            if (c == "thumbsup") c = "thumbs";
            if (c == "cheer" || c == "jump") c = "joy";
            if (c == "hi" || c == "hello") c = "wave";
            if (c == "handshake") c = "shake";
            var act = Find(c);
            // Unknown or hidden ids such as "vend" return false, so the text is shown as ordinary
            // chat.
            if (act == null || act.hidden) return false;
            // The result of PerformLocal is not checked, so a known command is consumed even if
            // the act cannot play in the current pose.
            PerformLocal(c);
            return true;
        }
    }
}
