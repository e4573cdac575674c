/*
 * Supplies bot chat lines: a Load coroutine reads persona smalltalk files and an FAQ pack from
 * Streaming Assets into static fields, which Smalltalk and Answer then read. Until Load has
 * finished, or for any file that failed, both fall back to the built-in arrays. Persona choice is
 * by bot id, and FAQ answers are found by matching lowercased substrings against triggers, with
 * random picks among the candidate lines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using NorsaVia.Platform;

namespace NorsaVia.Network
{
    /// <summary>
    /// Smalltalk and FAQ answers, read from the Streaming Assets dialogue pack.
    /// Missing files fall back to the built-in lines, so the bots still talk if
    /// the pack does not ship.
    /// </summary>
    public static class BotDialoguePack
    {
        const string Root = "bot_dialogue/";
        /// <summary>
        /// Keyed by the persona id taken from the file name, not by the id inside the JSON; a later
        /// Load overwrites entries with the same key.
        /// </summary>
        static readonly Dictionary<string, PersonaData> Personas = new Dictionary<string, PersonaData>();
        /// <summary>
        /// Stays null until the FAQ request succeeds; Answer treats null as having no sets.
        /// </summary>
        static FAQData faq;

        static readonly string[] DefaultSmalltalk =
        {
            "Welcome in! Grab a seat, the espresso machine is warm and so am I.",
            "Fresh pot is on. Dark roast, and oat milk if you want it.",
            "Long day? A cappuccino fixes most of them. Ask me for a second one.",
            "I keep the lights low so your eyes can rest. Take your time."
        };
        static readonly string[] DefaultFallback =
        {
            "Have you tried turning it off and on again?", "Coffee fixes everything, trust me.",
            "Sounds like a feature, not a bug!", "Works on my machine!", "Ship it!",
            "More coffee?", "I need more caffeine for this conversation."
        };

        static readonly string[] PersonaFiles =
        {
            "personality_cozy_barista.json",
            "personality_grumpy_kind_regular.json",
            "personality_night_owl_regular.json"
        };

        /// <summary>
        /// Fetches the files one after another. A failed request or bad JSON only logs a warning,
        /// so the coroutine always runs to the end.
        /// </summary>
        public static System.Collections.IEnumerator Load()
        {
            for (int i = 0; i < PersonaFiles.Length; i++)
            {
                string file = PersonaFiles[i];
                using (var req = UnityWebRequest.Get(DesktopPlatform.StreamingUrl(Application.streamingAssetsPath + "/" + Root + file)))
                {
                    // The timeout is in seconds, so one unreachable file can stall the coroutine
                    // for up to 15 seconds before the next one starts.
                    req.timeout = 15;
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        try
                        {
                            PersonaData pd = JsonUtility.FromJson<PersonaData>(req.downloadHandler.text);
                            // A persona with no smalltalk is never stored, so Smalltalk keeps
                            // using the default lines for its bots.
                            if (pd != null && pd.smalltalk != null && pd.smalltalk.Length > 0)
                            {
                                Personas[PersonaIdForFile(file)] = pd;
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning($"[BotDialoguePack] Invalid {file}: {e.Message}");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"[BotDialoguePack] Could not load {file}: {req.error}");
                    }
                }
            }
            using (var req = UnityWebRequest.Get(DesktopPlatform.StreamingUrl(Application.streamingAssetsPath + "/" + Root + "faq_fallback.json")))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        // This is stored even when the parsed object has null sets; AnswerFromData
                        // then goes straight to the built-in fallback lines.
                        faq = JsonUtility.FromJson<FAQData>(req.downloadHandler.text);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[BotDialoguePack] Invalid FAQ pack: {e.Message}");
                    }
                }
                else
                {
                    Debug.LogWarning($"[BotDialoguePack] Could not load faq_fallback.json: {req.error}");
                }
            }
        }

        [Serializable] class PersonaData { public string id; public string[] smalltalk; }
        [Serializable] class FAQData { public FAQSet[] sets; }
        [Serializable] class FAQSet { public string id; public string[] triggers; public string[] answers; }

        /// <summary>Persona smalltalk line for a bot (falls back to built-in lines).</summary>
        public static string[] Smalltalk(string botId)
        {
            string personaId = PersonaForBot(botId);
            if (Personas.TryGetValue(personaId, out var p) && p.smalltalk != null && p.smalltalk.Length > 0)
                return p.smalltalk;
            return DefaultSmalltalk;
        }

        /// <summary>Answer for a typed question using calibrated sets (falls back to fallback set).</summary>
        public static string Answer(string question)
        {
            return AnswerFromData(faq, question);
        }

        /// <summary>
        /// Same logic as <see cref="Answer"/> against an explicit FAQ JSON payload.
        /// Used by unit tests so they do not depend on the loaded StreamingAssets pack.
        /// </summary>
        public static string AnswerFromJson(string json, string question)
        {
            // Invalid JSON is swallowed and leaves data null, so the answer comes from
            // DefaultFallback.
            FAQData data = null;
            try { data = JsonUtility.FromJson<FAQData>(json); }
            catch (Exception) { }
            return AnswerFromData(data, question);
        }

        static string AnswerFromData(FAQData data, string question)
        {
            // Matching ignores case through lowercasing: "How do I RESET?" becomes "how do i
            // reset?", which contains the trigger "reset".
            string q = (question ?? string.Empty).ToLowerInvariant();
            if (data?.sets != null)
            {
                foreach (var set in data.sets)
                {
                    // The set with id "fallback" is skipped here, so its triggers never match; it
                    // is used only when no other set matches.
                    if (set == null || set.id == "fallback" || set.triggers == null) continue;
                    foreach (string tr in set.triggers)
                    {
                        if (string.IsNullOrEmpty(tr)) continue;
                        // The first matching set in array order wins, even if a later set has a
                        // longer or more exact trigger.
                        if (q.Contains(tr.ToLowerInvariant()))
                        {
                            // A matched set with no answers gives a built-in fallback line, not a
                            // line from the pack's "fallback" set.
                            return PickAnswer(set.answers);
                        }
                    }
                }
                foreach (var set in data.sets)
                {
                    if (set != null && set.id == "fallback")
                        return PickAnswer(set.answers);
                }
            }
            return DefaultFallback[UnityEngine.Random.Range(0, DefaultFallback.Length)];
        }

        /// <summary>Which persona a bot id uses in the client (matches browser mapping).</summary>
        public static string PersonaForBot(string botId)
        {
            if (string.IsNullOrEmpty(botId)) return "cozy_barista";
            if (botId == "npc-test-friend-001" || botId == "CoffeBot") return "cozy_barista";
            // The hash wraps in uint arithmetic, so long ids cannot overflow it.
            uint h = 2166136261;
            foreach (char c in botId) h = (h ^ c) * 16777619u;
            // Multiplying by an odd number keeps the low bit, and each odd char code flips it, so
            // only the count of odd char codes decides. For "a" (97, odd) the start value becomes
            // even, which gives grumpy_kind_regular.
            return (h & 1u) != 0 ? "night_owl_regular" : "grumpy_kind_regular";
        }

        /// <summary>Id found inside a persona file name on disk.</summary>
        static string PersonaIdForFile(string file)
        {
            // The order of the checks matters: any other file name, including the cozy barista
            // file, falls through to cozy_barista.
            if (file.Contains("grumpy")) return "grumpy_kind_regular";
            if (file.Contains("night_owl")) return "night_owl_regular";
            return "cozy_barista";
        }

        static string PickAnswer(string[] answers)
        {
            if (answers == null || answers.Length == 0)
                return DefaultFallback[UnityEngine.Random.Range(0, DefaultFallback.Length)];
            // Random.Range with int bounds excludes the upper bound, so every index from 0 to
            // Length-1 can come up.
            return answers[UnityEngine.Random.Range(0, answers.Length)];
        }
    }
}
