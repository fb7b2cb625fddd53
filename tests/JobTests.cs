using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CrossPromoApi;
using Lansavia.Unity.CrossPromo.Example;
using Xunit;

namespace Lansavia.Unity.CrossPromo.Tests
{
    /// <summary>
    /// The jobs, through the plugin in the example's scene, against the API stand-in started here.
    /// </summary>
    public class JobTests
    {
        private const string Token = "lansavia-demo-token";
        /// <summary>
        /// Static, so the server starts once per test run on a free loopback port, and its stored
        /// state carries over between tests.
        /// </summary>
        private static readonly string apiUrl = new ApiServer().Start(FreePort());
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// A new 32-hex-digit id per test instance keeps one test's clicks and achievements from
        /// showing up in another.
        /// </summary>
        private readonly string player = Guid.NewGuid().ToString("N");

        public JobTests()
        {
            // xUnit builds a new instance for each test, so each test's output holds only what
            // that test printed.
            Console.SetOut(output);
        }

        [Fact]
        public void StartUpRecordsThePlayerWithTheCampaignAndClickTokenThatBroughtThem()
        {
            Program.Run(Start("1"), "click banner");

            Assert.Contains("missionReminder alpha 1", Program.Screen(Start("2")));
            Assert.Contains("Campaign info found (Record):Game 1 to Game 2", output.ToString());
            // The same game started for another player shows no reminder, so the record is kept
            // per player.
            Assert.DoesNotContain("missionReminder", Program.Screen(Start("2", Guid.NewGuid().ToString())));
        }

        [Fact]
        public void TheRewardOfAnAchievedTaskIsConfirmedOnce()
        {
            Bring();
            Program.Run(Start("2"), "achieve level5");
            // Cleared here, so only confirmations made by the game 1 starts below are counted.
            output.GetStringBuilder().Clear();

            Start("1");
            Assert.Equal(1, Count("TaskConfirmed"));
            Assert.False(CrossPromo.ConfirmingTask);

            Start("1");
            // A second start of game 1 adds no confirmation, so a reward is confirmed once.
            Assert.Equal(1, Count("TaskConfirmed"));
        }

        [Fact]
        public void TheReminderNamesTheMissionAndClosesByItsButtonOrAfter15Seconds()
        {
            Bring();
            CrossPromo promo = Start("2");
            // The end date is read as UTC and turned into local time, and it is formatted with the
            // current culture as the reminder is expected to show it.
            DateTime end = DateTime.SpecifyKind(DateTime.Parse("2027-02-28 23:59:59"), DateTimeKind.Utc).ToLocalTime();
            Assert.Contains("missionReminderText text Complete until <b>" + end + "</b> the mission: <b>Beat the first boss</b>", Program.Screen(promo));
            Program.Run(promo, "click missionReminderClose");
            Assert.DoesNotContain("missionReminder", Program.Screen(promo));

            promo = Start("2");
            Program.Run(promo, "wait 10");
            Assert.Contains("missionReminder alpha 1", Program.Screen(promo));
            Program.Run(promo, "wait 1");
            Assert.DoesNotContain("missionReminder", Program.Screen(promo));
        }

        [Fact]
        public void TheBannerIsShownFittedOnTheGlassPaneAndClosedByItsButtonOrThePane()
        {
            CrossPromo promo = Start("1");
            // The 640x320 texture keeps its 2:1 ratio at 1152x576. Stripping "\r" lets the
            // comparison hold where screen lines end in "\r\n".
            Assert.Equal("glassPane alpha 0\nbanner alpha 1 texture 640x320 size 1152x576\nbannerClose", Program.Screen(promo).Replace("\r", ""));
            Program.Run(promo, "click bannerClose");
            Assert.Equal("", Program.Screen(promo));

            promo = Start("1");
            Program.Run(promo, "click glassPane");
            Assert.Equal("", Program.Screen(promo));
            // Closing through the pane must not launch the promoted game.
            Assert.DoesNotContain("Launching", output.ToString());
        }

        [Fact]
        public void ABannerClickLaunchesTheInstalledGameElseOpensItsMobileURL()
        {
            Program.Run(Start("1", player, "com.lansavia.game2"), "click banner");
            Assert.Contains("startActivity com.lansavia.game2", output.ToString());

            // With no bundle installed for this scene, the click falls back to opening the
            // destination's mobile URL.
            Program.Run(Start("1", Guid.NewGuid().ToString()), "click banner");
            Assert.Contains("OpenURL https://games.lansavia.com/game2.apk", output.ToString());
        }

        [Fact]
        public void TheTaskAchievedBoxClosesAfter15SecondsAndItsReturnButtonLaunchesTheOriginalGame()
        {
            Bring();
            CrossPromo promo = Start("2", player, "com.lansavia.game1");
            Program.Run(promo, "achieve level5");
            Program.Run(promo, "wait 10");
            Assert.Contains("archieveTask alpha 1", Program.Screen(promo));
            Program.Run(promo, "wait 1");
            Assert.DoesNotContain("archieveTask", Program.Screen(promo));

            Program.Run(promo, "achieve level5");
            Program.Run(promo, "click archieveTaskClose");
            Assert.DoesNotContain("archieveTask", Program.Screen(promo));

            Program.Run(promo, "achieve level5");
            Program.Run(promo, "click archieveTaskReturn");
            Assert.DoesNotContain("archieveTask", Program.Screen(promo));
            Assert.Contains("startActivity com.lansavia.game1", output.ToString());

            // Brought to game 1 by game 3, the player launches game 2 from game 1's banner, then achieves game 1's task.
            Program.Run(Start("3"), "click banner");
            promo = Start("1");
            Program.Run(promo, "click banner");
            Program.Run(promo, "achieve level3");
            Program.Run(promo, "click archieveTaskReturn");
            // The URL is game 3's: the return button leads to the game that brought the player to
            // game 1, not to game 2, which was launched from game 1 afterwards.
            Assert.Contains("OpenURL https://games.lansavia.com/game3.apk", output.ToString());
        }

        [Fact]
        public void TheTaskAchievedBannerLaunchesTheOriginalGameAndClosesByItsButtonOrThePane()
        {
            Bring();
            CrossPromo promo = Start("2");
            Program.Run(promo, "achieve boss");
            // Unlike level5, the boss task is expected to show the banner form of the box, fitted
            // like the start banner.
            Assert.Contains("glassPane alpha 0\narchieveTaskBanner alpha 1 texture 640x320 size 1152x576", Program.Screen(promo).Replace("\r", ""));
            Program.Run(promo, "click archieveTaskBanner");
            Assert.DoesNotContain("archieveTaskBanner", Program.Screen(promo));
            Assert.Contains("OpenURL https://games.lansavia.com/game1.apk", output.ToString());

            Program.Run(promo, "achieve boss");
            Program.Run(promo, "click archieveTaskBannerClose");
            Assert.DoesNotContain("archieveTaskBanner", Program.Screen(promo));

            Program.Run(promo, "achieve boss");
            Program.Run(promo, "click glassPane");
            Assert.DoesNotContain("archieveTaskBanner", Program.Screen(promo));
        }

        [Fact]
        public void NobodyLoggedInIsTriedFiveTimesMoreThenNothingIsShownOrAchieved()
        {
            // No owner in the URL leaves the scene with no player id.
            CrossPromo promo = Program.Scene(apiUrl, Token, "1", "https://games.lansavia.com/game1", new string[0]);
            Program.Run(promo, "wait 6");
            Program.Run(promo, "achieve boss");

            // Six messages in 6 seconds of game time: the first attempt plus five retries.
            Assert.Equal(6, Count("CrossPromo: playerId is null"));
            Assert.Equal("", Program.Screen(promo));
            Assert.DoesNotContain("TaskAchieve", output.ToString());
        }

        [Fact]
        public void AWrongTokenShowsAndConfirmsNothing()
        {
            Bring();
            Program.Run(Start("2"), "achieve level5");

            CrossPromo promo = Program.Scene(apiUrl, "wrong", "1", "https://games.lansavia.com/game1?owner=" + player, new string[0]);
            Assert.Equal("", Program.Screen(promo));
            Assert.Equal(0, Count("TaskConfirmed"));

            Start("1");
            // A later start with the right token still confirms it once, so the failed run left
            // the reward pending.
            Assert.Equal(1, Count("TaskConfirmed"));
        }

        private CrossPromo Start(string gameId, string playerId = null, params string[] installedBundles)
        {
            // The player goes in as the URL's owner parameter, which URLHelper reads as the player
            // id; by default it is this test's player.
            return Program.Scene(apiUrl, Token, gameId, "https://games.lansavia.com/game" + gameId + "?owner=" + (playerId ?? player), installedBundles);
        }

        /// <summary>
        /// The player clicks game 1's banner, which stores the click that brings them to game 2.
        /// </summary>
        private void Bring()
        {
            Program.Run(Start("1"), "click banner");
        }

        private int Count(string line)
        {
            // Counts non-overlapping occurrences: text with two matches splits into three pieces,
            // giving 2.
            return output.ToString().Split(line).Length - 1;
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port. The listener is stopped at once
            // so that HttpListener can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
