using System;
using NorsaVia.Audio;
using NorsaVia.Character;
using NorsaVia.Network;
using NorsaVia.Progression;
using NorsaVia.Room;
using NorsaVia.UI;
using UnityEngine;
using Xunit;
using static NorsaVia.Tests.GameRun;

namespace NorsaVia.Tests
{
    /// <summary>The record player in the player's own room, on the records' tracks the backend starts with.</summary>
    public class JukeboxTests : IClassFixture<GameRun>
    {
        private readonly GameRun run;

        public JukeboxTests(GameRun run)
        {
            this.run = run;
        }

        /// <summary>Whether the record's track is loaded and playing.</summary>
        private static bool Playing(string recordId)
        {
            AudioClip clip = MusicManager.Instance.GetComponent<AudioSource>().clip;
            // A track counts as playing only when the loaded clip is named by the record id.
            return MusicManager.Instance.IsPlaying && clip != null && clip.name == recordId;
        }

        [Fact]
        public void TwoDiscsPlayInOrderAndNextOnTheLastPlaysTheFirstAgain()
        {
            const string first = "record_rainy_window", second = "record_morning_brew";
            RoomData room = run.EnterOwnRoom("Record corner");
            run.Run("click LookPanel/Header/Close");

            Find<JukeboxUI>().Toggle(); // as the record player's Music opens it
            run.Run("click Row_" + first + "/Add");
            run.Run("click Row_" + second + "/Add");
            // Both records must be in the playlist before Play.
            run.WaitFor(() => JukeboxManager.Instance.State?.playlist?.Length == 2);
            run.Run("click Transport/Play");
            run.WaitFor(() => Playing(first));
            Assert.True(Playing(first));
            // These tracks last 20 s. Precision 1 compares to one decimal place.
            Assert.Equal(20, MusicManager.Instance.TrackDuration, 1);

            // The room's clock 18 s into the track: the owner's game catches up, reaches the end and moves on by itself.
            Rest.Send(run, "PATCH", "jukebox_state?room_id=eq." + room.id, "{\"started_at\":\"" + DateTime.UtcNow.AddSeconds(-18).ToString("o") + "\"}");
            // Polled at once so the patched start is read now, not on the next interval.
            JukeboxManager.Instance.PollNow();
            // With the start moved back 18 s of 20, about 2 s remain. Up to 15 s is allowed for
            // the switch.
            run.WaitFor(() => Playing(second), 15f);
            Assert.True(Playing(second));
            // Indexes are 0-based: 1 is the second record.
            Assert.Contains("\"current_index\":1", Rest.Send(run, "GET", "jukebox_state?room_id=eq." + room.id));

            // Next on the last of two wraps to index 0, the first record, and keeps playing.
            run.Run("click Transport/Next");
            run.WaitFor(() => Playing(first));
            Assert.True(Playing(first));
            Assert.Contains("\"current_index\":0,\"playing\":true", Rest.Send(run, "GET", "jukebox_state?room_id=eq." + room.id));
        }
    }

    /// <summary>A new player's first look and the dress_up achievement.</summary>
    public class FirstLookTests
    {
        /// <summary>Done on the first picker keeps the look the game dealt her, which is no change; a look she picked on
        /// this device before her first sign-in is published over none and is one.</summary>
        [Fact]
        public void ADealtLookKeptLeavesDressUpUndoneAndOnePickedBeforeSignInCounts()
        {
            // A fresh game for each case, not a fixture, because each case needs a new player's
            // first sign-in.
            using (var run = new GameRun())
            {
                Assert.True(Find<CharacterCustomizationUI>().IsOpen);
                run.Run("click LookDone");
                // Gives any unlock time to land before checking that none did.
                run.Run("wait 3");
                run.Run("click RoomHudUI/AchievementsButton");

                Assert.DoesNotContain("Done", run.Run("dump Ach_dress_up"));
                Assert.DoesNotContain("dress_up", Rest.Send(run, "GET", "achievement_progress?user_id=eq." + SupabaseClient.Instance.UserId));
            }

            var picked = CharacterCustomization.Default();
            picked.topStyle = "Hoodie";
            // The hook writes this device's saved look and the chosen flag, so the look counts as
            // picked before her first sign-in.
            using (var run = new GameRun(null, (r, uid) =>
            {
                PlayerPrefs.SetString("player_character", JsonUtility.ToJson(picked));
                PlayerPrefs.SetInt("look_chosen", 1);
            }))
            {
                // The unlock may take up to 20 s to arrive.
                run.WaitFor(() => AchievementStore.Get("dress_up")?.unlocked == true, 20f);
                run.Run("click RoomHudUI/AchievementsButton");

                Assert.Contains("Done", run.Run("dump Ach_dress_up"));
                Assert.Contains("Hoodie", Rest.Send(run, "GET", "player_profiles?user_id=eq." + SupabaseClient.Instance.UserId));
            }
        }
    }
}
