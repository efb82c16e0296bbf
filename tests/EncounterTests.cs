using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CybeNia.Tests;

public class EncounterTests
{
    /// <summary>In through the main entrance (facing east), `/biddy spawn`: he stands 7 m behind, in the hall, and
    /// his Start has run. He stays where he is for at least a second, till his search picks a point.</summary>
    static BiddyAI Spawn()
    {
        if (!World.Me.isInsideFactory) Assert.True(StandInGame.Enter());
        StandInGame.Chat("/biddy spawn");
        StandInGame.Wait(0.02f);
        return BiddyAI.Active.Last();
    }

    /// <summary>Slot 1 as a second player standing at the point, facing east (put back by Restore).</summary>
    static PlayerControllerB Second(Vector3 at, bool inside)
    {
        PlayerControllerB p = StartOfRound.Instance.allPlayerScripts[1];
        p.isPlayerControlled = true;
        p.isInsideFactory = inside;
        p.TeleportPlayer(at);
        p.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        return p;
    }

    static void Restore(PlayerControllerB p)
    {
        p.isPlayerControlled = p.isInsideFactory = false;
        p.health = 100;
        p.TeleportPlayer(new Vector3(3f, -400f, 0f));
        p.transform.rotation = Quaternion.identity;
    }

    [Fact]
    public void SpottedInsideBiddyStaresVanishesLeavesHisGiftAndTheCutsceneGivesThePlayerBack()
    {
        PlayerControllerB me = World.Fresh();
        BiddyAI biddy = Spawn();
        Assert.Contains("spawned CybeNia 7 m behind you", World.Chat);
        Assert.True(StandInGame.Turn(180f));

        Assert.True(World.WaitFor(() => BiddyCutscene.Active, 3f));
        Assert.Equal(BiddyAI.SeenBase, biddy.currentBehaviourStateIndex);
        Assert.Contains("Biddy_Seen", World.Sounds);
        Assert.True(me.disableMoveInput && me.disableLookInput && HUDManager.Instance.hudHidden && !me.gameplayCamera.enabled);
        Assert.False(me.localVisor.gameObject.activeSelf);
        Assert.False(StandInGame.Turn(90f));

        Assert.True(World.WaitFor(() => !BiddyCutscene.Active, 12f));
        string[] lines = { "spotted by Player #0", "seen by Player #0", "cutscene: start", "peace offering left at", "despawned", "cutscene: end" };
        int[] at = lines.Select(l => World.Log.FindIndex(x => x.Contains(l))).ToArray();
        Assert.True(at[0] >= 0 && at.Zip(at.Skip(1), (a, b) => a < b).All(x => x), string.Join("\n", World.Log));
        Assert.True(World.Sounds.IndexOf("EasterEggPop") > World.Sounds.IndexOf("Biddy_Seen"));
        Assert.False(biddy);
        Assert.Empty(BiddyAI.Active);

        GrabbableObject gift = Object.FindObjectsOfType<GrabbableObject>().Single(g => g.itemProperties == BiddyAssets.GiftItem);
        Assert.True(gift.isInFactory);
        Assert.Equal(50, gift.scrapValue);
        Assert.Equal("Value: $50", gift.GetComponentInChildren<ScanNodeProperties>().subText);

        Assert.True(me.gameplayCamera.enabled && !me.disableMoveInput && !me.disableLookInput && !HUDManager.Instance.hudHidden);
        Assert.True(me.localVisor.gameObject.activeSelf);
        Assert.All(me.GetComponentsInChildren<Renderer>(), r => Assert.True(r.enabled));
        Assert.Empty(Object.FindObjectsOfType<BiddyCutscene>());
        Assert.True(StandInGame.Turn(90f));
    }

    [Fact]
    public void TheSceneGoesToTheSpottersSlotOnlyFromBiddysSideOfTheDoorAndToWhoeverHasEyeContactIfHeLeft()
    {
        PlayerControllerB me = World.Fresh();
        Plugin.SpotDelay.Value = 0.5f;
        BiddyAI first = Spawn();
        PlayerControllerB other = Second(first.transform.position + Vector3.left * 6f, inside: false);
        try
        {
            // In the hall and looking right at him, but on the other side of the door as the game counts it.
            StandInGame.Wait(0.6f);
            Assert.False(World.Logged("spotted by"));

            other.isInsideFactory = true;
            Assert.True(World.WaitFor(() => BiddyAI.IsSeenState(first.currentBehaviourStateIndex), 1f));
            Assert.True(World.Logged("spotted by Player #1") && World.Logged("seen by Player #1"));
            Assert.Equal(BiddyAI.SeenBase + 1, first.currentBehaviourStateIndex);
            Assert.Same(other, first.Spotter);
            Assert.False(BiddyCutscene.Active); // the scene plays on the spotter's own machine

            // A second Biddy at the same spot: slot 1 spots him too, then leaves while the local player turns to him.
            World.Log.Clear();
            BiddyAI second = Spawn();
            Assert.True(World.WaitFor(() => World.Logged("spotted by Player #1"), 0.3f));
            other.isPlayerControlled = false;
            Assert.True(StandInGame.Turn(180f));
            Assert.True(World.WaitFor(() => BiddyAI.IsSeenState(second.currentBehaviourStateIndex), 1f));
            Assert.Equal(BiddyAI.SeenBase, second.currentBehaviourStateIndex);
            Assert.Same(me, second.Spotter);
            Assert.True(World.Logged("seen by Player #0") && BiddyCutscene.Active);
            Assert.True(World.WaitFor(() => !BiddyCutscene.Active && BiddyAI.Active.Count == 0, 12f));
        }
        finally { Restore(other); }
    }

    [Fact]
    public void TheCutsceneSparesTheLocalPlayerAloneFromDamageAndDeath()
    {
        PlayerControllerB me = World.Fresh();
        Plugin.SpotDelay.Value = 0f;
        Spawn();
        PlayerControllerB other = Second(me.transform.position, inside: true);
        try
        {
            StandInGame.Turn(180f);
            Assert.True(World.WaitFor(() => BiddyCutscene.Active, 1f));
            me.DamagePlayer(60);
            me.KillPlayer(Vector3.zero);
            other.DamagePlayer(60);
            Assert.Equal(100, me.health);
            Assert.False(me.isPlayerDead);
            Assert.Equal(40, other.health);

            Assert.True(World.WaitFor(() => !BiddyCutscene.Active, 12f));
            me.DamagePlayer(60);
            Assert.Equal(40, me.health);
        }
        finally { Restore(other); }
    }

    [Fact]
    public void AFootstepSoundsWhereTheWalkCycleWrapsPastItsFirstStepFrameAndOnlyThere()
    {
        World.Fresh();
        BiddyAI biddy = Spawn();
        MethodInfo footsteps = typeof(BiddyAI).GetMethod("Footsteps", BindingFlags.Instance | BindingFlags.NonPublic);
        int Steps(float normalizedTime)
        {
            World.Sounds.Clear();
            footsteps.Invoke(biddy, new object[] { normalizedTime });
            return World.Sounds.Count(s => s.StartsWith("Step_"));
        }
        Steps(0.95f);                   // frame 114 of 120: past the last step frame (105)
        Assert.Equal(1, Steps(1.02f));  // wraps to frame 2.4, over step frame 1
        Assert.Equal(1, Steps(1.95f));  // on to 114 over seven step frames: one step an update
        Assert.Equal(0, Steps(2.005f)); // wraps to frame 0.6, short of step frame 1
    }
}
