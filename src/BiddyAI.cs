/*
 * Drives a wandering creature whose behaviour-state index is the shared state every machine reads.
 * DoAIInterval keeps a search running, times ambient voice lines and watches for a player with
 * line of sight. After a notice delay it enters a seen state that encodes the player's slot, and
 * when the stare ends it switches to Vanish. Update on each machine fires OnEnterState once per
 * state change (voice, animation, cutscene, glow), animates walking and footsteps from measured
 * movement, and plays the vanish. When the vanish ends, the owner kills the enemy and, on the
 * server, spawns a scrap gift.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace CybeNia;

// A wholesome wandering creature. It roams the facility until a player keeps it in sight, then
// stares back, spins up in a growing glow, flashes and vanishes, leaving a scrap gift behind.
public class BiddyAI : EnemyAI
{
    /// <summary>
    /// Roaming counts every index up to AmbientDingDong as roaming, so these three must stay the
    /// lowest values; Vanish sits below SeenBase, so IsSeenState never matches it.
    /// </summary>
    public const int Roam = 0;           // wander, search the playspace
    public const int AmbientScribDoon = 1; // wander, playing a voice line
    public const int AmbientDingDong = 2;
    public const int Vanish = 4;
    public const int SeenBase = 10;      // SeenBase + n: seen by player slot n
    public const int MaxPlayerSlots = 64;

    // Vanish duration and the point at which the flash goes off.
    private const float VanishTime = 3f;
    /// <summary>
    /// Fraction of vanish progress, not seconds: 0.92 of 3s puts the flash 2.76s into the vanish.
    /// </summary>
    private const float FlashAt = 0.92f;

    /// <summary>
    /// Registry of live instances, added in Start and removed in OnDestroy.
    /// </summary>
    internal static readonly List<BiddyAI> Active = new List<BiddyAI>();

    public UnityEngine.Transform model;

    private PlayerControllerB seer;           // who they locked eyes with
    private PlayerControllerB noticedBy;      // candidate spotter, the scene starts after SpotDelay
    /// <summary>
    /// Counts down from SpotDelay, one AI interval per tick, once a candidate spotter is latched.
    /// </summary>
    private float noticeTimer;
    private float ambientTimer;
    /// <summary>
    /// Reused timer: in a seen state it holds the stare, and in an ambient state it covers the
    /// voice line's length.
    /// </summary>
    private float stateTimer;
    private float vanishTimer;
    private float idleBreakTimer;
    private float smoothSpeed;
    private float standingTime;
    private bool giftSpawned;
    private bool flashed;
    private Vector3 modelBaseLocal;
    private Vector3 lastPos;

    /// <summary>
    /// Step moments in a 120-frame walk cycle; Footsteps maps the animator's normalized time onto
    /// the same 0–120 scale.
    /// </summary>
    private static readonly float[] StepFrames = { 1f, 16f, 31f, 46f, 60f, 74f, 90f, 105f };
    /// <summary>
    /// Starts at -1 so the first Update treats the initial state as newly entered.
    /// </summary>
    private int localState = -1;
    /// <summary>
    /// -1 means no previous walk sample, so the next Footsteps call only records a frame.
    /// </summary>
    private float lastWalkFrame = -1f;
    private int lastStepClip = -1;
    private Quaternion modelBaseRot;   // the model's rest rotation, spun around during the vanish
    private HDAdditionalLightData glow;
    private AudioSource stepAudio;
    private int surfaceIndex;          // last floor surface found under the feet

    public static bool IsSeenState(int s) => s >= SeenBase;
    /// <summary>
    /// True for Roam and both ambient states, so the creature keeps walking while a voice line
    /// plays.
    /// </summary>
    private bool Roaming => currentBehaviourStateIndex <= AmbientDingDong;

    // Seen state n means allPlayerScripts[n - SeenBase] is the character watching us.
    public PlayerControllerB Spotter =>
        IsSeenState(currentBehaviourStateIndex)
            ? StartOfRound.Instance.allPlayerScripts[currentBehaviourStateIndex - SeenBase]
            : seer;

    public override void Start()
    {
        gameObject.hideFlags = HideFlags.None;
        Active.Add(this);
        base.Start();
        // Rest pose captured before any vanish; AnimateVanish offsets the lift and spin from these
        // values.
        modelBaseLocal = model.localPosition;

        // 3D footstep source with linear falloff between 3 and 20 units, added at runtime.
        stepAudio = gameObject.AddComponent<AudioSource>();
        stepAudio.playOnAwake = false;
        stepAudio.spatialBlend = 1f;
        stepAudio.rolloffMode = AudioRolloffMode.Linear;
        stepAudio.minDistance = 3f;
        stepAudio.maxDistance = 20f;
        stepAudio.dopplerLevel = 0f;
        stepAudio.outputAudioMixerGroup = BiddyAssets.SfxGroup;
        BiddyTalker.Attach(model, creatureVoice, transform.right);

        modelBaseRot = model.localRotation;
        lastPos = transform.position;
        ResetAmbientTimer();
        // First idle break comes after 6–14s; later ones are redrawn at 8–16s.
        idleBreakTimer = Random.Range(6f, 14f);
        if (IsOwner)
        {
            StartSearch(transform.position, null);
        }
        Plugin.Log.LogInfo($"Biddy #{NetworkObjectId} spawned at {transform.position} (owner={IsOwner})");
    }

    private void ResetAmbientTimer() => ambientTimer = Random.Range(Plugin.AmbientMinDelay.Value, Plugin.AmbientMaxDelay.Value);

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
        {
            return;
        }

        // A seen state only counts down the stare and then hands over to Vanish; returning here
        // skips spotting, ambient lines and search restarts.
        if (IsSeenState(currentBehaviourStateIndex))
        {
            stateTimer -= AIIntervalTime;
            if (stateTimer <= 0f)
            {
                stateTimer = VanishTime;
                SwitchToBehaviourState(Vanish);
            }
            return;
        }

        switch (currentBehaviourStateIndex)
        {
            case Roam:
            case AmbientScribDoon:
            case AmbientDingDong:
                // The first sighting latches the player and starts the timer. Later ticks only
                // count down without re-checking sight, so the scene still starts if the player
                // looks away.
                if (noticedBy == null)
                {
                    noticedBy = FindSeer();
                    if (noticedBy != null)
                    {
                        noticeTimer = Plugin.SpotDelay.Value;
                        Plugin.Log.LogInfo($"Biddy #{NetworkObjectId} spotted by {noticedBy.playerUsername} at {transform.position}; scene in {noticeTimer:0.0}s t={Time.time:0.00}");
                    }
                }
                else
                {
                    noticeTimer -= AIIntervalTime;
                }

                // With a delay of 1.0 and 0.25s ticks, the sighting tick sets 1.0, and four more
                // ticks bring it to 0, which starts the scene. A delay of 0 or less starts it on
                // the sighting tick itself.
                if (noticedBy != null && noticeTimer <= 0f)
                {
                    // If the latched player has left or died, whoever has sight now takes the
                    // scene. If nobody does, the latch is cleared and roaming goes on.
                    PlayerControllerB confrontation = noticedBy.isPlayerControlled && !noticedBy.isPlayerDead
                        ? noticedBy
                        : FindSeer(); // they are gone, whoever has eye contact now owns the scene
                    noticedBy = null;
                    if (confrontation != null)
                    {
                        // Breaking here skips the ambient logic and the search restart, since
                        // BeginSeen has just stopped the search.
                        BeginSeen(confrontation);
                        break;
                    }
                }

                // The ambient countdown runs only while plainly roaming. In every other case (a
                // line playing, or a pending spotter) stateTimer runs down, then the ambient delay
                // is redrawn and the state set to Roam.
                if (currentBehaviourStateIndex == Roam && noticedBy == null)
                {
                    ambientTimer -= AIIntervalTime;
                    if (ambientTimer <= 0f)
                    {
                        int next = Random.value < 0.5f ? AmbientScribDoon : AmbientDingDong;
                        // The state lasts the clip's length plus 0.5s, so a 2s line keeps the
                        // ambient state for 2.5s.
                        stateTimer = (next == AmbientScribDoon ? BiddyAssets.ScribDoon : BiddyAssets.DingDong).length + 0.5f;
                        SwitchToBehaviourState(next);
                    }
                }
                else
                {
                    stateTimer -= AIIntervalTime;
                    if (stateTimer <= 0f)
                    {
                        ResetAmbientTimer();
                        SwitchToBehaviourState(Roam);
                    }
                }

                // Restarts the search whenever none is running, so roaming resumes after a line or
                // a dropped spotter.
                if (currentSearch == null || !currentSearch.inProgress)
                {
                    StartSearch(transform.position, null);
                }
                break;
        }
    }

    public override void OnDestroy()
    {
        Active.Remove(this);
        Plugin.Log.LogInfo($"Biddy #{NetworkObjectId} despawned");
        base.OnDestroy();
    }

    /// <summary>
    /// Returns the first qualifying player in slot order, not the nearest.
    /// </summary>
    private PlayerControllerB FindSeer()
    {
        // sight (LOS to the eye, within range, same side of the exit doors) plus aim
        float sight = Plugin.SightRange.Value;
        Vector3 eye = this.eye.position;
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB p = players[i];
            // Skips empty or dead slots and players on the other side of the exit doors from the
            // creature.
            if (!p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory == isOutside)
            {
                continue;
            }
            Vector3 cam = p.gameplayCamera.transform.position;
            // A cheap distance test from the player's camera to the eye runs before the
            // line-of-sight call.
            if (Vector3.Distance(cam, eye) > sight)
            {
                continue;
            }
            // The range is truncated to an int, so a sight range of 12.7 is checked as 12.
            if (p.HasLineOfSightToPosition(eye, 40f, (int)sight))
            {
                return p;
            }
        }
        return null;
    }

    // Switch to our own seen state. The state index carries the seer's player slot, so every
    // machine knows who we are staring at.
    internal void BeginSeen(PlayerControllerB p)
    {
        seer = p;
        if (currentSearch != null)
        {
            StopSearch(currentSearch);
        }
        // Stand still for the confrontation.
        moveTowardsDestination = false;
        // The path is cleared only when the agent is on the NavMesh, but the velocity is zeroed in
        // either case.
        if (agent.isOnNavMesh)
        {
            agent.ResetPath();
        }
        agent.velocity = Vector3.zero;
        stateTimer = BiddyAssets.SeenClip.length - 0.7f; // holds the stare until ~0.7s before the line ends
        Plugin.Log.LogInfo($"Biddy #{NetworkObjectId} seen by {p.playerUsername} at {transform.position} t={Time.time:0.00}");
        // Player slot 2 becomes state 12, which Spotter decodes back to allPlayerScripts[2].
        SwitchToBehaviourState(SeenBase + System.Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p));
    }

    // Leaves a networked scrap gift of the configured value where we stood.
    private void SpawnGift()
    {
        Vector3 at = transform.position;
        // Snaps to the NavMesh within 2 units when possible; otherwise the gift drops at the
        // creature's own position.
        if (NavMesh.SamplePosition(at, out NavMeshHit hit, 2f, -1))
        {
            at = hit.position;
        }
        // Raised 0.4 units and keeping only the creature's yaw, parented under the round's scrap
        // container.
        GameObject gift = Instantiate(BiddyAssets.GiftPrefab, at + Vector3.up * 0.4f,
            Quaternion.Euler(0f, transform.eulerAngles.y, 0f), RoundManager.Instance.spawnedScrapContainer);
        GrabbableObject grab = gift.GetComponent<GrabbableObject>();
        grab.isInFactory = !isOutside;
        grab.fallTime = 0f;
        NetworkObject net = gift.GetComponent<NetworkObject>();
        // The object must be spawned before a NetworkObjectReference to it can be sent in the
        // value sync below.
        net.Spawn(false);
        int value = Plugin.GiftValue.Value;
        grab.SetScrapValue(value);
        RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { net }, new[] { value });
        Plugin.Log.LogInfo($"peace offering left at {at}");
    }

    public override void Update()
    {
        base.Update();
        // Comparing with localState fires enter effects once per change on every machine,
        // including changes that arrive over the network.
        if (localState != currentBehaviourStateIndex)
        {
            OnEnterState(currentBehaviourStateIndex);
            localState = currentBehaviourStateIndex;
        }

        // At 60 fps, dt*8 is about 0.13, so the smoothed speed closes roughly 13% of the gap to
        // the measured speed each frame.
        float dt = Time.deltaTime;
        // Speed comes from actual movement rather than the agent, so it also holds on machines
        // that only receive positions; the Max guards against a zero frame time.
        float speed = (transform.position - lastPos).magnitude / Mathf.Max(dt, 0.0001f);
        lastPos = transform.position;
        // smoothed speed so the walk animation does not flicker on and off
        smoothSpeed = Mathf.Lerp(smoothSpeed, speed, Mathf.Clamp01(dt * 8f));

        if (Roaming)
        {
            // Above 0.3 units per second counts as walking.
            bool walking = smoothSpeed > 0.3f;
            creatureAnimator.SetBool("Walking", walking);

            AnimatorStateInfo state = creatureAnimator.GetCurrentAnimatorStateInfo(0);
            bool animWalking = state.IsName("Walk");
            // Steps play only while the animator is in Walk and the body is moving; otherwise the
            // sample resets, so frames skipped in between are not counted as crossings.
            if (animWalking && walking)
            {
                Footsteps(state.normalizedTime);
            }
            else
            {
                lastWalkFrame = -1f;
            }

            if (walking)
            {
                standingTime = 0f;
                // Crossfades only when not already walking and not mid-transition, so the fade is
                // not restarted every frame.
                if (!animWalking && !creatureAnimator.IsInTransition(0))
                {
                    creatureAnimator.CrossFadeInFixedTime("Walk", 0.25f);
                }
            }
            else if (state.IsName("Idle"))
            {
                standingTime += dt;
                idleBreakTimer -= dt;
                // A break plays only after standing 1.5s in Idle with the timer expired; the timer
                // runs only while in Idle.
                if (idleBreakTimer <= 0f && standingTime > 1.5f)
                {
                    idleBreakTimer = Random.Range(8f, 16f);
                    creatureAnimator.CrossFadeInFixedTime(Random.value < 0.5f ? "IdleBreak1" : "IdleBreak2", 0.3f);
                }
            }
        }
        else
        {
            creatureAnimator.SetBool("Walking", false);
        }

        // The owner turns to face whoever spotted it.
        if (IsSeenState(currentBehaviourStateIndex) && IsOwner && seer != null)
        {
            Vector3 toSeer = seer.transform.position - transform.position; // same horizontal frame
            toSeer.y = 0f;
            // Skips turning within 0.1 units horizontally, where the look direction would be near
            // zero.
            if (toSeer.sqrMagnitude > 0.01f)
            {
                // Turns at most 300 degrees per second.
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(toSeer), 300f * dt);
            }
        }

        if (currentBehaviourStateIndex == Vanish)
        {
            AnimateVanish(dt);
            // The gift is server-spawned and networked, never spawned on a watching client.
            if (IsOwner && vanishTimer >= VanishTime && !giftSpawned)
            {
                // Setting the flag first makes the gift and the kill happen once, even though the
                // condition stays true on later frames.
                giftSpawned = true;
                if (IsServer)
                {
                    SpawnGift();
                }
                KillEnemyOnOwnerClient(true);
            }
        }
    }

    // Plays a voice line locally and relays it over walkie-talkies.
    internal void PlayVoice(AudioClip clip)
    {
        creatureVoice.PlayOneShot(clip);
        WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip, 1f);
    }

    // Lifts and spins the model while the glow brightens, then flashes, pops and hides the mesh.
    private void AnimateVanish(float dt)
    {
        vanishTimer += dt;
        // Progress from 0 to 1 over VanishTime; the squared terms below make lift, spin and glow
        // accelerate.
        float p = Mathf.Clamp01(vanishTimer / VanishTime);

        // At p = 0.5 the model has risen 1 unit; at the end it has risen 4.
        model.localPosition = modelBaseLocal + Vector3.up * (4f * p * p); // lifts off as it dissolves
        // At 3s the angle is 2250 + 270 = 2520 degrees, seven full turns.
        model.localRotation = modelBaseRot * Quaternion.Euler(
            0f, 2250f * p * p + 90f * vanishTimer, 0f);          // accelerating spin, whole body

        if (glow)
        {
            // At p = 0.5 the glow is 750 lumens, reaching 3000 at the end.
            glow.SetIntensity(Mathf.Lerp(0f, 3000f, p * p), LightUnit.Lumen);
        }

        // Fires once at 2.76s. It spawns the flash and pop at chest height, hides the mesh and
        // turns the glow off for the remaining time.
        if (p >= FlashAt && !flashed)
        {
            flashed = true;
            BiddyAssets.VanishFlash(model.position + Vector3.up * 0.7f);
            BiddyAssets.PlayAt(BiddyAssets.VanishPop, model.position + Vector3.up * 0.7f, 45f, 1f, 0f);
            EnableEnemyMesh(false, false, false);
            if (glow)
            {
                glow.SetIntensity(0f, LightUnit.Lumen);
            }
        }
    }

    // Plays a step whenever the walk cycle passed one of the step frames since the last update.
    private void Footsteps(float normalizedTime)
    {
        // Keeps the fraction of the current loop, so a normalized time of 2.25 gives frame 30.
        float frame = (normalizedTime - Mathf.Floor(normalizedTime)) * 120f;
        if (lastWalkFrame >= 0f)
        {
            foreach (float stepFrame in StepFrames)
            {
                // When the frame wrapped, for example from 110 to 5, a step counts if it lies
                // above 110 or at or below 5, which matches frame 1. The break allows at most one
                // step per update.
                bool crossed = lastWalkFrame <= frame
                    ? stepFrame > lastWalkFrame && stepFrame <= frame
                    : stepFrame > lastWalkFrame || stepFrame <= frame;
                if (crossed)
                {
                    Step();
                    break;
                }
            }
        }
        lastWalkFrame = frame;
    }

    // Footstep sound matched to the floor under the feet (its tag against StartOfRound's
    // surface table); the last surface found is kept when the ray misses.
    private void Step()
    {
        StartOfRound sor = StartOfRound.Instance;
        // Returns silently when the sound is off or the surface table is missing or empty.
        if (!stepAudio || Plugin.FootstepVolume.Value <= 0f || sor == null ||
            sor.footstepSurfaces == null || sor.footstepSurfaces.Length == 0)
        {
            return;
        }
        if (Physics.Raycast(transform.position + Vector3.up, Vector3.down, out RaycastHit hit, 6f,
            sor.walkableSurfacesMask, QueryTriggerInteraction.Ignore))
        {
            for (int s = 0; s < sor.footstepSurfaces.Length; s++)
            {
                // Keeps the first surface whose tag matches the hit collider; with no match, the
                // previous index stays.
                if (hit.collider.CompareTag(sor.footstepSurfaces[s].surfaceTag))
                {
                    surfaceIndex = s;
                    break;
                }
            }
        }
        // Clamped in case the stored index is beyond a shorter table; it starts at 0.
        AudioClip[] clips = sor.footstepSurfaces[Mathf.Clamp(surfaceIndex, 0, sor.footstepSurfaces.Length - 1)].clips;
        if (clips == null || clips.Length == 0)
        {
            return;
        }

        int pick = Random.Range(0, clips.Length);
        // Avoids playing the same clip twice in a row by moving to the next index, wrapping to 0
        // at the end.
        if (pick == lastStepClip && clips.Length > 1)
        {
            pick = (pick + 1) % clips.Length;
        }
        lastStepClip = pick;
        // Slight random pitch and volume so repeated steps do not sound identical.
        stepAudio.pitch = Random.Range(0.93f, 1.07f);
        stepAudio.PlayOneShot(clips[pick], Plugin.FootstepVolume.Value * Random.Range(0.8f, 1f));
    }

    private void OnEnterState(int state)
    {
        if (IsSeenState(state))
        {
            // Cuts off any ambient line so the seen clip plays alone.
            creatureVoice.Stop();
            PlayVoice(BiddyAssets.SeenClip);
            creatureAnimator.CrossFadeInFixedTime("Confident", 0.25f);
            // Uses Spotter rather than seer, since seer is set only where BeginSeen ran; only the
            // spotting player's own machine plays the cutscene.
            if (Plugin.Cutscene.Value && Spotter == GameNetworkManager.Instance.localPlayerController)
            {
                BiddyCutscene.Play(this);
            }
            return;
        }

        switch (state)
        {
            case AmbientScribDoon:
                PlayVoice(BiddyAssets.ScribDoon);
                Plugin.Log.LogInfo($"Biddy #{NetworkObjectId} unseen line: scrib-doon at {transform.position} t={Time.time:0.0}");
                break;
            case AmbientDingDong:
                PlayVoice(BiddyAssets.DingDong);
                Plugin.Log.LogInfo($"Biddy #{NetworkObjectId} unseen line: ding-dong at {transform.position} t={Time.time:0.0}");
                break;
            case Vanish:
                inSpecialAnimation = true;
                vanishTimer = 0f;
                creatureAnimator.CrossFadeInFixedTime("Laugh", 0.2f);

                // The glow light is created on entering Vanish and parented to the model, so it
                // rises and spins with it. It starts dark, and AnimateVanish raises its intensity.
                GameObject glowObj = new GameObject("BiddyGlow");
                glowObj.transform.SetParent(model, false);
                glowObj.transform.localPosition = new Vector3(0f, 0.7f, 0f);
                glow = glowObj.AddHDLight(HDLightTypeAndShape.Point);
                glow.SetColor(new Color(1f, 0.85f, 0.45f));
                glow.SetRange(8f);
                glow.EnableShadows(false);
                glow.SetIntensity(0f, LightUnit.Lumen);

                if (BiddyAssets.SpinUp)
                {
                    creatureSFX.clip = BiddyAssets.SpinUp;
                    creatureSFX.time = 2.09f;
                    creatureSFX.Play();
                }
                break;
        }
    }
}
