// Stand-in for the game's items and props (Item, GrabbableObject, GiftBoxItem, StunGrenadeItem, WalkieTalkie, Landmine, ShipTeleporter, ScanNodeProperties, ...).
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// While an item falls, its position is eased along a squared lerp to the floor found by a raycast.
/// While it is held, it follows its holder's camera, and SetScrapValue also updates its scan node's
/// value text. Most prop classes here only hold fields. The static helpers on WalkieTalkie and
/// Landmine relay a sound to the other walkie-talkies and apply a blast.
/// </summary>
public class Item : ScriptableObject
{
    public int itemId, minValue, maxValue, creditsWorth;
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, requiresBattery, isConductiveMetal, syncUseFunction, syncGrabFunction, holdButtonUse, canBeGrabbedBeforeGameStart;
    public float weight = 1f, verticalOffset;
    public string[] toolTips = new string[0];
    public Vector3 restingRotation, positionOffset, rotationOffset;
    public AudioClip grabSFX, dropSFX;
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange = 1, maxRange = 20, scrapValue;
    public bool requiresLineOfSight = true;
}

public class OccludeAudio : MonoBehaviour { public bool useReverb; }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isHeld, isInFactory, isInElevator, isInShipRoom, hasHitGround, isBeingUsed;
    public string customGrabTooltip;
    public float fallTime = 1f;
    public int scrapValue, floorYRot = -1;
    public PlayerControllerB playerHeldBy;
    public MeshRenderer mainObjectRenderer;
    public Vector3 originalScale = Vector3.one, startFallingPosition, targetFloorPosition;

    public virtual void Start()
    {
        if (fallTime < 1f) FallFrom(transform.position);
    }

    void FallFrom(Vector3 from)
    {
        startFallingPosition = from;
        targetFloorPosition = from;
        if (Physics.Raycast(from + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 30f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            targetFloorPosition = hit.point + Vector3.up * (itemProperties ? itemProperties.verticalOffset : 0f);
        fallTime = 0f;
        hasHitGround = false;
    }

    public virtual void Update()
    {
        if (isHeld || fallTime >= 1f) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.position = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
        if (fallTime < 1f) return;
        hasHitGround = true;
        Collider ship = StartOfRound.Instance.shipInnerRoomBounds;
        isInShipRoom = ship && ship.bounds.Contains(transform.position);
    }

    public virtual void LateUpdate()
    {
        if (!isHeld || !playerHeldBy) return;
        Transform cam = playerHeldBy.gameplayCamera.transform;
        transform.SetPositionAndRotation(cam.position + cam.forward * 0.5f + Vector3.down * 0.4f, cam.rotation);
        isInFactory = playerHeldBy.isInsideFactory;
    }

    /// <summary>The value, and the scan node's "Value: $N".</summary>
    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>(true);
        if (!node) { Debug.LogError($"Scan node is missing for item!: {name}"); return; }
        node.scrapValue = setValueTo;
        node.subText = $"Value: ${setValueTo}";
    }

    public virtual void GrabItem() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    /// <summary>Dropped by its holder: falls to the floor in front of them.</summary>
    public virtual void DiscardItem()
    {
        PlayerControllerB p = playerHeldBy;
        isHeld = false;
        playerHeldBy = null;
        if (!p) return;
        isInFactory = p.isInsideFactory;
        transform.rotation = Quaternion.Euler(0f, floorYRot < 0 ? p.transform.eulerAngles.y : floorYRot, 0f);
        FallFrom(p.transform.position + p.transform.forward * 0.6f + Vector3.up * 0.5f);
        transform.position = startFallingPosition;
    }
}

public class GiftBoxItem : GrabbableObject { }

public class StunGrenadeItem : GrabbableObject
{
    public GameObject stunGrenadeExplosion;
    public AudioClip explodeSFX;
}

public class WalkieTalkie : GrabbableObject
{
    public static readonly List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public AudioSource target;

    void Awake() => allWalkieTalkies.Add(this);
    public override void OnDestroy() { allWalkieTalkies.Remove(this); base.OnDestroy(); }

    /// <summary>A sound near a transmitting walkie-talkie is heard from the others in use.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (!audioSource || !clip) return;
        foreach (WalkieTalkie from in allWalkieTalkies)
        {
            if (!from || !from.isBeingUsed || !from.playerHeldBy || Vector3.Distance(from.transform.position, audioSource.transform.position) > audioSource.maxDistance) continue;
            foreach (WalkieTalkie to in allWalkieTalkies)
                if (to && to != from && to.isBeingUsed && to.target) to.target.PlayOneShot(clip, vol);
            return;
        }
    }
}

public class Landmine : NetworkBehaviour
{
    public AudioClip mineDetonate, mineTrigger;
    public AudioSource mineAudio;

    /// <summary>The blast: the effect (with its sound), players within killRange die, within damageRange are hurt.</summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        StartOfRound sor = StartOfRound.Instance;
        GameObject fx = overridePrefab ? overridePrefab : sor.explosionPrefab;
        if (spawnExplosionEffect && fx) Destroy(Instantiate(fx, explosionPosition, Quaternion.identity), 5f);
        // In this stub only players are checked, so enemies and other objects inside the blast
        // range are left untouched.
        foreach (PlayerControllerB p in sor.allPlayerScripts)
        {
            if (!p.isPlayerControlled || p.isPlayerDead) continue;
            Vector3 body = p.transform.position + Vector3.up;
            float d = Vector3.Distance(body, explosionPosition);
            if (d >= Mathf.Max(killRange, damageRange) || Physics.Linecast(explosionPosition, body, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            if (d < killRange) p.KillPlayer((body - explosionPosition).normalized * physicsForce, true, CauseOfDeath.Blast);
            else p.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
        }
    }
}

public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    public AudioClip teleporterSpinSFX, teleporterBeamUpSFX;
}

[System.Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType;
}

public class UnlockablesList : ScriptableObject { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }

public class DepositItemsDesk : NetworkBehaviour { public GameObject deskObjectsContainer; }
