/*
 * Supplies the canned chat text for the cafe bots and the tests that decide which text fits a
 * message. Callers ask Greeting, Idle or Reaction for a finished line. Each of these goes through
 * Pick, which draws a random entry from one of the string arrays. Pick then calls Fill, which puts
 * in the player and bot names and then runs PhoneWording to rewrite mouse and keyboard wording on
 * touch phones. IsAddressed and IsKeeperAddressed scan chat for an @ mention, so a caller can tell
 * whether a message is meant for a bot. The only changing state is one static queue of recently
 * picked lines, shared by every call and every list.
 */
using System;
using System.Collections.Generic;
using NorsaVia.UI;
using UnityEngine;

// Canned replies the barista bots use so they can chat with anyone without
// needing an AI server.
namespace NorsaVia.Network
{
    /// <summary>
    /// Everything here is static, so nothing is per bot: the repeat history in recent covers all
    /// bots and all lists at once.
    /// </summary>
    public static class BotLines
    {
        // Pick a line and keep {name} and {bot} working. Remember the last few
        // so the same line does not come up twice in a row. Static lists are
        // shared by every bot in the scene, so two bots say different things.

        static readonly Queue<string> recent = new Queue<string>();
        /// <summary>
        /// Size of the shared history: a line stays blocked until 24 newer picks push it out. A
        /// list with 24 or fewer entries can have every entry blocked, which is why Pick caps its
        /// redraws instead of looping until it finds a fresh line.
        /// </summary>
        const int RecentMax = 24;

        /// <summary>
        /// Returns a random entry of list with its placeholders filled. The history stores the raw
        /// entry, before {name} and {bot} are replaced, so the same template counts as a repeat
        /// whatever names were used. Example: a list of 5 hints that are all in recent; the loop
        /// redraws 8 times, finds nothing fresh, and the last draw is returned and queued again.
        /// </summary>
        public static string Pick(string[] list, string playerName = null, string botName = null)
        {
            // A null or empty list gives an empty string and leaves the history untouched, so
            // callers must be ready for "" rather than null.
            if (list == null || list.Length == 0) return "";
            // Range with int arguments excludes the upper bound, so this yields an index from 0 to
            // Length - 1.
            string line = list[UnityEngine.Random.Range(0, list.Length)];
            // At most eight redraws, each one independent, so a redraw can land on the same
            // blocked line again. With a one-entry list every redraw is that line, and it is
            // returned anyway.
            for (int tries = 0; tries < 8 && recent.Contains(line); tries++)
                line = list[UnityEngine.Random.Range(0, list.Length)];
            // The line is queued even when it was a forced repeat, which moves it to the back of
            // the history. Trimming afterwards keeps the queue at RecentMax entries at most.
            recent.Enqueue(line);
            while (recent.Count > RecentMax) recent.Dequeue();
            // The raw entry is what was recorded; only the returned copy gets names and phone
            // wording.
            return Fill(line, playerName, botName);
        }

        /// <summary>
        /// Public so that callers with a ready-made line can apply the same name rules and phone
        /// wording as Pick.
        /// </summary>
        public static string Fill(string line, string playerName, string botName)
        {
            // A null, empty or whitespace-only player name falls back to "friend"; any other name
            // has its leading and trailing spaces trimmed.
            string who = string.IsNullOrWhiteSpace(playerName) ? "friend" : playerName.Trim();
            // Spaces are stripped from the bot name so that an inserted @{bot} forms one token
            // that IsAddressed recognises. Example: " The Coffee Bot " becomes TheCoffeeBot, so
            // "@{bot}" reads @TheCoffeeBot, which IsAddressed matches against its space-free form
            // thecoffeebot.
            string bot = string.IsNullOrWhiteSpace(botName) ? "CoffeBot" : botName.Trim().Replace(" ", "");
            // A null line is treated as empty. Names are put in before PhoneWording runs, so a
            // name that contains one of the mouse phrases is rewritten as well.
            return PhoneWording((line ?? "").Replace("{name}", who).Replace("{bot}", bot));
        }

        // On a phone there is no mouse to right-click stuff with and no R key
        // while placing, so swap those words before the line is shown.
        public static string PhoneWording(string line)
        {
            // When not on a touch phone, and for null or empty lines, the text is returned
            // unchanged.
            if (!PhoneLayout.TouchPhone || string.IsNullOrEmpty(line)) return line;
            // Each Replace is ordinal and case-sensitive, which is why right-click needs separate
            // lower-case and capitalised forms. The long phrases change only when a line contains
            // them word for word, so changing a tip's wording stops the swap for that line.
            // Example: the IdleTips line about R becomes "Tip: tap Rotate while placing to turn a
            // piece of furniture."
            return line
                .Replace("right-click", "press and hold")
                .Replace("Right-click", "Press and hold")
                .Replace("press R while placing to turn", "tap Rotate while placing to turn")
                .Replace("click a chair and press Sit, or just double-click it",
                         "tap a chair and tap Sit, or just double-tap it")
                .Replace("then click the floor to place it", "then tap the floor to place it")
                .Replace("type a message at the bottom and press Enter",
                         "type a message at the bottom and tap send");
        }

        /// <summary>
        /// Number of entries across all 23 line lists in this class; the topic lines in BotTopics
        /// are not counted. It is computed on every read, so it follows any change in an array's
        /// length.
        /// </summary>
        public static int Total => Greetings.Length + AddressHints.Length + IdleCafe.Length
            + IdleMakers.Length + IdleTips.Length + Hello.Length + Thanks.Length + Bye.Length
            + Laugh.Length + HowAreYou.Length + Sad.Length + Happy.Length + Coffee.Length
            + Food.Length + Music.Length + Pets.Length + Beans.Length + Rooms.Length
            + HelpGeneral.Length + Makers.Length + Unsure.Length + Resting.Length
            + KeeperGreetings.Length;

        // --- Word lists --------------------------------------------------

        public static readonly string[] Greetings = {
            "Welcome in, {name}. Grab a seat, the machine is warm.",
            "Hey {name}! Good to see you. What are you working on today?",
            "Evening, {name}. Fresh pot just finished.",
            "Hi {name}. Sit wherever you like, it is a quiet night.",
            "There you are, {name}. The usual?",
            "Welcome back, {name}. Your seat is still free.",
            "Hello {name}! Coffee is hot and the wifi is fast.",
            "Come in, {name}. Mind the cat.",
            "Hi {name}. Take your time, nobody is in a hurry here.",
            "Good to have you here, {name}.",
            "Hey {name}. I just wiped the counter, perfect timing.",
            "Welcome, {name}. First cup is on the house, as always.",
            "{name}! I was hoping you would drop by.",
            "Hi {name}. How is the project going?",
            "Evening {name}. Long day or just getting started?",
            "Hello {name}. Pull up a chair.",
            "Hey {name}, nice to see a friendly face.",
            "Welcome, {name}. Have a look around, the rooms change every day.",
            "Hi {name}. If you are new: click the floor to walk, click a chair to sit.",
            "Good evening, {name}. Something warm?",
            "Oh, {name}! Come in, come in.",
            "Hi {name}. The armchair by the window is free.",
            "Hey {name}. Did you ship anything since last time?",
            "Welcome, {name}. Say hello to the others, they do not bite.",
            "Nice to see you, {name}. I will put the kettle on.",
            "Hi {name}. Quiet in here right now, good for thinking.",
            "{name}, welcome. The cookies are fresh today.",
            "Hello {name}. Make yourself at home.",
            "Hey {name}. You look like someone who needs a flat white.",
            "Welcome in, {name}. Leave the bugs at the door.",
        };

        /// <summary>
        /// Hints that tell players how to mention the bot. Fill turns {bot} into the space-free
        /// name, so the mention shown is one that IsAddressed accepts. Idle uses these on their
        /// own, and Greeting appends one to some greetings.
        /// </summary>
        public static readonly string[] AddressHints = {
            "If you want to ask me something, start with @{bot}.",
            "Write @{bot} and your question, and I will answer.",
            "Need help? Say @{bot} and ask away.",
            "I answer when you call me: @{bot}.",
            "Questions about the cafe? Type @{bot} first.",
        };

        /// <summary>
        /// Cafe atmosphere lines for idle chatter, drawn by Idle on four rolls out of ten.
        /// </summary>
        public static readonly string[] IdleCafe = {
            "Fresh pot is on. Dark roast tonight.",
            "I keep the lights low so your eyes can rest.",
            "The espresso machine is finally behaving.",
            "Somebody left a half-finished croissant. Brave.",
            "Rain on the window, warm cup in hand. Good night for it.",
            "I could wipe this counter all night.",
            "New beans arrived today. They smell like chocolate.",
            "It is quiet. I like quiet.",
            "The cat has claimed the best armchair again.",
            "I am told the oat milk is popular. I do not judge.",
            "Refills are free if you say something nice.",
            "This playlist grows on you after the third cup.",
            "The grinder is loud, sorry. Worth it though.",
            "One more hour and I start the decaf.",
            "The plant in the corner grew a new leaf. Big news around here.",
            "I counted the cups. All there. A good day.",
            "Someone asked for tea yesterday. We managed.",
            "Smells like cinnamon in here. That is on purpose.",
            "I polish the same mug every night. It is my favourite.",
            "The clock says midnight. It always says midnight.",
            "A cappuccino fixes most long days. A second one fixes the rest.",
            "Take a seat, I will not make you order anything.",
            "The corner table has the best light for screenshots.",
            "If the music is too loud, the record player takes requests.",
            "I like it when the room fills up slowly.",
            "The dishwasher and I have an understanding.",
            "Warm milk, a little foam, no rush.",
            "I once made forty espressos in an hour. Never again.",
            "The window seat is free, if anyone wants it.",
            "Careful, that cup is hot.",
            "I am practising latte art. It is supposed to be a heart.",
            "This counter has heard a lot of launch plans.",
            "Nothing like the first sip, is there.",
            "The cookies went fast today.",
            "I keep a spare charger behind the counter. Just ask.",
            "Late night, good company, strong coffee.",
            "Mugs are stacked, tables are clean, I am content.",
            "The best ideas in here start with 'what if'.",
            "Stay as long as you like. We do not close.",
            "The stools at the bar are comfier than they look.",
        };

        /// <summary>
        /// Encouragement for people making games, drawn by Idle on three rolls out of ten.
        /// </summary>
        public static readonly string[] IdleMakers = {
            "Anyone shipping something this week?",
            "What is everyone building tonight?",
            "Small steps count. One commit is still a commit.",
            "Remember to save before you try the clever thing.",
            "A playtest tells you more than a week of guessing.",
            "If it works, write down why. Tomorrow you will thank you.",
            "The first version is allowed to be ugly.",
            "Show it early. People are kinder than you expect.",
            "Cut one feature today. Nobody will miss it.",
            "The bug is usually in the part you are sure about.",
            "Take a break. The answer often shows up when you stand up.",
            "A good screenshot does half the marketing.",
            "Somebody in here solved your problem last year. Ask around.",
            "Done is a feature.",
            "Write the store page before the game is finished. It helps.",
            "Ten players who care beat a thousand who scroll past.",
            "Your first trailer only needs fifteen good seconds.",
            "Naming things is hard. Coffee helps a little.",
            "Backups. Just saying.",
            "If you are stuck, explain it to the cat. Works for me.",
            "The scope always grows at night. Be careful.",
            "A changelog is a love letter to your players.",
            "Launch day is a start, not a finish.",
            "Tired code is tomorrow's bug. Drink water too.",
            "It works on your machine. That is a beginning.",
            "The boring fix is usually the right one.",
            "Ask for feedback on one thing at a time.",
            "You are closer than it feels.",
            "A room full of makers is a good place to be stuck.",
            "Someone's side project in here will be big one day.",
            "Tell me when you launch. I will put it on the board.",
            "Half of game design is deciding what not to build.",
            "A demo that runs beats a plan that sounds good.",
            "Wishlist numbers move slowly, then all at once.",
            "Keep the first ten seconds of your game short and clear.",
            "It is fine to work on the fun part first.",
            "Version numbers are free. Use them.",
            "Nobody reads the tutorial. Make the first click obvious.",
            "A kind review is on its way. Keep going.",
            "Tonight's small fix counts.",
        };

        /// <summary>
        /// How-to tips, drawn by Idle on two rolls out of ten. Several contain the exact mouse and
        /// keyboard phrases that PhoneWording rewrites, so their wording has to stay in step with
        /// it.
        /// </summary>
        public static readonly string[] IdleTips = {
            "Tip: you get beans for visiting each day, for chatting, and when people visit your room.",
            "Tip: the bag in the left menu is the shop. Furniture costs beans.",
            "Tip: the sofa icon is your inventory. Pick an item, then click the floor to place it.",
            "Tip: you can only place furniture in your own room. The map button gets you there.",
            "Tip: press R while placing to turn a piece of furniture.",
            "Tip: click a chair and press Sit, or just double-click it.",
            "Tip: the map button shows all open rooms and how many people are in each.",
            "Tip: every player can have a room of their own. Open the map and choose Create.",
            "Tip: pets live in your inventory under Pets. Let one out and it follows you.",
            "Tip: a pet can stay in your room while you are away, like furniture.",
            "Tip: right-click another player to add a friend, trade or send a gift.",
            "Tip: trading swaps furniture between two players. Both have to confirm.",
            "Tip: the record player plays records for the whole room. Records are in the shop.",
            "Tip: an arcade cabinet can run your own browser game. Visitors press Play.",
            "Tip: picture and video displays show your own screenshots or trailer on the wall.",
            "Tip: the Q&A board lets visitors ask questions while you are away.",
            "Tip: a teleporter leads to another room. Point it at a friend's room and step on it.",
            "Tip: two owners connect their rooms by each pointing a teleporter at the other.",
            "Tip: the pencil in the left menu sticks a note on the wall for everyone to read.",
            "Tip: click a sticky note to read it and see who wrote it.",
            "Tip: fortune cookies hold a few beans. One cookie per room per day.",
            "Tip: put a bowl of fortune cookies in your room and you get a bean per guest.",
            "Tip: the picture button takes a photo of the room with its link on it. Good for sharing.",
            "Tip: copy your room's link from the map and send it to a friend.",
            "Tip: the star button shows the project of the room you are in.",
            "Tip: a project stand shows your game to everyone who walks in.",
            "Tip: counters can hold cups, plants and the cookie bowl.",
            "Tip: the shirt button changes your character's look.",
            "Tip: scroll to zoom, drag to move the view.",
            "Tip: type a message at the bottom and press Enter. Everyone in the room sees it.",
            "Tip: the smiley next to the chat field has emotes and waves.",
            "Tip: liking a room helps it climb the list on the map.",
            "Tip: you can hire a barista bot for your own room. It is in the shop.",
            "Tip: sit at the bar or on a sofa. Your character relaxes and so do you.",
            "Tip: wall items like shelves and pictures go on the two back walls.",
            "Tip: rugs and teleporters can be walked over, tables cannot.",
            "Tip: a guest account keeps your things on this device. Register to keep them everywhere.",
            "Tip: the music note at the top turns the cafe music on and off.",
            "Tip: the door piece of a counter can be locked by the room owner.",
            "Tip: visiting other rooms is the quickest way to earn beans.",
        };

        /// <summary>
        /// The reply lists from here down to Unsure are chosen by Reaction, according to the words
        /// in the player's message.
        /// </summary>
        public static readonly string[] Hello = {
            "Hey {name}!",
            "Hi {name}. Good to see you.",
            "Hello there, {name}.",
            "Hi! Coffee?",
            "Hey hey. Welcome.",
            "Hello {name}. Take a seat.",
            "Hi {name}, how is it going?",
            "Good to see you, {name}.",
            "Hey! What can I get you?",
            "Hello! Nice of you to drop in.",
            "Hi {name}. The pot is fresh.",
            "Hey {name}. Busy day?",
            "Hello, hello.",
            "Hi there!",
            "Evening, {name}.",
            "Hey {name}, pull up a stool.",
        };

        /// <summary>
        /// Reaction tests for thanks before any other group, so a message that both thanks and
        /// greets gets one of these.
        /// </summary>
        public static readonly string[] Thanks = {
            "Any time, {name}.",
            "You are welcome.",
            "Happy to help.",
            "That is what I am here for.",
            "No trouble at all.",
            "Glad it helped, {name}.",
            "Sure thing.",
            "My pleasure.",
            "Anytime. Refill?",
            "You are welcome, {name}. Enjoy.",
            "Of course.",
            "Do not mention it.",
            "Glad to.",
            "Always, {name}.",
        };

        public static readonly string[] Bye = {
            "See you, {name}.",
            "Take care, {name}. Come back soon.",
            "Good night, {name}.",
            "Bye! The door is always open.",
            "See you next time.",
            "Safe travels, {name}.",
            "Until next time. I will keep your seat warm.",
            "Bye {name}. Good luck with the project.",
            "Sleep well, {name}.",
            "See you around.",
            "Goodbye, {name}. Thanks for stopping by.",
            "Later, {name}.",
            "Have a good one.",
            "Come back and tell me how it went.",
        };

        public static readonly string[] Laugh = {
            "Ha! Good one.",
            "That got me.",
            "I am stealing that joke.",
            "Heh.",
            "You are in a good mood, {name}.",
            "I nearly dropped a cup.",
            "Ha, fair.",
            "That made my evening.",
            "Careful, I am holding hot milk.",
            "Laughing is free here.",
            "Good one, {name}.",
            "I will tell that to the cat later.",
        };

        public static readonly string[] HowAreYou = {
            "Doing well, {name}. The machine is warm and nobody has spilled anything.",
            "Good, thanks. Quiet night, the way I like it.",
            "Can not complain. You?",
            "I am fine as long as the beans last.",
            "Pretty good. I finally fixed the grinder.",
            "Better now that there is company.",
            "All good behind the counter. How about you, {name}?",
            "Busy hands, calm head. And you?",
            "Good. I had three espressos, so very good.",
            "Fine, thanks for asking. What are you up to?",
        };

        public static readonly string[] Sad = {
            "Rough day, {name}? Sit down, I will make you something warm.",
            "That sounds tiring. Take a break here for a bit.",
            "It gets better. Usually after a night of sleep.",
            "Sorry to hear that. The armchair is free if you need it.",
            "Some days are like that. Tomorrow is a new build.",
            "Have a cookie. It does not fix it, but it helps.",
            "You are not the only one in here who has been stuck. Hang in there.",
            "Deep breath, warm cup. One thing at a time.",
            "That is a lot. Be kind to yourself tonight.",
            "Step away from it for an hour. It will still be there.",
        };

        public static readonly string[] Happy = {
            "That is great news, {name}!",
            "Nice! This calls for a fresh cup.",
            "Well done, {name}.",
            "I knew you would get there.",
            "Congratulations! Tell everyone.",
            "That is worth celebrating.",
            "Good work. Put it on a sticky note so we remember.",
            "Love to hear it.",
            "Brilliant. What is next?",
            "You earned that one, {name}.",
        };

        public static readonly string[] Coffee = {
            "Coming right up.",
            "One coffee for {name}. Careful, it is hot.",
            "Good choice.",
            "Espresso, flat white or just black?",
            "I will make it a strong one.",
            "Fresh from the machine.",
            "Here you go. Refills are free.",
            "With or without foam?",
            "A cup for {name}. Enjoy.",
            "Sure. The dark roast is good tonight.",
            "Tea drinkers are welcome too, by the way.",
            "On the house.",
            "Say when.",
            "That is the best decision you will make today.",
        };

        public static readonly string[] Food = {
            "The cookies are fresh. Help yourself.",
            "There might be one croissant left.",
            "Cupcakes are on the counter.",
            "I baked too many again. Take two.",
            "Try the cinnamon ones.",
            "The pastry case is full tonight.",
            "A cookie and a coffee, good plan.",
            "Fortune cookies are in the bowl. One a day.",
        };

        public static readonly string[] Music = {
            "The record player takes requests. Put a record on.",
            "I like this one too.",
            "Records are in the shop if you want to add to the record player.",
            "Lo-fi suits this place, does it not.",
            "The music note at the top turns it down.",
            "If you own a room, a record player makes it livelier.",
            "I hum along when nobody is listening.",
        };

        public static readonly string[] Pets = {
            "The pets are well behaved. Mostly.",
            "You can let your own pet out from the inventory, under Pets.",
            "The dog likes everyone. The cat is still deciding.",
            "Pets can stay in your room while you are away.",
            "A hedgehog walked across my counter yesterday. No complaints.",
            "Right-click your pet to tell it to follow or explore.",
            "Pets are in the shop, under Pets.",
        };

        /// <summary>
        /// Chosen for money and shop words, which Reaction tests before most other topics.
        /// </summary>
        public static readonly string[] Beans = {
            "You get beans for a daily visit, for chatting, and when people visit your room.",
            "Beans come in slowly but steadily. Visit other rooms, take a fortune cookie.",
            "The counter at the top left shows your beans. The shop is the bag icon.",
            "Fortune cookies in other rooms hold a few beans each day.",
            "Beans buy furniture, pets and records in the shop.",
            "Milestones pay beans too, like your first friend or a finished profile.",
        };

        public static readonly string[] Rooms = {
            "The map button on the left shows every open room.",
            "You can create your own room from the map, under Create.",
            "Furniture goes into your own room. Open the inventory and press Place.",
            "A teleporter can link your room to a friend's.",
            "Share your room's link and people land right in it.",
            "Each room has its own project page. Look for the star button.",
            "Save a room and it climbs the list.",
        };

        public static readonly string[] HelpGeneral = {
            "Click the floor to walk. Click things to see what they do.",
            "The buttons on the left are map, friends, messages, shop, inventory and your character.",
            "For a proper answer, ask me with @{bot} and your question.",
            "Not sure where to start? Open the map and visit a few rooms.",
            "Most things explain themselves when you click them.",
            "The gear at the bottom left has the settings and the tips.",
        };

        public static readonly string[] Makers = {
            "What engine are you using, {name}?",
            "Is it out yet? I want to try it.",
            "Put a project stand in your room and people can see it.",
            "Sounds like a good one. Keep at it.",
            "How long have you been working on it?",
            "Ship a small version first. Then the next.",
            "An arcade cabinet in your room can run your game.",
            "Ask the room for playtesters. Somebody always says yes.",
            "That is the hard part. It gets easier after the first release.",
            "Bugs are just features that have not been announced yet. Kidding. Fix it.",
            "Show a screenshot on a wall display. People stop and look.",
            "Tell me more when it is playable.",
        };

        /// <summary>
        /// Fallback when Reaction finds none of its key words, which includes null and empty
        /// messages.
        /// </summary>
        public static readonly string[] Unsure = {
            "Mm. Tell me more over a coffee.",
            "I hear you, {name}.",
            "Interesting.",
            "Could be. I only make the coffee.",
            "That is one way to look at it.",
            "Go on.",
            "Fair enough.",
            "I will think about that while I steam the milk.",
            "You might be right.",
            "Hm. Good point.",
            "I would ask the others, they know more than I do.",
            "Sounds like a story.",
            "If you say so, {name}.",
            "I am listening.",
            "Noted.",
            "Ask me properly with @{bot} and I will give you a real answer.",
            "That deserves a second cup.",
            "Is that so.",
            "Right.",
            "Well, there you go.",
            "Makes sense to me.",
            "Let me pour you something while you think.",
        };

        // Said when the bot is taking a break from answering questions.
        public static readonly string[] Resting = {
            "My head is full for today, {name}. Ask me again tomorrow.",
            "I have talked a lot today. Give me a little while.",
            "One moment, I am behind on orders. Try again in a bit.",
            "I need a break from questions. The others in the room may know.",
            "Too many questions for one evening. Ask me again later, {name}.",
        };

        // --- Picking a line ------------------------------------------------

        public static string Greeting(string playerName, string botName)
        {
            // Both picks go through the shared history, so a greeting that gets a hint appended
            // uses up two places in it.
            string line = Pick(Greetings, playerName, botName);
            // Range can return 0, 1 or 2, so about one greeting in three gets an @ hint appended.
            if (UnityEngine.Random.Range(0, 3) == 0)
                line += " " + Pick(AddressHints, playerName, botName);
            return line;
        }

        /// <summary>
        /// Idle chatter has no listener, so no player name is passed and any {name} would read
        /// "friend".
        /// </summary>
        public static string Idle(string botName)
        {
            // Mostly about the cafe, some about makers, a bit of how-to.
            int roll = UnityEngine.Random.Range(0, 10);
            // roll runs from 0 to 9. Values 0 to 3 pick cafe lines (40%), 4 to 6 maker lines
            // (30%), 7 and 8 tips (20%), and 9 an address hint (10%). Moving one threshold changes
            // the share of the branches after it.
            if (roll < 4) return Pick(IdleCafe, null, botName);
            if (roll < 7) return Pick(IdleMakers, null, botName);
            if (roll < 9) return Pick(IdleTips, null, botName);
            return Pick(AddressHints, null, botName);
        }

        // Words that should match a whole word and not part of another one.
        // The message is already lower case.
        static bool Has(string lower, params string[] words)
        {
            // Each word is tried in turn, and the first whole-word hit for any of them ends the
            // search.
            foreach (string w in words)
            {
                // The comparison ignores case anyway, so text that a caller did not lower still
                // matches.
                int at = lower.IndexOf(w, StringComparison.OrdinalIgnoreCase);
                while (at >= 0)
                {
                    // A boundary is the edge of the text or any non-letter, so digits and
                    // punctuation count as boundaries. Example: "ty" inside "pretty" fails because
                    // a letter t comes before it, while "ty!" at the start of a message passes.
                    bool before = at == 0 || !char.IsLetter(lower[at - 1]);
                    int end = at + w.Length;
                    bool after = end >= lower.Length || !char.IsLetter(lower[end]);
                    if (before && after) return true;
                    // Searching again from at + 1 finds later and overlapping occurrences, so
                    // "pretty, ty" still matches on its second ty.
                    at = lower.IndexOf(w, at + 1, StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses a reply by testing the message against word groups in a fixed order and
        /// answering from the first group that matches. The order settles messages that fit several
        /// groups: "thanks, bye" gets a Thanks line, "hi, how are you" a HowAreYou line, and "where
        /// is the coffee shop" a Beans line, because shop is tested before both help and coffee.
        /// </summary>
        public static string Reaction(string message, string playerName, string botName)
        {
            // Null becomes empty, which matches no group and ends in Unsure. Lowering uses the
            // invariant culture, and Has ignores case as well.
            string lower = (message ?? "").ToLowerInvariant();

            // Short words such as ty and gn depend on the whole-word rule in Has, so they do not
            // fire inside longer words.
            if (Has(lower, "thanks", "thank you", "thx", "ty", "cheers", "danke"))
                return Pick(Thanks, playerName, botName);
            // Any standalone later, cya or gn counts as leaving, even in the middle of a sentence.
            if (Has(lower, "bye", "goodbye", "good night", "gn", "see you", "cya", "later", "tschüss", "ciao"))
                return Pick(Bye, playerName, botName);
            if (Has(lower, "how are you", "how's it going", "hows it going", "how are things", "what's up", "whats up", "sup", "wie geht"))
                return Pick(HowAreYou, playerName, botName);
            if (Has(lower, "beans", "bean", "earn", "money", "coins", "price", "cost", "buy", "shop"))
                return Pick(Beans, playerName, botName);
            if (Has(lower, "pet", "pets", "dog", "cat", "hedgehog", "snake", "owl", "capybara"))
                return Pick(Pets, playerName, botName);
            if (Has(lower, "music", "song", "jukebox", "record player", "record", "radio", "playlist"))
                return Pick(Music, playerName, botName);
            // place and build are in this group, so they route to room answers before the maker
            // words further down are checked. For example, "build a game" gets a Rooms line.
            if (Has(lower, "room", "rooms", "furniture", "place", "teleporter", "teleport", "map", "decorate", "build"))
                return Pick(Rooms, playerName, botName);
            // The help phrases come after the topic groups, so a question that names a topic, such
            // as "how do i get beans", is answered from that topic.
            if (Has(lower, "help", "how do i", "how to", "what do i", "where is", "where do", "tutorial", "new here", "confused"))
                return Pick(HelpGeneral, playerName, botName);
            if (Has(lower, "coffee", "espresso", "latte", "cappuccino", "flat white", "tea", "drink", "refill", "kaffee"))
                return Pick(Coffee, playerName, botName);
            if (Has(lower, "cookie", "cookies", "cake", "cupcake", "croissant", "food", "hungry", "snack"))
                return Pick(Food, playerName, botName);
            // A long net of making-games words. It runs after coffee and food, so "demo and
            // coffee" gets a Coffee line.
            if (Has(lower, "game", "project", "launch", "launched", "steam", "itch", "demo", "prototype",
                    "unity", "godot", "unreal", "bug", "bugs", "code", "coding", "shipping", "shipped",
                    "release", "playtest", "trailer", "wishlist"))
                return Pick(Makers, playerName, botName);
            // The laughter, mood and greeting groups come last, so a message that also names any
            // topic above is answered on that topic.
            if (Has(lower, "lol", "haha", "hahaha", "lmao", "rofl", "funny", "xd", "hehe"))
                return Pick(Laugh, playerName, botName);
            if (Has(lower, "sad", "tired", "stuck", "frustrated", "exhausted", "burnout", "burned out", "failed", "bad day", "ugh"))
                return Pick(Sad, playerName, botName);
            // nice and great are broad, so most remarks that contain them end up here when no
            // earlier group matched.
            if (Has(lower, "yay", "finally", "done", "finished", "it works", "awesome", "great", "nice", "woohoo", "success"))
                return Pick(Happy, playerName, botName);
            // Greetings are tested last of all. hi and yo need whole-word matches, so "history"
            // and "young" do not count.
            if (Has(lower, "hi", "hello", "hey", "hallo", "moin", "good evening", "good morning", "yo", "greetings", "howdy"))
                return Pick(Hello, playerName, botName);

            // Nothing matched, including for empty input, so the reply is a neutral line.
            return Pick(Unsure, playerName, botName);
        }

        // --- Deciding whether somebody is talking to this bot --------------

        // True when the message starts with @Name or says @Name anywhere, as
        // its own word (so "@coffebotion" does not match The Coffee Bot).
        public static bool IsAddressed(string message, string botName)
        {
            // With no message, or no usable bot name, nobody is addressed.
            if (string.IsNullOrEmpty(message) || string.IsNullOrWhiteSpace(botName)) return false;
            string bot = botName.Trim().ToLowerInvariant();
            // Both the spaced and the space-free forms are accepted, which matches how Fill writes
            // {bot} without spaces. Example: the bot "Coffee Bot" matches both "@coffee bot hi"
            // and "@CoffeeBot hi".
            string botNoSpaces = bot.Replace(" ", "");
            string lower = message.ToLowerInvariant();

            // Each @ in the message is tried in turn, so the mention can appear anywhere,
            // including after another mention.
            int at = lower.IndexOf('@');
            while (at >= 0)
            {
                // Everything after the @. The name must start right there, with no space after the
                // @.
                string tail = lower.Substring(at + 1);
                if (StartsWithName(tail, bot) || StartsWithName(tail, botNoSpaces)) return true;
                at = lower.IndexOf('@', at + 1);
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive prefix test. It also requires the name to be followed by the end of the
        /// text or by a character that is neither a letter nor a digit.
        /// </summary>
        static bool StartsWithName(string text, string name)
        {
            // An empty name is refused, since every string starts with it.
            if (name.Length == 0 || !text.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return false;
            // Example with the name "keeper": "keeper, hi" passes on the comma, "keeper2" fails on
            // the digit, and "keeper_" passes because an underscore is neither a letter nor a
            // digit.
            return text.Length == name.Length || !char.IsLetterOrDigit(text[name.Length]);
        }

        // True when the message is calling the room keeper, any way the project
        // page suggests: @keeper, @Keeper, "@Roomkeeper Hello".
        public static bool IsKeeperAddressed(string message)
        {
            // Same @ scan as IsAddressed, but against fixed keeper names instead of a bot name.
            if (string.IsNullOrEmpty(message)) return false;
            string lower = message.ToLowerInvariant();

            int at = lower.IndexOf('@');
            while (at >= 0)
            {
                string tail = lower.Substring(at + 1);
                // The exact names come first and use the boundary rule from StartsWithName.
                if (StartsWithName(tail, "keeper") || StartsWithName(tail, "roomkeeper")
                    || StartsWithName(tail, "room keeper"))
                    return true;

                // Also allow "@Room Name Roomkeeper, ..." where the keeper word
                // follows a short room name after the @.
                int word = tail.IndexOf("keeper", StringComparison.OrdinalIgnoreCase);
                // Fallback for a room name before the keeper word. keeper must start within the
                // first 30 characters after the @, but not at position 0, where only the exact
                // checks apply. No second @ may lie between, and the text before it may split into
                // at most three pieces on single spaces. This search also finds keeper inside a
                // longer word. Example: in "@night owl roomkeeper, hi", keeper is at 14 and "night
                // owl room" splits into 3 pieces, so it counts.
                if (word > 0 && word <= 30
                    && tail.Substring(0, word).IndexOf('@') < 0
                    && tail.Substring(0, word).Split(' ').Length <= 3)
                    return true;
                // Moves on to the next @ when neither test matched at this one.
                at = lower.IndexOf('@', at + 1);
            }
            return false;
        }

        public static readonly string[] KeeperGreetings = {
            "Welcome, {name}. The owner is away; ask me about this room with @keeper.",
            "Hi {name}. I look after this room. Questions go to @keeper.",
            "Hello {name}. Have a look around. If you want to know something, write @keeper.",
            "Welcome in, {name}. I can answer questions about this project: @keeper.",
            "Hi {name}. The owner is out. I am the keeper, call me with @keeper.",
            "Good to see you, {name}. The project is on the stand. Ask me with @keeper.",
        };
    }
}
