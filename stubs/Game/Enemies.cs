// Stand-in for the game's enemies (EnemyAI, EnemyType, EnemyBehaviourState, AISearchRoutine, EnemyAICollisionDetect, ...) and its plain vanilla monsters.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

/// <summary>
/// Enemies run a simple AI on their owner: Update calls DoAIInterval every AIIntervalTime to steer
/// the NavMeshAgent toward destination, a search coroutine picks random reachable points around a
/// centre, and the subclasses either chase noises or hunt and strike players. Kills go from
/// KillEnemyOnOwnerClient through a ServerRpc into KillEnemy.
/// </summary>
public enum NavSizeLimit { NoLimit }
[Serializable] public class MiscAnimation { }
[Serializable] public class EnemyBehaviourState { public string name, parameterString; public bool boolValue; }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
    public bool isDaytimeEnemy, isOutsideEnemy, useNumberSpawnedFalloff, canBeStunned, canDie = true, canBeDestroyed = true, destroyOnDeath;
    public int spawnInGroupsOf = 1, MaxCount = 1;
    public float PowerLevel = 1f, pushPlayerForce, pushPlayerDistance;
    public NavSizeLimit SizeLimit;
    public MiscAnimation[] miscAnimations = new MiscAnimation[0];
    public AudioClip[] audioClips = new AudioClip[0];
}

/// <summary>A roam between random navmesh points around searchCenter.</summary>
public class AISearchRoutine
{
    public bool inProgress;
    public Vector3 searchCenter, currentTargetPosition;
    public float searchWidth = 30f;
    internal Coroutine routine;
}

/// <summary>
/// In this stub this component only holds the link to its enemy and has no trigger handling, so
/// touching it does nothing, unlike the game's version, which passes the contact on to its EnemyAI.
/// </summary>
public class EnemyAICollisionDetect : MonoBehaviour { public EnemyAI mainScript; }

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public Transform eye;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureVoice, creatureSFX;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex, previousBehaviourStateIndex, enemyHP = 3;
    public float AIIntervalTime = 0.2f, updatePositionThreshold = 1f;
    public bool isEnemyDead, isOutside, inSpecialAnimation, moveTowardsDestination = true;
    public Vector3 destination;
    public PlayerControllerB targetPlayer, inSpecialAnimationWithPlayer;
    public AISearchRoutine currentSearch;
    float aiTimer;

    public virtual void Start()
    {
        if (!agent) agent = GetComponentInChildren<NavMeshAgent>();
        isOutside = enemyType && enemyType.isOutsideEnemy;
        if (agent) agent.Warp(transform.position);
        destination = transform.position;
        SwitchToBehaviourState(currentBehaviourStateIndex);
        if (RoundManager.Instance && !RoundManager.Instance.SpawnedEnemies.Contains(this)) RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    public virtual void Update()
    {
        if (isEnemyDead || !IsOwner) return;
        aiTimer -= Time.deltaTime;
        if (aiTimer > 0f) return;
        aiTimer = AIIntervalTime;
        DoAIInterval();
    }

    /// <summary>Runs on the owner every AIIntervalTime: steers the agent to destination.</summary>
    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && !inSpecialAnimation && agent && agent.isOnNavMesh && !agent.isStopped
            && (!agent.hasPath || Vector3.Distance(agent.destination, destination) > 0.5f))
            agent.SetDestination(destination);
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        Vector3 to = RoundManager.Instance.GetNavMeshPosition(position, default, 2.7f);
        if (checkForPath && agent)
        {
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(transform.position, to, -1, path) || path.status != NavMeshPathStatus.PathComplete) return false;
        }
        moveTowardsDestination = true;
        destination = to;
        return true;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
        currentBehaviourState = stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length ? enemyBehaviourStates[stateIndex] : null;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.searchCenter = startOfSearch;
        currentSearch.inProgress = true;
        currentSearch.routine = StartCoroutine(Search(currentSearch));
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        StopCoroutine(search.routine);
        if (clear) search.currentTargetPosition = search.searchCenter;
    }

    /// <summary>Looks about for a moment, then walks to a random reachable navmesh point near the search's centre; again.</summary>
    IEnumerator Search(AISearchRoutine s)
    {
        while (s.inProgress)
        {
            yield return new WaitForSeconds(Random.Range(1f, 3f));
            for (int tries = 0; tries < 20; tries++)
            {
                Vector2 r = Random.insideUnitCircle * s.searchWidth;
                if (NavMesh.SamplePosition(s.searchCenter + new Vector3(r.x, 0f, r.y), out NavMeshHit hit, 1f, -1)
                    && Vector3.Distance(hit.position, transform.position) > 3f && SetDestinationToPosition(hit.position, true)) break;
            }
            s.currentTargetPosition = destination;
            for (float until = Time.time + 20f; s.inProgress && Time.time < until && Vector3.Distance(transform.position, destination) > 1f;)
                yield return null;
        }
    }

    /// <summary>Hides or shows every renderer of the enemy (those tagged DoNotSet only with overrideDoNotSet).</summary>
    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool ignoreShadowCasters = false)
    {
        // In this stub ignoreShadowCasters has no effect, so shadow-only renderers are switched
        // like every other renderer.
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            if (overrideDoNotSet || !r.CompareTag("DoNotSet")) r.enabled = enable;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public void CancelSpecialAnimationWithPlayer()
    {
        PlayerControllerB p = inSpecialAnimationWithPlayer;
        if (p)
        {
            p.inSpecialInteractAnimation = false;
            p.inAnimationWithEnemy = null;
            p.snapToServerPosition = false;
        }
        inSpecialAnimationWithPlayer = null;
        inSpecialAnimation = false;
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead || !enemyType.canDie && !overrideDestroy) return;
        KillEnemyServerRpc(overrideDestroy || enemyType.destroyOnDeath);
    }

    [ServerRpc(RequireOwnership = false)]
    public void KillEnemyServerRpc(bool destroy)
    {
        if (isEnemyDead && !destroy) return;
        KillEnemy(destroy);
    }

    /// <summary>Dead: the AI and agent stop; removed from the game when destroy or destroyOnDeath.</summary>
    public virtual void KillEnemy(bool destroy = false)
    {
        bool wasDead = isEnemyDead;
        isEnemyDead = true;
        StopSearch(currentSearch);
        CancelSpecialAnimationWithPlayer();
        targetPlayer = null;
        if (agent) { if (agent.isOnNavMesh) agent.ResetPath(); agent.enabled = false; }
        if (creatureVoice) creatureVoice.Stop();
        if (destroy || enemyType.destroyOnDeath)
        {
            if (NetworkObject && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
            else Destroy(gameObject);
        }
        if (!wasDead) StandInGame.Report($"{enemyType.enemyName} #{NetworkObjectId} {(destroy || enemyType.destroyOnDeath ? "removed" : "killed")}");
    }

    public override void OnDestroy()
    {
        if (RoundManager.Instance) RoundManager.Instance.SpawnedEnemies.Remove(this);
        base.OnDestroy();
    }
}

/// <summary>A vanilla roamer: wanders the navmesh around it and goes to look where it hears a noise.</summary>
public class WandererAI : EnemyAI
{
    public Vector3 lastHeardNoise;
    public float lastHeardNoiseTime = -100f;

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead || inSpecialAnimation || targetPlayer || Time.time - lastHeardNoiseTime < 8f) return;
        if (currentSearch == null || !currentSearch.inProgress) StartSearch(transform.position);
    }

    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        if (isEnemyDead || inSpecialAnimation || targetPlayer) return;
        lastHeardNoise = noisePosition;
        lastHeardNoiseTime = Time.time;
        StopSearch(currentSearch);
        SetDestinationToPosition(noisePosition);
        StandInGame.Report($"{enemyType.enemyName} #{NetworkObjectId} heard a noise at {noisePosition} and heads for it");
    }
}

/// <summary>The facility's prowler: goes for a player it sees on its side of the door and strikes one it reaches.</summary>
public class LurkerAI : WandererAI
{
    public float sightRange = 15f, reach = 1.5f, strikeCooldown = 1.5f;
    public int strikeDamage = 100;
    float nextStrike;

    bool Huntable(PlayerControllerB p) => p && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory != isOutside;

    PlayerControllerB Spot()
    {
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!Huntable(p)) continue;
            Vector3 head = p.gameplayCamera.transform.position;
            if (Vector3.Distance(eye.position, head) < sightRange
                && !Physics.Linecast(eye.position, head, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return p;
        }
        return null;
    }

    public override void DoAIInterval()
    {
        if (!isEnemyDead && !inSpecialAnimation)
        {
            if (!Huntable(targetPlayer) || Vector3.Distance(transform.position, targetPlayer.transform.position) > sightRange * 1.5f) targetPlayer = Spot();
            if (targetPlayer) StopSearch(currentSearch);
        }
        base.DoAIInterval();
        if (isEnemyDead || inSpecialAnimation || !targetPlayer) return;
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= reach)
        {
            if (Time.time >= nextStrike) StrikePlayer(targetPlayer);
        }
        else SetDestinationToPosition(targetPlayer.transform.position);
    }

    /// <summary>The blow: holds the player in its attack while it deals the damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StrikePlayer(PlayerControllerB p)
    {
        nextStrike = Time.time + strikeCooldown;
        inSpecialAnimationWithPlayer = p;
        p.inSpecialInteractAnimation = true;
        p.inAnimationWithEnemy = this;
        if (creatureSFX && enemyType.audioClips.Length > 0) creatureSFX.PlayOneShot(enemyType.audioClips[0]);
        p.DamagePlayer(strikeDamage, true, true, CauseOfDeath.Mauling, 1);
        if (inSpecialAnimationWithPlayer == p) CancelSpecialAnimationWithPlayer();
        if (p.isPlayerDead) targetPlayer = null;
    }
}
