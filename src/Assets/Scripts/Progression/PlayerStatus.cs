using System.Text;

namespace NorsaVia.Progression
{
    /// <summary>
    /// The named achievement ladder shown on every player card. A level is
    /// reached by the number of achievements earned; the name is all that
    /// is shown. Higher levels open special room shapes when the player
    /// creates a room.
    /// </summary>
    public static class PlayerStatus
    {
        public readonly struct Level
        {
            public readonly string name;
            public readonly int needed;
            public Level(string name, int needed) { this.name = name; this.needed = needed; }
        }

        public static readonly Level[] Ladder =
        {
            new Level("Regular", 0),
            new Level("Night Owl", 10),
            new Level("Barista", 30),
            new Level("Cafe Legend", 60),
        };

        public static readonly Level Guest = new Level("Guest", 0);

        public static Level For(int achievements, bool guest = false)
        {
            if (guest) return Guest;
            Level current = Ladder[0];
            foreach (Level level in Ladder)
            {
                if (achievements >= level.needed) current = level;
            }
            return current;
        }

        public static bool TryNext(int achievements, bool guest, out Level next)
        {
            next = default;
            if (guest) return false;
            foreach (Level level in Ladder)
            {
                if (level.needed > achievements) { next = level; return true; }
            }
            return false;
        }

        /// <summary>"2 more achievements to Barista" style line from the achievement count.</summary>
        public static string ProgressLine(int achievements, bool guest)
        {
            if (guest) return "Register to earn levels";
            if (!TryNext(achievements, false, out Level next)) return "Top level";
            int missing = next.needed - achievements;
            return missing + (missing == 1 ? " more achievement to " : " more achievements to ") + next.name;
        }

        /// <summary>The explanation lines shown from the player card.</summary>
        public static string Explanation()
        {
            StringBuilder text = new StringBuilder(
                "Your status grows with your achievements. Everyone sees it on your player card.\n\n");
            foreach (Level level in Ladder)
            {
                text.Append(level.name + ":  " + (level.needed == 0 ? "from the start" : level.needed + " achievements") + "\n");
            }
            text.Append("\nHigher levels open special room shapes when you create a room: the L-shapes at Night Owl, T and U at Barista, corner and plus at Cafe Legend.");
            return text.ToString();
        }

        /// <summary>Level name for a needed-achievements value.</summary>
        public static string NameForNeeded(int needed)
        {
            string name = Ladder[0].name;
            foreach (Level level in Ladder) if (needed >= level.needed) name = level.name;
            return name;
        }
    }
}
