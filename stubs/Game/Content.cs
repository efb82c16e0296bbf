// Stand-in for the game's plain content: the vanilla items, monsters and unlockables the mod borrows, the moon Vale and its facility, the ship, the company, the round's systems and the player slots.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;

internal static class Content
{
    internal static readonly Vector3 Facility = new Vector3(0f, -150f, 0f), Company = new Vector3(2000f, 0f, 0f);
    internal static readonly Vector3 InsideEntry = Facility + new Vector3(22f, 0f, 0f), OutsideDoor = new Vector3(0f, 0f, -54f);
    /// <summary>Per level: where the ship sets down, where the local player stands, the way he faces.</summary>
    internal static readonly Dictionary<int, (Vector3 ship, Vector3 player, float yaw)> Landings = new Dictionary<int, (Vector3, Vector3, float)>
    {
        [1] = (Vector3.zero, new Vector3(0f, 0f, -7f), 180f),
        [3] = (Company + new Vector3(0f, 0f, -25f), Company + new Vector3(-8f, 0f, 6f), 180f),
    };

    static int Layer(string n) => LayerMask.NameToLayer(n);
    static AudioMixerGroup sfx, music;
    static int itemIds;

    static GameObject Obj(string name, Transform parent, Vector3 at, string layer = "Default")
    {
        var go = new GameObject(name) { layer = Layer(layer) };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        Engine.MakePrefab(go);
        go.AddComponent<NetworkObject>();
        return go;
    }

    static BoxCollider Box(string name, Transform parent, Vector3 center, Vector3 size, string layer = "Room", string tag = null, bool walkable = false)
    {
        GameObject go = Obj(name, parent, center, layer);
        if (tag != null) go.tag = tag;
        var c = go.AddComponent<BoxCollider>();
        c.size = size;
        if (walkable) NavMesh.Floors.Add(c);
        return c;
    }

    /// <summary>A floor whose top is at height 0 of its parent, from (x0, z0) to (x1, z1).</summary>
    static void Floor(string name, Transform parent, float x0, float z0, float x1, float z1, string tag, bool walkable = true) =>
        Box(name, parent, new Vector3((x0 + x1) / 2f, -0.5f, (z0 + z1) / 2f), new Vector3(x1 - x0, 1f, z1 - z0), "Room", tag, walkable);

    static void Wall(Transform parent, float x0, float z0, float x1, float z1, float height = 4f) =>
        Box("Wall", parent, new Vector3((x0 + x1) / 2f, height / 2f, (z0 + z1) / 2f), new Vector3(Mathf.Max(x1 - x0, 0.5f), height, Mathf.Max(z1 - z0, 0.5f)));

    static void Visual(GameObject go, string mesh, Vector3 size)
    {
        // The mesh gets only a name and bounds, no vertices, so these renderers draw nothing; in
        // the game, items, monsters and players have modelled meshes.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh, bounds = new Bounds(Vector3.zero, size) };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = mesh + "Mat" };
    }

    static AudioSource Source(GameObject go, AudioMixerGroup group, AudioClip clip = null, bool playOnAwake = false)
    {
        var s = go.AddComponent<AudioSource>();
        s.playOnAwake = playOnAwake;
        s.clip = clip;
        s.spatialBlend = 1f;
        s.outputAudioMixerGroup = group;
        return s;
    }

    static AudioClip Clip(string name, float seconds, float hz = 330f) => AudioClip.CreateTone(name, seconds, hz);

    static ScanNodeProperties ScanNode(Transform parent, float height, string header, string sub, int type, int maxRange)
    {
        GameObject go = Obj("ScanNode", parent, Vector3.up * height, "ScanNode");
        go.AddComponent<BoxCollider>().isTrigger = true;
        var n = go.AddComponent<ScanNodeProperties>();
        n.headerText = header; n.subText = sub; n.nodeType = type; n.maxRange = maxRange;
        return n;
    }

    static Item MakeItem<T>(string itemName, bool scrap, int min, int max, Vector3 size, System.Action<T> setup = null) where T : GrabbableObject
    {
        GameObject go = Prefab(itemName.Replace(" ", ""));
        go.layer = Layer("Props");
        go.tag = "PhysicsProp";
        go.AddComponent<BoxCollider>().size = size;
        Visual(go, go.name, size);
        Source(go, sfx);
        Visual(Obj("Trim", go.transform, Vector3.up * size.y / 2f), go.name + "Trim", size * 0.3f);
        ScanNode(go.transform, size.y / 2f, itemName, scrap ? "Value: " : "", scrap ? 2 : 0, 13);
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = go.name;
        item.itemId = ++itemIds;
        item.itemName = itemName;
        item.spawnPrefab = go;
        item.isScrap = scrap;
        item.minValue = min; item.maxValue = max;
        item.verticalOffset = size.y / 2f;
        item.toolTips = new[] { "Use : [LMB]" };
        var g = go.AddComponent<T>();
        g.itemProperties = item;
        g.mainObjectRenderer = go.GetComponent<MeshRenderer>();
        g.originalScale = go.transform.localScale;
        setup?.Invoke(g);
        return item;
    }

    static EnemyType Monster<T>(string enemyName, string header, string sub, bool outside, bool daytime, bool canDie, bool canBeDestroyed, float speed, Vector3 size) where T : EnemyAI
    {
        GameObject go = Prefab(enemyName);
        NavMeshAgent agent = go.AddComponent<NavMeshAgent>();
        agent.speed = speed;
        agent.angularSpeed = 300f;
        var ai = go.AddComponent<T>();
        ai.eye = Obj("Eye", go.transform, new Vector3(0f, size.y * 0.85f, size.z * 0.4f)).transform;
        ai.creatureAnimator = go.AddComponent<Animator>();
        Visual(Obj("Body", go.transform, Vector3.up * size.y / 2f), enemyName + "Body", size);
        GameObject hit = Obj("Collision", go.transform, Vector3.zero, "Enemies");
        var col = hit.AddComponent<BoxCollider>();
        col.isTrigger = true; col.size = size; col.center = Vector3.up * size.y / 2f;
        hit.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        ScanNode(go.transform, size.y * 0.6f, header, sub, 1, 30);
        ai.creatureVoice = Source(Obj("Voice", go.transform, ai.eye.localPosition), sfx);
        ai.creatureSFX = Source(go, sfx);
        ai.enemyBehaviourStates = new[] { new EnemyBehaviourState { name = "Roam" } };
        EnemyType t = ScriptableObject.CreateInstance<EnemyType>();
        t.name = t.enemyName = enemyName;
        t.enemyPrefab = go;
        t.isOutsideEnemy = outside; t.isDaytimeEnemy = daytime;
        t.canDie = canDie; t.canBeDestroyed = canBeDestroyed;
        t.audioClips = new[] { Clip(enemyName + "_Strike", 0.6f, 90f) };
        ai.enemyType = t;
        return t;
    }

    static TerminalKeyword Page(string word, string text)
    {
        TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = word + "File"; node.creatureName = text.Split('\n')[0]; node.displayText = text;
        TerminalKeyword k = ScriptableObject.CreateInstance<TerminalKeyword>();
        k.name = word + "Keyword"; k.word = word; k.specialKeywordResult = node;
        return k;
    }

    /// <summary>Builds everything; the round's systems object comes back inactive, to wake once its fields are set.</summary>
    internal static StartOfRound Build()
    {
        var mixer = new AudioMixer { name = "GameMixer" };
        sfx = new AudioMixerGroup { name = "SFX", audioMixer = mixer };
        music = new AudioMixerGroup { name = "Music", audioMixer = mixer };

        // The vanilla things the mod borrows.
        GameObject flash = new GameObject("StunGrenadeExplosion");
        Engine.MakePrefab(flash);
        flash.AddHDLight(HDLightTypeAndShape.Point).SetIntensity(40000f, LightUnit.Lumen);
        Source(flash, sfx, Clip("FlashbangExplode", 1.5f, 900f));
        GameObject explosion = new GameObject("Explosion");
        Engine.MakePrefab(explosion);
        explosion.AddHDLight(HDLightTypeAndShape.Point).SetIntensity(20000f, LightUnit.Lumen);
        Source(explosion, sfx, Clip("Explosion", 2f, 60f), true).maxDistance = 100f;

        var items = new List<Item>
        {
            MakeItem<GiftBoxItem>("Gift", true, 30, 110, new Vector3(0.5f, 0.45f, 0.5f)),
            MakeItem<StunGrenadeItem>("Stun grenade", false, 0, 0, new Vector3(0.15f, 0.25f, 0.15f), g => { g.stunGrenadeExplosion = flash; g.explodeSFX = Clip("FlashbangExplode", 1.5f, 900f); }),
            MakeItem<StunGrenadeItem>("Easter egg", true, 20, 60, new Vector3(0.2f, 0.25f, 0.2f), g => { g.stunGrenadeExplosion = flash; g.explodeSFX = Clip("EasterEggPop", 0.8f, 700f); }),
            MakeItem<GrabbableObject>("Rubber Ducky", true, 10, 40, new Vector3(0.2f, 0.2f, 0.25f)),
        };
        items[1].creditsWorth = 30;

        GameObject mine = Prefab("Landmine");
        var mineBody = Obj("LandmineBody", mine.transform, Vector3.zero, "Props").AddComponent<Landmine>();
        mineBody.mineDetonate = Clip("MineDetonate", 1f, 120f);
        mineBody.mineTrigger = Clip("MineTrigger", 0.3f, 500f);
        mineBody.mineAudio = Source(mineBody.gameObject, sfx);

        var unlockables = ScriptableObject.CreateInstance<UnlockablesList>();
        foreach (bool inverse in new[] { false, true })
        {
            string n = inverse ? "Inverse Teleporter" : "Teleporter";
            GameObject tp = Prefab(n.Replace(" ", ""));
            var t = Obj("TeleporterPad", tp.transform, Vector3.zero).AddComponent<ShipTeleporter>();
            t.isInverseTeleporter = inverse;
            t.teleporterSpinSFX = Clip(tp.name + "SpinUp", 6f, 180f);
            t.teleporterBeamUpSFX = Clip(tp.name + "BeamUp", 2f, 600f);
            unlockables.unlockables.Add(new UnlockableItem { unlockableName = n, prefabObject = tp, unlockableType = 1 });
        }

        // Monsters with plain invented names: one inside that strikes, two harmless roamers outside.
        EnemyType lurker = Monster<LurkerAI>("Lurker", "Lurker", "It has seen you.", false, false, true, true, 4f, new Vector3(0.9f, 1.9f, 0.9f));
        EnemyType stomper = Monster<WandererAI>("Stomper", "Old Stomper", "Heavy, slow, curious.", true, false, false, true, 2.5f, new Vector3(2f, 3f, 2f));
        EnemyType drifter = Monster<WandererAI>("Drifter", "Sky Drifter", "Floats about in daylight.", true, true, false, false, 2f, new Vector3(1f, 1f, 1f));

        var allItems = ScriptableObject.CreateInstance<AllItemsList>();
        allItems.itemsList.AddRange(items);
        SelectableLevel vale = ScriptableObject.CreateInstance<SelectableLevel>();
        vale.name = "ValeLevel"; vale.PlanetName = "7 Vale"; vale.sceneName = "Level1Vale"; vale.levelID = 1; vale.riskLevel = "C";
        vale.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = lurker, rarity = 40 });
        vale.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = stomper, rarity = 30 });
        vale.DaytimeEnemies.Add(new SpawnableEnemyWithRarity { enemyType = drifter, rarity = 30 });
        int[] rarity = { 30, 0, 20, 40 };
        for (int i = 0; i < items.Count; i++) if (rarity[i] > 0) vale.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = items[i], rarity = rarity[i] });
        vale.spawnableMapObjects = new[] { new SpawnableMapObject { prefabToSpawn = mine } };
        SelectableLevel company = ScriptableObject.CreateInstance<SelectableLevel>();
        company.name = "CompanyBuildingLevel"; company.PlanetName = "The Company"; company.sceneName = "CompanyBuilding"; company.levelID = 3; company.spawnEnemiesAndScrap = false;

        // The moon: open ground, the facility's main entrance, and under it the facility: a hall, the entrance corridor
        // (you come in at its mouth, facing back along it) and a corridor to a west room.
        Transform moon = new GameObject("Vale").transform;
        Floor("Ground", moon, -200f, -200f, 200f, 200f, "Gravel");
        Box("MainEntrance", moon, new Vector3(0f, 3f, -60f), new Vector3(8f, 6f, 8f));
        Transform fac = new GameObject("Facility").transform;
        fac.position = Facility;
        Floor("Hall", fac, -20f, -20f, 20f, 20f, "Concrete");
        Floor("EntranceCorridor", fac, 20f, -2f, 27f, 2f, "Concrete");
        Floor("WestCorridor", fac, -32f, -2f, -20f, 2f, "Concrete");
        Floor("WestRoom", fac, -48f, -8f, -32f, 8f, "Concrete");
        Wall(fac, -20.5f, -20.5f, 20.5f, -20f); Wall(fac, -20.5f, 20f, 20.5f, 20.5f);
        Wall(fac, 20f, -20f, 20.5f, -2f); Wall(fac, 20f, 2f, 20.5f, 20f); Wall(fac, -20.5f, -20f, -20f, -2f); Wall(fac, -20.5f, 2f, -20f, 20f);
        Wall(fac, 20.5f, 2f, 27.5f, 2.5f); Wall(fac, 20.5f, -2.5f, 27.5f, -2f); Wall(fac, 27f, -2f, 27.5f, 2f);
        Wall(fac, -32f, 2f, -20.5f, 2.5f); Wall(fac, -32f, -2.5f, -20.5f, -2f);
        Wall(fac, -32f, 2f, -31.5f, 8.5f); Wall(fac, -32f, -8.5f, -31.5f, -2f); Wall(fac, -48.5f, -8.5f, -48f, 8.5f);
        Wall(fac, -48.5f, 8f, -31.5f, 8.5f); Wall(fac, -48.5f, -8.5f, -31.5f, -8f);
        var nodes = new List<GameObject>();
        foreach (float x in new[] { -14f, -5f, 5f, 14f }) foreach (float z in new[] { -14f, -5f, 5f, 14f }) nodes.Add(Obj("AINode", fac, new Vector3(x, 0f, z)));
        foreach (var at in new[] { new Vector3(-26f, 0f, 0f), new Vector3(-36f, 0f, -4f), new Vector3(-44f, 0f, -4f), new Vector3(-36f, 0f, 4f), new Vector3(-44f, 0f, 4f) }) nodes.Add(Obj("AINode", fac, at));

        // The company: its floor, the building and the sales desk.
        Transform co = new GameObject("CompanyBuilding").transform;
        co.position = Company;
        Floor("Floor", co, -40f, -40f, 40f, 40f, "Concrete");
        Box("Building", co, new Vector3(0f, 3f, 13f), new Vector3(30f, 6f, 1f));
        GameObject desk = Obj("DepositItemsDesk", co, new Vector3(0f, 0f, 10f), "Colliders");
        var counter = desk.AddComponent<BoxCollider>();
        counter.center = new Vector3(0f, 0.55f, 0f); counter.size = new Vector3(4f, 1.1f, 1.5f);
        desk.AddComponent<DepositItemsDesk>().deskObjectsContainer = Obj("DeskObjectsContainer", desk.transform, Vector3.up * 1.1f);

        // The ship: floor, three walls, open at the front; its terminal.
        Transform ship = new GameObject("HangarShip").transform;
        Box("ShipFloor", ship, new Vector3(0f, 0.125f, 0f), new Vector3(10f, 0.25f, 6f), "Room", "Metal");
        Wall(ship, -5.5f, -3f, -5f, 3.5f, 3f); Wall(ship, 5f, -3f, 5.5f, 3.5f, 3f); Wall(ship, -5.5f, 3f, 5.5f, 3.5f, 3f);
        var bounds = Box("ShipInnerRoomBounds", ship, new Vector3(0f, 1.5f, 0f), new Vector3(10f, 3f, 6f), "Triggers");
        bounds.isTrigger = true;
        var terminal = Obj("Terminal", ship, new Vector3(4f, 1f, 2.5f)).AddComponent<Terminal>();
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminal.terminalNodes.allKeywords = new[]
        {
            Page("lurker", "LURKER\n\nA prowler of facility halls. It goes for anyone it sees and strikes once it reaches them.\n"),
            Page("stomper", "OLD STOMPER\n\nA heavy, slow grazer of open ground. Curious about noises; harmless unless stepped on.\n"),
            Page("drifter", "SKY DRIFTER\n\nA daytime floater, drawn to sounds.\n"),
        };
        foreach (TerminalKeyword k in terminal.terminalNodes.allKeywords) { k.specialKeywordResult.creatureFileID = terminal.terminalNodes.enemyFiles.Count; terminal.terminalNodes.enemyFiles.Add(k.specialKeywordResult); }

        // The round's systems, inactive until the host has set them up.
        GameObject systems = new GameObject("Systems");
        systems.SetActive(false);
        systems.AddComponent<NetworkObject>();
        RoundManager rm = systems.AddComponent<RoundManager>();
        rm.spawnedScrapContainer = Obj("SpawnedScrap", systems.transform, Vector3.zero).transform;
        rm.insideAINodes = nodes.ToArray();
        HUDManager hud = systems.AddComponent<HUDManager>();
        hud.chatTextField = Obj("ChatTextField", systems.transform, Vector3.zero).AddComponent<TMP_InputField>();
        systems.AddComponent<SoundManager>().musicSource = Source(Obj("Music", systems.transform, Vector3.zero), music);
        var sor = systems.AddComponent<StartOfRound>();
        sor.levels = new[] { vale, company };
        sor.currentLevel = vale;
        sor.allItemsList = allItems;
        sor.unlockablesList = unlockables;
        sor.explosionPrefab = explosion;
        sor.collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
        sor.walkableSurfacesMask = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain");
        sor.footstepSurfaces = new[]
        {
            new FootstepSurface { surfaceTag = "Concrete", clips = Enumerable.Range(1, 3).Select(i => Clip("Step_Concrete" + i, 0.25f, 150f + 20f * i)).ToArray() },
            new FootstepSurface { surfaceTag = "Gravel", clips = Enumerable.Range(1, 3).Select(i => Clip("Step_Gravel" + i, 0.25f, 250f + 20f * i)).ToArray() },
            new FootstepSurface { surfaceTag = "Metal", clips = Enumerable.Range(1, 2).Select(i => Clip("Step_Metal" + i, 0.25f, 500f + 40f * i)).ToArray() },
        };
        sor.elevatorTransform = ship;
        sor.middleOfShipNode = Obj("MiddleOfShipNode", ship, Vector3.up).transform;
        sor.shipInnerRoomBounds = bounds;

        // Player slots: slot 0 is the local player, the others are empty.
        var players = new PlayerControllerB[4];
        for (int i = 0; i < players.Length; i++)
        {
            GameObject go = new GameObject($"Player ({i})") { layer = Layer("Player") };
            go.transform.position = new Vector3(3f * i, -400f, 0f);
            go.AddComponent<NetworkObject>().Spawn();
            PlayerControllerB p = players[i] = go.AddComponent<PlayerControllerB>();
            p.playerUsername = "Player #" + i;
            p.playerClientId = (ulong)i;
            p.isPlayerControlled = i == 0;
            GameObject cam = Obj("PlayerCamera", go.transform, Vector3.up * 1.6f);
            if (i == 0) cam.tag = "MainCamera";
            p.gameplayCamera = cam.AddComponent<Camera>();
            p.gameplayCamera.fieldOfView = 66f;
            p.gameplayCamera.enabled = i == 0;
            cam.AddComponent<HDAdditionalCameraData>();
            p.localVisor = Obj("PlayerVisor", cam.transform, Vector3.forward * 0.1f).transform;
            Visual(p.localVisor.gameObject, "Visor", new Vector3(0.3f, 0.2f, 0.05f));
            Visual(Obj("Body", go.transform, Vector3.up * 0.9f), "PlayerBody", new Vector3(0.6f, 1.8f, 0.4f));
        }
        sor.allPlayerScripts = players;
        return sor;
    }
}
