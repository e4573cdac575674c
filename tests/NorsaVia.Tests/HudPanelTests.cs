/*
 * Tests the HUD against one game signed in as an admin. AdminRun hands GameRun a beforeSignIn
 * action, which runs once the account exists on the site and before the player starts. That means
 * the admin profile, the admins row and one open report are already stored when the game first
 * loads. xUnit builds one AdminRun for the class and passes it to every fact, so all three share
 * the game, its room and its backend.
 */
using System;
using NorsaVia.Network;
using Xunit;

namespace NorsaVia.Tests
{
    /// <summary>
    /// The game signed in with an account the site's operator made an admin (its profile's role and an admins row),
    /// with one open report waiting, filed as the game's file_report writes it.
    /// </summary>
    public sealed class AdminRun : GameRun
    {
        public AdminRun() : base(beforeSignIn: (run, id) =>
        {
            Rest.Send(run, "POST", "player_profiles", "{\"user_id\":\"" + id + "\",\"display_name\":\"Ana\",\"role\":\"admin\"}");
            Rest.Send(run, "POST", "admins", "{\"user_id\":\"" + id + "\"}");
            // The reporter is a fixed id string, not the signed-in admin. "too many signs" is the
            // text the admin fact later finds in the reports list and filters the reports table
            // by.
            Rest.Send(run, "POST", "reports", "{\"reporter_id\":\"mira-0000-0000-0002\",\"reporter_name\":\"Mira\",\"kind\":\"room\","
                + "\"room_name\":\"The Plaza\",\"reason\":\"spam\",\"text\":\"too many signs\",\"status\":\"open\"}");
        })
        {
        }
    }

    /// <summary>
    /// What the HUD opens and what the first sign-in pays, in one game signed in on the card by an admin.
    /// </summary>
    public class HudPanelTests : IClassFixture<AdminRun>
    {
        private readonly AdminRun run;

        public HudPanelTests(AdminRun run)
        {
            this.run = run;
        }

        /// <summary>
        /// Read on each use from the signed-in client, so the REST filters name the game's own
        /// account.
        /// </summary>
        private static string Me => SupabaseClient.Instance.UserId;

        [Fact]
        public void TheGuestBookTileOpensTheRoomsGuestBookToSign()
        {
            // Taken before the clicks so the REST check filters on the room the entry was signed
            // in.
            string room = run.Game.CurrentRoomData.id;
            run.Run("click RoomHudUI/GuestBookButton");
            run.Run("type GuestBookInput What a lovely plaza");
            run.Run("click GuestBookSign");
            run.WaitFor(() => run.Run("dump GuestBookPanel/Body/Entries").Contains("What a lovely plaza"));

            Assert.Matches("Entry_\\d+ text=\"What a lovely plaza\"", run.Run("dump GuestBookPanel/Body/Entries"));
            Assert.Contains("\"message\":\"What a lovely plaza\"", Rest.Send(run, "GET", "guestbook_entries?room_id=eq." + room + "&user_id=eq." + Me));
            run.Run("click GuestBookPanel/Header/Close");
        }

        [Fact]
        public void TheAdminTileShowsTheOpenReportAndTheAdminClosesIt()
        {
            // The badge fills in after the game loads, and it should read 1, the one report
            // AdminRun seeded.
            run.WaitFor(() => run.Run("dump RoomHudUI/AdminButton").Contains("Count text=\"1\""));
            Assert.Contains("Count text=\"1\"", run.Run("dump RoomHudUI/AdminButton"));
            run.Run("click RoomHudUI/AdminButton");
            run.Run("click AdminPanel/Tabs/Reports");
            run.WaitFor(() => run.Run("dump ReportsArea").Contains("too many signs"));
            run.Run("click ReportCard/Close");
            run.Run("click \"Close report\"");
            run.WaitFor(() => run.Run("dump ReportsArea").Contains("No open reports."));

            Assert.Contains("\"status\":\"closed\"", Rest.Send(run, "GET", "reports?text=eq.too%20many%20signs"));
            // Once no report is open the badge is gone altogether rather than shown with 0.
            Assert.DoesNotContain("CountBadge", run.Run("dump RoomHudUI/AdminButton"));
            run.Run("click RoomHudUI/AdminButton");
        }

        [Fact]
        public void TheFirstSignInOfTheDayPaysTheStreak()
        {
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // Waits for the streak row to reach day 1, the first sign-in's pay. Its last_date must
            // then equal today's UTC date in the yyyy-MM-dd form built above.
            run.WaitFor(() => Rest.Send(run, "GET", "daily_streaks?user_id=eq." + Me).Contains("\"day\":1"));

            Assert.Contains("\"last_date\":\"" + today + "\"", Rest.Send(run, "GET", "daily_streaks?user_id=eq." + Me));
        }
    }
}
