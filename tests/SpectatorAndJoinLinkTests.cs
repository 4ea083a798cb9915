/*
 * These tests cover spectator immunity to stamina drain, pass-out and death, which holds only when
 * a modded master is running. They also cover the Steam join link, which is logged and posted to a
 * stub webhook once per process. The post happens only when the local player is master, the lobby
 * is set and a webhook is configured.
 */
using System.Reflection;
using Xunit;

namespace IxsaVel.Tests
{
    public class SpectatorAndJoinLinkTests : ModTest
    {
        private const string Link = "steam://joinlobby/480/109775241000000001/76561190000000001";

        [Theory]
        [InlineData(1, false)]
        [InlineData(4, true)]
        public void SpectatorNeverPassesOutOrDiesUnderAModdedMasterOnly(int master, bool dies)
        {
            Room();
            Run("prop room SP_Group_2 Spectators", $"master {master}", "stamina 2 0", "frames 200");
            Character bob = Char(2);
            Assert.Equal(dies, bob.data.dead);
            Run("passout 2", "frames 1");
            Assert.Equal(dies, bob.data.currentStamina < 1f);
            Assert.Equal(dies, bob.data.passedOut);
        }

        [Fact]
        public void PlayerOutOfTheSpectatorsDrainsPassesOutAndDies()
        {
            Room();
            // Bob spends two frames as a spectator and then leaves the group, and one frame later
            // his stamina is already draining.
            Run("prop room SP_Group_2 Spectators", "frames 2", "prop room SP_Group_2 Ungrouped", "move 2 5 10 0", "frames 1");
            Character bob = Char(2);
            Assert.True(bob.data.currentStamina < 1f);
            Run("stamina 2 0", "frames 2");
            Assert.True(bob.data.passedOut);
            // After passing out, 160 frames are enough for him to die.
            Run("frames 160");
            Assert.True(bob.data.dead);
        }

        private Stubs.WebhookServer Hook()
        {
            // The static flag persists across tests, so it is cleared here to make each test
            // behave like a fresh process.
            typeof(Patch_LobbyLoadingFinished).GetField("joinLinkSent", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, false);
            var hook = new Stubs.WebhookServer();
            Plugin.FinishWebhook.Value = hook.Url;
            return hook;
        }

        [Fact]
        public void MasterLogsAndPostsTheJoinLinkOncePerProcess()
        {
            using var hook = Hook();
            Run("join 1 Host", "lobby 109775241000000001 76561190000000001", "loaded");
            Assert.Contains("[IxsaVel] Steam Join Link: " + Link, LogText.ToString());
            Assert.True(hook.WaitFor(1));
            // The JSON body holds a bold heading, a tab, the link and a newline.
            Assert.Equal("{\"content\":\"**Join the game:**\\t" + Link + "\\n\"}", hook.Bodies[0]);
            Run("leave", "join 1 Host", "loaded");
            // Leaving and rejoining does not send a second post within 300 ms.
            Assert.False(hook.WaitFor(2, 300));
        }

        [Theory]
        [InlineData("join 1 Me|player 2 Boss|master 2|lobby 5 6", true)]
        [InlineData("join 1 Host|lobby 0 0", true)]
        [InlineData("join 1 Host|lobby 5 6", false)]
        public void NoJoinLinkPostOnANonMasterWithoutALobbyOrWebhook(string actions, bool webhook)
        {
            using var hook = Hook();
            if (!webhook)
                Plugin.FinishWebhook.Value = "";
            Run(actions.Split('|'));
            Run("loaded");
            Assert.False(hook.WaitFor(1, 300));
            // Skipped posts must not show up as failures in the log.
            Assert.DoesNotContain("Webhook failed", LogText.ToString());
        }
    }
}
