/*
 * Builds the custom enemy, the peace-offering gift and the plushie scrap item as network prefabs,
 * and registers them through LethalLib when the plugin loads. A second pass, FinishWithGameAssets,
 * runs once the game's StartOfRound exists. It borrows sounds, a flash effect, a mixer group and
 * an HDRP/Lit template material from the game's own items, levels and unlockables. It copies the
 * game's Item settings onto this plugin's items and rebuilds the bundle's materials as HDRP Lit.
 * CreateEnemy, CreateGift and CreatePlushie must run first, because the second pass reads every
 * prefab and Item they fill in. The rest are playback and flash helpers shared by the other
 * scripts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CybeNia;

internal static class BiddyAssets
{
    /// <summary>
    /// Filled in by CreateEnemy. FinishWithGameAssets later rebuilds BiddyPrefab's materials and
    /// routes its audio sources.
    /// </summary>
    internal static EnemyType BiddyType;
    internal static GameObject BiddyPrefab;
    /// <summary>
    /// The Item's public fields are overwritten in FinishWithGameAssets by a copy from the game's
    /// gift box, then SetGiftItemFields puts this item's own values back.
    /// </summary>
    internal static Item GiftItem;
    internal static GameObject GiftPrefab;
    internal static Item PlushieItem;
    internal static GameObject PlushiePrefab;
    internal static AudioClip PlushieSqueeze;
    /// <summary>
    /// The plushie's model uses this fixed scale, not Plugin.ModelScale, so the plushie's size does
    /// not change with the enemy's configured size.
    /// </summary>
    const float PlushieScale = 0.26f;
    /// <summary>
    /// The first four come from the asset bundle in CreateEnemy. MineBlast, SpinUp and VanishPop
    /// are taken from game objects in FinishWithGameAssets and stay null if their source isn't
    /// found; PlayAt returns at once on a null clip.
    /// </summary>
    internal static AudioClip ScribDoon, DingDong, SeenClip, Taunt, MineBlast, SpinUp, VanishPop;

    internal const float SpinUpCutoff = 4.85f;

    // Mixer route every sound shares.
    internal static AudioMixerGroup SfxGroup;

    /// <summary>
    /// Stun grenade explosion effect found in FinishWithGameAssets. It is null when no stun grenade
    /// item exists, and then VanishFlash shows only its VanishBurst.
    /// </summary>
    internal static GameObject FlashPrefab;

    /// <summary>
    /// A second copy of the model with no parent. Unlike the enemy's and plushie's copies, it keeps
    /// its renderers named "Yamato".
    /// </summary>
    internal static GameObject JceModel;

    /// <summary>
    /// Loaded in CreateEnemy. The FinishWithGameAssets log line reports whether JceAttack and
    /// JceSheath loaded.
    /// </summary>
    internal static AudioClip JceTrickIn, JceTrickOut, JceStart;
    internal static AudioClip JceDash, JceAttack, JceSlow, JceRev, JceLanding, JceSheath;
    internal static AudioClip JceFinish, JceMusic;

    /// <summary>
    /// Set only at the end of a FinishWithGameAssets run that got past the gift-box check, so later
    /// calls return at once.
    /// </summary>
    static bool finished;

    internal static void CreateEnemy()
    {
        AssetBundle assets = Plugin.Bundle;
        ScribDoon = assets.LoadAsset<AudioClip>("Biddy_ScribDoon"); DingDong = assets.LoadAsset<AudioClip>("Biddy_DingDong"); SeenClip = assets.LoadAsset<AudioClip>("Biddy_Seen"); Taunt = assets.LoadAsset<AudioClip>("Biddy_Taunt");
        JceTrickIn = assets.LoadAsset<AudioClip>("JCE_TrickIn"); JceTrickOut = assets.LoadAsset<AudioClip>("JCE_TrickOut"); JceStart = assets.LoadAsset<AudioClip>("JCE_Start");
        JceDash = assets.LoadAsset<AudioClip>("JCE_Dash"); JceAttack = assets.LoadAsset<AudioClip>("JCE_Attack"); JceSlow = assets.LoadAsset<AudioClip>("JCE_Slow");
        JceRev = assets.LoadAsset<AudioClip>("JCE_Rev"); JceLanding = assets.LoadAsset<AudioClip>("JCE_Landing"); JceSheath = assets.LoadAsset<AudioClip>("JCE_Sheath");
        JceFinish = assets.LoadAsset<AudioClip>("JCE_Finish"); JceMusic = assets.LoadAsset<AudioClip>("JCE_Music");
        // Every size on the prefab is multiplied by this value, so the agent, model, eye,
        // collider, scan node and voice stay in proportion; with scale 2 the agent radius is 0.7
        // and its height 2.6.
        float scale = Plugin.ModelScale.Value;

        BiddyPrefab = NetworkPrefabs.CreateNetworkPrefab("CybeNiaEnemy");
        NavMeshAgent agent = BiddyPrefab.AddComponent<NavMeshAgent>();
        agent.speed = Plugin.WalkSpeed.Value;
        agent.angularSpeed = 240f;
        agent.acceleration = 8f;
        agent.radius = 0.35f * scale;
        agent.height = 1.3f * scale;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;

        BiddyAI ai = BiddyPrefab.AddComponent<BiddyAI>();

        // Model
        GameObject modelGo = Object.Instantiate(assets.LoadAsset<GameObject>("BiddyModel"), BiddyPrefab.transform);
        modelGo.name = "Model";
        modelGo.transform.localScale = Vector3.one * scale;
        // The renderer list is built before anything is destroyed. DestroyImmediate then removes
        // each renderer's GameObject at once, so later lookups in this method and in
        // ApplyMaterials no longer find them.
        foreach (Renderer r in modelGo.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("Yamato")).ToList())
            Object.DestroyImmediate(r.gameObject);
        ai.model = modelGo.transform;

        // No parent is given, so this copy is not part of the spawned enemy prefab; it is kept
        // inactive and hidden.
        JceModel = Object.Instantiate(assets.LoadAsset<GameObject>("BiddyModel"));
        JceModel.name = "BiddyJceModel";
        JceModel.transform.localScale = Vector3.one * scale;
        JceModel.SetActive(false);
        // These flags keep the object out of the hierarchy and out of saving; ClearHideFlags
        // resets them to None on every child of an object passed to it.
        JceModel.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
        // The Animator must be on the root of the model asset, since only that object is searched.
        ai.creatureAnimator = modelGo.GetComponent<Animator>();

        // Eye
        var eye = new GameObject("Eye").transform;
        eye.SetParent(BiddyPrefab.transform, false);
        eye.localPosition = new Vector3(0f, 1.15f * scale, 0.1f);
        ai.eye = eye;

        // Collision
        var colliderGo = new GameObject("Collision");
        colliderGo.layer = 19;
        colliderGo.transform.SetParent(BiddyPrefab.transform, false);
        var col = colliderGo.AddComponent<BoxCollider>();
        col.isTrigger = true;
        // The centre is half the height, so the box rests on the prefab's origin; at scale 1 it
        // spans y from 0 to 1.3.
        col.size = new Vector3(0.8f, 1.3f, 0.8f) * scale;
        col.center = new Vector3(0f, 0.65f * scale, 0f);
        colliderGo.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

        // A trigger box carrying ScanNodeProperties; it shows between 1 and 30 units and only with
        // line of sight.
        var scanGo = new GameObject("ScanNode");
        scanGo.layer = 22;
        scanGo.transform.SetParent(BiddyPrefab.transform, false);
        scanGo.transform.localPosition = new Vector3(0f, 0.8f * scale, 0f);
        var scanCol = scanGo.AddComponent<BoxCollider>();
        scanCol.isTrigger = true;
        var scan = scanGo.AddComponent<ScanNodeProperties>();
        scan.headerText = "CybeNia";
        scan.subText = "Galactic League legend (self-declared)";
        scan.nodeType = 1;
        scan.minRange = 1;
        scan.maxRange = 30;
        scan.requiresLineOfSight = true;

        // Voice
        var voiceGo = new GameObject("Voice");
        voiceGo.transform.SetParent(BiddyPrefab.transform, false);
        voiceGo.transform.localPosition = new Vector3(0f, 1.1f * scale, 0f);
        // MakeSource reads SfxGroup, which is still null here; FinishWithGameAssets assigns the
        // group to these sources afterwards. The voice's range comes from config, while the SFX
        // source on the root uses a fixed range of 40.
        ai.creatureVoice = MakeSource(voiceGo, Plugin.VoiceRange.Value);
        voiceGo.AddComponent<OccludeAudio>().useReverb = true;
        ai.creatureSFX = MakeSource(BiddyPrefab, 40f);

        // Five named states fill indices 0 to 4, five "Unused" fillers fill 5 to 9, and "Seen0"
        // onward starts at index 10, so the Seen state for player slot i sits at index 10 + i.
        string[] stateNames = new[] { "Roam", "AmbientScribDoon", "AmbientDingDong", "Unused", "Vanish" }
            .Concat(Enumerable.Range(5, 5).Select(i => "Unused"))
            .Concat(Enumerable.Range(0, BiddyAI.MaxPlayerSlots).Select(i => "Seen" + i))
            .ToArray();
        // Every state uses the same "Walking" animator parameter with boolValue false.
        ai.enemyBehaviourStates = stateNames.Select(n => new EnemyBehaviourState { name = n, parameterString = "Walking", boolValue = false }).ToArray();
        ai.enemyHP = 3;
        ai.AIIntervalTime = 0.2f;
        ai.updatePositionThreshold = 0.4f;

        // Type
        BiddyType = ScriptableObject.CreateInstance<EnemyType>();
        BiddyType.name = "CybeNia";
        BiddyType.enemyName = "CybeNia";
        BiddyType.enemyPrefab = BiddyPrefab;
        BiddyType.probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        BiddyType.isDaytimeEnemy = false;
        BiddyType.useNumberSpawnedFalloff = false;
        BiddyType.numberSpawnedFalloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        BiddyType.spawnInGroupsOf = 1;
        BiddyType.PowerLevel = 1f;
        BiddyType.MaxCount = 1;
        BiddyType.isOutsideEnemy = false;
        BiddyType.canBeStunned = false;
        BiddyType.canDie = false;
        BiddyType.destroyOnDeath = true;
        BiddyType.pushPlayerForce = 0f;
        BiddyType.pushPlayerDistance = 0f;
        BiddyType.SizeLimit = NavSizeLimit.NoLimit;
        BiddyType.miscAnimations = new MiscAnimation[0];
        // Order here sets the clip indices: ScribDoon 0, DingDong 1, SeenClip 2.
        BiddyType.audioClips = new[] { ScribDoon, DingDong, SeenClip };
        ai.enemyType = BiddyType;

        // Bestiary entry
        TerminalNode bestiaryNode = ScriptableObject.CreateInstance<TerminalNode>();
        bestiaryNode.name = "CybeNiaFile";
        bestiaryNode.creatureName = "CybeNia";
        bestiaryNode.clearPreviousText = true;
        bestiaryNode.maxCharactersToType = 35;
        bestiaryNode.displayText =
            "CYBENIA\n\n" +
            "Sigurd's danger level: Mostly to your ego\n\n" +
            "A pilot of the Galactic League who insists, loudly and often, that he has never lost a race. Crews report muttering in empty hallways and the shuffle of small clawed feet where nobody should be.\n\n" +
            "Merchandise: a Biddy plushie has turned up in several facilities. It squeaks. The Company will buy it.\n\n";

        TerminalKeyword keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.name = "CybeNiaKeyword";
        keyword.word = "biddy";

        Enemies.RegisterEnemy(BiddyType, Plugin.SpawnWeight.Value, Levels.LevelTypes.All, bestiaryNode, keyword);
    }

    internal static void CreateGift()
    {
        // The prefab starts with an empty MeshFilter and MeshRenderer. Its visible mesh,
        // materials, scale and child parts arrive later from CopyGiftVisuals, so until
        // FinishWithGameAssets runs it has no mesh.
        GiftPrefab = NetworkPrefabs.CreateNetworkPrefab("BiddyPeaceOffering");
        // Turns off Netcode's automatic parent syncing for this object.
        GiftPrefab.GetComponent<NetworkObject>().AutoObjectParentSync = false;
        GiftPrefab.layer = 6;
        GiftPrefab.tag = "PhysicsProp";
        var col = GiftPrefab.AddComponent<BoxCollider>();
        col.size = Vector3.one * 0.5f;
        GiftPrefab.AddComponent<MeshFilter>();
        GiftPrefab.AddComponent<MeshRenderer>();
        // This source is not stored. FinishWithGameAssets still finds it through
        // GetComponentsInChildren when it assigns the mixer group.
        MakeSource(GiftPrefab, 25f);

        GiftItem = ScriptableObject.CreateInstance<Item>();
        GiftItem.name = "BiddyPeaceOffering";
        // Called now so the item is usable before FinishWithGameAssets. It is called again after
        // the field copy, which would otherwise overwrite these values.
        SetGiftItemFields();

        var po = GiftPrefab.AddComponent<PeaceOfferingItem>();
        po.itemProperties = GiftItem;
        po.grabbable = true;
        po.grabbableToEnemies = false;
        po.customGrabTooltip = "Accept Biddy's Peace Offering : [E]";
        Items.RegisterItem(GiftItem);
    }

    internal static void CreatePlushie()
    {
        PlushieSqueeze = Plugin.Bundle.LoadAsset<AudioClip>("Plushie_Squeeze");
        PlushiePrefab = NetworkPrefabs.CreateNetworkPrefab("BiddyPlushie");
        PlushiePrefab.GetComponent<NetworkObject>().AutoObjectParentSync = false;
        PlushiePrefab.layer = 6;
        PlushiePrefab.tag = "PhysicsProp";
        var col = PlushiePrefab.AddComponent<BoxCollider>();
        // The box is 0.36 tall and centred at 0.18, so its bottom sits at the prefab's origin.
        col.size = new Vector3(0.22f, 0.36f, 0.22f);
        col.center = new Vector3(0f, 0.18f, 0f);

        // Model
        GameObject modelGo = Object.Instantiate(Plugin.Bundle.LoadAsset<GameObject>("BiddyModel"), PlushiePrefab.transform);
        modelGo.name = "Model";
        modelGo.transform.localScale = Vector3.one * PlushieScale;
        foreach (Renderer r in modelGo.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("Yamato")).ToList())
            Object.DestroyImmediate(r.gameObject);
        // Every renderer left after the removal is moved to layer 6, the same layer as the prefab
        // root.
        foreach (Renderer r in modelGo.GetComponentsInChildren<Renderer>(true))
            r.gameObject.layer = 6;

        var scanGo = new GameObject("ScanNode");
        scanGo.layer = 22;
        scanGo.transform.SetParent(PlushiePrefab.transform, false);
        scanGo.transform.localPosition = new Vector3(0f, 0.2f, 0f);
        var scanCol = scanGo.AddComponent<BoxCollider>();
        scanCol.isTrigger = true;
        var scan = scanGo.AddComponent<ScanNodeProperties>();
        scan.headerText = "Biddy plushie";
        scan.subText = "Value: ";
        scan.nodeType = 2;
        scan.minRange = 1;
        scan.maxRange = 13;
        scan.requiresLineOfSight = true;

        var squeakGo = new GameObject("Squeak");
        squeakGo.transform.SetParent(PlushiePrefab.transform, false);
        squeakGo.transform.localPosition = new Vector3(0f, 0.25f, 0f);
        // One source is shared by BiddyPlushie for its squeeze and by BiddyTalker.
        AudioSource squeak = MakeSource(squeakGo, 30f);

        PlushieItem = ScriptableObject.CreateInstance<Item>();
        PlushieItem.name = "BiddyPlushie";
        SetPlushieItemFields();

        var plushie = PlushiePrefab.AddComponent<BiddyPlushie>();
        plushie.itemProperties = PlushieItem;
        plushie.grabbable = true;
        plushie.grabbableToEnemies = true;
        plushie.squeak = squeak;
        // BiddyTalker gets the model transform, the squeak source and the prefab's right axis.
        BiddyTalker.Attach(modelGo.transform, squeak, PlushiePrefab.transform.right);
        // Registered as scrap with the configured rarity on all level types.
        Items.RegisterScrap(PlushieItem, Plugin.PlushieRarity.Value, Levels.LevelTypes.All);
    }

    // Re-applied by FinishWithGameAssets after the template item's fields are copied over.
    static void SetPlushieItemFields()
    {
        // Called from CreatePlushie and again in FinishWithGameAssets after the copy from the
        // template item, so this item's own values win.
        Item item = PlushieItem;
        item.itemName = "Biddy plushie";
        item.spawnPrefab = PlushiePrefab;
        item.isScrap = true;
        // The configured value is divided by 0.4 and rounded; a minimum of 20 gives minValue 50.
        // The maximum is never below the minimum, so min 20 and max 10 both give 50. SpawnPlushie
        // draws its value straight from the config instead.
        item.minValue = Mathf.RoundToInt(Plugin.PlushieMinValue.Value / 0.4f);
        item.maxValue = Mathf.RoundToInt(Mathf.Max(Plugin.PlushieMinValue.Value, Plugin.PlushieMaxValue.Value) / 0.4f);
        item.weight = 1.04f;
        item.twoHanded = false;
        item.requiresBattery = false;
        item.isConductiveMetal = false;
        item.syncUseFunction = true;
        item.holdButtonUse = false;
        item.toolTips = new[] { "Squeeze : [LMB]" };
        item.restingRotation = Vector3.zero;
        item.verticalOffset = 0.02f;
        item.positionOffset = new Vector3(0.02f, 0.03f, -0.08f);
        item.rotationOffset = new Vector3(90f, 90f, 0f);
        item.canBeGrabbedBeforeGameStart = true;
    }

    internal static void SpawnPlushie(Vector3 pos, bool inFactory)
    {
        // Spawned 0.3 above the requested point with a random yaw, under the round's scrap
        // container.
        GameObject go = Object.Instantiate(PlushiePrefab, pos + Vector3.up * 0.3f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), RoundManager.Instance.spawnedScrapContainer);
        GrabbableObject grab = go.GetComponent<GrabbableObject>();
        // isInFactory and fallTime are set before Spawn, so they are already in place when the
        // object is spawned.
        grab.isInFactory = inFactory;
        grab.fallTime = 0f;
        NetworkObject netObj = go.GetComponent<NetworkObject>();
        // In Netcode, Spawn and the following ClientRpc are server-side calls, so this method is
        // meant for the host.
        netObj.Spawn();
        // Random.Range on ints excludes its upper bound, hence the +1; with min 20 and max 40 the
        // value falls in 20..40. If max is set below min, the value is always min.
        int value = Random.Range(Plugin.PlushieMinValue.Value, Mathf.Max(Plugin.PlushieMinValue.Value, Plugin.PlushieMaxValue.Value) + 1);
        grab.SetScrapValue(value);
        // SetScrapValue only affects this side; the RPC sends the same value to every client.
        RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { netObj }, new[] { value });
        Plugin.Log.LogInfo($"plushie spawned at {pos} worth {value}");
    }

    // Re-applied by FinishWithGameAssets after the vanilla gift box's fields are copied over.
    static void SetGiftItemFields()
    {
        GiftItem.itemName = "Biddy's peace offering?";
        GiftItem.spawnPrefab = GiftPrefab;
        GiftItem.isScrap = true;
        // Min and max are the same configured value, so every gift is worth exactly that amount.
        GiftItem.minValue = GiftItem.maxValue = Plugin.GiftValue.Value;
        GiftItem.syncGrabFunction = true;
        GiftItem.canBeGrabbedBeforeGameStart = true;
    }

    internal static void FinishWithGameAssets()
    {
        // Reads StartOfRound.Instance, so it needs a loaded game. After a complete run, repeat
        // calls do nothing.
        if (finished) return;
        List<Item> items = StartOfRound.Instance.allItemsList.itemsList;
        // Each template is the first match: the first item whose prefab has GiftBoxItem, the first
        // with StunGrenadeItem, and the first Landmine under any level's spawnable map objects.
        Item giftBox = items.FirstOrDefault(i => i && i.spawnPrefab && i.spawnPrefab.GetComponent<GiftBoxItem>());
        Item stunNade = items.FirstOrDefault(i => i && i.spawnPrefab && i.spawnPrefab.GetComponent<StunGrenadeItem>());
        Landmine landmine = StartOfRound.Instance.levels
            .SelectMany(l => l.spawnableMapObjects ?? Array.Empty<SpawnableMapObject>())
            .Select(m => m.prefabToSpawn ? m.prefabToSpawn.GetComponentInChildren<Landmine>() : null)
            .FirstOrDefault(m => m);

        // Returns before finished is set, so a later call tries every lookup again.
        if (!giftBox) { Plugin.Log.LogError("vanilla gift box not found; peace offering will be invisible"); return; }
        FlashPrefab = stunNade ? stunNade.spawnPrefab.GetComponent<StunGrenadeItem>().stunGrenadeExplosion : null;

        // Searches the unlockables, including inactive children, for a teleporter flagged as the
        // inverse one; its spin sound becomes SpinUp.
        ShipTeleporter invTele = StartOfRound.Instance.unlockablesList.unlockables
            .Select(u => u.prefabObject ? u.prefabObject.GetComponentInChildren<ShipTeleporter>(true) : null)
            .FirstOrDefault(t => t && t.isInverseTeleporter);
        SpinUp = invTele ? invTele.teleporterSpinSFX : null;

        Item egg = items.FirstOrDefault(i => i && i.spawnPrefab && i.spawnPrefab.GetComponent<StunGrenadeItem>() && i.itemName.ToLower().Contains("egg"));
        // "Flashbang" picks the stun grenade's explosion, "TeleporterBeam" picks the inverse
        // teleporter's beam-up sound, and any other value picks the egg item's explosion. Each is
        // null if its source was not found.
        VanishPop = Plugin.VanishSound.Value switch
        {
            "Flashbang" => stunNade ? stunNade.spawnPrefab.GetComponent<StunGrenadeItem>().explodeSFX : null,
            "TeleporterBeam" => invTele ? invTele.teleporterBeamUpSFX : null,
            _ => egg ? egg.spawnPrefab.GetComponent<StunGrenadeItem>().explodeSFX : null,
        };
        MineBlast = landmine ? landmine.mineDetonate : null;
        // The first AudioSource on the gift box supplies the mixer group; without one, SfxGroup
        // stays null.
        SfxGroup = giftBox.spawnPrefab.GetComponentInChildren<AudioSource>()?.outputAudioMixerGroup;

        // Reflection copies every public instance field except itemId and name, so the gift takes
        // on all the game gift box's settings. SetGiftItemFields must follow to restore this
        // item's name, prefab, value and flags.
        foreach (FieldInfo f in typeof(Item).GetFields(BindingFlags.Public | BindingFlags.Instance))
            if (f.Name != "itemId" && f.Name != "name") f.SetValue(GiftItem, f.GetValue(giftBox));
        SetGiftItemFields();

        CopyGiftVisuals(giftBox.spawnPrefab);

        // The plushie copies from the item named "Rubber Ducky" and falls back to the gift box if
        // none is found; SetPlushieItemFields then restores its own values.
        Item plushieSource = items.FirstOrDefault(i => i && i.itemName == "Rubber Ducky") ?? giftBox;
        foreach (FieldInfo f in typeof(Item).GetFields(BindingFlags.Public | BindingFlags.Instance))
            if (f.Name != "itemId" && f.Name != "name") f.SetValue(PlushieItem, f.GetValue(plushieSource));
        SetPlushieItemFields();

        // The first HDRP/Lit material on the gift box becomes the base for every rebuilt material.
        Material templateMat = giftBox.spawnPrefab.GetComponentsInChildren<Renderer>()
            .SelectMany(r => r.sharedMaterials)
            .FirstOrDefault(m => m && m.shader && m.shader.name == "HDRP/Lit");
        // Without a template the bundle materials stay as loaded and no drive-by templates are
        // made, but finished is still set below.
        if (templateMat == null)
        {
            Plugin.Log.LogError("no HDRP/Lit template material found");
        }
        else
        {
            ApplyMaterials(BiddyPrefab, templateMat);
            ApplyMaterials(JceModel, templateMat);
            ApplyMaterials(PlushiePrefab, templateMat);
            MakeDriveByTemplates(templateMat);
        }
        // Sources created by MakeSource before SfxGroup existed are given the group here, so
        // instances spawned from these prefabs afterwards carry it.
        foreach (AudioSource src in BiddyPrefab.GetComponentsInChildren<AudioSource>(true).Concat(GiftPrefab.GetComponentsInChildren<AudioSource>(true)).Concat(PlushiePrefab.GetComponentsInChildren<AudioSource>(true)))
            src.outputAudioMixerGroup = SfxGroup;

        finished = true;
        Plugin.Log.LogInfo($"finished with game assets (flash={FlashPrefab != null}, mine sound={MineBlast != null}, mixer={SfxGroup != null}, spin-up={(SpinUp ? SpinUp.name : "none")}, vanish={(VanishPop ? VanishPop.name : "none")}, jce sounds={JceAttack != null && JceSheath != null})");
    }

    /// <summary>
    /// Only the gift box's direct children are copied. Each copy keeps only Transforms,
    /// MeshFilters, Renderers, Colliders, ScanNodeProperties and ParticleSystems.
    /// </summary>
    static void CopyGiftVisuals(GameObject src)
    {
        MeshFilter srcFilter = src.GetComponent<MeshFilter>();
        MeshRenderer srcRenderer = src.GetComponent<MeshRenderer>();
        if (srcFilter && srcRenderer)
        {
            GiftPrefab.GetComponent<MeshFilter>().sharedMesh = srcFilter.sharedMesh;
            GiftPrefab.GetComponent<MeshRenderer>().sharedMaterials = srcRenderer.sharedMaterials;
        }
        GiftPrefab.transform.localScale = src.transform.localScale;

        var baseCollider = src.GetComponent<BoxCollider>(); var prefabCollider = GiftPrefab.GetComponent<BoxCollider>();
        // The collider copy happens only if the source has a BoxCollider; otherwise the 0.5 cube
        // from CreateGift stays.
        if (baseCollider) { prefabCollider.center = baseCollider.center; prefabCollider.size = baseCollider.size; }

        foreach (Transform part in src.transform)
        {
            GameObject copy = Object.Instantiate(part.gameObject, GiftPrefab.transform, false);
            copy.name = part.name;
            foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                if (c is not Transform and not MeshFilter and not Renderer and not Collider and not ScanNodeProperties and not ParticleSystem) Object.DestroyImmediate(c);
            foreach (ScanNodeProperties n in copy.GetComponentsInChildren<ScanNodeProperties>(true))
            { n.headerText = "Biddy's peace offering?"; n.subText = $"Value: ${Plugin.GiftValue.Value}"; }
        }

        var po = GiftPrefab.GetComponent<PeaceOfferingItem>();
        po.mainObjectRenderer = GiftPrefab.GetComponent<MeshRenderer>();
        // If the root renderer has no material, for example because the source had no MeshFilter
        // and MeshRenderer to copy, the first child MeshRenderer that has one is used.
        if (!po.mainObjectRenderer.sharedMaterial) po.mainObjectRenderer = GiftPrefab.GetComponentsInChildren<MeshRenderer>().FirstOrDefault(r => r.sharedMaterial);
        GrabbableObject template = src.GetComponent<GrabbableObject>();
        // originalScale and floorYRot come from the game gift box's GrabbableObject.
        po.originalScale = template.originalScale;
        po.floorYRot = template.floorYRot;
    }

    /// <summary>
    /// Only material slots whose names are keys in TexturePrefix are replaced; all other slots keep
    /// their material. The array is assigned back because the sharedMaterials getter returns a
    /// copy.
    /// </summary>
    static void ApplyMaterials(GameObject root, Material template)
    {
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                // A null slot maps to an empty name, which is not a key, so the slot is left as it
                // is.
                string name = mats[i] ? mats[i].name.Replace(" (Instance)", "") : "";
                if (TexturePrefix.TryGetValue(name, out string p)) mats[i] = MakeLit(template, name, p);
            }
            r.sharedMaterials = mats;
        }
    }

    internal static void ClearHideFlags(GameObject go)
    {
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.hideFlags = HideFlags.None;
    }

    static void MakeDriveByTemplates(Material template)
    {
        GameObject bikeAsset = Plugin.Bundle.LoadAsset<GameObject>("BiddyBike");
        // With no bike asset, neither BikeTemplate nor RiderTemplate is set.
        if (!bikeAsset) { Plugin.Log.LogWarning("BiddyBike not in the asset bundle; no drive-by"); return; }
        GameObject bikeTemplate = new GameObject("BiddyBikeTemplate");
        bikeTemplate.SetActive(false);
        var mesh = Object.Instantiate(bikeAsset, bikeTemplate.transform, false);
        mesh.name = "Mesh";
        // Every bike material is swapped for a flat-coloured one chosen by name, and shadow
        // casting is forced on.
        foreach (Renderer r in bikeTemplate.GetComponentsInChildren<Renderer>(true))
        {
            r.sharedMaterials = r.sharedMaterials.Select(m => BikeLit(template, m ? m.name.Replace(" (Instance)", "") : "")).ToArray();
            r.shadowCastingMode = ShadowCastingMode.On;
        }
        // The bike template stays inactive, and its whole tree is hidden and kept out of saving.
        foreach (Transform t in bikeTemplate.GetComponentsInChildren<Transform>(true))
            t.gameObject.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
        BiddyDriveBy.BikeTemplate = bikeTemplate;

        // The rider is a fresh copy of the enemy model with the Yamato renderers removed, then
        // textured the same way as the enemy.
        GameObject riderTemplate = Object.Instantiate(Plugin.Bundle.LoadAsset<GameObject>("BiddyModel"));
        riderTemplate.name = "BiddyRiderTemplate";
        riderTemplate.SetActive(false);
        foreach (Renderer r in riderTemplate.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("Yamato")).ToList())
            Object.DestroyImmediate(r.gameObject);
        ApplyMaterials(riderTemplate, template);
        foreach (Transform t in riderTemplate.GetComponentsInChildren<Transform>(true))
            t.gameObject.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;
        BiddyDriveBy.RiderTemplate = riderTemplate;
    }

    static Material BikeLit(Material template, string name)
    {
        // Uses the first BikeSurfaces key that appears anywhere in the material name; a name with
        // no match gets the grey default below.
        string hit = BikeSurfaces.Keys.FirstOrDefault(name.Contains);
        (Color c, float metal, float smooth, float emis) = hit != null ? BikeSurfaces[hit] : (new Color(0.4f, 0.4f, 0.42f), 0.6f, 0.4f, 0f);

        // Keywords and texture maps from the template are cleared so only the flat values drive
        // the look; ValidateMaterial then resets the HDRP keywords for an opaque surface.
        var m = new Material(template);
        m.name = "BiddyBike_" + (hit ?? "Other");
        foreach (string kw in m.shaderKeywords) m.DisableKeyword(kw);
        foreach (string p in new[] { "_BaseColorMap", "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap" }) m.SetTexture(p, null);
        m.SetColor("_BaseColor", c);
        m.SetFloat("_Metallic", metal);
        m.SetFloat("_Smoothness", smooth);
        // Emission is the base colour times its strength; the Headlight's (1, 0.95, 0.85) at 60
        // gives RGB (60, 57, 51), and a strength of 0 gives black.
        m.SetColor("_EmissiveColor", emis > 0 ? c * emis : Color.black);
        HDMaterial.SetSurfaceType(m, false);
        HDMaterial.ValidateMaterial(m);
        return m;
    }

    /// <summary>
    /// Textures are loaded by prefix plus suffix; "MI_Carrot_Head" with prefix "T_Carrot_Head"
    /// loads T_Carrot_Head_D, _N and _Mask and names the result "MI_Carrot_Head_HDRP".
    /// </summary>
    static Material MakeLit(Material template, string name, string prefix)
    {
        AssetBundle a = Plugin.Bundle;

        var m = new Material(template);
        m.name = name + "_HDRP";
        foreach (string kw in m.shaderKeywords) m.DisableKeyword(kw);

        m.SetColor("_BaseColor", Color.white);
        m.SetTexture("_BaseColorMap", a.LoadAsset<Texture2D>(prefix + "_D"));
        Texture2D nrm = a.LoadAsset<Texture2D>(prefix + "_N");
        m.SetTexture("_NormalMap", nrm);
        m.SetFloat("_NormalScale", 1f);

        Texture2D mask = a.LoadAsset<Texture2D>(prefix + "_Mask");
        m.SetTexture("_MaskMap", mask);
        m.SetFloat("_Metallic", 0f);
        m.SetFloat("_Smoothness", 0.4f);
        // The remap ranges of 0 to 1 pass the mask map's metallic, smoothness and AO through
        // unchanged.
        m.SetFloat("_MetallicRemapMin", 0f);
        m.SetFloat("_MetallicRemapMax", 1f);
        m.SetFloat("_SmoothnessRemapMin", 0f);
        m.SetFloat("_SmoothnessRemapMax", 1f);
        m.SetFloat("_AORemapMin", 0f);
        m.SetFloat("_AORemapMax", 1f);

        m.SetTexture("_DetailMap", null);
        m.SetTexture("_EmissiveColorMap", null);
        m.SetColor("_EmissiveColor", Color.black);

        // The glass becomes a transparent surface with alpha 0.35, no mask map and smoothness
        // 0.95; every other material is opaque.
        if (name == "MI_Carrot_Glass")
        {
            m.SetColor("_BaseColor", new Color(0.6f, 0.7f, 0.75f, 0.35f));
            m.SetTexture("_MaskMap", null);
            m.SetFloat("_Smoothness", 0.95f);
            HDMaterial.SetSurfaceType(m, transparent: true);
        }
        else
        {
            HDMaterial.SetSurfaceType(m, false);
        }
        HDMaterial.ValidateMaterial(m);
        return m;
    }

    /// <summary>
    /// Makes a fully 3D source with linear falloff from 2 units to maxDistance and no Doppler
    /// shift. It takes whatever SfxGroup holds at call time, which is null before
    /// FinishWithGameAssets.
    /// </summary>
    internal static AudioSource MakeSource(GameObject go, float maxDistance)
    {
        AudioSource s = go.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = 2f;
        s.maxDistance = maxDistance;
        s.dopplerLevel = 0f;
        s.outputAudioMixerGroup = SfxGroup;
        return s;
    }

    /// <summary>
    /// Each call makes a throwaway object at pos that destroys itself when the clip is done.
    /// </summary>
    internal static void PlayAt(AudioClip clip, Vector3 pos, float maxDistance = 40f, float volume = 1f, float skip = 0f)
    {
        if (!clip) return;
        var go = new GameObject("BiddySound") { transform = { position = pos } };
        AudioSource src = MakeSource(go, maxDistance);
        // With a skip, the clip starts partway in, clamped to 0.01 before its end; a 3 s clip
        // skipped by 5 starts at 2.99. Only the other branch is also sent through WalkieTalkie.
        if (skip > 0f)
        {
            src.clip = clip;
            src.volume = volume;
            src.time = Mathf.Min(skip, clip.length - 0.01f);
            src.Play();
        }
        else
        {
            src.PlayOneShot(clip, volume);
            WalkieTalkie.TransmitOneShotAudio(src, clip, volume);
        }
        // The lifetime covers the remaining audio plus half a second; a 3 s clip skipped by 1 is
        // destroyed after 2.5 s.
        Object.Destroy(go, clip.length - skip + 0.5f);
    }

    /// <summary>
    /// Plays a 2D clip. With roomEffects it goes through SfxGroup and is affected by listener
    /// effects and reverb zones. Without it, it uses the game's music mixer group (or none if there
    /// is no SoundManager), bypasses both, and its volume is multiplied by CleanMusicBoost, so 1
    /// becomes 1.86.
    /// </summary>
    internal static void PlayMusic(AudioClip clip, float volume = 1f, bool roomEffects = false)
    {
        if (!clip) return;
        var go = new GameObject("BiddyMusic");
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.spatialBlend = 0f;
        AudioSource music = SoundManager.Instance ? SoundManager.Instance.musicSource : null;
        src.outputAudioMixerGroup = roomEffects ? SfxGroup : (music ? music.outputAudioMixerGroup : null);
        src.bypassListenerEffects = !roomEffects;
        src.bypassReverbZones = !roomEffects;
        Plugin.Log.LogInfo($"music via {(src.outputAudioMixerGroup ? $"{src.outputAudioMixerGroup.audioMixer.name}/{src.outputAudioMixerGroup.name}" : "master")} (sfx was {(SfxGroup ? $"{SfxGroup.audioMixer.name}/{SfxGroup.name}" : "none")})");
        src.PlayOneShot(clip, roomEffects ? volume : volume * CleanMusicBoost);
        Object.Destroy(go, clip.length + 0.5f);
    }

    internal static void VanishFlash(Vector3 pos)
    {
        // The borrowed flash is muted and its lights lose shadows before it is activated, then
        // removed after 5 s. The VanishBurst below is added whether or not the flash exists.
        if (FlashPrefab)
        {
            GameObject fx = Object.Instantiate(FlashPrefab, pos, Quaternion.identity);
            foreach (AudioSource src in fx.GetComponentsInChildren<AudioSource>(true)) src.mute = true;
            foreach (var light in fx.GetComponentsInChildren<HDAdditionalLightData>(true)) light.EnableShadows(false);
            fx.SetActive(true);
            Object.Destroy(fx, 5f);
        }
        var burst = new GameObject("BiddyVanishFX") { transform = { position = pos } };
        burst.AddComponent<VanishBurst>();
        Object.Destroy(burst, 3f);
    }

    /// <summary>
    /// Only a VanishBurst is used, set to 2500 intensity with a pale blue colour and removed after
    /// 3 s.
    /// </summary>
    internal static void BlinkFlash(Vector3 pos)
    {
        var go = new GameObject("BiddyBlinkFX") { transform = { position = pos } };
        var burst = go.AddComponent<VanishBurst>();
        burst.intensity = 2500f;
        burst.color = new Color(0.6f, 0.8f, 1f);
        Object.Destroy(go, 3f);
    }

    /// <summary>
    /// Maps material names, after " (Instance)" is stripped, to texture prefixes for MakeLit. Of
    /// the objects passed to ApplyMaterials, only JceModel keeps its renderers named "Yamato".
    /// </summary>
    static readonly Dictionary<string, string> TexturePrefix = new Dictionary<string, string>
    {
        { "MI_Carrot_Outfit", "T_Carrot_Outfit" },
        { "MI_Carrot_Chains", "T_Carrot_Chains" },
        { "MI_Carrot_Head", "T_Carrot_Head" },
        { "MI_Carrot_Helmet", "T_Carrot_Acc_Helmet" },
        { "MI_Carrot_Glass", "T_Carrot_Glass" },
        { "MI_Yamato_Main", "T_Yamato_Main" },
        { "MI_Yamato_Guard", "T_Yamato_Guard" },
    };

    // Colour, metallic, smoothness, emission strength per bike surface.
    static readonly Dictionary<string, (Color, float, float, float)> BikeSurfaces = new Dictionary<string, (Color, float, float, float)>
    {
        // Keys are matched as substrings of bike material names in BikeLit.
        ["AluminumSmooth"] = (new Color(0.78f, 0.79f, 0.8f), 0.9f, 0.65f, 0f),
        ["BrassSmooth"] = (new Color(0.55f, 0.43f, 0.26f), 1f, 0.5f, 0f),
        ["HeatedNickelSmooth"] = (new Color(0.56f, 0.5f, 0.46f), 1f, 0.55f, 0f),
        ["MagnesiumMatt"] = (new Color(0.5f, 0.5f, 0.52f), 1f, 0.35f, 0f),
        ["NickelMattClean"] = (new Color(0.62f, 0.6f, 0.57f), 1f, 0.45f, 0f),
        ["NickelMattDirty"] = (new Color(0.4f, 0.38f, 0.35f), 1f, 0.3f, 0f),
        ["PanelSteelRough"] = (new Color(0.45f, 0.45f, 0.47f), 1f, 0.3f, 0f),
        ["PaintedMetalBlack"] = (new Color(0.04f, 0.04f, 0.04f), 0.4f, 0.45f, 0f),
        ["LeatherRough"] = (new Color(0.12f, 0.07f, 0.045f), 0f, 0.3f, 0f),
        ["RubberRough"] = (new Color(0.02f, 0.02f, 0.02f), 0f, 0.2f, 0f),
        ["Livery"] = (new Color(0.36f, 0.06f, 0.06f), 0.25f, 0.55f, 0f),
        ["Headlight"] = (new Color(1f, 0.95f, 0.85f), 0f, 0.9f, 60f),
        ["Heat"] = (new Color(1f, 0.3f, 0.05f), 0f, 0.5f, 2.5f),
        ["Sign"] = (new Color(1f, 0.6f, 0.1f), 0f, 0.5f, 4f),
    };

    /// <summary>
    /// Mutable and read only in PlayMusic's path without room effects.
    /// </summary>
    internal static float CleanMusicBoost = 1.86f;
}
