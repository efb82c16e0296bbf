/*
 * Gives the local player a one-use save from a lethal monster attack, followed by a synchronized
 * scene that ends in that monster's death. A Harmony prefix on KillPlayer calls TrySave, which
 * finds the enemy types on the call stack and picks the matching spawned enemy. TrySave then
 * restores the player, starts the scene locally and passes the request to the server. The server
 * marks each enemy busy in serverBusy and tells clients to start the scene. After 7.82 seconds it
 * broadcasts the kill and removes the enemy by the strongest means its type allows. Messages carry
 * the enemy's network object id and the player's slot, and OnRoundAwake must run each round to
 * register the handlers and reset state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CybeNia
{
    internal static class BiddyBlessing
    {
        /// <summary>
        /// Invincible stays true until this Time.time; ProtectFor only ever pushes it later.
        /// </summary>
        private static float invincibleUntil;
        private const string MsgRequest = "CybeNia.JceRequest";
        private const string MsgStart = "CybeNia.JceStart";
        private const string MsgKill = "CybeNia.JceKill";
        /// <summary>
        /// Tracks only this peer's own player, because Grant refuses anyone else.
        /// </summary>
        internal static bool Has { get; private set; }

        internal static bool Invincible => Time.time < invincibleUntil;

        private static PlayerControllerB Local => GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;

        internal static void Grant(PlayerControllerB p)
        {
            if (!Plugin.Blessing.Value || p == null || p != Local || p.isPlayerDead) return;
            Has = true;
            Plugin.Log.LogInfo("blessing granted to " + p.playerUsername);
        }

        internal static void Clear(string why)
        {
            if (!Has) return;
            Has = false;
            Plugin.Log.LogInfo("blessing cleared (" + why + ")");
        }

        internal static void ProtectFor(float seconds) => invincibleUntil = Mathf.Max(invincibleUntil, Time.time + seconds);

        internal static void OnRoundAwake()
        {
            // Each round starts with no blessing and no enemy still marked busy from the last
            // round.
            Clear("new round");
            serverBusy.Clear();

            CustomMessagingManager cmm = NetworkManager.Singleton ? NetworkManager.Singleton.CustomMessagingManager : null;
            if (cmm == null)
            {
                Plugin.Log.LogError("no CustomMessagingManager; Biddy's blessing can't sync");
                return;
            }
            cmm.RegisterNamedMessageHandler(MsgRequest, (sender, r) =>
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out int slot);
                ServerStart(id, slot);
            });
            cmm.RegisterNamedMessageHandler(MsgStart, (sender, r) =>
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out int slot);
                OnStart(id, slot);
            });
            cmm.RegisterNamedMessageHandler(MsgKill, (sender, r) =>
            {
                r.ReadValueSafe(out ulong id);
                JceScene.OnKill(FindEnemy(id));
            });
        }

        /// <summary>Owner-only, called before the lethal flag is sent. One enemy touches you,
        /// hits you, pounces. Traps, falls, the company fist, being crushed: no change.</summary>
        internal static bool TrySave(PlayerControllerB p, CauseOfDeath cause)
        {
            // Returning false lets the original KillPlayer run and keeps the blessing unspent.
            if (!Has || !Plugin.Blessing.Value || p != Local) return false;

            EnemyAI enemy = FindAttacker(p);
            if (enemy == null)
            {
                Plugin.Log.LogInfo($"lethal {cause} not from a monster; blessing kept");
                return false;
            }
            Has = false;
            Plugin.Log.LogInfo($"blessing used: {p.playerUsername} saved from {enemy.enemyType.enemyName} #{enemy.NetworkObjectId} ({cause})");

            // Waits one frame before stopping the enemy's coroutines, so this happens after the
            // current call into KillPlayer has returned.
            StartOfRound.Instance.StartCoroutine(ReleaseNextFrame(enemy, p));

            // Frees the player from the enemy's hold now; ReleaseNextFrame clears the same three
            // fields again after stopping the enemy.
            p.enemyWaitingForBodyRagdoll = null;
            p.inSpecialInteractAnimation = false;
            p.inAnimationWithEnemy = null;
            p.snapToServerPosition = false;
            p.health = Plugin.BlessingHealth.Value;
            // Health of 10 or more lifts the critical state, so a BlessingHealth of 5 would leave
            // it in place.
            if (p.health >= 10 && p.criticallyInjured) p.MakeCriticallyInjured(false);
            HUDManager.Instance.UpdateHealthUI(p.health, false);
            // fresh player: make sure the hurt vignette the old player had cannot be showing
            HUDManager.Instance.SetCracksOnVisor(p.health);
            // Protection lasts 11.72 s, 3.9 s longer than the server's 7.82-second wait before the
            // kill.
            ProtectFor(11.72f);

            int slot = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p);

            // start your own, now, so the one that killed you is already on screen
            JceScene.Begin(enemy, p);

            // A host starts the scene directly, while a client asks the server, whose MsgStart
            // also goes back to the requesting client.
            if (NetworkManager.Singleton.IsServer) ServerStart(enemy.NetworkObjectId, slot);
            else Send(MsgRequest, NetworkManager.ServerClientId, enemy.NetworkObjectId, slot);
            return true;
        }

        private static IEnumerator ReleaseNextFrame(EnemyAI enemy, PlayerControllerB p)
        {
            yield return null;
            if (!enemy) yield break;
            enemy.StopAllCoroutines();
            if (enemy.inSpecialAnimationWithPlayer == p) enemy.CancelSpecialAnimationWithPlayer();
            p.inSpecialInteractAnimation = false;
            p.inAnimationWithEnemy = null;
            p.snapToServerPosition = false;
        }

        private static EnemyAI FindAttacker(PlayerControllerB p)
        {
            HashSet<Type> types = new HashSet<Type>();
            // Skips this method's own frame and treats a null frame array as empty.
            foreach (System.Diagnostics.StackFrame f in new System.Diagnostics.StackTrace(1, false).GetFrames() ?? Array.Empty<System.Diagnostics.StackFrame>())
            {
                Type t = f.GetMethod()?.DeclaringType;
                while (t != null && !typeof(EnemyAI).IsAssignableFrom(t) && t.IsNested) t = t.DeclaringType;
                // Excludes the EnemyAI base and BiddyAI, so only other concrete enemy types count.
                if (t != null && typeof(EnemyAI).IsAssignableFrom(t) && t != typeof(EnemyAI) && t != typeof(BiddyAI)) types.Add(t);
            }
            if (types.Count == 0) return null;

            // Score 0 beats 1, which beats 2, and ties go to the nearer enemy. A score-2 enemy at
            // 35 m is dropped, so the result can be null, and enemies already being cut are
            // skipped.
            Vector3 pp = p.transform.position;
            // their own animation on them first, then anyone on them, then whoever of their
            // kind is standing nearest (ray into a moving wall can land on the wrong copy)
            return RoundManager.Instance.SpawnedEnemies
                .Where(e => e && !e.isEnemyDead && types.Any(t => t.IsInstanceOfType(e)) && !JceScene.IsCutting(e))
                .Select(e => (e, score: e.inSpecialAnimationWithPlayer == p ? 0 : e.targetPlayer == p ? 1 : 2,
                              d: Vector3.Distance(e.transform.position, pp)))
                .Where(x => x.score < 2 || x.d < 30f)
                .OrderBy(x => x.score).ThenBy(x => x.d).Select(x => x.e).FirstOrDefault();
        }

        /// <summary>
        /// Holds the enemy ids with a scene under way on the server; a failed Add makes a repeat
        /// request for that enemy do nothing until ServerKillLater removes it.
        /// </summary>
        private static readonly HashSet<ulong> serverBusy = new HashSet<ulong>();

        private static void ServerStart(ulong enemyId, int slot)
        {
            EnemyAI enemy = FindEnemy(enemyId);
            if (enemy == null || enemy.isEnemyDead || !serverBusy.Add(enemyId)) return;

            NetworkManager net = NetworkManager.Singleton;
            IReadOnlyList<ulong> everyoneElse = net.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
            Send(MsgStart, everyoneElse, enemyId, slot);
            OnStart(enemyId, slot);

            StartOfRound.Instance.StartCoroutine(ServerKillLater(enemyId));
        }

        private static void OnStart(ulong enemyId, int slot)
        {
            EnemyAI enemy = FindEnemy(enemyId);
            PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
            // An unknown id or an out-of-range slot skips the scene on this peer without error.
            if (enemy && slot >= 0 && slot < all.Length) JceScene.Begin(enemy, all[slot]);
        }

        private static IEnumerator ServerKillLater(ulong enemyId)
        {
            yield return new WaitForSeconds(7.82f);
            // The id is freed after the wait even if the enemy is already gone.
            serverBusy.Remove(enemyId);

            EnemyAI enemy = FindEnemy(enemyId);
            if (enemy == null || enemy.isEnemyDead) yield break;

            NetworkManager net = NetworkManager.Singleton;
            Send(MsgKill, net.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList(), enemyId, 0);
            JceScene.OnKill(enemy);

            Plugin.Log.LogInfo($"Judgement Cut End: {enemy.enemyType.enemyName} #{enemyId} (canDie={enemy.enemyType.canDie})");
            // Uses a normal kill if the type can die, a destroying kill if it can be destroyed,
            // and otherwise despawns the object if it is still spawned.
            if (enemy.enemyType.canDie) enemy.KillEnemyServerRpc(false);
            else if (enemy.enemyType.canBeDestroyed) enemy.KillEnemyServerRpc(true);
            else if (enemy.NetworkObject.IsSpawned) enemy.NetworkObject.Despawn(true);
        }

        private static EnemyAI FindEnemy(ulong id)
        {
            // Returns null when there is no network manager, the id isn't spawned, or the object
            // has no EnemyAI.
            if (!NetworkManager.Singleton || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no)) return null;
            return no ? no.GetComponent<EnemyAI>() : null;
        }

        /// <summary>
        /// Both overloads write the id and then the slot, the order every handler reads; 16 bytes
        /// fits an 8-byte ulong and a 4-byte int.
        /// </summary>
        private static void Send(string msg, ulong client, ulong id, int slot)
        {
            using FastBufferWriter w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(id);
            w.WriteValueSafe(slot);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(msg, client, w);
        }

        private static void Send(string msg, IReadOnlyList<ulong> clients, ulong id, int slot)
        {
            if (clients.Count == 0) return;
            using FastBufferWriter w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(id);
            w.WriteValueSafe(slot);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(msg, clients, w);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    internal static class BlessingSavePatch
    {
        /// <summary>
        /// Low priority makes this prefix run after the others, so __runOriginal shows whether one
        /// of them has already skipped the original.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool __runOriginal)
        {
            if (!__runOriginal) return false; // an earlier patch already wins
            // Only the owner decides; dead players and deaths the game does not allow go straight
            // through to the original.
            if (!__instance.IsOwner || __instance.isPlayerDead || !__instance.AllowPlayerDeath()) return true;
            // A successful save skips the original KillPlayer entirely.
            return !BiddyBlessing.TrySave(__instance, causeOfDeath);
        }

        private static void Postfix(PlayerControllerB __instance)
        {
            // Also runs when the prefix skipped the original, so the blessing clears only if the
            // player really ended up dead.
            if (__instance.IsOwner && __instance.isPlayerDead) BiddyBlessing.Clear("died");
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
    internal static class BlessingDayEndPatch
    {
        /// <summary>
        /// The blessing does not carry over past the ship leaving.
        /// </summary>
        private static void Postfix() => BiddyBlessing.Clear("ship left");
    }
}
