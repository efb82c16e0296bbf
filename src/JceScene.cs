/*
 * Stages a timed cutscene around one enemy. Begin freezes the enemy's AI, navigation, animation,
 * hitboxes and audio, then spawns a posed model beside it and schedules positional sounds against
 * one timeline. Update advances that timeline through numbered phases (orbit, blink, slash storm,
 * return, stance, exit, done), fires due sound cues and, only when the victim is the local player,
 * drives a separate camera with a screen overlay. LateUpdate and OnDestroy undo the freeze, the
 * camera takeover and the static registry entry. OnKill marks the kill, after which the enemy is
 * released once it dies or after two seconds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace CybeNia
{
    // Staged cutscene: the enemy is frozen, Biddy appears beside it, vanishes into a
    // slash storm around it and reappears in his stance.
    public class JceScene : MonoBehaviour
    {
        /// <summary>
        /// One live scene per enemy; a scene leaves this map when its timeline finishes, but can
        /// stay alive holding the enemy frozen until LateUpdate destroys it.
        /// </summary>
        static readonly Dictionary<EnemyAI, JceScene> Running
            = new Dictionary<EnemyAI, JceScene>();

        /// <summary>
        /// Unity's bool conversion makes a destroyed or null enemy count as not cutting.
        /// </summary>
        internal static bool IsCutting(EnemyAI e)
            => e && Running.ContainsKey(e);
        internal static bool AnyRunning => Running.Count > 0;

        internal static void Begin(EnemyAI enemy, PlayerControllerB victim)
        {
            // A dead or missing enemy, or one already in a running scene, starts nothing, so
            // repeated calls for the same enemy are ignored.
            if (!enemy || enemy.isEnemyDead || Running.ContainsKey(enemy)) return;
            // A finished scene still lingering on this enemy gives it back first, so the new one
            // records its real speeds.
            foreach (var old in FindObjectsOfType<JceScene>()) if (old.enemy == enemy) old.Unfreeze();
            var g = new GameObject("BiddyJCE");
            var jce = g.AddComponent<JceScene>();
            // The map entry is made before Init, so IsCutting already reports true while Init
            // freezes the enemy.
            Running[enemy] = jce;
            jce.Init(enemy, victim);
        }

        // Called at the kill; the scene's own timeline still bounds how long the camera stays.
        internal static void OnKill(EnemyAI enemy)
        {
            // Only sets a flag; Update then counts sinceKill, and LateUpdate uses it to decide
            // when the scene object may be destroyed.
            if (enemy && Running.TryGetValue(enemy, out var jce)) jce.killed = true;
        }

        /// <summary>
        /// Seconds into the JCE clip; each is divided by ClipLength to get the normalized time that
        /// Animator.Play expects.
        /// </summary>
        const float ClipPause   = 0.6f;  // draw the charge
        const float ClipVanish  = 1.42f; // the blink
        const float ClipResume  = 1.75f; // last frame of the loop
        const float ClipClick   = 4.15f; // sheath

        /// <summary>
        /// Length of the opening camera orbit, during which the clip is held still at ClipPause.
        /// </summary>
        const float OrbitTime = 3f;
        const float StormTime = 1.6f;
        /// <summary>
        /// The sweep camera reaches its final pose this long before KillAt, so it rests briefly
        /// before the cut lands.
        /// </summary>
        const float SweepLead = .15f;
        const float StandSpeed = .55f;  // he holds the stance rather than restarting it
        /// <summary>
        /// The clip runs at speed 1 from ClipPause to ClipVanish after the orbit: 3 + (1.42 - 0.6)
        /// = 3.82s.
        /// </summary>
        const float Vanish = OrbitTime + (ClipVanish - ClipPause);
        /// <summary>
        /// The storm lasts 1.6s, so he reappears at 3.82 + 1.6 = 5.42s.
        /// </summary>
        const float Resume = Vanish + StormTime;
        /// <summary>
        /// From the return, the clip plays from ClipResume to ClipClick at speed 1, taking 4.15 -
        /// 1.75 = 2.4s.
        /// </summary>
        internal const float KillAt = Resume + (ClipClick - ClipResume); // 7.82s
        /// <summary>
        /// He holds the stance for 1.4s after the kill, leaving at 9.22s.
        /// </summary>
        const float LeaveAt = KillAt + 1.4f;
        internal const float Duration = LeaveAt + 0.5f;                  // 9.72s

        const float Loudness = 0.9f;

        // Each lead is how far the clip's sound runs ahead of the moment it belongs to.
        const float LeadTrickIn  = 0.36f;
        const float LeadStart    = 0.16f;
        const float LeadDash     = 0.18f;
        const float LeadAttack   = 0.50f;
        const float LeadRev      = 0.12f;
        const float LeadLanding  = 0.19f;
        const float LeadSheath   = 0.07f;
        const float LeadTrickOut = 0.33f;

        /// <summary>
        /// Built once on the first streak and shared by every scene afterwards.
        /// </summary>
        static Material streakMat;
        /// <summary>
        /// Zero means not built yet; ClearView fills it on first use.
        /// </summary>
        static int viewMask;

        EnemyAI enemy;
        PlayerControllerB victim;
        /// <summary>
        /// True only while this client's player is the victim and the camera is taken over;
        /// EndCamera clears it so the takeover is undone once.
        /// </summary>
        bool local;
        bool killed;
        bool finished;
        bool stoppedAgent;
        float time;
        float sinceKill;
        Vector3 enemyCenter;
        Vector3 biddyPos;
        Vector3 fwd;
        Vector3 right;
        Vector3 torsoFwd;
        float enemyReach;
        float enemyRadius;
        GameObject biddy;
        Animator anim;
        Renderer[] biddyRenderers;
        HDAdditionalLightData stormLight;
        float nextStreak;
        Camera cam;
        Camera gameCam;
        GameObject overlay;
        GameObject letterbox;
        RectTransform lineLayer;
        UnityEngine.UI.Image tint;
        float nextLine;
        bool visorWasActive;
        Vector3? startShot;
        float sweepSide;
        /// <summary>
        /// Starts at -1 so the first Update sees a change and enters phase 0.
        /// </summary>
        int phase = -1;
        /// <summary>
        /// Each animator with the speed it had before Freeze, so Unfreeze can give back exactly
        /// that speed.
        /// </summary>
        readonly List<(Animator, float)> frozenAnimators = new List<(Animator, float)>();
        readonly List<AudioSource> pausedAudio = new List<AudioSource>();
        readonly List<Collider> disabledColliders = new List<Collider>();
        readonly List<UnityEngine.UI.Image> lines = new List<UnityEngine.UI.Image>();
        /// <summary>
        /// The renderers of the victim's own body hidden by BeginCamera, shown again by EndCamera.
        /// </summary>
        List<Renderer> hiddenBody = new List<Renderer>();
        /// <summary>
        /// Negative means unset; the first camera frame of the orbit or the sweep takes the
        /// measured distance directly instead of easing toward it.
        /// </summary>
        float orbitDist = -1f;
        float sweepDist = -1f;

        /// <summary>
        /// at is the scene time to start playing, skip is how far into the clip to begin, and the
        /// remaining fields pass straight to BiddyAssets.PlayAt.
        /// </summary>
        struct SoundCue { public float at, skip, range, volume; public AudioClip clip; public Vector3 pos; }
        readonly List<SoundCue> cues = new List<SoundCue>();

        void Init(EnemyAI e, PlayerControllerB p)
        {
            enemy = e;
            victim = p;
            local = p && p == GameNetworkManager.Instance.localPlayerController;
            var hitBounds = EnemyBounds(e);
            enemyCenter = hitBounds.center;
            // The horizontal half-size of the hitboxes gives the radius, kept between 0.3m and 4m.
            enemyRadius = Mathf.Clamp(Mathf.Max(hitBounds.extents.x, hitBounds.extents.z), 0.3f, 4f);
            var seenBounds = VisibleBounds(e, hitBounds);
            // Reach also counts the visible meshes, so it is never below the radius and never
            // above 5m; PlaceBiddy uses it to stand clear of the body.
            enemyReach = Mathf.Clamp(Mathf.Max(seenBounds.extents.x, seenBounds.extents.z), enemyRadius, 5f);
            // Freeze runs before PlaceBiddy, so the enemy's pose and position stay fixed while the
            // standing spot is searched.
            Freeze();
            PlaceBiddy();
            // Cue positions use biddyPos, so sounds can be scheduled only after PlaceBiddy has
            // chosen it.
            ScheduleSounds();
            if (local) BeginCamera();
            Plugin.Log.LogInfo($"JCE scene: {e.enemyType.enemyName} #{e.NetworkObjectId} for {(p ? p.playerUsername : "?")} (local={local})");
        }

        void ScheduleSounds()
        {
            Cue(0f,        BiddyAssets.JceTrickIn, LeadTrickIn, biddyPos, 40f);
            Cue(OrbitTime, BiddyAssets.JceStart,   LeadStart,   biddyPos, 50f);
            Cue(Vanish, BiddyAssets.JceDash,  LeadDash,  biddyPos,                  50f);
            Cue(Vanish, BiddyAssets.JceSlow,  0f,        enemyCenter,                50f); // sweep
            // The cuts start at Vanish + 0, 0.4, 0.8 and 1.2s; each plays at a random point inside
            // the enemy's radius with a volume between 0.8 and 1.
            for (float t = 0; t < StormTime - 0.2f; t += 0.4f)                               // cuts
                Cue(Vanish + t, BiddyAssets.JceAttack, LeadAttack,
                    enemyCenter + UnityEngine.Random.insideUnitSphere * enemyRadius,
                    50f, UnityEngine.Random.Range(0.8f, 1f));
            Cue(Resume, BiddyAssets.JceLanding, LeadLanding, biddyPos, 50f);
            // Played at 0.7 volume so it sits under the landing sound it shares a moment with.
            Cue(Resume, BiddyAssets.JceRev,     LeadRev,     enemyCenter, 50f, 0.7f);
            Cue(KillAt, BiddyAssets.JceSheath,  LeadSheath,  biddyPos + Vector3.up * 0.6f, 50f);
            Cue(KillAt, BiddyAssets.JceFinish,  0f,          enemyCenter,   60f); // the hit at the cut
            Cue(LeaveAt, BiddyAssets.JceTrickOut, LeadTrickOut, biddyPos,                    40f);
        }

        // A cue placed `lead` ahead of its own hit is played from the moment it should
        // start; if that moment lies before the scene began, `skip` jumps into the clip.
        void Cue(float hitAt, AudioClip clip, float lead, Vector3 pos,
                 float range, float volume = 1f)
        {
            float at = hitAt - lead;
            // Example: the trick-in sound at 0s with a 0.36s lead gives at = -0.36, so it starts
            // at 0 with skip 0.36; the dash at 3.82s with a 0.18s lead simply starts at 3.64s.
            cues.Add(new SoundCue { at = Mathf.Max(0f, at), skip = Mathf.Max(0f, -at),
                                    clip = clip, pos = pos, range = range, volume = volume });
        }

        void PlayCues()
        {
            // Walking the list backwards lets RemoveAt drop a played cue without skipping the next
            // one, and removal means each cue plays once.
            for (int i = cues.Count - 1; i >= 0; i--)
                if (time >= cues[i].at)
                {
                    var c = cues[i];
                    BiddyAssets.PlayAt(c.clip, c.pos, c.range, c.volume * Loudness, c.skip);
                    cues.RemoveAt(i);
                }
        }

        // The union of his hitbox colliders.
        static Bounds EnemyBounds(EnemyAI e)
        {
            // Only colliders on hitbox objects count; with none, the enemy gets a 1.5m box centred
            // 1m above its origin.
            var parts = e.GetComponentsInChildren<EnemyAICollisionDetect>()
                .Select(c => c.GetComponent<Collider>()).Where(c => c).ToList();
            if (parts.Count == 0)
                return new Bounds(e.transform.position + Vector3.up, Vector3.one * 1.5f);
            var b = parts[0].bounds;
            foreach (var c in parts) b.Encapsulate(c.bounds);
            return b;
        }

        // Adds the visible meshes, skipping outliers larger than 30m.
        static Bounds VisibleBounds(EnemyAI e, Bounds b)
        {
            // Disabled renderers and anything other than skinned or plain mesh renderers are
            // ignored, so particles and effects do not widen the bounds.
            foreach (var r in e.GetComponentsInChildren<Renderer>())
                if (r.enabled && (r is SkinnedMeshRenderer || r is MeshRenderer)
                    && r.bounds.size.magnitude < 30f) b.Encapsulate(r.bounds);
            return b;
        }

        // Waits a frame, then stops the enemy's coroutines and releases a grabbed player.
        IEnumerator ReleaseGrabNextFrame()
        {
            // The enemy's coroutines are stopped from this component, one frame after the freeze.
            yield return null;
            if (!enemy) yield break;
            // Disabling the enemy component in Freeze does not stop coroutines it already started,
            // so they are stopped here.
            enemy.StopAllCoroutines();
            if (enemy.inSpecialAnimationWithPlayer) enemy.CancelSpecialAnimationWithPlayer();
        }

        void Freeze()
        {
            StartCoroutine(ReleaseGrabNextFrame());
            // With the component disabled the enemy's Update no longer runs, so its AI is held
            // until Unfreeze enables it again.
            enemy.enabled = false;
            if (enemy.agent && enemy.agent.enabled && enemy.agent.isOnNavMesh)
            {
                // Records whether the agent was moving, so Unfreeze restarts it only if the freeze
                // is what stopped it.
                stoppedAgent = !enemy.agent.isStopped;
                enemy.agent.isStopped = true;
                enemy.agent.velocity = Vector3.zero;
            }
            foreach (var a in enemy.GetComponentsInChildren<Animator>())
            {
                frozenAnimators.Add((a, a.speed));
                a.speed = 0f;
            }
            foreach (var d in enemy.GetComponentsInChildren<EnemyAICollisionDetect>())
                foreach (var c in d.GetComponents<Collider>())
                    if (c.enabled) { c.enabled = false; disabledColliders.Add(c); }
            foreach (var a in enemy.GetComponentsInChildren<AudioSource>())
                if (a.isPlaying) { a.Pause(); pausedAudio.Add(a); }
        }

        void Unfreeze()
        {
            // Each item is checked because parts of the enemy may have been destroyed in the
            // meantime; the lists are then cleared so a second Unfreeze does nothing.
            foreach (var (a, s) in frozenAnimators) if (a) a.speed = s;
            foreach (var a in pausedAudio) if (a) a.UnPause();
            foreach (var c in disabledColliders) if (c) c.enabled = true;
            frozenAnimators.Clear();
            pausedAudio.Clear();
            disabledColliders.Clear();
            if (stoppedAgent && enemy && enemy.agent && enemy.agent.enabled && enemy.agent.isOnNavMesh) enemy.agent.isStopped = false;
            if (enemy) enemy.enabled = true; // every effect disabled above is restored
        }

        // Places him between the enemy and the player, trying several angles and keeping
        // the spot with the most open space around it.
        void PlaceBiddy()
        {
            // Everything is worked out from the enemy's origin in the horizontal plane; without a
            // victim the enemy's forward side is used.
            var ep = enemy.transform.position;
            var toP = (victim ? victim.transform.position : ep + enemy.transform.forward) - ep;
            toP.y = 0;
            if (toP.sqrMagnitude < .01f) toP = enemy.transform.forward;
            toP.Normalize();

            // Example: radius 0.5 and reach 1 give max(2.1, 3.3) = 3.3m from the enemy.
            float dist = Mathf.Max(enemyRadius + 1.6f, enemyReach + 2.3f);
            var centre = Vector3.up * .8f;

            float bestScore = float.MinValue;
            // If no candidate lands on the navmesh, this straight-ahead spot is kept.
            biddyPos = ep + toP * dist;
            // Candidate angles alternate left and right, widening by 25 degrees up to 100 degrees
            // away from the line to the player.
            foreach (float off in new[] { 0f, 25f, -25f, 50f, -50f, 75f, -75f, 100f, -100f })
            {
                var dir = Quaternion.AngleAxis(off, Vector3.up) * toP;
                float reach = dist;
                // A wall within range pulls the spot to 0.4m short of it, but not nearer the enemy
                // than radius + 0.5m; example: a wall at 2m with radius 0.5 gives max(1.0, 1.6) =
                // 1.6m.
                if (Physics.Raycast(ep + centre, dir, out var wall, dist,
                                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                                    QueryTriggerInteraction.Ignore))
                    reach = Mathf.Max(enemyRadius + .5f, wall.distance - .4f);

                var cand = ep + dir * reach;
                // Candidates with no navmesh within 2m are dropped, and the rest snap to the
                // nearest navmesh point.
                if (!NavMesh.SamplePosition(cand, out var onNav, 2f, NavMesh.AllAreas)) continue;
                cand = onNav.position;

                const int views = 12;
                float sky = 2f; // no horizontal ray blocked inside 2m
                // Twelve horizontal probes, 30 degrees apart, at 0.8m height; sky becomes the
                // shortest clear distance, at most 2m.
                for (int k = 0; k < views; k++)
                {
                    var o = cand + centre;
                    var d = Quaternion.AngleAxis(k * (360f / views), Vector3.up) * Vector3.forward;
                    sky = Mathf.Min(sky, Vector3.Distance(o, ClearView(o, o + d * 2f)));
                }
                // Slight bonus for a far pose, a penalty for turning away from the player.
                float score = sky + (reach >= dist * 0.9f ? .4f : 0f) - Mathf.Abs(off) / 250f;
                // The 100-degree angles lose 0.4 in score, as much as the far-pose bonus is worth.
                if (score > bestScore) { bestScore = score; biddyPos = cand; }
            }

            // Facing is worked out again from the chosen spot, so he looks straight at the enemy
            // even when an angled candidate won.
            toP = Flat(biddyPos - ep).sqrMagnitude > .01f ? Flat(biddyPos - ep).normalized : toP;
            fwd = -toP;
            right = Vector3.Cross(Vector3.up, fwd);

            // The model faces the enemy, and right is perpendicular to that facing in the ground
            // plane.
            biddy = Instantiate(BiddyAssets.JceModel, biddyPos, Quaternion.LookRotation(fwd));
            biddy.hideFlags = HideFlags.None;
            biddy.SetActive(true);
            anim = biddy.GetComponent<Animator>();
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // He starts at the charge pose: Update(0) applies that frame at once and speed 0 holds
            // it until phase 1, so the clavicles below are read in that pose.
            anim.Play("JCE", 0, ClipPause / ClipLength);
            anim.Update(0f);
            anim.speed = 0f;

            // Torso facing from the clavicles, which can differ from his feet.
            var lShoulder = FindBone(biddy.transform, "clavicle_l");
            // Both bones must be found and not overlap in the ground plane; otherwise the torso is
            // taken to face where his feet do.
            var rShoulder = FindBone(biddy.transform, "clavicle_r");
            torsoFwd = fwd;
            if (lShoulder && rShoulder)
            {
                var across = Flat(lShoulder.position - rShoulder.position);
                if (across.sqrMagnitude > .0001f)
                    torsoFwd = Vector3.Cross(Vector3.up, across.normalized).normalized;
            }
            Plugin.Log.LogInfo($"JCE scene: stance chest turned {Vector3.SignedAngle(fwd, torsoFwd, Vector3.up):0} deg from his feet");

            // Inactive children are included, so ShowBiddy reaches every renderer.
            biddyRenderers = biddy.GetComponentsInChildren<Renderer>(true);

            // A key light that moves with him.
            var lgo = new GameObject("JceKeyLight");
            // The light is parented to the model and is destroyed with it.
            var l = lgo.AddHDLight(HDLightTypeAndShape.Point);
            l.transform.SetParent(biddy.transform, false);
            l.transform.position = biddyPos + Vector3.up * 1.6f - fwd * 0.6f + right * 0.8f;
            l.SetColor(new Color(.8f, .9f, 1f), -1f);
            l.SetRange(5f);
            l.EnableShadows(false);
            l.SetIntensity(600f, LightUnit.Lumen);
            BiddyAssets.BlinkFlash(biddyPos + Vector3.up * .8f);

            // Three rings spawn at his feet, 0.22s apart, each at a random turn.
            StartCoroutine(FireRings());
            // The local victim hears it as music; other clients hear it from his spot within 40m.
            if (local) BiddyAssets.PlayMusic(BiddyAssets.JceMusic, .54f, false);
            else BiddyAssets.PlayAt(BiddyAssets.JceMusic, biddyPos, 40f, .54f, 0f);
        }

        /// <summary>
        /// Depth-first search by exact name; returns the first match or null.
        /// </summary>
        static Transform FindBone(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                var f = FindBone(c, name);
                if (f) return f;
            }
            return null;
        }

        /// <summary>
        /// Falls back to 4.73s when there is no controller or no clip named JCE.
        /// </summary>
        float ClipLength => anim && anim.runtimeAnimatorController
            ? anim.runtimeAnimatorController.animationClips.FirstOrDefault(c => c.name == "JCE")?.length
              ?? 4.73f : 4.73f;

        void ShowBiddy(bool show)
        {
            foreach (var r in biddyRenderers) if (r) r.enabled = show;
        }

        void Update()
        {
            // Scene time advances by frame time from creation, so the phases and cues follow game
            // time.
            time += Time.deltaTime;

            if (killed)
            {
                sinceKill += Time.deltaTime;
                // The freeze is undone once after the kill, as soon as the enemy is gone or dead,
                // or at the latest 2s later.
                if (frozenAnimators.Count > 0 &&
                    (!enemy || enemy.isEnemyDead || sinceKill > 2f))
                    Unfreeze(); // already dead, or settled: let the death play out
            }

            // Example: at 4s the storm phase 2 runs; from 9.72s phase 6 marks the end.
            int p = time < OrbitTime ? 0 : time < Vanish ? 1 : time < Resume ? 2
                  : time < KillAt ? 3 : time < LeaveAt ? 4 : time < Duration ? 5 : 6;
            // Each phase is entered once, when the time first crosses its boundary.
            if (p != phase) { phase = p; EnterPhase(phase); }

            PlayCues();
            if (phase == 2) Storm();
            if (local) UpdateCamera();
        }

        void LateUpdate()
        {
            // If the local victim dies mid-scene the camera is given back at once; EndCamera
            // clears local, so this happens once.
            if (local && victim && victim.isPlayerDead) EndCamera();
            // At the end of the timeline the model goes and the enemy leaves the registry, but
            // this object may stay to keep the enemy frozen.
            if (phase >= 6 && !finished)
            {
                finished = true;
                if (local) EndCamera();
                if (biddy) Destroy(biddy);
                Running.Remove(enemy);
            }
            // The object is destroyed once nothing is frozen, 2s after a kill, or 3s past Duration
            // when no kill came; any freeze still held is undone first.
            if (finished && (frozenAnimators.Count == 0 || sinceKill > 2f ||
                             (!killed && time > Duration + 3f)))
            {
                if (frozenAnimators.Count > 0) Unfreeze();
                Destroy(gameObject);
            }
        }

        void EnterPhase(int p)
        {
            switch (p)
            {
                // The clip runs from the charge pose toward the blink, which it reaches as the
                // storm starts.
                case 1: anim.speed = 1f; break;

                case 2: // he blinks away; the storm light takes his place
                    ShowBiddy(false);
                    anim.speed = 0f;
                    stormLight = new GameObject("JceStormLight").AddHDLight(HDLightTypeAndShape.Point);
                    stormLight.transform.SetParent(transform, false);
                    stormLight.transform.position = enemyCenter;
                    stormLight.SetColor(new Color(.6f, .8f, 1f), -1f);
                    stormLight.SetRange(10f + enemyRadius * 2f);
                    stormLight.EnableShadows(false);
                    break;

                case 3: // back out right where he stood
                    // The storm light is parented to this scene, so it is also gone if the scene
                    // is destroyed during the storm.
                    if (stormLight) Destroy(stormLight.gameObject);
                    ShowBiddy(true);
                    // Jumping to ClipResume skips the part of the clip between the blink and the
                    // return.
                    anim.Play("JCE", 0, ClipResume / ClipLength);
                    anim.speed = 1f;
                    break;

                case 4:
                    anim.speed = StandSpeed;
                    // The shatter effect plays at the kill, for the local victim only.
                    if (local) StartCoroutine(Shatter());
                    break;

                case 5: // he leaves in a flash
                    // The flash comes from the model's current position before the model is
                    // destroyed.
                    BiddyAssets.BlinkFlash(biddy.transform.position + Vector3.up * .8f);
                    Destroy(biddy);
                    break;
            }
        }

        IEnumerator FireRings()
        {
            for (int i = 0; i < 3; i++)
            {
                var ring = new GameObject("JceFireRing").AddComponent<JceFireRing>();
                ring.transform.position = biddyPos + Vector3.up * .03f;
                ring.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                yield return new WaitForSeconds(.22f);
            }
        }

        void Storm()
        {
            // Example: halfway through the storm u = 0.5, so the light flickers between 0.2 and 1
            // times 1650 lumen.
            float u = (time - Vanish) / StormTime; // ramps up over the storm
            if (stormLight)
                stormLight.SetIntensity(UnityEngine.Random.Range(0.2f, 1f)
                                        * Mathf.Lerp(800f, 2500f, u), LightUnit.Lumen);
            // The while loop catches up after a long frame, so streaks keep coming every 15 to
            // 50ms of scene time whatever the frame rate.
            while (time >= nextStreak)
            {
                nextStreak = time + UnityEngine.Random.Range(0.015f, 0.05f);
                SpawnStreak();
            }
            // Screen lines come every 40 to 90ms, at most one per frame.
            if (local && time >= nextLine)
            {
                nextLine = time + UnityEngine.Random.Range(0.04f, 0.09f);
                AddScreenLine();
            }
        }

        // Thin glowing slashes scattered around the enemy.
        void SpawnStreak()
        {
            if (streakMat == null)
            {
                // A copy of the body material, so the changes here do not affect the model's own
                // material.
                streakMat = new Material(BiddyAssets.BiddyPrefab
                    .GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial) { name = "BiddyJceStreak" };
                // Strip the body textures and make it a plain glowing white.
                streakMat.SetTexture("_BaseColorMap", null);
                streakMat.SetTexture("_NormalMap", null);
                streakMat.SetTexture("_MaskMap", null);
                streakMat.SetColor("_BaseColor", Color.white);
                streakMat.SetColor("_EmissiveColor", new Color(.75f, .9f, 1f) * 250f);
                // Lets the HD render pipeline update the material after the property changes.
                HDMaterial.ValidateMaterial(streakMat);
            }
            var q = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so streaks do not block raycasts or collide with anything.
            Destroy(q.GetComponent<Collider>());
            q.GetComponent<MeshRenderer>().sharedMaterial = streakMat;
            q.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            q.transform.position = enemyCenter + UnityEngine.Random.insideUnitSphere * enemyRadius * 0.6f;
            q.transform.rotation = UnityEngine.Random.rotation;
            var line = q.AddComponent<JceStreak>();
            // Each slash is longer than the enemy's width by 1.5 to 3.5m.
            line.length = enemyRadius * 2f + UnityEngine.Random.Range(1.5f, 3.5f);
        }

        void BeginCamera()
        {
            // Uses the victim's own camera settings and HD camera data, so the cutscene looks like
            // normal play before the game camera is turned off.
            gameCam = victim.gameplayCamera;
            var go = new GameObject("BiddyJceCamera");
            go.transform.SetParent(transform, false);
            cam = go.AddComponent<Camera>();
            cam.CopyFrom(gameCam);
            var hd = go.GetComponent<HDAdditionalCameraData>();
            if (hd == null) hd = go.AddComponent<HDAdditionalCameraData>();
            var gameHd = gameCam.GetComponent<HDAdditionalCameraData>();
            if (gameHd != null) gameHd.CopyTo(hd);
            gameCam.enabled = false;
            cam.enabled = true;

            // Movement and looking are locked until EndCamera, which undoes every step of this
            // takeover.
            victim.disableMoveInput = true;
            victim.disableLookInput = true;
            // The visor's earlier state is kept so EndCamera shows it again only if it had been
            // showing.
            visorWasActive = victim.localVisor && victim.localVisor.gameObject.activeSelf;
            if (victim.localVisor) victim.localVisor.gameObject.SetActive(false);
            hiddenBody = BiddyCutscene.HideOwnBody(victim);
            Plugin.Log.LogInfo($"JCE scene: hid {hiddenBody.Count} of our own renderers");
            HUDManager.Instance.HideHUD(true);
            letterbox = BiddyCutscene.MakeLetterbox();

            overlay = new GameObject("BiddyJceOverlay");
            var ov = overlay.AddComponent<Canvas>();
            ov.renderMode = RenderMode.ScreenSpaceOverlay;
            ov.sortingOrder = 490;
            tint = new GameObject("Tint").AddComponent<UnityEngine.UI.Image>();
            tint.transform.SetParent(overlay.transform, false);
            Stretch(tint.rectTransform);
            // The tint starts fully transparent; UpdateOverlay fades it in during the storm.
            tint.color = new Color(.03f, .05f, .14f, 0);

            lineLayer = new GameObject("Cuts", typeof(RectTransform)).GetComponent<RectTransform>();
            lineLayer.SetParent(overlay.transform, false);
            Stretch(lineLayer);
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        void UpdateCamera()
        {
            // Does nothing once EndCamera has destroyed the camera.
            if (!cam) return;
            Vector3 pos, look; float fov;
            Vector3 anchor = biddyPos + Vector3.up * 0.7f; // chest height

            switch (phase)
            {
                case 0:
                case 1:
                {
                    // orbit 360 around him, ending at the start shot
                    look = Vector3.Lerp(anchor, enemyCenter, .25f);
                    // The start shot sits to his side, behind his torso.
                    if (!startShot.HasValue)
                    {
                        // The start shot is fixed once, from the torso facing, and reused by the
                        // orbit, the storm and the sweep.
                        var sideOut = Vector3.Cross(Vector3.up, torsoFwd);
                        startShot = anchor + (-sideOut - torsoFwd).normalized * 1.8f
                              + Vector3.up * 0.2f;
                    }
                    pos = startShot.Value; fov = 58f;
                    if (phase == 1) break;
                    var centre = anchor + Vector3.up * .1f;
                    // SmoothStep eases the full turn in and out, so the orbit ends exactly where
                    // phase 1 holds still.
                    float t = Mathf.SmoothStep(0f, 1f, time / OrbitTime);
                    var o = Quaternion.AngleAxis(360f * t, Vector3.up) * (startShot.Value - centre);
                    // The radius is cut short where geometry blocks the view, but not below 0.9m;
                    // at 1.8m clear the orbit stays at full distance.
                    float need = Mathf.Max(0.9f, Vector3.Distance(centre, ClearView(centre, centre + o)));
                    // Easing by deltaTime times 6 stops the camera from jumping when a wall
                    // appears or disappears along the orbit.
                    orbitDist = orbitDist < 0 ? need
                              : Mathf.Lerp(orbitDist, need, Mathf.Clamp01(Time.deltaTime * 6f));
                    pos = centre + o.normalized * orbitDist;
                    // The camera looks at his chest at first and turns toward the look point as t
                    // squared grows.
                    look = Vector3.Lerp(centre, look, t * t);
                    cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos));
                    cam.fieldOfView = fov;
                    UpdateOverlay();
                    return;
                }

                case 2: // the storm: he is off around the enemy, the light shows where
                    // Without a start shot the camera sits 1.8m behind him.
                    pos = startShot ?? anchor - fwd * 1.8f;
                    look = enemyCenter;
                    // The view narrows from 50 to 32 degrees across the 1.6s storm.
                    fov = Mathf.Lerp(50f, 32f, (time - Vanish) / StormTime);
                    break;

                default:
                {
                    // The sweep: around to his side, pulling back and rising.
                    float t = Mathf.SmoothStep(0f, 1f,
                                    Mathf.Clamp01((time - Resume) / (KillAt - Resume - SweepLead)));
                    // This branch covers phases 3 to 6; t runs from 0 to 1 over 5.42 to 7.67s, the
                    // kill time less SweepLead.
                    var center = anchor + Vector3.up * 0.15f;
                    // The side is chosen once: whichever shot behind him, 0.6m to his right or
                    // left, is less blocked; its offset along right gives +1 or -1.
                    if (sweepSide == 0f)
                        sweepSide = Vector3.Dot(PickShot(center,
                                    biddyPos - fwd * 2.2f +  right * 0.6f + Vector3.up * 1.25f,
                                    biddyPos - fwd * 2.2f -  right * 0.6f + Vector3.up * 1.25f)
                                    - biddyPos, right) >= 0f ? 1f : -1f;
                    var from = Flat((startShot ?? anchor - fwd * 1.8f) - center);
                    var toSide = fwd * 2.2f - right * (0.6f * sweepSide);
                    // The angle from the start direction to the target, measured around the
                    // vertical axis.
                    float sweep = Vector3.SignedAngle(from.normalized, toSide.normalized, Vector3.up);
                    // Example: -90 becomes 270, so the sweep turns the long way round instead of
                    // reversing.
                    if (sweep < 0) sweep += 360f;              // always the same way round
                    var o = Quaternion.AngleAxis(sweep * t, Vector3.up) * from.normalized;
                    // Without an enemy, it is treated as standing 3m in front of him.
                    float enemyGap = Vector3.Distance(Flat(biddyPos), Flat(enemy ? enemy.transform.position : biddyPos + fwd * 3f));
                    // The final distance is the gap less the enemy's reach and 0.3m, kept between
                    // 1.6m and 2.2m; example: a 3.3m gap and reach 1 give 2.0m.
                    float far = Mathf.Lerp(1.8f, Mathf.Clamp(enemyGap - enemyReach - 0.3f, 1.6f, 2.2f), t);
                    float high = Mathf.Lerp(0.05f, 0.35f, t);
                    // Same wall check and smoothing as the orbit, with a separate distance so the
                    // sweep starts from its own measurement.
                    float want = Mathf.Max(0.9f, Vector3.Distance(center, ClearView(center, center + o * far)));
                    sweepDist = sweepDist < 0 ? want
                              : Mathf.Lerp(sweepDist, want, Mathf.Clamp01(Time.deltaTime * 6f));
                    pos  = center + o * sweepDist + Vector3.up * high;
                    look = Vector3.Lerp(Vector3.Lerp(anchor, enemyCenter, .25f),
                                        center + Vector3.up * 0.2f, t);
                    cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos));
                    cam.fieldOfView = Mathf.Lerp(60f, 56f, t);
                    UpdateOverlay();
                    return;
                }
            }
            // Phases 1 and 2 share this: the camera is pulled back from a wall between it and the
            // look point.
            pos = ClearView(look, pos); // never through a wall onto him
            cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos));
            cam.fieldOfView = fov;
            UpdateOverlay();
        }

        void UpdateOverlay()
        {
            if (tint)
            {
                // Alpha moves at 2 per second, so it reaches the 0.4 storm tint in 0.2s and falls
                // back to 0.08 after the storm.
                float want = phase == 2 ? .4f : phase == 3 ? .08f : 0f;
                tint.color = new Color(tint.color.r, tint.color.g, tint.color.b,
                                       Mathf.MoveTowards(tint.color.a, want, Time.deltaTime * 2f));
            }
            foreach (var l in lines)
            {
                // Each line's age is read from the time stamp set in AddScreenLine.
                float age = Time.time - l.GetComponent<JceLineAge>().born;
                // A new line starts 12 pixels thick and thins to 1.5 within 0.12s.
                float h = Mathf.Lerp(12f, 1.5f, Mathf.Clamp01(age / 0.12f));
                l.rectTransform.sizeDelta = new Vector2(l.rectTransform.sizeDelta.x, h);
                // Lines fade to 0.55 alpha within 0.3s of appearing, or to 0.3 from the return
                // onward.
                float fade = phase >= 3 ? .3f : .55f;
                l.color = new Color(.9f, .97f, 1f, Mathf.Lerp(1f, fade, Mathf.Clamp01(age / 0.3f)));
            }
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        // Pulls the point `to` back toward `from` so nothing blocks the view between them.
        static Vector3 ClearView(Vector3 from, Vector3 to)
        {
            // The mask is built once and reused; it adds several scenery layers to the game's own
            // collision mask.
            if (viewMask == 0) viewMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault
                                        | LayerMask.GetMask("InteractableObject","Railing","MiscLevelGeometry","Terrain");
            var d = to - from;
            // Trigger colliders are ignored, so only solid geometry shortens a view.
            if (!Physics.Raycast(from, d.normalized, out var hit, d.magnitude, viewMask, QueryTriggerInteraction.Ignore))
                return to;
            // never closer than 0.3m, so LookRotation never gets a zero vector
            return from + d.normalized * Mathf.Max(0.3f, hit.distance - 0.25f);
        }

        /// <summary>
        /// A candidate's score is the share of its distance that is clear, so 1 means unobstructed;
        /// ties go to the one with more clear distance.
        /// </summary>
        static Vector3 PickShot(Vector3 look, params Vector3[] candidates)
            => candidates.OrderByDescending(c => {   // prefer the least blocked,
                 return Vector3.Distance(look, ClearView(look, c))
                      / Mathf.Max(0.01f, Vector3.Distance(look, c));
               }).ThenByDescending(c => Vector3.Distance(look, ClearView(look, c))).First();  // then the farther shot

        void AddScreenLine()
        {
            var g = new GameObject("Cut").AddComponent<UnityEngine.UI.Image>();
            g.gameObject.AddComponent<JceLineAge>().born = Time.time;
            var rt = g.rectTransform;
            rt.SetParent(lineLayer, false);
            // Lines are centred in the middle half of the screen's width and the middle 40% of its
            // height.
            var c = new Vector2(UnityEngine.Random.Range(.25f, .75f), UnityEngine.Random.Range(.3f, .7f));
            rt.anchorMin = rt.anchorMax = c;
            // Each line is 0.6 to 1.6 screen widths long at a random angle, so most of them cross
            // the screen.
            rt.sizeDelta = new Vector2(Screen.width * UnityEngine.Random.Range(.6f, 1.6f), 14f);
            rt.localRotation = Quaternion.Euler(0, 0, UnityEngine.Random.Range(0f, 180f));
            lines.Add(g);
        }

        IEnumerator Shatter()
        {
            // Waiting for the end of the frame lets the capture hold the fully drawn frame with
            // the current slashes.
            yield return new WaitForEndOfFrame();
            var shot = ScreenCapture.CaptureScreenshotAsTexture();
            // The lines and tint are cleared only after the capture, so they appear only in the
            // shards.
            foreach (var l in lines) if (l) Destroy(l.gameObject);
            lines.Clear();
            if (tint) tint.color = Color.clear;

            var go = new GameObject("Shards");
            var shards = go.AddComponent<JceShards>();
            shards.texture = shot;
            shards.rectTransform.SetParent(overlay.transform, false);
            Stretch(shards.rectTransform);
        }

        void EndCamera()
        {
            // Every step is guarded, so this can run after the victim or the HUD has gone.
            if (gameCam) gameCam.enabled = true;
            if (victim)
            {
                victim.disableMoveInput = false;
                victim.disableLookInput = false;
                if (victim.localVisor && visorWasActive)
                    victim.localVisor.gameObject.SetActive(true);
            }
            BiddyCutscene.ShowOwnBody(hiddenBody);
            if (HUDManager.Instance) HUDManager.Instance.HideHUD(false);
            if (letterbox) Destroy(letterbox);
            if (overlay) Destroy(overlay, 1.2f); // lets the last shards finish
            if (cam) Destroy(cam.gameObject);
            // Clearing local stops camera updates and keeps LateUpdate and OnDestroy from
            // restoring again.
            local = false;
            Plugin.Log.LogInfo($"JCE scene: camera back after {time:0.0}s");
        }

        void OnDestroy()
        {
            // Covers a scene destroyed early, such as on level unload, so the player and enemy are
            // still given back.
            if (local) EndCamera();
            if (frozenAnimators.Count > 0) Unfreeze();
            if (biddy) Destroy(biddy);
            // Drop this scene's slot and any slot whose enemy is gone.
            foreach (var k in Running.Where(kv => kv.Value == this || !kv.Key).Select(kv => kv.Key).ToList())
                Running.Remove(k);
        }
    }
}
