/*
 * Plays heights, deaths, biome changes and key presses through the ModTest commands, then checks
 * leaderboard text, points, revive tokens, DNF room properties and webhook posts for finishes.
 * Room supplies players 1 Host, 2 Bob and 4 Dave, whose colours the name constants carry. Groups
 * puts Host and Bob in Alpha and Dave in Bravo. The stylized board is read from its TextMeshPro
 * rows and the IMGUI board from drawn labels, each without its title. In these tests a height of
 * 100 finishes biome 0 and 200 finishes biome 1, and a "segment" command starts the next biome,
 * which is when tokens are granted and DNF flags reset.
 */
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using IxsaVel.Core;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace IxsaVel.Tests
{
    public class LeaderboardTests : ModTest
    {
        private const string Host_ = "<color=#3366E6>Host</color>";
        private const string Bob = "<color=#33CC4C>Bob</color>";
        private const string Dave = "<color=#994CCC>Dave</color>";
        private const string Fin = " <color=#00FF00>FINISHED</color>";

        /// <summary>
        /// A dead player's row on the stylized board shows a gray name, height 0.0m and a red DNF
        /// tag, without the bold the IMGUI board adds.
        /// </summary>
        private static string Dnf(string name) => $"<color=#888888>{name}</color> — 0.0m <color=#FF2222>DNF</color>";

        // Alpha = Host + Bob, Bravo = Dave, as the master's broadcast would set them.
        private void Groups()
        {
            Run("prop room SP_Groups Alpha|E63333FF|0;Bravo|994CCCFF|4", "prop room SP_Group_1 Alpha",
                "prop room SP_Group_2 Alpha", "prop room SP_Group_4 Bravo", "frames 1");
        }

        // The stylized board's rows (without its title) while its canvas shows.
        private static TextMeshProUGUI[] Rows() => Object.FindAnyObjectByType<Canvas>().enabled
            ? Object.FindObjectsOfType<TextMeshProUGUI>().Skip(1).ToArray() : new TextMeshProUGUI[0];

        private static string[] Tmp() => Rows().Select(t => t.text).ToArray();

        private static object Tokens(string group) => RoomProp("reviveTokens_" + group);

        /// <summary>
        /// Player 1 joins Spectators and so leaves the board. Dave at 100 shows FINISHED and ranks
        /// above dead Bob, with the state in bold on IMGUI labels. F6 hides the board, and a second
        /// press brings back the title and both rows.
        /// </summary>
        [Fact]
        public void ImguiBoardWaitsForTheMapThenRanksByHeightAndF6TogglesIt()
        {
            // With the stylized board off the IMGUI one is used, and before any room it shows only
            // the waiting label.
            Plugin.UseTMPLeaderboard.Value = false;
            Run("frames 1");
            Assert.True(Drawn("label", "<i>Waiting for game...</i>"));

            Room();
            Run("prop room SP_Group_1 Spectators", "die 2", "move 4 0 100 5", "frames 12");
            Assert.Equal(new[] { Dave + " — 100.0m <color=#00FF00><b>FINISHED</b></color>",
                "<color=#888888>Bob</color> — 0.0m <color=#FF2222><b>DNF</b></color>" }, Texts("label").Skip(1));
            Assert.Empty(Tmp());

            Run("key F6", "frames 1");
            Assert.Empty(Texts("label"));
            Run("key F6", "frames 1");
            Assert.Equal(3, Texts("label").Length);
        }

        [Fact]
        public void StylizedBoardShowsTheRowsAsText()
        {
            Room();
            // Bob at 50 ranks above Host at 0, and dead Dave goes last. No row reaches the finish
            // height, and no IMGUI label is drawn while the stylized board is on.
            Run("move 2 5 50 0", "die 4", "frames 3");
            Assert.Equal(new[] { Bob + " — 50.0m", Host_ + " — 0.0m", Dnf("Dave") }, Tmp());
            Assert.Empty(Texts("label"));
        }

        [Fact]
        public void GroupModeShowsHeadersWithTokensAverageAndStateOverIndentedMembers()
        {
            Room();
            Groups();
            // In each header, the number after the group name is its token count, followed by the
            // members' average height and the group state. Bravo at 100 ranks above Alpha, whose
            // members are both dead, and member rows sit 20 units right of their headers.
            Run("key F8", "frames 1", "click \"<b>Enable Group-Based Leaderboard</b>\"", "frames 1",
                "die 1", "die 2", "move 4 0 100 5", "frames 12");
            Assert.Equal(new[] { "<color=#994CCC>Bravo (1)</color> — Avg: 100.0m" + Fin, Dave + " — 100.0m" + Fin,
                "<color=#E63333>Alpha (1)</color> — Avg: 0.0m <color=#FF2222>DNF</color>", Dnf("Host"), Dnf("Bob") }, Tmp());
            Assert.Equal(new[] { 0f, 20f, 0f, 20f, 20f }, Rows().Select(r => r.rectTransform.anchoredPosition.x));
        }

        [Fact]
        public void F7ShowsPointsFiveThreeOneForTheFirstThreeFinishers()
        {
            Room();
            // Dave, Host and Bob reach 100 in that order, and F7 turns the rows into the
            // configured points 5, 3 and 1.
            Run("move 4 0 100 5", "frames 10", "move 1 3 100 0", "frames 10", "move 2 0 100 0", "key F7", "frames 12");
            Assert.Equal(new[] { Dave + " — <color=#FFD700>5 pts</color>", Host_ + " — <color=#FFD700>3 pts</color>",
                Bob + " — <color=#FFD700>1 pts</color>" }, Tmp());
        }

        [Fact]
        public void PointsAddUpOverBiomesForTheFirstThreeOnly()
        {
            Room();
            // Carl finishes biome 0 fourth and gets no TotalPoints entry. In biome 1, Carl and Bob
            // take 5 and 3, so the totals are Dave 5, Carl 5, Bob 1+3=4 and Host 3, sorted in that
            // order.
            Run("player 3 Carl", "spawn 3 -5 0 0", "move 4 0 100 5", "frames 10", "move 1 3 100 0", "frames 10",
                "move 2 0 100 0", "frames 10", "move 3 0 100 0", "frames 10");
            Assert.False(Plugin.TotalPoints.ContainsKey(3));
            Run("segment 1", "move 3 0 200 0", "frames 10", "move 2 0 200 0", "frames 10");
            Assert.Equal(new[] { 4, 3, 2, 1 }, Leaderboard.GetSortedPlayersByPoints().Select(s => s.ActorNumber));
            Assert.Equal(new[] { 5, 5, 4, 3 }, new[] { 4, 3, 2, 1 }.Select(a => Plugin.TotalPoints[a]));
        }

        [Fact]
        public void MasterPostsAFinishOnceNamingTheBiome()
        {
            // Bob reaches 100, drops to 90 and reaches 100 again, yet only one body arrives,
            // naming the biome set by the title command. The 300 ms sleep gives a second post time
            // to show up if one were sent.
            using var hook = new Stubs.WebhookServer();
            Plugin.FinishWebhook.Value = hook.Url;
            Room();
            Run("title Lower Slopes", "move 2 0 100 0", "frames 10", "move 2 0 90 0", "frames 10", "move 2 0 100 0", "frames 10");
            Assert.True(hook.WaitFor(1));
            Thread.Sleep(300);
            Assert.Equal(new[] { "{\"content\":\"Bob finished Lower Slopes (#1)\"}" }, hook.Bodies);
        }

        [Fact]
        public void EachBiomeCanBeFinishedOnceIncludingTheSummit()
        {
            Room();
            // Finishing biomes 0 and 1 first gives 5+5=10 points. The stats object is fetched once
            // and read again after later commands, so this relies on TryGetStats returning the
            // live object. Reaching 500 in segment 4 also counts as a finished biome.
            Run("move 2 0 100 0", "frames 10", "segment 1", "move 2 0 200 0", "frames 10");
            Leaderboard.TryGetStats(2, out PlayerStats bob);
            Assert.Equal(1, bob.LastFinishedBiome);
            Assert.Equal(10, Plugin.TotalPoints[2]);
            Run("segment 4", "move 2 0 500 0", "frames 10");
            Assert.Equal(4, bob.LastFinishedBiome);
        }

        [Fact]
        public void DeathIsDnfWithFrozenHeightUntilTheNextBiome()
        {
            Room();
            // Bob dies at 30, and moving the body to 60 leaves the height frozen at 30 while DNF_2
            // is true. The next segment sets DNF_2 to false and lets the height follow to 60.
            Run("move 2 5 30 0", "frames 1", "die 2", "move 2 5 60 0", "frames 2");
            Leaderboard.TryGetStats(2, out PlayerStats bob);
            Assert.Equal(true, RoomProp("DNF_2"));
            Assert.Equal(30f, bob.Height);
            Run("segment 1", "frames 2");
            Assert.Equal(false, RoomProp("DNF_2"));
            Assert.Equal(60f, bob.Height);
        }

        [Fact]
        public void NonMasterTakesDnfFromTheRoomAndPostsNothing()
        {
            using var hook = new Stubs.WebhookServer();
            Plugin.FinishWebhook.Value = hook.Url;
            // Local player 1 is not master, so neither Boss's death nor its own finish writes
            // DNF_2 or posts. Only a DNF_2 value arriving from the room marks Boss DNF.
            Run("join 1 Me", "player 2 Boss", "master 2", "segment 0", "spawn 1 0 0 0", "spawn 2 5 0 0",
                "frames 2", "die 2", "move 1 0 100 0", "frames 10");
            Assert.Null(RoomProp("DNF_2"));
            Assert.False(hook.WaitFor(1, 300));
            PhotonNetwork.HostReceiveProperties(null, new Hashtable { ["DNF_2"] = true });
            Run("frames 1");
            Assert.Contains("<color=#888888>Boss</color> — 0.0m <color=#FF2222>DNF</color>", Tmp());
        }

        [Fact]
        public void GroupFinishesWhenEachLivingMemberDidAndIsDnfWhenAllAre()
        {
            Room();
            Groups();
            // Bob's finish is not enough while Host lives unfinished. Once Host dies, every living
            // member has finished, and because Bob is alive Alpha is not DNF.
            Run("move 2 0 100 0", "frames 10");
            Assert.False(Leaderboard.HasGroupFinished("Alpha", 0));
            Run("die 1");
            Assert.True(Leaderboard.HasGroupFinished("Alpha", 0));
            Assert.False(Leaderboard.HasGroupDNF("Alpha"));
            // At biome 1, Alpha placed in biome 0 and keeps its one token, while Bravo did not
            // place and goes from 1 to 2.
            Run("segment 1", "frames 1");
            Assert.Equal(1, Tokens("Alpha"));
            Assert.Equal(2, Tokens("Bravo"));
            // Dave is Bravo's only member, so his death makes the whole group DNF and it cannot
            // finish biome 1.
            Run("die 4");
            Assert.True(Leaderboard.HasGroupDNF("Bravo"));
            Assert.False(Leaderboard.HasGroupFinished("Bravo", 1));
        }

        [Fact]
        public void OnlyTheFirstThreeGroupsPlaceAndNoTokenBeforeABiome()
        {
            // Each of the four groups holds one player, and segment 0 adds no token, so each keeps
            // the starting 1. At segment 1, D, C and B, the first three finishers, keep 1, while
            // A, the fourth, gains one.
            Run("join 1 Host", "player 2 Bob", "player 3 Carl", "player 4 Dave",
                "prop room SP_Groups A|E63333FF|0;B|E63333FF|0;C|E63333FF|0;D|E63333FF|0",
                "prop room SP_Group_1 A", "prop room SP_Group_2 B", "prop room SP_Group_3 C", "prop room SP_Group_4 D",
                "frames 1", "segment 0", "spawn 1 0 0 0", "spawn 2 0 0 0", "spawn 3 0 0 0", "spawn 4 0 0 0", "frames 2");
            Assert.Equal(new object[] { 1, 1, 1, 1 }, new[] { "A", "B", "C", "D" }.Select(Tokens));
            Run("move 4 0 100 0", "frames 10", "move 3 0 100 0", "frames 10", "move 2 0 100 0", "frames 10",
                "move 1 0 100 0", "frames 10", "segment 1", "frames 1");
            Assert.Equal(new object[] { 2, 1, 1, 1 }, new[] { "A", "B", "C", "D" }.Select(Tokens));
        }

        [Fact]
        public void TokensAtEachNewBiomeStopAtMaxTokens()
        {
            Room();
            Groups();
            // Three new biomes without finishes raise Alpha from 1 until it stops at 3, while
            // Spectators stays at 1.
            Run("segment 1", "segment 2", "segment 3", "frames 1");
            Assert.Equal(3, Tokens("Alpha"));
            Assert.Equal(1, Tokens("Spectators"));
        }
    }
}
