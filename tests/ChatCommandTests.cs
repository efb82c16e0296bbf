/*
 * Drives the chat command handler end to end: each test resets the world, types a line through
 * StandInGame.Chat and checks both the replies in World.Chat and the monsters left living in
 * RoundManager. Say counts the chat lines before typing so it returns only the new replies. Living
 * keeps only enemies that still exist and are not dead. The tests cover spawning and clearing, the
 * debug-commands switch, refusals by role and location, how monster names are matched, and the
 * hurt and heal amounts.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace CybeNia.Tests;

public class ChatCommandTests
{
    /// <summary>
    /// A destroyed enemy compares false through Unity's overloaded bool, so `e &amp;&amp;` drops
    /// entries whose object is gone while the list still holds them.
    /// </summary>
    static EnemyAI[] Living() => RoundManager.Instance.SpawnedEnemies.Where(e => e && !e.isEnemyDead).ToArray();

    /// <summary>Types the line and gives the replies it got in chat.</summary>
    static string[] Say(string line)
    {
        // Replies are whatever is appended after this index, so lines from earlier steps of the
        // same test are skipped.
        int from = World.Chat.Count;
        StandInGame.Chat(line);
        return World.Chat.Skip(from).ToArray();
    }

    [Fact]
    public void ATypedMobCommandSpawnsThatMonsterOutOfChatAndClearRemovesIt()
    {
        var me = World.Fresh();
        Assert.Empty(Living());
        Assert.Equal(new[] { "spawned Old Stomper 8 m in front of you" }, Say("/biddy mob stomper"));
        EnemyAI stomper = Assert.Single(Living());
        Assert.Equal("Stomper", stomper.enemyType.enemyName);
        // toMe points from the monster to the player; with an 8 m placement its length must be 8,
        // give or take half a metre.
        Vector3 toMe = me.transform.position - stomper.transform.position;
        Assert.InRange(toMe.magnitude, 7.5f, 8.5f);
        // The monster must sit along the player's forward within one degree, and its own forward
        // must point back at the player.
        Assert.True(Vector3.Angle(me.transform.forward, -toMe) < 1f, "in front of the player");
        Assert.True(Vector3.Angle(stomper.transform.forward, toMe) < 1f, "facing the player");

        Assert.Equal(new[] { "removed 1 monsters" }, Say("/biddy clear"));
        // The short wait comes before the object is checked with Unity's destroyed-object
        // comparison.
        StandInGame.Wait(0.1f);
        Assert.False(stomper);
        Assert.Empty(Living());
        // No line starting with the player's name shows the command was consumed and never posted
        // as ordinary chat, and the input field must be left empty.
        Assert.DoesNotContain(World.Chat, l => l.StartsWith(me.playerUsername + ":"));
        Assert.Equal("", HUDManager.Instance.chatTextField.text);
    }

    [Fact]
    public void WithDebugCommandsOffTheTextGoesToChat()
    {
        var me = World.Fresh();
        // The setting is restored in finally, so a failed assertion does not leave commands
        // disabled for later tests.
        Plugin.DebugCommands.Value = false;
        try { Assert.Equal(new[] { me.playerUsername + ": /biddy mob stomper" }, Say("/biddy mob stomper")); }
        finally { Plugin.DebugCommands.Value = true; }
        Assert.Empty(Living());
        Assert.False(World.Logged("chat command:"));
    }

    [Fact]
    public void SpawningAndTheHostsCommandsAreRefusedOnAClientInOrbitOrOnTheWrongSide()
    {
        var me = World.Fresh();
        NetworkManager net = NetworkManager.Singleton;
        // Restarting the network manager as a client makes the host-only commands refuse; finally
        // restarts it as host, so the rest of the test runs with server rights.
        net.Shutdown();
        net.StartClient();
        try
        {
            Assert.Equal(new[] { "only the host can spawn monsters" }, Say("/biddy spawn"));
            Assert.Equal(new[] { "only the host can spawn monsters" }, Say("/biddy plushie"));
            Assert.Equal(new[] { "only the host can clear monsters" }, Say("/biddy clear"));
            Assert.Equal(new[] { "only the host can call a drive-by" }, Say("/biddy driveby"));
            Assert.Equal(new[] { "only the host can call the cameo" }, Say("/biddy cameo"));
        }
        finally
        {
            net.Shutdown();
            net.StartHost();
        }
        Assert.True(net.IsServer);
        Assert.Empty(Living());
        Assert.False(DriveByRun.Running);

        // Back on the host, the side check is tested both ways: an inside monster is refused while
        // outside, and after Enter an outside monster is refused.
        Assert.Equal(new[] { "Lurker only lives inside the facility; go there first" }, Say("/biddy mob lurker"));
        Assert.True(StandInGame.Enter());
        Assert.Equal(new[] { "Old Stomper only lives outside; go there first" }, Say("/biddy mob stomper"));
        Assert.Empty(Living());

        // After leaving the moon, spawn, mob and drive-by all answer with the landing message;
        // Land(1) puts the world back on a moon at the end.
        StandInGame.Leave();
        Assert.Equal(new[] { "land on a moon first" }, Say("/biddy spawn"));
        Assert.Equal(new[] { "land on a moon first" }, Say("/biddy mob stomper"));
        Assert.Equal(new[] { "land on a moon first" }, Say("/biddy driveby"));
        Assert.Empty(Living());
        Assert.DoesNotContain(World.Chat, l => l.StartsWith(me.playerUsername + ":"));
        StandInGame.Land(1);
    }

    [Fact]
    public void MonsterNamesMatchExactlyFirstThenByPartWithoutSpaces()
    {
        World.Fresh();
        SelectableLevel vale = StartOfRound.Instance.currentLevel;
        // The decoy reuses the first daytime enemy's prefab, so spawning it produces that monster,
        // which reports its own enemyName.
        EnemyType drifter = vale.DaytimeEnemies[0].enemyType;
        // listed before the real Stomper and containing its name, but a Sky Drifter when spawned
        var decoy = ScriptableObject.CreateInstance<EnemyType>();
        decoy.enemyName = "Stomperling";
        decoy.enemyPrefab = drifter.enemyPrefab;
        decoy.isOutsideEnemy = true;
        var entry = new SpawnableEnemyWithRarity { enemyType = decoy, rarity = 0 };
        // Inserted at index 0, so a matcher scanning the list in order meets it before the real
        // Stomper; it is removed again in finally.
        vale.Enemies.Insert(0, entry);
        try
        {
            // Worked order: "STOMPER" matches the real one exactly, ignoring case. "stomp" is only
            // a part, and the decoy is listed first, so it gives a Sky Drifter. "oldstomper"
            // matches the display name with its spaces removed.
            Assert.Equal(new[] { "spawned Old Stomper 8 m in front of you" }, Say("/biddy mob STOMPER"));
            Assert.Equal(new[] { "spawned Sky Drifter 8 m in front of you" }, Say("/biddy mob stomp"));
            Assert.Equal(new[] { "spawned Old Stomper 8 m in front of you" }, Say("/biddy mob oldstomper"));
            Assert.Equal(new[] { "spawned Sky Drifter 8 m in front of you" }, Say("/biddy mob sky drifter"));   // "drifter": no distance, the default
            Assert.Equal(new[] { "no monster called 'skyx' (try /biddy mobs)" }, Say("/biddy mob skyx"));
        }
        finally { vale.Enemies.Remove(entry); }
        // The four successful spawns are checked in order by enemyName; the decoy's spawn reports
        // Drifter.
        Assert.Equal(new[] { "Stomper", "Drifter", "Stomper", "Drifter" }, Living().Select(e => e.enemyType.enemyName));
    }

    [Fact]
    public void HurtClampsItsAmountRefusesALethalOneAndFallsBackToItsDefault()
    {
        var me = World.Fresh();
        // Worked numbers: from 100, hurt 150 is clamped so that 1 health is left. From 1, the
        // default of 85 and a 0 raised to 1 are both refused, since either would bring health to
        // 0.
        Assert.Equal(new[] { "health now 1" }, Say("/biddy hurt 150"));
        Assert.Equal(new[] { "hurt 85 would kill you (health 1)" }, Say("/biddy hurt"));
        Assert.Equal(new[] { "hurt 1 would kill you (health 1)" }, Say("/biddy hurt 0"));
        Assert.Equal(1, me.health);
        Assert.False(me.isPlayerDead);

        Assert.Equal(new[] { "healed to 100" }, Say("/biddy heal"));
        Assert.False(me.criticallyInjured || me.bleedingHeavily);
        // After healing to 100, a non-numeric amount falls back to the default 85, which leaves
        // 15; the HUD shows the same number.
        Assert.Equal(new[] { "health now 15" }, Say("/biddy hurt lots"));
        Assert.Equal(15, HUDManager.Instance.shownHealth);
    }
}
