/*
 * Sets the mod up once, when BepInEx loads it. Awake binds every setting into static config
 * entries that the rest of the mod reads, then loads the asset bundle that must sit beside the
 * DLL. Only if the bundle loads does it build the enemy, gift and plushie, load the cameo and
 * drive-by clips and apply the Harmony patches; a missing bundle logs an error and nothing else
 * happens. The patches then hook StartOfRound, so the blessing, cameo and drive-by are wired after
 * each round's Awake, and the game's assets are borrowed after its Start.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CybeNia;

/// <summary>
/// The start BepInEx calls: binds the config, loads the asset bundle from the plug-in's own folder,
/// builds the enemy, gift and plushie, loads the cameo and drive-by clips and applies the patches.
/// </summary>
[BepInPlugin(Guid, "CybeNia", "1.0.0")]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The same string serves as the BepInEx plug-in id and the Harmony id.
    /// </summary>
    internal const string Guid = "CybeNia";

    /// <summary>
    /// Set first thing in Awake. Other classes log through it, so it is null until the plug-in has
    /// woken.
    /// </summary>
    internal static ManualLogSource Log;
    internal static AssetBundle Bundle;

    /// <summary>
    /// These are static so the rest of the mod can read Plugin.X.Value without a plug-in instance.
    /// They stay null if Awake never runs.
    /// </summary>
    internal static ConfigEntry<int> SpawnWeight, GiftValue, BlessingHealth, PlushieMinValue, PlushieMaxValue, PlushieRarity;
    internal static ConfigEntry<float> WalkSpeed, ModelScale, SightRange, SpotDelay, VoiceRange, FootstepVolume, AmbientMinDelay, AmbientMaxDelay;
    internal static ConfigEntry<float> CameoChance, DriveByChance, DriveBySpeed;
    internal static ConfigEntry<bool> Cutscene, Blessing, Cameo, DriveBy, DebugCommands;
    internal static ConfigEntry<string> VanishSound;

    private void Awake()
    {
        Log = Logger;

        SpawnWeight = Config.Bind("Biddy", "SpawnWeight", 30, "Spawn weight inside the facility on every moon.");
        WalkSpeed = Config.Bind("Biddy", "WalkSpeed", 3.5f, "Walking speed, in metres a second.");
        ModelScale = Config.Bind("Biddy", "ModelScale", 1.5f, "Size of the model.");
        SightRange = Config.Bind("Biddy", "SightRange", 20f, "How far away a player can spot him, in metres.");
        SpotDelay = Config.Bind("Biddy", "SpotDelay", 1.5f, "Seconds between being spotted and the seen scene.");
        VoiceRange = Config.Bind("Biddy", "VoiceRange", 30f, "How far his voice carries, in metres.");
        FootstepVolume = Config.Bind("Biddy", "FootstepVolume", 1f, "Footstep volume; 0 turns them off.");
        AmbientMinDelay = Config.Bind("Biddy", "AmbientMinDelay", 20f, "Shortest wait between his unseen lines, in seconds.");
        AmbientMaxDelay = Config.Bind("Biddy", "AmbientMaxDelay", 40f, "Longest wait between his unseen lines, in seconds.");
        Cutscene = Config.Bind("Biddy", "Cutscene", true, "Play the seen cutscene for the player who spots him.");
        // The setting is kept as free text. Nothing here limits it to the three names in the
        // description.
        VanishSound = Config.Bind("Biddy", "VanishSound", "Egg", "The pop when he vanishes: Egg, Flashbang or TeleporterBeam.");
        GiftValue = Config.Bind("Gift", "GiftValue", 50, "Scrap value of the peace offering he leaves.");
        Blessing = Config.Bind("Gift", "Blessing", true, "Accepting the peace offering saves you once from a monster.");
        BlessingHealth = Config.Bind("Gift", "BlessingHealth", 50, "Health the blessing leaves you with.");
        PlushieMinValue = Config.Bind("Plushie", "PlushieMinValue", 20, "Lowest scrap value of a plushie.");
        PlushieMaxValue = Config.Bind("Plushie", "PlushieMaxValue", 40, "Highest scrap value of a plushie.");
        PlushieRarity = Config.Bind("Plushie", "PlushieRarity", 20, "Scrap rarity of the plushie on every moon.");
        Cameo = Config.Bind("Cameo", "Cameo", true, "He may turn up by the Company's sales desk.");
        CameoChance = Config.Bind("Cameo", "CameoChance", 0.1f, "Chance of the cameo on each visit to the Company, 0 to 1.");
        DriveBy = Config.Bind("DriveBy", "DriveBy", true, "He may race past on his motorbike.");
        DriveByChance = Config.Bind("DriveBy", "DriveByChance", 0.1f, "Chance of a drive-by on each landed day, 0 to 1.");
        DriveBySpeed = Config.Bind("DriveBy", "DriveBySpeed", 40f, "Speed of the bike, in metres a second.");
        DebugCommands = Config.Bind("Debug", "DebugCommands", false, "Enables the /biddy chat commands.");

        // The bundle is looked up in the folder of this DLL, so it must ship in the same
        // directory.
        string bundlePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cybenia.bundle");
        Bundle = AssetBundle.LoadFromFile(bundlePath);
        // Returning here skips both the content setup and PatchAll, so without the bundle no patch
        // runs and the mod adds nothing to the game.
        if (Bundle == null)
        {
            Log.LogError($"asset bundle not found at {bundlePath}; Biddy stays home");
            return;
        }

        // These run before the patches are applied, so their assets already exist when any patched
        // StartOfRound wakes.
        BiddyAssets.CreateEnemy();
        BiddyAssets.CreateGift();
        BiddyAssets.CreatePlushie();
        BiddyCameo.LoadAssets();
        BiddyDriveBy.LoadAssets();
        // Applies every [HarmonyPatch] class in this assembly, RoundStartPatch below included.
        new Harmony(Guid).PatchAll();
        Log.LogInfo("CybeNia loaded");
    }
}

/// <summary>
/// The round scene's start: its Awake wires up the blessing, cameo and drive-by, and its Start
/// lets the mod borrow the game's assets.
/// </summary>
[HarmonyPatch(typeof(StartOfRound))]
internal static class RoundStartPatch
{
    /// <summary>
    /// This is a postfix, so it runs after the game's own StartOfRound.Awake has finished.
    /// </summary>
    [HarmonyPatch("Awake"), HarmonyPostfix]
    private static void AfterAwake()
    {
        BiddyBlessing.OnRoundAwake();
        BiddyCameo.OnRoundAwake();
        BiddyDriveBy.OnRoundAwake();
    }

    /// <summary>
    /// Borrowing the game's assets waits for Start, one step after Awake.
    /// </summary>
    [HarmonyPatch("Start"), HarmonyPostfix]
    private static void AfterStart() => BiddyAssets.FinishWithGameAssets();
}
