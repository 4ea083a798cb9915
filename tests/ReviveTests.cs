/*
 * These tests drive the revive feature through scripted harness commands and check character
 * state, the skeleton tracker and room properties. DeadMate builds the shared scene, and each
 * theory then adds one setup line to it. The tests cover a hold-F revive that spends a token and
 * the cases where it is refused. They also check that releasing F resets the hold, how the host
 * runtime seeds and forgets group tokens, and a Host Tools revive that spends no token.
 */
using System.Collections.Generic;
using System.Reflection;
using IxsaVel.Networking;
using IxsaVel.Revive;
using UnityEngine;
using Xunit;

namespace IxsaVel.Tests
{
    public class ReviveTests : ModTest
    {
        // Host (1) and Bob (2) in Alpha with one token; Bob dead at (5, 0, 0).
        private void DeadMate(params string[] setup)
        {
            Room();
            // Groups in SP_Groups are separated by ';' and their fields by '|'. The frame before
            // "die 2" lets the host runtime give Alpha its start token first.
            Run("prop room SP_Groups Alpha|E63333FF|0;Bravo|994CCCFF|4", "prop room SP_Group_1 Alpha",
                "prop room SP_Group_2 Alpha", "frames 1", "die 2");
            // This runs after the death, so a theory case can take the token away, move the host
            // off or regroup Bob.
            Run(setup);
        }

        /// <summary>
        /// The skeleton object is discarded; only whether the tracker still has an entry matters.
        /// </summary>
        private static bool Skeleton(int actor) => SkeletonTracker.TryGetSkeleton(actor, out _);

        private static void AssertRevivedAtSkeleton()
        {
            Assert.False(Char(2).data.dead);
            // Bob died at (5, 0, 0), so he must come back one unit above his skeleton.
            Assert.Equal(new Vector3(5f, 1f, 0f), Char(2).Center);
            Assert.False(Skeleton(2));
            // This also checks that no Skelleton component is left in the scene, beyond the
            // tracker entry being gone.
            Assert.Empty(Object.FindObjectsOfType<Skelleton>());
        }

        [Fact]
        public void HoldingFNearADeadMateRevivesItAtTheSkeletonForAToken()
        {
            DeadMate();
            Run("hold F", "frames 155", "release F", "frames 1");
            AssertRevivedAtSkeleton();
            // Alpha's single token goes from 1 to 0.
            Assert.Equal(0, RoomProp("reviveTokens_Alpha"));
        }

        [Theory]
        [InlineData("prop room reviveTokens_Alpha 0")]
        [InlineData("move 1 0 0 60")]
        [InlineData("prop room SP_Group_2 Bravo")]
        public void NoReviveWithoutATokenOutOfRangeOrForAnotherGroup(string setup)
        {
            DeadMate(setup);
            // 200 frames is longer than the 155 that revive in the first test, so a failure here
            // is not a matter of timing.
            Run("hold F", "frames 200");
            Assert.True(Char(2).data.dead);
            Assert.True(Skeleton(2));
        }

        [Fact]
        public void ReleasingEarlyStartsTheHoldAgain()
        {
            DeadMate();
            // The two holds add up to 200 frames, yet Bob stays dead, so the hold count starts
            // over on release.
            Run("hold F", "frames 100", "release F", "frames 1", "hold F", "frames 100");
            Assert.True(Char(2).data.dead);
            Run("frames 55");
            Assert.False(Char(2).data.dead);
        }

        [Fact]
        public void HostRuntimeGivesEachGroupStartTokensAlsoWhenCreatedAgainAndForgetsThemOnLeaving()
        {
            Plugin.StartTokens.Value = 2;
            Room();
            Run("prop room SP_Groups Alpha|E63333FF|0", "frames 1");
            Assert.Equal(2, RoomProp("reviveTokens_Alpha"));
            // Spectators is not listed in SP_Groups but still gets start tokens.
            Assert.Equal(2, RoomProp("reviveTokens_Spectators"));
            NetworkGroupSync.RequestDeleteGroup("Alpha");
            Run("frames 1");
            Assert.Null(RoomProp("reviveTokens_Alpha"));
            // A recreated group is seeded again rather than being skipped as already seen.
            Run("prop room SP_Groups Alpha|E63333FF|0", "frames 1");
            Assert.Equal(2, RoomProp("reviveTokens_Alpha"));
            // The instance is kept so that its private group cache can still be read after
            // leaving.
            ReviveHostRuntime runtime = ReviveHostRuntime.Instance;
            Run("leave");
            var cache = typeof(ReviveHostRuntime).GetField("_groupCache", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Empty((HashSet<string>)cache.GetValue(runtime));
        }

        [Fact]
        public void PlayerWhoBecomesMasterRunsTheHostRuntime()
        {
            Run("player 2 Boss", "join 1 Me", "prop room SP_Groups Alpha|E63333FF|0", "frames 1");
            // Player 2 is master here, so the local runtime seeds nothing.
            Assert.Null(RoomProp("reviveTokens_Alpha"));
            Run("master 1", "frames 1");
            Assert.Equal(1, RoomProp("reviveTokens_Alpha"));
        }

        [Fact]
        public void DeathRegistersTheSkeletonAndHostToolsReviveDestroysIt()
        {
            DeadMate();
            Assert.True(SkeletonTracker.TryGetSkeleton(2, out GameObject skeleton));
            // The skeleton sits exactly where Bob died.
            Assert.Equal(new Vector3(5f, 0f, 0f), skeleton.transform.position);
            Run("frames 150", "key F8", "frames 1", "click Host Tools", "frames 1", "click Player: Host (1)", "frames 1",
                "click Bob (2)", "frames 1", "click Revive", "frames 1");
            AssertRevivedAtSkeleton();
            // A Host Tools revive leaves Alpha's token untouched, unlike the hold-F revive.
            Assert.Equal(1, RoomProp("reviveTokens_Alpha"));
        }
    }
}
