// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB, CauseOfDeath): health, death, sight, held items, host-driven walking.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// In this stub a player tracks health and death, and tests sight by camera angle and a line cast.
/// It can hold one grabbed object at a time. When walkLeft is set, it walks forward that many
/// metres and stops at a wall or where there is no floor. Only three causes of death are defined
/// here, numbered 0 to 2.
/// </summary>
public enum CauseOfDeath { Unknown, Blast, Mauling }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public int health = 100;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInHangarShipRoom;
        public bool criticallyInjured, bleedingHeavily, disableMoveInput, disableLookInput, isTypingChat;
        public bool inSpecialInteractAnimation, snapToServerPosition, isHoldingObject;
        public EnemyAI inAnimationWithEnemy, enemyWaitingForBodyRagdoll;
        public CauseOfDeath causeOfDeath;
        public Camera gameplayCamera;
        public Transform localVisor;
        public GrabbableObject currentlyHeldObjectServer;
        public PlayerControllerB spectatedPlayerScript;
        public float timeSinceMakingLoudNoise, grabDistance = 3f, movementSpeed = 4.5f;
        /// <summary>Host only: metres still to walk forward.</summary>
        public float walkLeft;

        static int Mask => StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;

        void Update()
        {
            timeSinceMakingLoudNoise += Time.deltaTime;
            var sor = StartOfRound.Instance;
            if (sor && sor.shipInnerRoomBounds) isInHangarShipRoom = sor.shipInnerRoomBounds.bounds.Contains(transform.position + Vector3.up * 0.5f);
            if (walkLeft <= 0f) return;
            if (disableMoveInput || isPlayerDead || inSpecialInteractAnimation) { walkLeft = 0f; return; }
            float step = Mathf.Min(walkLeft, movementSpeed * Time.deltaTime);
            walkLeft -= step;
            Vector3 from = transform.position + Vector3.up, to = transform.position + transform.forward * step;
            // blocked by a wall ahead, or no floor to step onto
            if (Physics.Raycast(from, transform.forward, step + 0.3f, Mask, QueryTriggerInteraction.Ignore)
                || !Physics.Raycast(to + Vector3.up * 1.2f, Vector3.down, out RaycastHit floor, 3f, Mask, QueryTriggerInteraction.Ignore))
            { walkLeft = 0f; return; }
            transform.position = floor.point;
        }

        public bool AllowPlayerDeath()
        {
            var sor = StartOfRound.Instance;
            return sor && sor.allowLocalPlayerDeath && !sor.inShipPhase;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            if (currentlyHeldObjectServer) DiscardHeldObject();
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            criticallyInjured = bleedingHeavily = inSpecialInteractAnimation = false;
            inAnimationWithEnemy = null;
            // In this stub no body is spawned: spawnBody, bodyVelocity, deathAnimation and
            // positionOffset are ignored, and the player's renderers are only hidden.
            foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            if (HUDManager.Instance) HUDManager.Instance.UpdateHealthUI(0, false);
            StartOfRound.Instance.UpdatePlayersDead();
            StandInGame.Report($"{playerUsername} died ({causeOfDeath})");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            // In this stub hasDamageSFX, callRPC and fallDamage are ignored, and only health, the
            // HUD value and the injury flags change.
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (HUDManager.Instance) HUDManager.Instance.UpdateHealthUI(health, true);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
            else if (health < 10 && !criticallyInjured) MakeCriticallyInjured(true);
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
        }

        /// <summary>In view of the camera (angle from its forward, or closer than proximityAwareness), within range, nothing in between.</summary>
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f)
        {
            Transform cam = gameplayCamera.transform;
            float d = Vector3.Distance(cam.position, pos);
            return d < range && (Vector3.Angle(cam.forward, pos - cam.position) < width || d < proximityAwareness)
                && !Physics.Linecast(cam.position, pos, Mask, QueryTriggerInteraction.Ignore);
        }

        public void TeleportPlayer(Vector3 pos) { transform.position = pos; walkLeft = 0f; }

        public bool GrabObject(GrabbableObject o)
        {
            if (!o || !o.grabbable || o.isHeld || isPlayerDead || inSpecialInteractAnimation) return false;
            if (currentlyHeldObjectServer) DiscardHeldObject();
            currentlyHeldObjectServer = o;
            isHoldingObject = true;
            o.playerHeldBy = this;
            o.isHeld = true;
            o.GrabItem();
            return true;
        }

        public void ActivateItem()
        {
            if (currentlyHeldObjectServer && !isPlayerDead) currentlyHeldObjectServer.ItemActivate(true, true);
        }

        public void DiscardHeldObject()
        {
            GrabbableObject o = currentlyHeldObjectServer;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            if (o) o.DiscardItem();
        }
    }
}
