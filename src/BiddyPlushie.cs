using Unity.Netcode;
using UnityEngine;

namespace CybeNia;

/// <summary>The collectible: activating it makes it squeak, which is heard over walkie-talkies and by monsters.</summary>
public class BiddyPlushie : GrabbableObject
{
    public AudioSource squeak;
    /// <summary>
    /// Starting at -10 means the first squeeze is never held back by the 0.4 s gap.
    /// </summary>
    private float lastSqueeze = -10f;

    public override void Start()
    {
        gameObject.hideFlags = HideFlags.None;   // objects loaded from the bundle may carry hideFlags
        base.Start();
        var anim = GetComponentInChildren<Animator>();
        // Update(0) applies the idle pose at 30% at once, and speed 0 then holds the plushie in
        // that pose.
        if (anim != null) { anim.Play("Idle", 0, 0.3f); anim.Update(0f); anim.speed = 0f; }
    }

    /// <summary>Squeaks, at most every 0.4 s, and makes a noise monsters can hear.</summary>
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        if (squeak == null || BiddyAssets.PlushieSqueeze == null || Time.time - lastSqueeze < 0.4f) return;
        lastSqueeze = Time.time;
        squeak.Stop();
        squeak.clip = BiddyAssets.PlushieSqueeze;
        squeak.pitch = Random.Range(0.97f, 1.03f);
        squeak.Play();
        WalkieTalkie.TransmitOneShotAudio(squeak, squeak.clip, 1f);
        // an audible noise at the plushie so monsters react to the squeak
        var inElevator = isInElevator && StartOfRound.Instance.hangarDoorsClosed;
        RoundManager.Instance.PlayAudibleNoise(transform.position, 20f, 0.6f, 0, inElevator);
        if (playerHeldBy != null) playerHeldBy.timeSinceMakingLoudNoise = 0f;
    }
}
