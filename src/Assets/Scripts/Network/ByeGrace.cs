using System.Collections.Generic;

namespace NorsaVia.Network
{
    /// <summary>
    /// Holds a player's "bye" for a short grace period before they are removed, so a
    /// reload or a quick reconnect that says bye and comes straight back never blinks
    /// the avatar out. Anything heard from the player in the meantime cancels the bye.
    /// </summary>
    public class ByeGrace
    {
        /// <summary>Seconds a bye waits before the player really counts as gone.</summary>
        public const float GraceSeconds = 4f;

        private readonly Dictionary<string, float> dueAt = new Dictionary<string, float>();

        /// <summary>Byes still waiting out their grace.</summary>
        public int Pending => dueAt.Count;

        /// <summary>The player said bye at <paramref name="now"/>.</summary>
        public void Said(string userId, float now)
        {
            if (string.IsNullOrEmpty(userId)) return;
            dueAt[userId] = now + GraceSeconds;
        }

        /// <summary>Something arrived from the player: they are still here.</summary>
        public void Heard(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            dueAt.Remove(userId);
        }

        /// <summary>The players whose grace has run out by <paramref name="now"/>; each is returned once.</summary>
        public List<string> TakeDue(float now)
        {
            var due = new List<string>();
            foreach (var pair in dueAt)
                if (now >= pair.Value) due.Add(pair.Key);
            foreach (string userId in due) dueAt.Remove(userId);
            return due;
        }

        public void Clear()
        {
            dueAt.Clear();
        }
    }
}
