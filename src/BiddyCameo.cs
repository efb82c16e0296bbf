/*
 * Runs an optional appearance of a puppet near the deposit desk, chosen by the server. The server
 * rolls once per landed visit and waits a random delay. It then searches for a standing spot that
 * no player can see, shows the puppet locally and tells every client by a named message. While the
 * puppet is uncaught, the server looks each frame for a living player with line of sight to it. It
 * sends that player's slot and a voice-line index so every peer calls the same Caught. The puppet
 * reference is static and shared by Show, Spotted and the Update cleanup. OnRoundAwake must run to
 * attach the component and register the handlers.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CybeNia
{
    /// <summary>Server decides. She can be at the company in any lobby.</summary>
    public class BiddyCameo : MonoBehaviour
    {
        /// <summary>
        /// Both names must match on server and clients, and OnRoundAwake registers a handler for
        /// each.
        /// </summary>
        private const string MsgShow = "CybeNia.CameoShow";
        private const string MsgSpotted = "CybeNia.CameoSpotted";

        /// <summary>
        /// Holds only the clips that loaded, because the Where filter drops missing ones, so it can
        /// be shorter than five or empty.
        /// </summary>
        internal static AudioClip[] Lines;

        /// <summary>
        /// Server-only visit state: rolledThisVisit allows one roll per landing, scheduled marks a
        /// pending show, showAt is its earliest time and nextTry spaces failed attempts.
        /// </summary>
        private bool rolledThisVisit;
        private bool scheduled;
        private float showAt;
        private float shownAt;
        private float nextTry;
        /// <summary>
        /// Static so the message handlers, which have no instance, can reach it; Show destroys any
        /// previous puppet, so there is at most one.
        /// </summary>
        private static CameoPuppet puppet;

        internal static void LoadAssets()
        {
            Lines = Enumerable.Range(1, 5).Select(i => Plugin.Bundle.LoadAsset<AudioClip>("Cameo_VO" + i)).Where(c => c).ToArray();
        }

        internal static void OnRoundAwake()
        {
            // Added to the round object so Update runs for the round's life and Show can find it
            // again with GetComponent to stamp shownAt.
            StartOfRound.Instance.gameObject.AddComponent<BiddyCameo>();
            CustomMessagingManager cmm = NetworkManager.Singleton ? NetworkManager.Singleton.CustomMessagingManager : null;
            if (cmm == null) return;
            cmm.RegisterNamedMessageHandler(MsgShow, (sender, r) =>
            {
                r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out float yaw);
                Show(pos, yaw);
            });
            cmm.RegisterNamedMessageHandler(MsgSpotted, (sender, r) =>
            {
                r.ReadValueSafe(out int slot);
                r.ReadValueSafe(out int line);
                Spotted(slot, line);
            });
        }

        private static bool AtCompany => StartOfRound.Instance && StartOfRound.Instance.currentLevel && StartOfRound.Instance.currentLevel.levelID == 3;

        private void Update()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;

            // clients tidy their own puppet up when the day changes under them
            if (puppet && (sor.inShipPhase || sor.shipIsLeaving || !sor.shipHasLanded)) Destroy(puppet.gameObject);

            // Everything below runs on the server only; clients just react to the two messages.
            if (!NetworkManager.Singleton || !NetworkManager.Singleton.IsServer) return;
            if (sor.inShipPhase || !sor.shipHasLanded)
            {
                // Leaving the landed state resets the roll, so each new landing gets a fresh
                // chance.
                rolledThisVisit = scheduled = false;
                return;
            }
            if (!AtCompany || sor.shipIsLeaving) return;

            if (!rolledThisVisit)
            {
                rolledThisVisit = true;
                // For example, with CameoChance 0.25 a visit has a one-in-four chance, and the
                // show is then set 15 to 90 seconds out.
                if (Plugin.Cameo.Value && Random.value < Plugin.CameoChance.Value)
                {
                    scheduled = true;
                    showAt = Time.time + Random.Range(15f, 90f);
                    Plugin.Log.LogInfo($"company cameo this visit, in {showAt - Time.time:0} s");
                }
                return;
            }
            if (scheduled && Time.time >= showAt && Time.time >= nextTry)
            {
                // A failed attempt keeps the show pending and retries every 3 seconds until it
                // succeeds or the visit ends.
                if (TryShow()) scheduled = false;
                else nextTry = Time.time + 3f;
            }
            // once she is out there, somebody may spot her by line of sight
            if (puppet && !puppet.caught && Time.time - shownAt > 1f)
            {
                // Aims at the same scaled point that TryShow kept hidden from every player when
                // placing her.
                Vector3 target = puppet.transform.position + Vector3.up * 0.9f * Plugin.ModelScale.Value;
                PlayerControllerB who = sor.allPlayerScripts
                    .FirstOrDefault(p => p.isPlayerControlled && !p.isPlayerDead && p.HasLineOfSightToPosition(target, 40f, 25));
                if (who != null)
                {
                    int slot = System.Array.IndexOf(sor.allPlayerScripts, who);
                    // The server picks the line once so every peer plays the same clip; Max(1, …)
                    // keeps the range valid with no clips, giving 0.
                    int line = Random.Range(0, Mathf.Max(1, Lines.Length));
                    Send(MsgSpotted, w => { w.WriteValueSafe(slot); w.WriteValueSafe(line); });
                    Spotted(slot, line);
                    Plugin.Log.LogInfo($"company cameo: caught by {who.playerUsername}");
                }
            }
        }

        internal static bool TryShow()
        {
            // Gives up if a puppet already exists, AtCompany is false or there is no template to
            // copy.
            if (puppet || !AtCompany || !BiddyDriveBy.RiderTemplate) return false;
            DepositItemsDesk desk = Object.FindObjectOfType<DepositItemsDesk>(true);
            if (!desk) return false;

            Vector3 counter = desk.deskObjectsContainer ? desk.deskObjectsContainer.transform.position : desk.transform.position;
            var players = StartOfRound.Instance.allPlayerScripts.Where(p => p.isPlayerControlled && !p.isPlayerDead).ToList();
            if (!FloorAt(counter, out float floorY)) return false;

            // Takes up to 80 random samples and rejects a spot when any living player is within 5
            // m or has line of sight to the eye point.
            for (int attempt = 0; attempt < 80; attempt++)
            {
                if (SpotNearCounter(counter, floorY, 2.5f, 7f, out Vector3 pos))
                {
                    Vector3 eye = pos + Vector3.up * 0.9f * Plugin.ModelScale.Value;
                    if (players.Any(p => Vector3.Distance(p.transform.position, pos) < 5f || p.HasLineOfSightToPosition(eye, 70f, 40))) continue;
                    Vector3 toDesk = counter - pos; toDesk.y = 0f;
                    // Turns her toward the counter on the flat plane; a spot almost on the counter
                    // keeps yaw 0 instead of looking along a near-zero vector.
                    float yaw = toDesk.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toDesk).eulerAngles.y : 0f;
                    Send(MsgShow, w => { w.WriteValueSafe(pos); w.WriteValueSafe(yaw); });
                    Show(pos, yaw);
                    Plugin.Log.LogInfo($"company cameo: Biddy at the counter, {pos}");
                    return true;
                }
            }
            return false;
        }

        private static int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault;

        internal static bool FloorAt(Vector3 counter, out float y)
        {
            y = counter.y;
            // Casts down up to 8 m from 1 m above the counter, 1.5 m toward the ship; on a miss y
            // stays at counter height and false is returned.
            Vector3 src = counter + ToShip(counter) * 1.5f;
            if (!Physics.Raycast(new Vector3(src.x, counter.y + 1f, src.z), Vector3.down, out RaycastHit h, 8f,
                Mask, QueryTriggerInteraction.Ignore)) return false;
            y = h.point.y;
            return true;
        }

        private static Vector3 ToShip(Vector3 counter)
        {
            Vector3 d = StartOfRound.Instance.middleOfShipNode.position - counter;
            d.y = 0f;
            return d.normalized;
        }

        internal static bool SpotNearCounter(Vector3 counter, float floorY, float minDist, float maxDist, out Vector3 pos)
        {
            pos = default;
            Vector3 toShip = ToShip(counter);
            // Candidates fan out within 80 degrees either side of the ship direction; with
            // TryShow's 2.5 and 7, a spot lies 2.5 to 7 m from the counter.
            Vector3 dir = Quaternion.Euler(0, Random.Range(-80f, 80f), 0) * toShip;
            Vector3 cand = counter + dir * Random.Range(minDist, maxDist);
            if (!Physics.Raycast(new Vector3(cand.x, floorY + 1.5f, cand.z), Vector3.down, out RaycastHit h, 3f, Mask, QueryTriggerInteraction.Ignore)) return false;
            // Rejects a hit more than 0.6 m above or below the floor height found by FloorAt.
            if (Mathf.Abs(h.point.y - floorY) > 0.6f) return false;
            pos = h.point;
            float s = Plugin.ModelScale.Value;
            // standing room, at the model's scale...
            if (Physics.CheckCapsule(pos + Vector3.up * (0.35f * s + 0.05f), pos + Vector3.up * 1.2f * s, 0.35f * s, Mask, QueryTriggerInteraction.Ignore)) return false;
            // ...and a clear line from where she stands to the counter
            Vector3 chest = pos + Vector3.up * 1f;
            Vector3 desk = counter + toShip * 0.5f + Vector3.up * 0.3f;
            return !Physics.Linecast(chest, desk, Mask, QueryTriggerInteraction.Ignore);
        }

        private static void Send(string msg, System.Action<FastBufferWriter> write)
        {
            NetworkManager net = NetworkManager.Singleton;
            // Sends only to clients other than the server; with none, the caller's local Show or
            // Spotted is the only effect.
            var clients = net.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
            if (clients.Count == 0) return;
            using FastBufferWriter w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
            write(w);
            net.CustomMessagingManager.SendNamedMessage(msg, clients, w);
        }

        private static void Show(Vector3 pos, float yaw)
        {
            if (puppet) Destroy(puppet.gameObject);
            GameObject g = Instantiate(BiddyDriveBy.RiderTemplate, pos, Quaternion.Euler(0, yaw, 0));
            BiddyAssets.ClearHideFlags(g);
            g.name = "BiddyCameo";
            g.transform.localScale = Vector3.one * Plugin.ModelScale.Value;
            g.SetActive(true);
            puppet = g.AddComponent<CameoPuppet>();
            BiddyCameo c = StartOfRound.Instance.GetComponent<BiddyCameo>();
            if (c) c.shownAt = Time.time;
        }

        private static void Spotted(int slot, int line)
        {
            // Ignores repeats and late messages, so a puppet is caught at most once.
            if (!puppet || puppet.caught) return;
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            PlayerControllerB who = slot >= 0 && slot < players.Length ? players[slot] : null;
            puppet.Caught(who, Lines.Length > 0 ? Lines[line % Lines.Length] : null);
        }
    }
}
