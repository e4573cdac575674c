/*
 * Runs text commands against the local bot object named "CoffeBot_Local" and returns each result
 * as a JSON string. Handle looks up the bot and its character and remote-player components once,
 * then the matching case reads a state snapshot, plays an action, previews speech, filters the
 * action log, walks the player over or opens the bot editor. Failures and unknown commands come
 * back as JSON with an error field.
 */
using System.Collections.Generic;
using UnityEngine;
using NorsaVia.Player;
using NorsaVia.Character;
using NorsaVia.Audio;
using NorsaVia.UI;
using NorsaVia.Network;
namespace NorsaVia.Testing {
    public static class BotTestHooks {
        /// <summary>
        /// JsonUtility writes these public fields as the keys of the state snapshot.
        /// </summary>
        [System.Serializable] class State { public bool hasBot, hired, acting, walking, music; public string name, topics, rate, outfitStart; public float x, z; public bool dances, waves; }
        /// <summary>
        /// Wrapper object, since JsonUtility cannot serialize a bare array as the top-level value.
        /// </summary>
        [System.Serializable] class Log { public string[] log; }
        public static string Handle(string command, string value) {
            var bot = GameObject.Find("CoffeBot_Local");
            // Both components stay null when the bot is absent, so every case guards against null.
            var ch = bot != null ? bot.GetComponent<Character3DDirect>() : null;
            var rp = bot != null ? bot.GetComponent<RemotePlayer>() : null;
            switch (command) {
                case "state": {
                    var cfg = RoomBotConfig.Current; var j = JukeboxManager.Instance;
                    // Missing pieces fall back to defaults: position 0,0 without a bot, rate
                    // "normal" without a config, and only the first 60 characters of the outfit
                    // are kept.
                    var st = new State { hasBot = bot != null, hired = Object.FindFirstObjectByType<GameManager>() != null && Object.FindFirstObjectByType<GameManager>().CanEditBot,
                        acting = ch != null && ch.IsActing, walking = rp != null && rp.IsWalking,
                        music = j != null && j.State != null && j.State.playing,
                        name = RoomBotConfig.Name, topics = string.Join(",", RoomBotConfig.TopicIds), rate = cfg != null ? cfg.talk_rate : "normal",
                        outfitStart = cfg != null && cfg.outfit != null ? cfg.outfit.Substring(0, Mathf.Min(60, cfg.outfit.Length)) : "",
                        x = bot != null ? bot.transform.position.x : 0, z = bot != null ? bot.transform.position.z : 0,
                        dances = RoomBotConfig.DoesDance, waves = RoomBotConfig.DoesWave };
                    return JsonUtility.ToJson(st); }
                case "act": {
                    // For "clip:Wave", Substring(5) strips the five-character prefix and plays
                    // "Wave".
                    if (value != null && value.StartsWith("clip:")) {
                        if (ch != null && ch.PlayAction(value.Substring(5), true, 4f, null, null, null)) return "{\"ok\":true}";
                        return "{\"error\":\"no bot or clip\"}";
                    }
                    return CharacterActs.Perform(ch, value) ? "{\"ok\":true}" : "{\"error\":\"no bot or act\"}"; }
                // With no GameManager the call is skipped, yet ok is still returned.
                case "say": Object.FindFirstObjectByType<GameManager>()?.PreviewBotSay(value); return "{\"ok\":true}";
                case "log": {
                    var lines = new List<string>();
                    // Keeps only entries with the bot's name between pipe separators.
                    foreach (var l in Character3DDirect.ActionLog) { if (l.Contains("|CoffeBot_Local|")) lines.Add(l); }
                    return JsonUtility.ToJson(new Log { log = lines.ToArray() }); }
                case "near": {
                    var p = Object.FindFirstObjectByType<PlayerController>();
                    if (p == null || bot == null) return "{\"error\":\"no bot or player\"}";
                    // Targets a point 1.5 units off on both x and z; TryWalkTo's result is
                    // ignored.
                    p.TryWalkTo(bot.transform.position + new Vector3(1.5f, 0, 1.5f));
                    return "{\"ok\":true}"; }
                case "open":
                    BotEditorUI.Toggle();
                    return "{\"ok\":true}";
            }
            return "{\"error\":\"unknown bot command\"}";
        }
    }
}
