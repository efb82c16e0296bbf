/*
 * Tests for the company cameo. The chat command "/biddy cameo" places a CameoPuppet where no
 * player can see it. A player turning to it, or a peer's CameoSpotted message, marks it caught. It
 * then says one Cameo_VO line and disappears. The helpers read the current puppet and the voice
 * lines from World.Sounds.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CybeNia.Tests;

public class CameoTests
{
    /// <summary>
    /// FindObjectOfType gives null once the puppet is destroyed, which the tests use to detect that
    /// he vanished.
    /// </summary>
    static CameoPuppet Puppet => Object.FindObjectOfType<CameoPuppet>();
    static string[] Lines => World.Sounds.Where(s => s.StartsWith("Cameo_VO")).ToArray();

    /// <summary>A peer's word that the player in the slot caught him, with the line to say.</summary>
    static void SpottedFromPeer(int slot, int line)
    {
        // Two ints, the slot then the line index, fill the 8 bytes reserved. The message is
        // received as if sent by client 1.
        var w = new FastBufferWriter(8, Allocator.Temp);
        w.WriteValueSafe(slot);
        w.WriteValueSafe(line);
        NetworkManager.Singleton.CustomMessagingManager.ReceiveFromPeer("CybeNia.CameoSpotted", 1, w.ToArray());
    }

    [Fact]
    public void AtTheCompanyBiddyTurnsUpOutOfSightIsCaughtWhenThePlayerTurnsToHimAndVanishesAfterHisLine()
    {
        PlayerControllerB me = World.Fresh(3);
        StandInGame.Chat("/biddy cameo");
        Assert.Contains("he's by the counter somewhere...", World.Chat);
        Assert.True(World.Logged("company cameo: Biddy at the counter"));
        CameoPuppet biddy = Puppet;
        Vector3 at = biddy.transform.position;
        // The chosen spot must be at least 5 m from the player and out of the player's sight
        // before anyone looks.
        Assert.True(Vector3.Distance(me.transform.position, at) >= 5f);
        Assert.False(me.HasLineOfSightToPosition(at + Vector3.up * 0.9f * Plugin.ModelScale.Value, 70f, 40));

        StandInGame.Wait(2f);
        Assert.False(biddy.caught);
        Assert.True(StandInGame.Look(at.x, at.z));
        Assert.True(World.WaitFor(() => biddy.caught, 0.5f));
        Assert.True(World.Logged("company cameo: caught by Player #0"));
        string line = Assert.Single(Lines);
        Assert.True(World.WaitFor(() => !biddy, 4f));
        // The pop sound must come after the voice line in World.Sounds.
        Assert.True(World.Sounds.IndexOf("EasterEggPop") > World.Sounds.IndexOf(line));
        Assert.Null(Puppet);
    }

    [Fact]
    public void HeDoesNotTurnUpWhileEverySpotByTheCounterIsInAPlayersSight()
    {
        World.Fresh(3);
        // A second player behind the counter, looking out over every spot toward the ship.
        PlayerControllerB clerk = StartOfRound.Instance.allPlayerScripts[1];
        Vector3 desk = Object.FindObjectOfType<DepositItemsDesk>().transform.position;
        clerk.isPlayerControlled = true;
        clerk.TeleportPlayer(desk + Vector3.forward * 2f);
        // A yaw of 180 degrees faces the clerk along -z. Turning back to identity at the later
        // step frees a spot, so the second command succeeds.
        clerk.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        try
        {
            StandInGame.Chat("/biddy cameo");
            Assert.Contains("couldn't find a spot nobody's looking at; look away and try again", World.Chat);
            Assert.Null(Puppet);
            Assert.False(World.Logged("company cameo: Biddy"));

            clerk.transform.rotation = Quaternion.identity;
            StandInGame.Chat("/biddy cameo");
            Assert.NotNull(Puppet);
        }
        finally
        {
            // The clerk's setup is undone and any puppet removed even if an assertion failed.
            clerk.isPlayerControlled = false;
            clerk.TeleportPlayer(new Vector3(3f, -400f, 0f));
            clerk.transform.rotation = Quaternion.identity;
            if (Puppet) Object.Destroy(Puppet.gameObject);
            StandInGame.Wait(0.02f);
        }
    }

    [Fact]
    public void OnlyTheFirstSpottingCountsAndALineIndexPastTheLoadedClipsWraps()
    {
        World.Fresh(3);
        StandInGame.Chat("/biddy cameo");
        CameoPuppet biddy = Puppet;
        Assert.Equal(5, BiddyCameo.Lines.Length);

        // A peer's spotting alone marks him caught and plays the wrapped line.
        SpottedFromPeer(0, 7);
        Assert.True(biddy.caught);
        Assert.Equal(new[] { "Cameo_VO3" }, Lines);   // 7 of five: the third, 1.9 s

        StandInGame.Wait(1f);
        // This later spotting and the player's look must change nothing: the puppet still leaves
        // on the first line's timing. Neither path logs a catch by a player.
        SpottedFromPeer(1, 0);                         // a later spotting with a longer line
        Assert.True(StandInGame.Look(biddy.transform.position.x, biddy.transform.position.z));
        Assert.True(World.WaitFor(() => !biddy, 1.5f)); // still gone 0.5 s after the first line
        Assert.Equal(new[] { "Cameo_VO3" }, Lines);
        Assert.False(World.Logged("caught by"));
    }
}
