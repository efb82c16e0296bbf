using GameNetcodeStuff;
using UnityEngine;

namespace CybeNia;

/// <summary>
/// A stand-in wearing a copy of Biddy’s model. Once caught, he turns to the player
/// who spotted him, says the line, and vanishes.
/// </summary>
internal class CameoPuppet : MonoBehaviour
{
    internal bool caught;
    private PlayerControllerB spotter;
    private AudioSource voice;
    private Animator anim;
    private float vanishAt;

    private void Start()
    {
        // Caught can run Start early, so a second call must not add another voice source and
        // talker.
        if (voice != null) return;   // already wired up
        anim = GetComponent<Animator>();
        var voiceGo = new GameObject("Voice");
        voiceGo.transform.SetParent(transform, false);
        voiceGo.transform.localPosition = new Vector3(0, 1f, 0);
        voice = BiddyAssets.MakeSource(voiceGo, 30f);
        // 3D mouth flap (same watcher as Biddy)
        BiddyTalker.Attach(transform, voice, transform.right);
    }

    internal void Caught(PlayerControllerB who, AudioClip line)
    {
        caught = true;
        spotter = who;
        if (voice == null) Start(); // belt-and-braces: a puppet spawned oddly still gets a mouth
        if (anim) anim.CrossFadeInFixedTime(Random.value < 0.5f ? "Angry" : "React", 0.2f);
        if (line)
        {
            voice.PlayOneShot(line);
            WalkieTalkie.TransmitOneShotAudio(voice, line, 1f);
        }
        // Vanishes half a second after the line ends. A 2.0s line vanishes 2.5s after being
        // caught, and no line gives 1.3s.
        vanishAt = Time.time + (line ? line.length : 0.8f) + 0.5f;
    }

    private void Update()
    {
        if (!caught) return;
        if (spotter)
        {
            // Flattened so he turns only about the vertical axis.
            var to = spotter.transform.position - transform.position; to.y = 0;
            // Skipped within 0.1m because LookRotation needs a non-zero direction. 400°/s makes a
            // half turn in under half a second.
            if (to.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), 400f * Time.deltaTime);
        }
        if (Time.time >= vanishAt)
        {
            var at = transform.position + Vector3.up * 0.8f;
            BiddyAssets.VanishFlash(at);
            BiddyAssets.PlayAt(BiddyAssets.VanishPop, at, 40f);
            Destroy(gameObject);
        }
    }
}
