/*
 * Checks plugin start-up and the host tools window through the ModTest harness. The start-up tests
 * read the config file, Harmony's patch list, the created runtime objects and the local SP_Modded
 * flag. One of them destroys the plugin and loads it again through the Chainloader, to show that
 * values already in the file are kept. HostTools enters a room, opens the window with F8, switches
 * to the Host Tools tab and, when given a name, picks that player from the Player list. The other
 * tests click its buttons and check positions, death state, DNF and token properties and item
 * slots, and the last one checks that leaving the room wipes all modded state.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using IxsaVel.Core;
using IxsaVel.Groups;
using IxsaVel.Networking;
using IxsaVel.Revive;
using IxsaVel.UI;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace IxsaVel.Tests
{
    public class LoadingAndHostToolsTests : ModTest
    {
        private static string ConfigFile => Path.Combine(Paths.ConfigPath, "garrivio.ixsavel.cfg");

        private void HostTools(string player)
        {
            Room();
            // The Player list shows the host, actor 1, until it is opened and another entry is
            // picked.
            Run("frames 150", "key F8", "frames 1", "click Host Tools", "frames 1");
            if (player != null)
                Run("click Player: Host (1)", "frames 1", "click " + player, "frames 1");
        }

        [Fact]
        public void Loading_WritesDefaultsPatchesAllAndMarksModded()
        {
            Assert.Contains("FirstPlace = 5", File.ReadAllText(ConfigFile));
            int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("garrivio.ixsavel"));
            // Counts every method that Harmony reports with a patch owned by this plugin's id, so
            // adding or removing a patch changes the expected 19.
            Assert.Equal(19, patched);
            Assert.NotNull(Object.FindAnyObjectByType<GroupManagerUI>());
            Assert.NotNull(Object.FindAnyObjectByType<LeaderboardUI>());
            Assert.NotNull(Object.FindAnyObjectByType<IxsaVelRuntime>());
            Assert.NotNull(Object.FindAnyObjectByType<ReviveRuntime>());
            Assert.Equal(999999900, NetworkGroupSync.Instance.photonView.ViewID);
            Assert.Equal(true, PhotonNetwork.LocalPlayer.CustomProperties["SP_Modded"]);
        }

        [Fact]
        public void Loading_ReadsValueAlreadyInFile()
        {
            // The file sets only FirstPlace, so after the reload the file's 9 is kept and second
            // place falls back to its default 3.
            Object.DestroyImmediate(Object.FindAnyObjectByType<Plugin>().gameObject);
            File.WriteAllText(ConfigFile, "[Points]\nFirstPlace = 9\n");
            Chainloader.LoadPlugin(typeof(Plugin));
            Assert.Equal(9, Plugin.PointsFirst.Value);
            Assert.Equal(3, Plugin.PointsSecond.Value);
        }

        [Fact]
        public void HostTools_Warps()
        {
            // To Player moves the caller to (7,0,0) near Bob, and Player To Me then brings Bob to
            // (9,0,0). To Biome End lifts Bob to height 100, the finish height in the leaderboard
            // tests.
            HostTools("Bob (2)");
            Run("click To Player", "frames 1");
            Assert.Equal(new Vector3(7, 0, 0), Char(1).Center);
            Run("click Player To Me", "frames 1");
            Assert.Equal(new Vector3(9, 0, 0), Char(2).Center);
            Run("click To Biome End", "frames 1");
            Assert.Equal(new Vector3(1.5f, 100, 0), Char(2).Center);
        }

        [Fact]
        public void HostTools_Revive_AtSkeletonElseGroupMateElseCaller()
        {
            HostTools("Bob (2)");
            // Bob dies at (5,3,0) and his body is moved, yet Revive puts him one unit above the
            // death spot and uses up the skeleton. After a direct RPCA_SetDead there is no
            // skeleton, so he revives at (0,1,5) through group mate Dave. Once Dave is in
            // Spectators, Bob revives by the caller at (0,1,0).
            Run("move 2 5 3 0", "die 2", "move 2 8 0 0", "frames 1", "click Revive", "frames 1");
            Assert.False(Char(2).data.dead);
            Assert.Equal(new Vector3(5, 4, 0), Char(2).Center);
            Assert.False(SkeletonTracker.TryGetSkeleton(2, out _));
            Run("prop room SP_Groups Spectators|808080FF|0;Alpha|E63333FF|0", "prop room SP_Group_2 Alpha", "prop room SP_Group_4 Alpha");
            Char(2).RPCA_SetDead();
            Run("frames 1", "click Revive", "frames 1");
            Assert.Equal(new Vector3(0, 1, 5), Char(2).Center);
            Run("prop room SP_Group_4 Spectators");
            Char(2).RPCA_SetDead();
            Run("frames 1", "click Revive", "frames 1");
            Assert.Equal(new Vector3(0, 1, 0), Char(2).Center);
            Assert.False(Char(2).data.dead);
        }

        [Fact]
        public void HostTools_DnfFlagsAndTokens()
        {
            HostTools("Bob (2)");
            // Add and Remove DNF write true and false to DNF_2. Each token button changes the
            // count of Bob's group, Spectators, by one.
            Run("click Add DNF", "frames 1");
            Assert.Equal(true, RoomProp("DNF_2"));
            Run("click Remove DNF", "frames 1");
            Assert.Equal(false, RoomProp("DNF_2"));
            Run("click Give Token", "frames 1");
            Assert.Equal(2, RoomProp("reviveTokens_Spectators"));
            Run("click Remove Token", "frames 1");
            Assert.Equal(1, RoomProp("reviveTokens_Spectators"));
        }

        [Fact]
        public void HostTools_NullCachedEntryIsNotReady()
        {
            HostTools(null);
            // A null added to the cached character list shows up as the Unknown entry, and picking
            // it gives the not-ready label rather than failing.
            PlayerHandler.GetAllPlayerCharacters().Add(null);
            Run("frames 150", "click Player: Host (1)", "frames 1", "click Unknown", "frames 1");
            Assert.True(Drawn("label", "Player not ready."));
        }

        [Fact]
        public void ChestMassReviveBlocked_ReviveAllPlayersAtChest()
        {
            HostTools(null);
            // With a chest at (10,0,10), Dave dead and Bob passed out, using the chest leaves Dave
            // dead. Revive All Players then revives both about one unit from (10,6,10) and leaves
            // the caller at the origin.
            Run("chest 10 0 10", "die 4", "passout 2", "frames 60", "usechest");
            Assert.True(Char(4).data.dead);
            Run("click Revive All Players", "frames 1");
            foreach (int actor in new[] { 2, 4 })
            {
                Assert.False(Char(actor).data.dead || Char(actor).data.passedOut);
                Assert.InRange((Char(actor).Center - new Vector3(10, 6, 10)).magnitude, 0.9f, 1.1f);
            }
            Assert.Equal(Vector3.zero, Char(1).Center);
        }

        [Fact]
        public void PlayersTab_TagsSlotsAndGiveItem()
        {
            HostTools(null);
            Run("click Players", "frames 1");
            string[] labels = Texts("label");
            // The label after each player's name carries that player's MODDED or VANILLA tag.
            Assert.Contains("MODDED", labels[System.Array.IndexOf(labels, "Bob (2)") + 1]);
            Assert.Contains("VANILLA", labels[System.Array.IndexOf(labels, "Dave (4)") + 1]);
            Assert.Equal(12, Texts("button").Count(t => t == "grayTexture"));
            // The sixth empty slot opens Give Item, and choosing Rope fills Bob's first slot and
            // closes the window.
            Run("click grayTexture 6", "frames 1");
            Assert.True(Drawn("window", "Give Item"));
            Run("click Rope", "frames 2");
            Assert.Equal("Rope", PlayerHandler.GetPlayer(2).itemSlots[0].GetPrefabName());
            Assert.False(Drawn("window", "Give Item"));
        }

        [Fact]
        public void LeavingRoom_WipesModdedState()
        {
            Room();
            // Sets up groups, the group leaderboard flag, a skin property on Dave, an assignment,
            // points and a skeleton, so leaving has something to wipe in each store.
            Run("prop room SP_Groups Spectators|808080FF|0;Alpha|E63333FF|0", "prop room SP_GroupLeaderboard 1", "prop 4 SkinIndex 3");
            NetworkGroupSync.RequestAssignPlayer(2, "Alpha");
            Run("move 2 0 100 0", "frames 12", "die 4", "frames 1");
            Assert.NotEmpty(Plugin.TotalPoints);
            Assert.NotEmpty(SkeletonTracker.AllSkeletons);
            var room = PhotonNetwork.CurrentRoom;
            Run("leave", "frames 1");
            Assert.Equal(new[] { "Spectators" }, GroupManager.Groups.Keys);
            Assert.False(Leaderboard.TryGetStats(2, out _));
            Assert.Empty(Plugin.TotalPoints);
            Assert.Empty(SkinSync.SkinCache.ForcedSkin);
            Assert.Empty(SkeletonTracker.AllSkeletons);
            // The room object kept from before keeps no SP_ room properties, no SP_Skin property
            // on Bob and no properties at all on Dave.
            Assert.DoesNotContain(room.CustomProperties.Keys, k => k.ToString().StartsWith("SP_"));
            Assert.DoesNotContain(room.Players[2].CustomProperties.Keys, k => k.ToString().StartsWith("SP_Skin"));
            Assert.Empty(room.Players[4].CustomProperties);
        }
    }
}
