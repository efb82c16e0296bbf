// Stand-in for the game's round (StartOfRound, RoundManager, SelectableLevel and its spawn lists, FootstepSurface, GameNetworkManager, SoundManager): days, landing spawns, noises.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

[Serializable] public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity; }
[Serializable] public class SpawnableItemWithRarity { public Item spawnableItem; public int rarity; }
[Serializable] public class SpawnableMapObject { public GameObject prefabToSpawn; }
[Serializable] public class FootstepSurface { public string surfaceTag; public AudioClip[] clips = new AudioClip[0]; }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName, riskLevel;
    public int levelID, minScrap = 6, maxScrap = 10;
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>(), OutsideEnemies = new List<SpawnableEnemyWithRarity>(), DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public AudioSource musicSource;
    void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public int walkableSurfacesMask, collidersAndRoomMaskAndDefault;
    public Transform middleOfShipNode, elevatorTransform;
    public Collider shipInnerRoomBounds;
    public GameObject explosionPrefab;
    public bool shipHasLanded, inShipPhase = true, shipIsLeaving, hangarDoorsClosed = true, allPlayersDead, allowLocalPlayerDeath = true;
    public float leaveTime = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
        LethalLib.Modules.GameHandOff.OnRoundAwake(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (!currentLevel && levels.Length > 0) currentLevel = levels[0];
        UpdatePlayersDead();
    }

    public void UpdatePlayersDead() => allPlayersDead = !allPlayerScripts.Any(p => p && p.isPlayerControlled && !p.isPlayerDead);

    public void ChangeLevel(int levelID)
    {
        if (inShipPhase) currentLevel = levels.First(l => l.levelID == levelID);
    }

    /// <summary>The ship lands on currentLevel: a new day, the living crew on board.</summary>
    public void StartGame()
    {
        if (!inShipPhase) return;
        inShipPhase = false;
        shipHasLanded = true;
        hangarDoorsClosed = false;
        foreach (PlayerControllerB p in allPlayerScripts)
            if (p.isPlayerControlled) { p.isInsideFactory = false; p.health = 100; p.criticallyInjured = p.bleedingHeavily = false; }
        UpdatePlayersDead();
        RoundManager.Instance.LoadNewLevel(currentLevel);
        StandInGame.Report($"landed on {currentLevel.PlanetName}");
    }

    public void ShipLeave()
    {
        if (!shipHasLanded || shipIsLeaving) return;
        shipIsLeaving = true;
        hangarDoorsClosed = true;
        StandInGame.Report("the ship is leaving");
        StartCoroutine(Leaving());
    }

    IEnumerator Leaving()
    {
        yield return new WaitForSeconds(leaveTime);
        ShipHasLeft();
    }

    /// <summary>The day is over: the ship is in orbit, the day's monsters and scrap gone, the crew back on board.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
        foreach (PlayerControllerB p in allPlayerScripts.Where(p => p.isPlayerControlled || p.isPlayerDead))
        {
            if (p.isPlayerDead) foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.isInsideFactory = false;
            p.health = 100;
            p.TeleportPlayer(middleOfShipNode.position + Vector3.down * 0.75f);
        }
        UpdatePlayersDead();
        StandInGame.Report("the ship has left; in orbit");
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public Transform spawnedScrapContainer;
    public GameObject[] insideAINodes = new GameObject[0];
    public float scrapValueMultiplier = 0.4f;
    /// <summary>The first inside monster comes out this long after landing.</summary>
    public float minEnemySpawnDelay = 90f, maxEnemySpawnDelay = 180f;
    float insideEnemyAt = -1f;

    void Awake() => Instance = this;

    void Update()
    {
        if (insideEnemyAt < 0f || Time.time < insideEnemyAt || !IsServer) return;
        insideEnemyAt = -1f;
        SpawnInsideEnemy();
    }

    public void LoadNewLevel(SelectableLevel level)
    {
        if (!level.spawnEnemiesAndScrap || !IsServer) return;
        SpawnScrapInLevel();
        // One inside monster is planned for 90 to 180 s after landing, and Update spawns it once.
        // In the game, inside monsters come out through vents in batches as the day's hours pass.
        insideEnemyAt = Time.time + Random.Range(minEnemySpawnDelay, maxEnemySpawnDelay);
    }

    static T ByRarity<T>(List<T> list, Func<T, int> rarity)
    {
        int total = list.Sum(x => Mathf.Max(0, rarity(x)));
        if (total <= 0) return default;
        int roll = Random.Range(0, total);
        foreach (T x in list) if ((roll -= Mathf.Max(0, rarity(x))) < 0) return x;
        return default;
    }

    Vector3 InsidePoint(float jitter) =>
        GetNavMeshPosition(insideAINodes[Random.Range(0, insideAINodes.Length)].transform.position + new Vector3(Random.Range(-jitter, jitter), 0f, Random.Range(-jitter, jitter)), default, 4f);

    /// <summary>Scrap by rarity from the level's list, at the facility's nodes, its values synced.</summary>
    public void SpawnScrapInLevel()
    {
        SelectableLevel level = StartOfRound.Instance.currentLevel;
        var pool = level.spawnableScrap.Where(s => s.spawnableItem && s.spawnableItem.spawnPrefab).ToList();
        if (pool.Count == 0 || insideAINodes.Length == 0) return;
        var refs = new List<NetworkObjectReference>();
        var values = new List<int>();
        var names = new List<string>();
        for (int i = Random.Range(level.minScrap, level.maxScrap + 1); i > 0; i--)
        {
            Item item = ByRarity(pool, s => s.rarity)?.spawnableItem;
            if (!item) break;
            // Scrap goes near a random inside AI node, pushed up to 2 units off it on each axis
            // and snapped to the NavMesh within 4 units. In the game, scrap is placed at scrap
            // spawn points in the generated facility.
            GameObject go = Instantiate(item.spawnPrefab, InsidePoint(2f) + Vector3.up * 0.5f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), spawnedScrapContainer);
            var grab = go.GetComponent<GrabbableObject>();
            grab.isInFactory = true;
            grab.fallTime = 0f;
            var net = go.GetComponent<NetworkObject>();
            net.Spawn();
            refs.Add(net);
            values.Add((int)(Random.Range(item.minValue, item.maxValue) * scrapValueMultiplier));
            names.Add(item.itemName);
        }
        SyncScrapValuesClientRpc(refs.ToArray(), values.ToArray());
        StandInGame.Report($"{names.Count} scrap in the facility: {string.Join(", ", names)}");
    }

    /// <summary>One inside monster, by rarity from the level's Enemies, somewhere in the facility.</summary>
    public EnemyAI SpawnInsideEnemy()
    {
        int i = StartOfRound.Instance.currentLevel.Enemies.IndexOf(ByRarity(StartOfRound.Instance.currentLevel.Enemies, e => e.rarity));
        if (i < 0 || insideAINodes.Length == 0) return null;
        var net = SpawnEnemyGameObject(InsidePoint(0f), Random.Range(0f, 360f), i);
        return net.TryGet(out NetworkObject no) ? no.GetComponent<EnemyAI>() : null;
    }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (!enemyType) enemyType = StartOfRound.Instance.currentLevel.Enemies[enemyNumber].enemyType;
        GameObject go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var net = go.GetComponentInChildren<NetworkObject>();
        net.Spawn(true);
        var ai = go.GetComponent<EnemyAI>();
        if (ai && !SpawnedEnemies.Contains(ai)) SpawnedEnemies.Add(ai);
        StandInGame.Report($"{enemyType.enemyName} #{net.NetworkObjectId} spawned at {spawnPosition}");
        return net;
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1) =>
        NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask) ? navMeshHit.position : pos;

    [ClientRpc]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            if (spawnedScrap[i].TryGet(out NetworkObject no) && no.GetComponent<GrabbableObject>() is GrabbableObject g)
                g.SetScrapValue(allScrapValue[i]);
    }

    /// <summary>Every living enemy within range hears it (half the range from inside the closed ship).</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        foreach (EnemyAI e in SpawnedEnemies.ToList())
            if (e && !e.isEnemyDead && Vector3.Distance(e.transform.position, noisePosition) < noiseRange)
                e.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }

    /// <summary>End of the day: the day's monsters and the scrap not held or on the ship are gone.</summary>
    public void DespawnPropsAtEndOfRound()
    {
        insideEnemyAt = -1f;
        foreach (EnemyAI e in SpawnedEnemies.ToList()) if (e) Despawn(e.gameObject);
        SpawnedEnemies.Clear();
        foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
            if (!g.isHeld && !g.isInShipRoom && g.itemProperties && g.itemProperties.isScrap) Despawn(g.gameObject);
    }

    static void Despawn(GameObject go)
    {
        var net = go.GetComponent<NetworkObject>();
        if (net && net.IsSpawned) net.Despawn(true);
        else Destroy(go);
    }
}
