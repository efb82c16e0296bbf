// Stand-in for the game's start-up and its player's controls: boots a hosted round with the plug-in loaded, and the actions a host (the example, the tests) plays it with.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StandInGame
{
    /// <summary>Host hook: what happens in the game itself (landings, spawns, deaths, noises heard).</summary>
    public static event Action<string> Reported;
    internal static void Report(string line) => Reported?.Invoke(line);

    public static BaseUnityPlugin Plugin { get; private set; }
    public static PlayerControllerB Local => GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
    static StartOfRound Round => StartOfRound.Instance;

    /// <summary>The start, as the game runs it: the plug-in loads, the game hosts, the round scene wakes (Awake, then Start
    /// on the next frame), and the ship lands on the moon with the local player outside by it. Only the first call boots.</summary>
    public static void Boot(string pluginDllPath, string configDir)
    {
        if (Round) return;
        Plugin = Chainloader.LoadPlugin(pluginDllPath, configDir);
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        StartOfRound sor = Content.Build();
        sor.NetworkObject.Spawn();
        GameNetworkManager.Instance.localPlayerController = sor.allPlayerScripts[0];
        sor.gameObject.SetActive(true);
        Engine.Step(0.02f);
        Land(1);
    }

    public static void Wait(float seconds) => Engine.Run(seconds);

    /// <summary>Types the text into the chat box and presses enter.</summary>
    public static void Chat(string text)
    {
        HUDManager.Instance.chatTextField.text = text;
        Local.isTypingChat = true;
        HUDManager.Instance.SubmitChat_performed(default);
    }

    public static bool Turn(float degrees)
    {
        if (Local.disableLookInput || Local.isPlayerDead) return false;
        Local.transform.rotation = Quaternion.Euler(0f, Local.transform.eulerAngles.y + degrees, 0f);
        return true;
    }

    public static bool Look(float x, float z)
    {
        Vector3 to = new Vector3(x, 0f, z) - Local.transform.position;
        return to.x * to.x + to.z * to.z > 1e-4f && Turn(Mathf.DeltaAngle(Local.transform.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg));
    }

    /// <summary>Walks forward in frames until the distance is covered or something is in the way; the metres walked.</summary>
    public static float Walk(float metres)
    {
        PlayerControllerB p = Local;
        Vector3 from = p.transform.position;
        p.walkLeft = metres;
        for (float t = 0f; p.walkLeft > 0f && t < metres / p.movementSpeed + 1f; t += 0.02f) Engine.Step(0.02f);
        p.walkLeft = 0f;
        return Vector3.Distance(from, p.transform.position);
    }

    static void Place(Vector3 at, float yaw, bool inside)
    {
        Local.TeleportPlayer(at);
        Local.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        Local.isInsideFactory = inside;
    }

    /// <summary>Through the main entrance into the facility (only on the moon, landed).</summary>
    public static bool Enter()
    {
        if (Local.isInsideFactory || Local.isPlayerDead || !Round.shipHasLanded || Round.currentLevel.levelID != 1) return false;
        Place(Content.InsideEntry, 90f, true);
        return true;
    }

    public static bool Exit()
    {
        if (!Local.isInsideFactory || Local.isPlayerDead) return false;
        Place(Content.OutsideDoor, 0f, false);
        return true;
    }

    /// <summary>Picks up the nearest item in reach; null when there is none.</summary>
    public static GrabbableObject Grab()
    {
        Vector3 eye = Local.gameplayCamera.transform.position;
        GrabbableObject o = Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => g.grabbable && !g.isHeld && Vector3.Distance(eye, g.transform.position) <= Local.grabDistance)
            .OrderBy(g => Vector3.Distance(eye, g.transform.position)).FirstOrDefault();
        return o && Local.GrabObject(o) ? o : null;
    }

    public static bool Use()
    {
        if (!Local.currentlyHeldObjectServer) return false;
        Local.ActivateItem();
        return true;
    }

    /// <summary>The scan nodes in view (the held item's too): "header: sub text (distance)".</summary>
    public static List<string> Scan()
    {
        Transform cam = Local.gameplayCamera.transform;
        GrabbableObject held = Local.currentlyHeldObjectServer;
        return Object.FindObjectsOfType<ScanNodeProperties>()
            .Select(n => (n, d: Vector3.Distance(cam.position, n.transform.position)))
            .Where(x => held && x.n.transform.IsChildOf(held.transform)
                || x.d >= x.n.minRange && x.d <= x.n.maxRange && Vector3.Angle(cam.forward, x.n.transform.position - cam.position) < 50f
                && !(x.n.requiresLineOfSight && Physics.Linecast(cam.position, x.n.transform.position, Round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)))
            .OrderBy(x => x.d).Select(x => $"{x.n.headerText}: {x.n.subText} ({x.d:0.0} m)").ToList();
    }

    /// <summary>The ship lands on the level (leaving the current one first): a new day, the player where the level puts him.</summary>
    public static void Land(int levelID)
    {
        if (!Round.inShipPhase) Leave();
        Round.ChangeLevel(levelID);
        var (ship, player, yaw) = Content.Landings[levelID];
        Round.elevatorTransform.position = ship;
        Round.StartGame();
        Place(player, yaw, false);
    }

    /// <summary>The ship leaves (ShipHasLeft) and is in orbit when this returns, a frame on (the game runs frames in orbit).</summary>
    public static void Leave()
    {
        Round.ShipLeave();
        for (int i = 0; !Round.inShipPhase && i < 1000; i++) Engine.Step(0.02f);
        Engine.Step(0.02f);
    }

    /// <summary>A word typed into the ship's terminal: the page shown, or null.</summary>
    public static string Terminal(string word)
    {
        TerminalNode page = Object.FindObjectOfType<Terminal>().ParseWord(word);
        return page ? page.displayText : null;
    }
}
