/*
 * Checks the Biddy plushie scrap item: spawning it from chat, its value and scan text, squeezing
 * it so a squeak plays that monsters in range hear, the squeeze cooldown and the configured value
 * range. Stomper places the outside monster of that name at a chosen point, so hearing can be
 * tested at known distances. Dropped collects the plushies that are not in the facility. Every
 * held plushie is discarded in finally, so later tests start empty-handed.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CybeNia.Tests;

public class PlushieTests
{
    static WandererAI Stomper(Vector3 at)
    {
        EnemyType type = StartOfRound.Instance.currentLevel.OutsideEnemies.Select(e => e.enemyType).First(t => t.enemyName == "Stomper");
        // SpawnEnemyGameObject gives back a network reference; TryGet resolves it to the spawned
        // object, whose WandererAI is returned.
        RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, type).TryGet(out var net);
        return net.GetComponent<WandererAI>();
    }

    /// <summary>Spawned outside by the chat command; the ones on the ground, newest last.</summary>
    static BiddyPlushie[] Dropped() => Object.FindObjectsOfType<BiddyPlushie>().Where(p => !p.isInFactory).ToArray();

    [Fact]
    public void SpawnedGrabbedAndSqueezedItSqueaksAndAMonsterInRangeHearsIt()
    {
        var me = World.Fresh();
        // Placed 12 m and 30 m away along z: one inside the squeak's 20 m reach and one outside
        // it.
        WandererAI near = Stomper(me.transform.position + new Vector3(0f, 0f, -12f));
        WandererAI far = Stomper(me.transform.position + new Vector3(0f, 0f, -30f));
        StandInGame.Chat("/biddy plushie");
        // The 0.6 s wait gives the dropped plushie time to appear before Grab.
        StandInGame.Wait(0.6f);
        Assert.Contains("dropped a Biddy plushie in front of you", World.Chat);
        var plushie = Assert.IsType<BiddyPlushie>(StandInGame.Grab());
        try
        {
            int value = plushie.scrapValue;
            Assert.InRange(value, 20, 40);
            Assert.True(World.Logged($"worth {value}"));
            Assert.Contains(StandInGame.Scan(), l => l.StartsWith($"Biddy plushie: Value: ${value} ("));

            Assert.True(StandInGame.Use());
            Assert.True(plushie.squeak.isPlaying);
            Assert.Same(BiddyAssets.PlushieSqueeze, plushie.squeak.clip);
            Assert.InRange(plushie.squeak.pitch, 0.97f, 1.03f);
            Assert.Equal(new[] { "Plushie_Squeeze" }, World.Sounds.Where(s => s.StartsWith("Plushie")));
            // The near monster's heard time must equal the current frame's time, and the point it
            // heard must be the plushie's position. The player's loud-noise timer must reset to 0.
            Assert.Equal(Time.time, near.lastHeardNoiseTime);
            Assert.True(Vector3.Distance(near.lastHeardNoise, plushie.transform.position) < 0.01f);
            Assert.Equal(0f, me.timeSinceMakingLoudNoise);
            Assert.True(far.lastHeardNoiseTime < 0f, "a monster 30 m off is outside the squeak's 20 m");
        }
        finally { me.DiscardHeldObject(); }
    }

    [Fact]
    public void SqueezesLessThanFourTenthsOfASecondApartAreIgnored()
    {
        var me = World.Fresh();
        StandInGame.Chat("/biddy plushie");
        StandInGame.Wait(0.6f);
        var plushie = Assert.IsType<BiddyPlushie>(StandInGame.Grab());
        try
        {
            // Worked timing: the second press, at 0.3 s, is ignored; the third, at 0.45 s, is past
            // 0.4 s and squeaks.
            int Squeaks() => World.Sounds.Count(s => s == "Plushie_Squeeze");
            StandInGame.Use();
            StandInGame.Wait(0.3f);
            StandInGame.Use();
            Assert.Equal(1, Squeaks());
            StandInGame.Wait(0.15f);   // 0.45 s after the first
            StandInGame.Use();
            Assert.Equal(2, Squeaks());
            Assert.True(plushie.squeak.isPlaying);
        }
        finally { me.DiscardHeldObject(); }
    }

    [Fact]
    public void TheValueStaysInTheConfiguredRangeAndAReversedRangeGivesTheMinimum()
    {
        World.Fresh();
        // With bounds of 20 and 21, thirty spawns must show both values and nothing outside them.
        Plugin.PlushieMinValue.Value = 20;
        Plugin.PlushieMaxValue.Value = 21;
        for (int i = 0; i < 30; i++) StandInGame.Chat("/biddy plushie");
        int[] values = Dropped().Select(p => p.scrapValue).ToArray();
        Assert.Equal(30, values.Length);
        Assert.Equal(new[] { 20, 21 }, values.Distinct().OrderBy(v => v));   // both ends, nothing else

        foreach (var p in Dropped()) Object.Destroy(p.gameObject);
        StandInGame.Wait(0.1f);
        // With reversed bounds, the minimum of 30 is above the maximum of 10, and every plushie
        // must be worth 30. The scan subtext and ten log lines must agree.
        Plugin.PlushieMinValue.Value = 30;
        Plugin.PlushieMaxValue.Value = 10;
        for (int i = 0; i < 10; i++) StandInGame.Chat("/biddy plushie");
        Assert.All(Dropped(), p => Assert.Equal(30, p.scrapValue));
        Assert.All(Dropped(), p => Assert.Equal("Value: $30", p.GetComponentInChildren<ScanNodeProperties>().subText));
        Assert.Equal(10, World.Log.Count(l => l.EndsWith("worth 30")));
    }
}
