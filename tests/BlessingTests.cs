/*
 * Tests for the mod's blessing and its Judgement Cut End scene, run through StandInGame and World.
 * Chat commands spawn monsters, and the mod's custom messages are fed in as if from a peer or the
 * server. The tests then check World's log, sounds and chat, the players' state and the messages
 * sent out. Each test starts from World.Fresh(). Timing is checked with World.WaitFor and game
 * time, so the asserted delays bound when the scene may kill and end.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CybeNia.Tests;

public class BlessingTests
{
    /// <summary>
    /// Request arrives at the server from a client; Start and Kill go from the server to clients,
    /// as the third and fourth tests show by their senders and receivers.
    /// </summary>
    const string Request = "CybeNia.JceRequest", Start = "CybeNia.JceStart", Kill = "CybeNia.JceKill";

    static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

    /// <summary>The bytes a peer sends with one of the mod's messages: (enemy id, player slot).</summary>
    static byte[] Msg(ulong id, int slot)
    {
        // An 8-byte ulong id followed by a 4-byte int slot makes 12 bytes, within the 16 reserved.
        // The third test compares the server's outgoing bytes against this layout, so the field
        // order and types must match what the mod writes.
        using var w = new FastBufferWriter(16, Allocator.Temp);
        w.WriteValueSafe(id);
        w.WriteValueSafe(slot);
        return w.ToArray();
    }

    /// <summary>The gift as the mod spawns it, a metre in front of the player.</summary>
    static GrabbableObject Gift(PlayerControllerB p)
    {
        // For a player at the origin facing +z, the gift lands at (0, 0.3, 1).
        GameObject go = Object.Instantiate(BiddyAssets.GiftPrefab, p.transform.position + p.transform.forward + Vector3.up * 0.3f, Quaternion.identity);
        go.GetComponent<NetworkObject>().Spawn();
        return go.GetComponent<GrabbableObject>();
    }

    static EnemyAI Mob(string chat, string name)
    {
        StandInGame.Chat(chat);
        // The `e &&` test skips destroyed entries. Last picks the newest living enemy with that
        // name, so a test that spawns two of a kind gets the second.
        return RoundManager.Instance.SpawnedEnemies.Last(e => e && e.enemyType.enemyName == name && !e.isEnemyDead);
    }

    /// <summary>
    /// Payloads are turned into hex strings so the sent messages compare by content; byte arrays
    /// inside the tuples would compare by reference.
    /// </summary>
    static string Show(string name, ulong client, byte[] data) => $"{name} to {client}: {System.Convert.ToHexString(data)}";

    /// <summary>
    /// Counts every log line that contains the text; the first test uses it to prove the blessing
    /// fired exactly once across two lurkers.
    /// </summary>
    static int Count(string part) => World.Log.Count(l => l.Contains(part));

    [Fact]
    public void TheGiftsBlessingSavesThePlayerFromTheLurkerAndBiddyCutsItDown()
    {
        PlayerControllerB me = World.Fresh();
        // Enter must succeed first; the gift and the grab below happen inside the level.
        Assert.True(StandInGame.Enter());
        Gift(me);
        Assert.IsType<PeaceOfferingItem>(StandInGame.Grab());
        Assert.True(World.Logged("blessing granted to Player #0"));
        Assert.True(BiddyBlessing.Has);

        EnemyAI lurker = Mob("/biddy mob lurker 4", "Lurker");
        Assert.True(World.WaitFor(() => World.Logged("blessing used"), 8f));
        // This is the moment the blessing fired, and the later checks are measured from it. The
        // lurker must still be alive at 7.7 s and dead by about 8.0 s, and the scene must be fully
        // gone by 10.2 s.
        float saved = Time.time;
        Assert.True(World.Logged($"blessing used: Player #0 saved from Lurker #{lurker.NetworkObjectId} (Mauling)"));
        Assert.False(me.isPlayerDead);
        // The saved player is left at Plugin.BlessingHealth, and the HUD must show the same
        // number, not the pre-hit value.
        Assert.Equal(Plugin.BlessingHealth.Value, me.health);
        Assert.Equal(me.health, HUDManager.Instance.shownHealth);
        Assert.False(BiddyBlessing.Has);
        Assert.True(JceScene.IsCutting(lurker));
        Assert.True(World.Logged($"JCE scene: Lurker #{lurker.NetworkObjectId} for Player #0 (local=True)"));
        // While the local player's scene runs, the gameplay camera is off, the HUD is hidden and
        // look input is locked; the block after the scene expects all three restored.
        Assert.False(me.gameplayCamera.enabled);
        Assert.True(HUDManager.Instance.hudHidden);
        Assert.True(me.disableLookInput);

        // The result of this wait is not asserted; it only moves time forward to 7.7 s past the
        // save.
        World.WaitFor(() => Time.time >= saved + 7.7f, 8f);
        Assert.False(lurker.isEnemyDead);
        Assert.True(World.WaitFor(() => lurker.isEnemyDead, 0.3f));
        Assert.True(World.Logged($"Judgement Cut End: Lurker #{lurker.NetworkObjectId} (canDie=True)"));
        Assert.False(me.isPlayerDead);

        World.WaitFor(() => Time.time >= saved + 10.2f, 3f);
        Assert.Null(Object.FindObjectOfType<JceScene>());
        Assert.False(JceScene.AnyRunning);
        Assert.True(World.Logged("JCE scene: camera back"));
        Assert.Contains(BiddyAssets.JceFinish.name, World.Sounds);
        Assert.True(me.gameplayCamera.enabled);
        Assert.False(HUDManager.Instance.hudHidden);
        Assert.False(me.disableLookInput || me.disableMoveInput);
        StandInGame.Chat("/biddy status");
        // The status chat line must show the restored health and that no blessing is held.
        Assert.Contains(World.Chat, c => c.StartsWith($"health {Plugin.BlessingHealth.Value}, blessing no"));

        // The blessing was spent once: after the protection the next lurker's blow kills.
        Assert.True(World.WaitFor(() => !BiddyBlessing.Invincible, 2f));
        Mob("/biddy mob lurker 3", "Lurker");
        Assert.True(World.WaitFor(() => me.isPlayerDead, 8f));
        // Only one "blessing used" line may exist, so the second lurker was not absorbed.
        Assert.Equal(1, Count("blessing used"));
    }

    [Fact]
    public void TheBlessingIsOnlyTheLocalPlayersAndEndsWithTheShipOrADeathNotFromAMonster()
    {
        PlayerControllerB me = World.Fresh();
        // Slot 1 is another player: picking up and dropping the gift must grant nothing to the
        // local player.
        PlayerControllerB mate = StartOfRound.Instance.allPlayerScripts[1];
        GrabbableObject gift = Gift(me);
        Assert.True(mate.GrabObject(gift));
        mate.DiscardHeldObject();
        Assert.False(BiddyBlessing.Has);
        Assert.False(World.Logged("blessing granted"));

        StandInGame.Chat("/biddy bless");
        Assert.True(BiddyBlessing.Has);
        // Leaving clears a blessing given by the chat command, logging the ship-left reason.
        StandInGame.Leave();
        Assert.False(BiddyBlessing.Has);
        Assert.True(World.Logged("blessing cleared (ship left)"));

        StandInGame.Land(1);
        StandInGame.Chat("/biddy bless");
        Assert.True(BiddyBlessing.Has);
        Landmine.SpawnExplosion(me.transform.position + Vector3.up, false, 3f, 4f);
        Assert.True(me.isPlayerDead);
        Assert.False(BiddyBlessing.Has);
        // FindIndex gives -1 when a line is missing, so `kept >= 0` checks it exists and `cleared
        // > kept` checks the order: the non-monster blast kept the blessing, then the death
        // cleared it.
        int kept = World.Log.FindIndex(l => l.Contains("lethal Blast not from a monster; blessing kept"));
        int cleared = World.Log.FindIndex(l => l.Contains("blessing cleared (died)"));
        Assert.True(kept >= 0 && cleared > kept, "kept, then cleared by the death");
        Assert.False(World.Logged("blessing used"));
    }

    [Fact]
    public void TheServerStartsOneSceneForEachRequestedMonsterAndRemovesThoseThatCannotDie()
    {
        World.Fresh();
        var sent = new List<(string name, ulong client, byte[] data)>();
        void OnSent(string n, ulong c, byte[] d) => sent.Add((n, c, d));
        // The handler and peer 1 are removed in finally, so later tests see neither, even after a
        // failed assertion.
        Messages.SentToPeer += OnSent;
        NetworkManager.Singleton.ConnectPeer(1);
        try
        {
            EnemyAI stomper = Mob("/biddy mob stomper 8", "Stomper");
            StandInGame.Turn(180f);
            EnemyAI drifter = Mob("/biddy mob drifter 8", "Drifter");
            ulong sid = stomper.NetworkObjectId, did = drifter.NetworkObjectId;

            // Client 1 asks for its player (slot 1), twice for the stomper: the second is dropped.
            foreach (ulong id in new[] { sid, did, sid }) Messages.ReceiveFromPeer(Request, 1, Msg(id, 1));
            // Three requests yield exactly two Start messages, in request order. Both go to client
            // 1 and carry the same (id, slot) payload as the request.
            Assert.Equal(new[] { Show(Start, 1, Msg(sid, 1)), Show(Start, 1, Msg(did, 1)) }, sent.Select(s => Show(s.name, s.client, s.data)));
            Assert.True(JceScene.IsCutting(stomper) && JceScene.IsCutting(drifter));
            // Slot 1 is not the local player, so the scene runs with local=False.
            Assert.True(World.Logged($"JCE scene: Stomper #{sid} for Player #1 (local=False)"));

            // `!stomper` uses Unity's destroyed-object check, while the C# reference can still be
            // read below for isEnemyDead.
            Assert.True(World.WaitFor(() => !stomper && !drifter, 8.2f));
            Assert.True(stomper.isEnemyDead, "the stomper is killed and destroyed");
            Assert.False(NetworkManager.Singleton.SpawnManager.SpawnedObjects.ContainsKey(sid));
            Assert.False(NetworkManager.Singleton.SpawnManager.SpawnedObjects.ContainsKey(did));
            // Both log canDie=False, yet both must be gone from SpawnedObjects; the scene removes
            // monsters that cannot die.
            Assert.True(World.Logged($"Judgement Cut End: Stomper #{sid} (canDie=False)"));
            Assert.True(World.Logged($"Judgement Cut End: Drifter #{did} (canDie=False)"));
            // One Kill per monster is sent to the requesting client.
            Assert.Equal(2, sent.Count(s => s.name == Kill && s.client == 1));
            Assert.True(World.WaitFor(() => !Object.FindObjectOfType<JceScene>(), 4f));
        }
        finally
        {
            NetworkManager.Singleton.DisconnectPeer(1);
            Messages.SentToPeer -= OnSent;
        }
    }

    [Fact]
    public void AStartMessageFromTheServerBeginsTheSceneOnAClient()
    {
        PlayerControllerB me = World.Fresh();
        EnemyAI stomper = Mob("/biddy mob stomper 8", "Stomper");
        ulong id = stomper.NetworkObjectId;

        // A Start for slot 1 on this client freezes the stomper but leaves the local camera on,
        // since slot 0 is the local player.
        Messages.ReceiveFromPeer(Start, NetworkManager.ServerClientId, Msg(id, 1));
        Assert.True(JceScene.IsCutting(stomper));
        Assert.True(World.Logged($"JCE scene: Stomper #{id} for Player #1 (local=False)"));
        Assert.True(me.gameplayCamera.enabled);
        Assert.False(stomper.enabled);

        // After the Kill from the server, the scene must end within 12 s and give the stomper
        // back. The client must never log the cut itself.
        Messages.ReceiveFromPeer(Kill, NetworkManager.ServerClientId, Msg(id, 0));
        Assert.True(World.WaitFor(() => !Object.FindObjectOfType<JceScene>(), 12f));
        Assert.True(stomper.enabled, "unfrozen after the kill");
        Assert.False(World.Logged("Judgement Cut End"));
    }

    [Fact]
    public void AMonsterThatOutlivesItsScenesIsGivenBackWithItsHitboxPathAndSpeed()
    {
        World.Fresh();
        EnemyAI stomper = Mob("/biddy mob stomper 8", "Stomper");
        ulong id = stomper.NetworkObjectId;
        // The hitbox and the animator speed are read before any scene, so the final asserts
        // compare against the untouched values.
        Collider hitbox = stomper.GetComponentInChildren<EnemyAICollisionDetect>().GetComponent<Collider>();
        float speed = stomper.creatureAnimator.speed;
        StandInGame.Wait(0.1f); // walking

        // No kill reaches this client. The scene is over but still holds the stomper when the next one starts.
        Messages.ReceiveFromPeer(Start, NetworkManager.ServerClientId, Msg(id, 1));
        // The first scene stops cutting within 10 s but still holds the stomper frozen: hitbox and
        // AI off, agent stopped.
        Assert.True(World.WaitFor(() => !JceScene.IsCutting(stomper), 10f));
        Assert.False(hitbox.enabled || stomper.enabled);
        Assert.True(stomper.agent.isStopped);
        // The second Start arrives while the first scene object still exists and the stomper is
        // already frozen.
        Messages.ReceiveFromPeer(Start, NetworkManager.ServerClientId, Msg(id, 1));
        Assert.True(JceScene.IsCutting(stomper));

        Assert.True(World.WaitFor(() => !Object.FindObjectOfType<JceScene>(), 14f));
        // Once every scene object is gone, the stomper must be back to its pre-scene state. This
        // holds even though the second scene began on an already frozen monster.
        Assert.True(stomper.enabled && hitbox.enabled);
        Assert.False(stomper.agent.isStopped);
        Assert.Equal(speed, stomper.creatureAnimator.speed);
    }
}
