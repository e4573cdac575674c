/*
 * Lets each bot chat idly about a chosen set of moods. Topics live in one static table, and
 * callers hold only topic ids, which Find turns back into Topic entries. Idle picks one of a bot's
 * known topics at random and draws a line through BotLines.Pick, so topic lines share the repeat
 * history used by every other bot line. A topic without its own lines hands over to BotLines.Idle.
 * Describe turns the same ids into a readable list of labels and leaves out the default topic.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Network
{
    // What a cafe bot likes to chat about when nobody is talking to it.
    // The default topic reuses the big shared idle list (coffee, makers, cafe,
    // tips); the other ids have lines written for that mood only.
    public static class BotTopics
    {
        /// <summary>
        /// Id of the topic whose lines are null, so choosing it means the shared idle pools.
        /// Describe leaves it out of its labels.
        /// </summary>
        public const string Default = "coffee_dev";

        /// <summary>
        /// A plain data holder. Entries are built once in All and shared, so changing a field
        /// changes it for every bot.
        /// </summary>
        public class Topic
        {
            /// <summary>
            /// Key that callers store; Find matches it exactly, case included.
            /// </summary>
            public string id;
            /// <summary>
            /// Text shown to players; Describe lowers it before joining.
            /// </summary>
            public string label;
            public string blurb;
            // Null = share the shared idle pools.
            public string[] lines;
        }

        /// <summary>
        /// Fixed table of six topics. Only the first has no lines, and each of the others carries
        /// its own list. Ids must stay unique, because Find returns the first match.
        /// </summary>
        public static readonly Topic[] All =
        {
            new Topic { id = "coffee_dev", label = "Coffee and dev talk", blurb = "Coffee, making things, tips for the cafe" },
            new Topic { id = "cozy", label = "Cozy small talk", blurb = "Weather, evenings, slow moments", lines = new[]
            {
                "Rain on the window makes everything feel a bit softer.",
                "It is a good evening to do nothing in particular.",
                "I like how the light looks when it gets dark early.",
                "A warm blanket and a quiet room. That is plenty.",
                "Take your time. Nobody here is in a hurry.",
                "Some days are for getting things done, and some are for sitting still.",
                "There is always room on the couch.",
                "Slow mornings are underrated, and so are slow evenings.",
                "I hope your day was kind to you.",
                "A short walk clears the head more than you would think.",
                "Soup weather again. I am not complaining.",
                "The best conversations start with 'how was your day?'",
                "It is nice when a room just feels calm.",
                "Put your phone down for five minutes. The world will wait.",
                "Cold hands, warm mug. A classic.",
                "I think the quiet evenings are the ones we remember.",
                "Sit down, stretch your legs, breathe out.",
                "A good chair can fix a surprising number of problems.",
            }},
            new Topic { id = "music", label = "Music", blurb = "Songs, records, playlists", lines = new[]
            {
                "What are you listening to these days?",
                "A good record can change the mood of a whole room.",
                "I always learn the words to the songs I hear the most. By accident.",
                "Some songs just belong to a certain time of day.",
                "Slow songs for the evening, loud ones for the morning. That is my rule.",
                "If you have a favourite album, put it on. I will listen along.",
                "Instrumental music is great for thinking.",
                "I cannot sing, but I hum a lot.",
                "The bass line is where a song hides its secrets.",
                "A playlist is a small letter to yourself.",
                "Does anyone else tap along on the table?",
                "Old songs are like old friends. They never ask questions.",
                "I love it when a song starts and the whole room nods at the same time.",
                "Piano music and rain. Hard to beat.",
                "Everyone has one song they pretend not to like. Mine is a secret.",
                "Turn it up a little. Not too much. Just a little.",
                "A new song you love is the best kind of surprise.",
                "If the music is good, the time goes by faster.",
            }},
            new Topic { id = "games", label = "Games", blurb = "Playing, favourites, tips", lines = new[]
            {
                "What are you playing right now?",
                "My favourite games are the ones where you can take your time.",
                "Everybody has one game they keep going back to.",
                "Good games respect your time. Great ones make you forget about it.",
                "I like a game with a good soundtrack even more than a good story.",
                "Cosy games are the best games. I said what I said.",
                "Never underestimate a game you can finish in one evening.",
                "Co-op is better with friends who laugh at their own mistakes.",
                "Some of the best levels are the quiet ones with nothing to fight.",
                "I still remember the first game that made me say wow out loud.",
                "Puzzle games are like crosswords with better lighting.",
                "A good tutorial feels like a friend showing you around.",
                "Retro games hold up better than people think.",
                "Sometimes the best move is to stop and look around.",
                "Speedrunners amaze me. I get lost in the first corridor.",
                "A short break between rounds keeps the fun in the fun.",
                "Tell me your favourite game and I will tell you what I think of it.",
                "One more turn. Famous last words.",
            }},
            new Topic { id = "books_films", label = "Books and films", blurb = "Stories, reading, movie nights", lines = new[]
            {
                "Read anything good lately?",
                "A good book is a quiet place you can carry with you.",
                "I like films where the ending lets you decide how you feel.",
                "Some stories are better the second time.",
                "Movie night needs two things: snacks and a blanket.",
                "I never skip the credits. Someone worked hard on them.",
                "The book is usually better. Not always, but usually.",
                "A short story is a nice thing to read before bed.",
                "There is a special kind of calm in a library.",
                "Which film could you watch again and again?",
                "A good opening line can make me read a whole book.",
                "Cosy mysteries are my guilty pleasure.",
                "Old black and white films have the best dialogue.",
                "I like it when a story takes its time.",
                "Reading on a rainy day should be a rule.",
                "Two hours in a story can feel like a small holiday.",
                "If you have a favourite book, tell me why you love it.",
                "Some characters feel like people you actually know.",
            }},
            new Topic { id = "plants_pets", label = "Plants and pets", blurb = "Green things, animals, small joys", lines = new[]
            {
                "The plant by the window is doing great. I talk to it every day.",
                "A little water, a little light. That is all most plants ask for.",
                "Do you have a pet? I would love to hear about it.",
                "Cats pick their favourite spot first and tell you about it later.",
                "A dog waiting at the door makes any day better.",
                "A new leaf is the best kind of news.",
                "I think plants know when you are in a good mood.",
                "Fish are calming to watch. Nobody can explain why.",
                "A hedgehog is just a very small, very serious cushion.",
                "Fresh herbs on the windowsill make everything smell nicer.",
                "Pets never judge the mess. Or the snacks.",
                "Even a tiny cactus counts as company.",
                "Birds outside the window are the free morning radio.",
                "Green in the room makes me breathe a little slower.",
                "Every pet has its own little rules. You just have to learn them.",
                "The best naps are the ones taken in a sunny spot.",
                "Plants grow while you are not looking. Same as most good things.",
                "If you could have any animal here, which one would you pick?",
            }},
            new Topic { id = "jokes", label = "Jokes", blurb = "Light puns and silly one-liners", lines = new[]
            {
                "Why did the scarecrow win a prize? He was outstanding in his field.",
                "I told my plant a joke. It grew on me.",
                "What do you call a sleeping bull? A bulldozer.",
                "I only know 25 letters of the alphabet. I do not know y.",
                "Why do bees have sticky hair? They use honeycombs.",
                "I used to hate facial hair, but then it grew on me.",
                "What do you call cheese that is not yours? Nacho cheese.",
                "Why did the cookie go to the doctor? It felt crumby.",
                "I would tell you a construction joke, but I am still working on it.",
                "What did the ocean say to the beach? Nothing, it just waved.",
                "Why can you not trust stairs? They are always up to something.",
                "My bed and I are in a long-term relationship. I keep coming back.",
                "What do you call a fake noodle? An impasta.",
                "I tried to catch fog yesterday. I mist.",
                "Why did the tomato blush? It saw the salad dressing.",
                "What is a ghost's favourite dessert? I scream.",
                "I asked the librarian for a book on paranoia. She whispered, it is right behind you.",
                "What do you call a bear with no teeth? A gummy bear.",
            }},
        };

        /// <summary>
        /// Linear search by exact id. It returns null for any unknown id, including null.
        /// </summary>
        public static Topic Find(string id)
        {
            foreach (var t in All)
                if (t.id == id) return t;
            return null;
        }

        /// <summary>
        /// Returns an idle line for a bot that knows the given topic ids. Unknown ids are skipped
        /// and repeated ids collapse to one entry, so each known topic has the same chance however
        /// often it is listed and however many lines it has. Example: ["music", "music", "jokes",
        /// "x"] gives two candidates at 50% each.
        /// </summary>
        public static string Idle(string[] topicIds, string botName)
        {
            // Pick only from topics this bot actually has.
            var picked = new List<Topic>();
            // Null ids act like an empty list.
            if (topicIds != null)
                foreach (string id in topicIds)
                {
                    var t = Find(id);
                    // Contains compares references, which works because every Topic comes from the
                    // one All table.
                    if (t != null && !picked.Contains(t)) picked.Add(t);
                }
            // With no known topic the result is an empty string, not a default line, so a bot
            // whose ids are all unknown says nothing.
            if (picked.Count == 0) return "";

            // Uniform pick among the known topics.
            var topic = picked[UnityEngine.Random.Range(0, picked.Count)];
            // Topic lines still go through BotLines.Pick, so they enter the shared history and get
            // {bot} filled in, with "friend" for any {name}.
            if (topic.lines != null) return BotLines.Pick(topic.lines, null, botName);
            // Only a topic with null lines reaches this point, which in All is the coffee_dev
            // topic. BotLines.Idle then applies its own split across the cafe, maker, tip and hint
            // lists.
            return BotLines.Idle(botName);
        }

        // A short label such as "music, games" or "cozy small talk, jokes".
        // Empty when all they know is the default one.
        public static string Describe(string[] topicIds)
        {
            // Labels are kept in the order the ids are given.
            var list = new List<string>();
            if (topicIds != null)
                foreach (string id in topicIds)
                {
                    var t = Find(id);
                    // Unknown ids and the default are dropped. Example: ["coffee_dev", "jokes",
                    // "x"] becomes "jokes", and null ids give an empty string.
                    if (t == null || id == Default) continue;
                    list.Add(t.label.ToLowerInvariant());
                }
            // With nothing left, the join gives an empty string, which callers can read as no
            // extra topics.
            return string.Join(", ", list);
        }
    }
}
