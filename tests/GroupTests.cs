/*
 * Drives the group manager window through the ModTest script commands, then checks the result in
 * GroupManager, the room's custom properties and SkinSync's forced skins. Open enters a room, runs
 * 150 frames and presses F8 to show the window. AlphaWithBob builds on Open by creating group
 * Alpha and assigning player 2 through clicks, and most tests start from that state. Groups travel
 * as one SP_Groups room property of name|RRGGBBAA|skin records joined by ';', and membership as
 * one SP_Group_<actor> property per player. The tests read these back to show that the UI, the
 * network state and the forced skins agree.
 */
using System.Linq;
using IxsaVel.Groups;
using IxsaVel.Networking;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace IxsaVel.Tests
{
    public class GroupTests : ModTest
    {
        private void Open()
        {
            Room();
            Run("frames 150", "key F8", "frames 1");
        }

        /// <summary>Creates Alpha with the fifth skin and assigns Bob to it through the UI.</summary>
        private void AlphaWithBob()
        {
            Open();
            // The empty-text buttons are skin swatches: the fifth gives skin index 4, which later
            // tests read back as ForcedSkin 4 and colour 994CCC. "click Add 2" then puts player 2
            // into the group picked from the Assign to list.
            Run("type Alpha", "click \"\" 5", "click Create Group", "frames 1",
                "click Assign to: Spectators", "frames 1", "click Alpha", "frames 1", "click Add 2", "frames 1");
        }

        /// <summary>
        /// Modded player 2 is master, so local player 1 sees no window while ungrouped and sees it
        /// once the room puts them in Spectators. The window goes away again when vanilla player 3
        /// becomes master. Before any room exists, F8 shows only the loading label.
        /// </summary>
        [Fact]
        public void Visibility_LoadingThenNonMasterRules()
        {
            Run("key F8", "frames 1");
            Assert.True(Drawn("label", "<b>Loading…</b>"));
            Run("join 1 Me", "player 2 Boss", "master 2", "frames 1");
            Assert.False(Drawn("window", "Group Manager"));
            Run("prop room SP_Group_1 Spectators", "frames 1");
            Assert.True(Drawn("window", "Group Manager"));
            Run("player 3 Van vanilla", "master 3", "frames 1");
            Assert.False(Drawn("window", "Group Manager"));
        }

        [Fact]
        public void CreateGroup_TypedNameAndSkin_BlankCreatesNothing_SeparatorsDropped()
        {
            Open();
            // A whitespace-only name creates nothing, so only the default Spectators group
            // remains.
            Run("type \"   \"", "click Create Group", "frames 1");
            Assert.Single(GroupManager.Groups);
            // The third swatch gives SkinIndex 2, and SP_Groups gains a record with that skin's
            // colour 33CC4C.
            Run("type Alpha", "click \"\" 3", "click Create Group", "frames 1");
            Group g = GroupManager.Groups["Alpha"];
            Assert.Equal(2, g.SkinIndex);
            Assert.Contains("Alpha|33CC4CFF|2", (string)RoomProp("SP_Groups"));
            // The '|' and ';' in the typed name are dropped because they separate fields and
            // records in SP_Groups, so the group is keyed ABC. Keys keep creation order.
            Run("type \"A|B;C\"", "click Create Group", "frames 2");
            Assert.Equal(new[] { "Spectators", "Alpha", "ABC" }, GroupManager.Groups.Keys);
        }

        [Fact]
        public void AddChangeColourRemove_ReachRoomAndSkins()
        {
            AlphaWithBob();
            Assert.Equal("Alpha", RoomProp("SP_Group_2"));
            Assert.Equal(4, SkinSync.SkinCache.ForcedSkin[2]);
            // This swatch moves Alpha to skin 1, and the member's forced skin and the stored
            // colour 3366E6 follow within the same frame.
            Run("click \"\" 14", "frames 1");
            Assert.Equal(1, GroupManager.Groups["Alpha"].SkinIndex);
            Assert.Equal(1, SkinSync.SkinCache.ForcedSkin[2]);
            Assert.Contains("Alpha|3366E6FF|1", (string)RoomProp("SP_Groups"));
            // Remove deletes SP_Group_2, and a player without that property counts as Ungrouped.
            Run("click Remove", "frames 1");
            Assert.Null(RoomProp("SP_Group_2"));
            Assert.Equal("Ungrouped", GroupManager.GetGroupOfPlayer(2));
        }

        [Fact]
        public void DeleteGroup_UngroupsMembersAndDropsToken()
        {
            AlphaWithBob();
            // A new group starts with one revive token in reviveTokens_<name>. With only
            // Spectators and Alpha present, exactly one Delete Group button shows.
            Assert.Equal(1, RoomProp("reviveTokens_Alpha"));
            Assert.Single(Texts("button"), "Delete Group");
            // Deleting removes the group, its members' SP_Group properties, its token property and
            // its record in SP_Groups.
            Run("click Delete Group", "frames 1");
            Assert.False(GroupManager.Groups.ContainsKey("Alpha"));
            Assert.Null(RoomProp("SP_Group_2"));
            Assert.Null(RoomProp("reviveTokens_Alpha"));
            Assert.DoesNotContain("Alpha", (string)RoomProp("SP_Groups"));
        }

        [Fact]
        public void GroupSkin_ForcedWhenPlayerDataApplied()
        {
            AlphaWithBob();
            // Applying player 2's player data puts the group's skin 4 on the character.
            Run("playerdata 2");
            Assert.Equal(4, Char(2).refs.customization.currentSkin);
        }

        [Fact]
        public void NonMaster_IncomingSkinPropertyCachedAndApplied()
        {
            // As a non-master, the local player copies skin 3 from its own SP_Skin player property
            // into the cache, and onto its character when player data is applied.
            Run("join 1 Me", "player 2 Boss", "master 2", "spawn 1 0 0 0", "frames 1", "prop 1 SP_Skin 3", "playerdata 1");
            Assert.Equal(3, SkinSync.SkinCache.ForcedSkin[1]);
            Assert.Equal(3, Char(1).refs.customization.currentSkin);
        }

        [Fact]
        public void GroupLeaderboardToggle_ThroughMasterAndFromNetwork()
        {
            Open();
            // The toggle sets SP_GroupLeaderboard to 1 and turns on the config entry. A later room
            // value of 0 turns the entry off, and a null value must be taken without logging an
            // error.
            Run("click \"<b>Enable Group-Based Leaderboard</b>\"", "frames 1");
            Assert.Equal(1, RoomProp("SP_GroupLeaderboard"));
            Assert.True(Plugin.UseGroupLeaderboard.Value);
            Run("prop room SP_GroupLeaderboard 0");
            Assert.False(Plugin.UseGroupLeaderboard.Value);
            PhotonNetwork.HostReceiveProperties(null, new Hashtable { ["SP_GroupLeaderboard"] = null });
            Assert.DoesNotContain("[Error", LogText.ToString());
        }

        [Fact]
        public void Groups_SerialisedAndReadBack()
        {
            AlphaWithBob();
            string data = (string)RoomProp("SP_Groups");
            // Wiping the groups and feeding the saved string back as a room property restores
            // Alpha with skin 4 and colour 994CCC, in the same group order.
            GroupManager.ClearAllGroups();
            Run("prop room SP_Groups " + data);
            Group g = GroupManager.Groups["Alpha"];
            Assert.Equal(4, g.SkinIndex);
            Assert.Equal("994CCCFF", ColorUtility.ToHtmlStringRGBA(g.Color));
            Assert.Equal(new[] { "Spectators", "Alpha" }, GroupManager.Groups.Keys);
        }

        [Fact]
        public void Membership_UngroupedAndSpectatorRules()
        {
            Room();
            // Player 2 points at a defined group, player 4 at Spectators, player 1 at the
            // undefined group Gone and player 3 at nothing. The last two both count as Ungrouped,
            // so BuildMemberLists has keys only for Alpha and Spectators.
            Run("prop room SP_Groups Spectators|808080FF|0;Alpha|E63333FF|0",
                "prop room SP_Group_2 Alpha", "prop room SP_Group_4 Spectators", "prop room SP_Group_1 Gone");
            Assert.Equal("Alpha", GroupManager.GetGroupOfPlayer(2));
            Assert.Equal("Ungrouped", GroupManager.GetGroupOfPlayer(1));
            Assert.Equal("Ungrouped", GroupManager.GetGroupOfPlayer(3));
            Assert.True(GroupManager.IsSpectator(4));
            Assert.False(GroupManager.IsSpectator(2));
            var lists = GroupManager.BuildMemberLists();
            Assert.Equal(new[] { 2 }, lists["Alpha"]);
            Assert.Equal(new[] { 4 }, lists["Spectators"]);
            Assert.Equal(2, lists.Count);
        }
    }
}
