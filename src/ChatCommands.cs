/*
 * Intercepts chat submissions that begin with "/biddy" while the local player is typing, empties
 * the chat field and hands the remaining words to Run, which switches on the first word. Spawning
 * commands first pass CanSpawn, which needs the host and a landed ship. Monster names are resolved
 * against the enemy types listed by every level. Each reply goes through Say, which logs it and
 * posts it as a local chat line. An exception from a command is caught and reported in chat so it
 * does not escape into the game's submit handler.
 */
using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace CybeNia;

/// <summary>Debug chat commands (/biddy ...), when enabled in the config. Spawning is host-only.</summary>
[HarmonyPatch(typeof(HUDManager), "SubmitChat_performed")]
internal static class ChatCommands
{
    /// <summary>
    /// Resolved once by reflection; if the method is not found this stays null and Say only logs.
    /// </summary>
    private static readonly MethodInfo AddChatMessage = AccessTools.Method(typeof(HUDManager), "AddChatMessage");

    private static void Say(string msg)
    {
        Plugin.Log.LogInfo("chat command: " + msg);
        // The four arguments must match AddChatMessage's parameters in count and type; a mismatch
        // makes Invoke throw, and the catch turns that into a warning.
        try { AddChatMessage?.Invoke(HUDManager.Instance, new object[] { msg, "", -1, false }); }
        catch (Exception e) { Plugin.Log.LogWarning("chat reply failed: " + e.Message); }
    }

    [HarmonyPrefix]
    private static void Prefix(HUDManager __instance)
    {
        // As a prefix this runs before the game's own handling; returning early leaves the text
        // untouched, so ordinary chat goes through unchanged.
        if (!Plugin.DebugCommands.Value || __instance.chatTextField == null) return;
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        var text = __instance.chatTextField.text?.Trim() ?? "";
        // Only the start of the text is checked, case-insensitively, so "/BIDDY spawn" is accepted
        // too.
        if (me == null || !me.isTypingChat || !text.StartsWith("/biddy", StringComparison.OrdinalIgnoreCase)) return;
        // Clearing happens before Run, so the text is consumed even when the command then fails.
        __instance.chatTextField.text = "";     // eat it so it doesn't appear as chat

        // Example: "/biddy  mob crab 12" splits to ["/biddy","mob","crab","12"] with the empty
        // entry dropped, and Skip(1) leaves ["mob","crab","12"].
        try { Run(me, text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray()); }
        catch (Exception e) { Say("command failed: " + e.Message); Plugin.Log.LogError(e); }
    }

    /// <summary>
    /// Returns d when argument i is missing or unparsable; the invariant culture makes "7.5" parse
    /// in any locale, while "7,5" falls back to d.
    /// </summary>
    private static float Num(string[] a, int i, float d) =>
        a.Length > i && float.TryParse(a[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : d;

    /// <summary>Only the host can spawn, and only once the ship has landed on a moon.</summary>
    private static bool CanSpawn()
    {
        if (!NetworkManagerIsServer()) { Say("only the host can spawn monsters"); return false; }
        // Both are required: the ship must have landed and must not be in the ship phase.
        if (!StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.inShipPhase) { Say("land on a moon first"); return false; }
        return true;
    }

    /// <summary>
    /// The predicate is tried on the lower-cased internal name and on the lower-cased display name.
    /// </summary>
    internal static bool Matches(EnemyType t, Func<string, bool> f) => f(t.enemyName.ToLowerInvariant()) || f(Shown(t).ToLowerInvariant());
    private static bool NetworkManagerIsServer() => NetworkManager.Singleton && NetworkManager.Singleton.IsServer;

    private static string Shown(EnemyType t)
    {
        var node = t.enemyPrefab.GetComponentInChildren<ScanNodeProperties>(true);
        // Reads the scan node header, searching inactive children too, and falls back to enemyName
        // when there is no node or its header is blank.
        return node != null && !string.IsNullOrWhiteSpace(node.headerText) ? node.headerText.Trim() : t.enemyName;
    }

    private static EnemyType FindType(string part)
    {
        part = part.ToLowerInvariant();
        var all = AllTypes();
        // Exact matches win first, then a substring search over names with spaces removed.
        // Arguments never contain spaces because of the split, so a two-word name such as "Stone
        // Crab" is reached by typing "stonecrab" or "crab".
        return all.FirstOrDefault(t => Matches(t, n => n == part)) ?? all.FirstOrDefault(t => Matches(t, n => n.Replace(" ", "").Contains(part)));
    }

    /// <summary>
    /// Every level's inside, outside and daytime lists are merged; entries without a type or prefab
    /// are dropped, and Distinct removes types that several levels share.
    /// </summary>
    private static EnemyType[] AllTypes() => StartOfRound.Instance.levels
        .SelectMany(l => l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies))
        .Select(e => e.enemyType).Where(t => t != null && t.enemyPrefab != null).Distinct().ToArray();

    private static void Spawn(PlayerControllerB me, EnemyType type, float dist, bool behind)
    {
        // Equal values mean a mismatch: an outside monster requested from inside the facility, or
        // an inside monster requested from outdoors.
        if (type.isOutsideEnemy == me.isInsideFactory)
        {
            Say(Shown(type) + " only lives " + (type.isOutsideEnemy ? "outside" : "inside the facility") + "; go there first");
            return;
        }
        var fwd = behind ? -me.transform.forward : me.transform.forward;
        // The target is snapped onto the navmesh within a 5 m radius, so the distance reported
        // below is measured to the snapped point and can differ from dist.
        var pos = RoundManager.Instance.GetNavMeshPosition(me.transform.position + fwd * dist, default, 5f);
        // Behind, the monster takes the player's own yaw and faces their back; in front, 180° is
        // added so it faces the player, e.g. a player at yaw 30 gets a monster at 210.
        RoundManager.Instance.SpawnEnemyGameObject(pos, me.transform.eulerAngles.y + (behind ? 0f : 180f), -1, type);
        Say($"spawned {Shown(type)} {Vector3.Distance(pos, me.transform.position):0} m {(behind ? "behind" : "in front of")} you");
    }

    private static void Run(PlayerControllerB me, string[] a)
    {
        // With no arguments the word is "help", which falls through to the usage text in the
        // default case.
        switch ((a.Length > 0 ? a[0] : "help").ToLowerInvariant())
        {
            case "spawn":       // the Biddy, behind you
                if (!CanSpawn()) return;
                // The distance defaults to 7 m and is clamped to 2–40, so "/biddy spawn 100"
                // spawns at 40 m.
                Spawn(me, BiddyAssets.BiddyType, Mathf.Clamp(Num(a, 1, 7f), 2f, 40f), true);
                break;

            case "mob":
                if (a.Length < 2) { Say("usage: /biddy mob <name> [metres]"); break; }
                if (!CanSpawn()) return;
                var type = FindType(a[1]);
                if (type == null) { Say("no monster called '" + a[1] + "' (try /biddy mobs)"); break; }
                Spawn(me, type, Mathf.Clamp(Num(a, 2, 8f), 2f, 40f), false);
                break;

            case "mobs":        // list the monster names
                var names = string.Join(", ", AllTypes().Select(Shown).Distinct().OrderBy(n => n));
                Plugin.Log.LogInfo("monsters: " + names);
                Say(names);
                break;

            case "clear":       // kill every living monster
                if (!NetworkManagerIsServer()) { Say("only the host can clear monsters"); return; }
                // The count is taken before killing, so the reply reports the monsters that were
                // alive when the command ran.
                var hostiles = RoundManager.Instance.SpawnedEnemies.Where(e => e != null && !e.isEnemyDead).ToArray();
                foreach (var e in hostiles) e.KillEnemyOnOwnerClient(true);
                Say($"removed {hostiles.Length} monsters");
                break;

            case "driveby":     // the drive-by arrival, now, if there's clear ground nearby
                if (!NetworkManagerIsServer()) { Say("only the host can call a drive-by"); return; }
                if (!StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.inShipPhase) { Say("land on a moon first"); return; }
                if (me.isInsideFactory) { Say("go outside first"); return; }
                // TryStart reports whether the arrival began, which picks the reply.
                Say(BiddyDriveBy.TryStart(me) ? "here he comes..." : "no clear stretch of ground nearby; try somewhere more open");
                break;

            case "cameo":       // he shows up at the Company somewhere nobody is looking
                if (!NetworkManagerIsServer()) { Say("only the host can call the cameo"); return; }
                if (StartOfRound.Instance.currentLevel.levelID != 3 || !StartOfRound.Instance.shipHasLanded) { Say("land at the Company first"); return; }
                Say(BiddyCameo.TryShow() ? "he's by the counter somewhere..." : "couldn't find a spot nobody's looking at; look away and try again");
                break;

            case "plushie":     // one at your feet, to test the prop and its value
                if (!CanSpawn()) return;
                // Placed 0.8 m ahead of the player at foot height, with the inside/outside flag
                // taken from the player.
                BiddyAssets.SpawnPlushie(me.transform.position + me.transform.forward * 0.8f, me.isInsideFactory);
                Say("dropped a Biddy plushie in front of you");
                break;

            case "bless":
                if (!Plugin.Blessing.Value) { Say("the blessing is turned off in the config"); break; }
                BiddyBlessing.Grant(me);
                // Has is read after Grant, so the reply shows whether the grant actually took.
                Say(BiddyBlessing.Has ? "you have Biddy's blessing" : "couldn't bless you");
                break;

            case "status":
                Say($"health {me.health}, blessing {(BiddyBlessing.Has ? "yes" : "no")}, Biddies {BiddyAI.Active.Count(b => b != null && !b.isEnemyDead)}");
                break;

            case "heal":
                me.health = 100; me.criticallyInjured = false; me.bleedingHeavily = false;
                // Only the local fields and HUD are set here; the health bar is refreshed directly
                // because nothing else redraws it.
                HUDManager.Instance.UpdateHealthUI(100, false);
                Say("healed to 100");
                break;

            case "hurt":        // damage without killing, to test the blessing
                // Defaults to 85 and is clamped to 1–99; for example, "/biddy hurt 500" becomes
                // 99, and it is refused if that would bring health to zero or below.
                var dmg = Mathf.Clamp((int)Num(a, 1, 85f), 1, 99);
                if (dmg >= me.health) { Say($"hurt {dmg} would kill you (health {me.health})"); break; }
                me.DamagePlayer(dmg);
                Say($"health now {me.health}");
                break;

            default:
                Say("/biddy spawn [m], mob <name> [m], mobs, clear, plushie, driveby, cameo, bless, hurt [n], heal, status");
                break;
        }
    }
}
