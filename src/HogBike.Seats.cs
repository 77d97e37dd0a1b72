/*
 * Manages who sits on a bike and how they get on and off. Trigger boxes cloned from a seat
 * template offer mounting, and per-frame calls seat the bodies and watch the local player for a
 * look-aside-and-hold exit. Collisions between seated players and the bike are switched off for
 * the ride. Seat changes made here go out through HogNet.SendPass, and NetPassenger applies those
 * from other clients, which a local passenger overrides. It also lets a player on foot switch the
 * engine off, spawns a trailer, and on destruction drops registrations and releases anyone still
 * seated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Netcode.Components;
using TMPro;

namespace ZaldaFen.CompanyHog
{
    // =========================== BIKE ===========================
    public partial class HogBike : MonoBehaviour, IHittable
    {
        /// <summary>
        /// Registry of live bikes; OnDestroy removes each bike from it and from Displays.
        /// </summary>
        internal static readonly List<HogBike> All = new List<HogBike>();
        internal static readonly List<HogBike> Displays = new List<HogBike>();
        /// <summary>
        /// Time of the last completed leave, set by LeaveCheck; starting at -10 puts it well in the
        /// past before anyone has left.
        /// </summary>
        private static float leftAt = -10f;
        /// <summary>
        /// Frame in which some bike last handled the on-foot engine-off key. It is shared by all
        /// bikes so that one key press switches off at most one engine; -1 never matches a real
        /// frame count.
        /// </summary>
        private static int lastEngineOffFrame = -1;
        /// <summary>
        /// Clones the seat template's interaction trigger as a child of owner at worldPos. Returns
        /// null if there is no template or setup throws, so callers must handle null. A hold of 0
        /// gives an instant press, while a positive hold requires holding for at least 0.1 s.
        /// </summary>
        internal static InteractTrigger MakeTriggerOn(Transform owner, string name,
            Vector3 worldPos, Vector3 size, string tip, float hold,
            Action<PlayerControllerB> act)
        {
            if (seatTemplate == null)
            {
                return null;
            }

            try
            {
                var go = UnityEngine.Object.Instantiate(seatTemplate.gameObject, owner);
                go.name = name;
                // Child objects, colliders and network objects are stripped from the clone so it
                // is only a bare trigger. Colliders and NetworkObjects go at once with
                // DestroyImmediate, so the new BoxCollider is the only collider and the clone is
                // not a networked object.
                foreach (Transform t in go.transform)
                {
                    UnityEngine.Object.Destroy(t.gameObject);
                }

                foreach (var c in go.GetComponents<Collider>())
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }

                foreach (var n in go.GetComponents<NetworkObject>())
                {
                    UnityEngine.Object.DestroyImmediate(n);
                }

                go.transform.position = worldPos;
                go.transform.rotation = owner.rotation;
                var sv = owner.lossyScale;
                // Inverts the owner's scale so that size is in world units, e.g. an owner scaled 2
                // gives a local scale of 0.5. The 0.01 floor avoids dividing by zero on a
                // flattened owner.
                go.transform.localScale = new Vector3(1f / Mathf.Max(0.01f, sv.x),
                    1f / Mathf.Max(0.01f, sv.y), 1f / Mathf.Max(0.01f, sv.z));
                var col = go.AddComponent<BoxCollider>();
                col.isTrigger = true;
                col.size = size;
                var tr = go.GetComponent<InteractTrigger>();
                // Fresh event objects replace any listeners copied from the template, so only the
                // callback added below fires.
                tr.onInteract = new InteractEvent();
                tr.onInteractEarly = new InteractEvent();
                tr.onStopInteract = new InteractEvent();
                tr.onCancelAnimation = new InteractEvent();
                tr.onInteractEarlyOtherClients = new InteractEvent();
                tr.holdingInteractEvent = new InteractEventFloat();
                tr.hoverTip = tip;
                tr.disabledHoverTip = string.Empty;
                tr.holdInteraction = hold > 0f;
                tr.timeToHold = Mathf.Max(0.1f, hold);
                tr.timeToHoldSpeedMultiplier = 1f;
                tr.interactable = true;
                tr.oneHandedItemAllowed = true;
                tr.twoHandedItemAllowed = true;
                tr.specialCharacterAnimation = false;
                tr.lockPlayerPosition = false;
                tr.clampLooking = false;
                tr.setVehicleAnimation = false;
                tr.isLadder = false;
                tr.triggerOnce = false;
                tr.hidePlayerItem = false;
                tr.animationString = string.Empty;
                tr.stopAnimationManually = false;
                tr.interactCooldown = true;
                tr.cooldownTime = 0.5f;
                tr.playerPositionNode = null;
                tr.overridePlayerParent = null;
                // The callback's exceptions are caught and logged with the trigger name, so a
                // failing action cannot break the interaction system.
                tr.onInteract.AddListener((PlayerControllerB pl) =>
                {
                    try
                    {
                        act(pl);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[" + name + "] " + e.Message);
                    }
                });
                return tr;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("E-Feld " + name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Keeps the seat triggers' interactable flags and hover tip in step with seat occupancy.
        /// The main trigger is offered while the driver seat is free, or while the passenger seat
        /// is free on a bike that is neither scout nor display. Neither trigger is offered while
        /// wrecked, attached, or while the local player is already aboard.
        /// </summary>
        private void UpdateSeatAccess()
        {
            if (seatTrigger == null)
            {
                return;
            }

            var me = HogController.LocalPlayer();
            bool iAmIn = me != null && (rider == me || passenger == me);
            bool want = !wrecked && !attached && !iAmIn && (DriverFree || (!scout && !display && PassFree));
            if (seatTrigger.interactable != want)
            {
                seatTrigger.interactable = want;
            }

            if (sidecarSeat != null && !display)
            {
                // The sidecar trigger is created lazily, the first time an eligible bike updates.
                if (sideTrigger == null)
                {
                    SetupSidecarTrigger();
                }

                bool wantSide = !wrecked && !attached && !iAmIn && PassFree;
                if (sideTrigger != null && sideTrigger.interactable != wantSide)
                {
                    sideTrigger.interactable = wantSide;
                }
            }

            // When only the rear seat is left, the main trigger shows the rear-mount tip. Once the
            // driver seat frees again, the tip is recognized by its prefix and restored through
            // UpdateSeatTip.
            if (want && !DriverFree)
            {
                seatTrigger.hoverTip = "Hinten aufsteigen (Sozius) : [E]";
            }
            else if (want && seatTrigger.hoverTip.StartsWith("Hinten"))
            {
                UpdateSeatTip();
            }
        }

        /// <summary>
        /// Drops the held item before taking the seat, then locks movement, disables collisions
        /// with the bike, starts the seat pose and broadcasts the new passenger. The exit tip names
        /// the side that LeaveCheck watches for: right for the sidecar, left for the rear seat.
        /// </summary>
        private void MountPassenger(PlayerControllerB p)
        {
            DropHeld(p, false);
            passenger = p;
            p.disableMoveInput = true;
            IgnorePass(p, true);
            StartSeatPose(p);
            HogNet.SendPass(this, p);
            if (sidecarSeat != null)
            {
                HogController.Tip("Beiwagen", "Du sitzt im Beiwagen.  Nach rechts schauen + E halten = aussteigen");
            }
            else
            {
                HogController.Tip("Sozius", "Du sitzt hinten.  Nach links schauen + E halten = absteigen");
            }
        }

        internal void PassengerOff()
        {
            if (passenger == null)
            {
                return;
            }

            // The field is cleared before teleporting so OtherLate stops re-seating this player.
            var p = passenger;
            passenger = null;
            p.disableMoveInput = false;
            // The exit point lies beside the seat. At scale 1 a rear passenger lands 1.4 to the
            // right of the bike's origin and 0.4 behind it, and a sidecar passenger 0.75 to
            // the right of the sidecar seat, both 0.2 up.
            Vector3 pos = sidecarSeat != null
                ? sidecarSeat.position + transform.right * (0.75f * transform.lossyScale.x) + Vector3.up * 0.2f
                : transform.position + transform.right * (0.8f * transform.lossyScale.x + 0.6f) - transform.forward * 0.4f + Vector3.up * 0.2f;
            p.TeleportPlayer(pos, false, 0f, false, true);
            IgnorePass(p, false);
            StopSeatPose(p);
            HogNet.SendPass(this, null);
        }

        /// <summary>
        /// Toggles collision between every collider of p and every bike collider, and also between
        /// p and the local or remote rider, so bodies sharing the bike don't push each other.
        /// Inactive colliders are included.
        /// </summary>
        private void IgnorePass(PlayerControllerB p, bool ignore)
        {
            if (p == null)
            {
                return;
            }

            var cols = p.GetComponentsInChildren<Collider>(true);
            var bike = GetComponentsInChildren<Collider>(true);
            foreach (var c in cols)
            {
                if (c == null)
                {
                    continue;
                }

                foreach (var b in bike)
                {
                    if (b != null && b != c)
                    {
                        Physics.IgnoreCollision(b, c, ignore);
                    }
                }

                foreach (var q in new[] { rider, remoteRider })
                {
                    if (q != null && q != p)
                    {
                        foreach (var qc in q.GetComponentsInChildren<Collider>(true))
                        {
                            if (qc != null)
                            {
                                Physics.IgnoreCollision(qc, c, ignore);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies a passenger reported over the network, and is ignored while a local passenger
        /// occupies the seat. A different or null incoming player first restores collisions for the
        /// previous remote passenger.
        /// </summary>
        internal void NetPassenger(PlayerControllerB p)
        {
            if (passenger != null)
            {
                return;
            }

            if (remotePassenger != null && remotePassenger != p)
            {
                IgnorePass(remotePassenger, false);
            }

            remotePassenger = p;
            if (p != null)
            {
                IgnorePass(p, true);
            }
        }

        /// <summary>
        /// Moves the player so the hip bone lands on a target point scaled by the bike's height.
        /// With BodyHip 0.5 and scale 1, a rear body goes 0.53 above the seat and 0.42 behind it,
        /// while a driver goes 0.5 above and 0.02 behind. The sidecar replaces the rear target.
        /// </summary>
        private void SeatBody(PlayerControllerB p, bool back)
        {
            if (p == null || seat == null)
            {
                return;
            }

            float s = transform.lossyScale.y;
            var want = seat.position
                + transform.up * (Plugin.BodyHip.Value + (back ? 0.03f : 0f)) * s
                - transform.forward * ((back ? 0.42f : 0.02f) * s);
            if (back && sidecarSeat != null)
            {
                want = sidecarSeat.position + transform.up * (Plugin.BodyHip.Value * s);
            }

            // Without a lower spine the root itself is placed, shifted by SeatOffset.
            var hip = p.lowerSpine != null ? p.lowerSpine : null;
            if (hip == null)
            {
                p.transform.position = want + Vector3.up * Plugin.SeatOffset.Value;
                return;
            }

            // Shifting the whole transform by the hip's error keeps the pose intact while aligning
            // the hip.
            p.transform.position += want - hip.position;
        }

        /// <summary>
        /// Per-frame step for a player possibly riding this bike. A remote rider is seated in front
        /// with hands on the bars, and passengers are seated behind. The local passenger also gets
        /// the leave check. Errors are swallowed so one bad player cannot stop the loop.
        /// </summary>
        internal void OtherLate(PlayerControllerB p)
        {
            try
            {
                if (p == remoteRider && p != rider)
                {
                    SeatBody(p, false);
                    GripBars(p);
                }
                else if (p == passenger || p == remotePassenger)
                {
                    SeatBody(p, true);
                }

                if (p == passenger)
                {
                    LeaveCheck(p, false);
                    // LeaveCheck may have just dismounted the passenger, so the reset below is
                    // skipped.
                    if (passenger == null)
                    {
                        return;
                    }
                }

                if (p == passenger)
                {
                    // Clearing fall state and external forces each frame stops a seated passenger
                    // from building up fall damage or drift.
                    p.fallValue = 0f;
                    p.fallValueUncapped = 0f;
                    p.takingFallDamage = false;
                    p.externalForces = Vector3.zero;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs only for the local player. The horizontal angle between the camera and the bike's
        /// heading must pass 48°, positive to the right for a sidecar passenger and negative to the
        /// left otherwise, while E is held for 0.6 s. Letting go resets the timer.
        /// </summary>
        private void LeaveCheck(PlayerControllerB p, bool driver)
        {
            var hud = HUDManager.Instance;
            if (p == null || p != HogController.LocalPlayer() || hud == null)
            {
                return;
            }

            var cam = p.gameplayCamera;
            if (cam == null)
            {
                return;
            }

            var bf = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            var cf = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
            float ang = Vector3.SignedAngle(bf, cf, Vector3.up);
            bool side = !driver && sidecarSeat != null;
            bool look = (side ? ang > 48f : ang < -48f) && !HogController.Blocked(p);
            var kb = Keyboard.current;
            bool hold = look && kb != null && kb.eKey.isPressed;
            leaveHold = hold ? leaveHold + Time.deltaTime : 0f;
            try
            {
                if (look)
                {
                    p.cursorTip.text = (driver ? "Bike verlassen" : (side ? "Aussteigen" : "Absteigen"))
                        + " : [E] halten";
                    if (hud.holdInteractionCanvasGroup != null)
                    {
                        hud.holdInteractionCanvasGroup.alpha = hold ? 1f : 0f;
                    }

                    if (hud.holdInteractionFillAmount != null)
                    {
                        // The fill shows progress, e.g. 0.3 s held gives half fill.
                        hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(leaveHold / 0.6f);
                    }

                    // leaveShown lets the tip be cleared once when the look-aside ends, instead of
                    // every frame.
                    leaveShown = true;
                }
                else if (leaveShown)
                {
                    p.cursorTip.text = string.Empty;
                    if (hud.holdInteractionCanvasGroup != null)
                    {
                        hud.holdInteractionCanvasGroup.alpha = 0f;
                    }

                    leaveShown = false;
                }
            }
            catch
            {
            }

            // The threshold matches the 0.6 s used for the fill. The timer resets before
            // dismounting, so the next ride starts at zero.
            if (leaveHold >= 0.6f)
            {
                leaveHold = 0f;
                try
                {
                    p.cursorTip.text = string.Empty;
                    if (hud.holdInteractionCanvasGroup != null)
                    {
                        hud.holdInteractionCanvasGroup.alpha = 0f;
                    }
                }
                catch
                {
                }
                leaveShown = false;
                leftAt = Time.time;
                if (driver)
                {
                    Dismount();
                }
                else
                {
                    PassengerOff();
                }
            }
        }

        /// <summary>
        /// Removes both the driver and the passenger.
        /// </summary>
        public void ForceDismount()
        {
            Dismount();
            PassengerOff();
        }

        /// <summary>
        /// Lets a player standing near a running, empty bike switch its engine off with the kick
        /// key. The reach grows with scale, e.g. 3.4 at scale 1. It is skipped while the local
        /// player rides any bike. A remote-owned bike takes ownership first.
        /// </summary>
        private void EngineOffOnFoot(Keyboard kb, PlayerControllerB p)
        {
            if (!engineOn || wrecked || display ||
                rider != null || remoteRider != null || passenger == p)
            {
                return;
            }

            if (HogController.Blocked(p) || !kb[Plugin.KickKey.Value].wasPressedThisFrame || Time.frameCount == lastEngineOffFrame)
            {
                return;
            }

            if (ActiveRide != null)
            {
                return;
            }

            if (Vector3.Distance(p.transform.position, transform.position) > 2.2f + 1.2f * transform.lossyScale.x)
            {
                return;
            }

            lastEngineOffFrame = Time.frameCount;
            if (remote)
            {
                TakeOwnership(null);
            }

            SetEngine(false);
            HogController.Tip("Motor aus", scout ? "Company Scout abgestellt." : "Company Hog abgestellt.");
        }

        /// <summary>
        /// Discards the held item unless it is missing or still mid-grab.
        /// </summary>
        private static void DropHeld(PlayerControllerB p, bool showTip)
        {
            if (p == null || p.currentlyHeldObjectServer == null || p.isGrabbingObjectAnimation)
            {
                return;
            }

            p.DiscardHeldObject(false, null, default(Vector3), true);
            if (showTip)
            {
                HogController.Tip("Item abgelegt", "Auf dem Motorrad brauchst du beide Haende am Lenker.");
            }
        }

        /// <summary>
        /// Toggles collisions between the rider and the bike. Colliders are captured when ignoring
        /// starts, so the restore acts on the same set even if the rider changed in between, and
        /// the cache is cleared after the restore.
        /// </summary>
        private void SetRiderCollision(PlayerControllerB p, bool ignore)
        {
            if (p == null)
            {
                return;
            }

            if (ignore || riderColliders == null)
            {
                riderColliders = p.GetComponentsInChildren<Collider>(true);
            }

            var bikeCols = GetComponentsInChildren<Collider>(true);
            foreach (var c in riderColliders)
            {
                if (c == null)
                {
                    continue;
                }

                foreach (var b in bikeCols)
                {
                    if (b != null && b != c)
                    {
                        Physics.IgnoreCollision(b, c, ignore);
                    }
                }
            }

            if (!ignore)
            {
                riderColliders = null;
            }
        }

        /// <summary>
        /// Places the trailer 2 units behind the bike, aligned and scaled like it, and links it
        /// through Setup. Without a prefab only a warning is logged.
        /// </summary>
        private void SpawnTrailer()
        {
            if (Plugin.TrailerPrefab == null)
            {
                Plugin.Log.LogWarning("[Scout] Anhaenger fehlt im Bundle");
                return;
            }

            var go = UnityEngine.Object.Instantiate(Plugin.TrailerPrefab, transform.position - transform.forward * 2f, transform.rotation);
            go.name = "ScoutAnhaenger";
            go.transform.localScale = transform.lossyScale;
            trailer = go.AddComponent<ScoutTrailer>();
            trailer.Setup(this);
        }

        /// <summary>
        /// Undoes registration and releases any seated players so they regain movement.
        /// </summary>
        private void OnDestroy()
        {
            if (trailer != null)
            {
                UnityEngine.Object.Destroy(trailer.gameObject);
            }

            All.Remove(this);
            Displays.Remove(this);
            // The id is dropped from HogNet.Bikes only if it still maps to this bike, so a newer
            // bike using the id stays registered. The id is then marked dead.
            if (netId != 0)
            {
                HogBike cur;
                if (HogNet.Bikes.TryGetValue(netId, out cur) && cur == this)
                {
                    HogNet.Bikes.Remove(netId);
                }
                HogNet.Dead.Add(netId);
            }

            if (rider != null)
            {
                StopSeatPose(rider);
                rider.disableMoveInput = false;
                rider = null;
                LocalRiding = false;
                if (ActiveRide == this)
                {
                    ActiveRide = null;
                }
            }

            if (passenger != null)
            {
                StopSeatPose(passenger);
                passenger.disableMoveInput = false;
                passenger = null;
            }
        }

        // Piktogramm: Totenkopf, 16 x 16 Punkte
        private static readonly string[] SkullPix = new string[]
        {
            "....XXXXXXXX....",
            "..XXXXXXXXXXXX..",
            ".XXXXXXXXXXXXXX.",
            ".XXXXXXXXXXXXXX.",
            "XXXXXXXXXXXXXXXX",
            "XXX....XX....XXX",
            "XX......X.....XX",
            "XX.....XXX....XX",
            "XXX...XXXXX..XXX",
            ".XXXXXXX.XXXXXX.",
            "..XXXXX...XXXX..",
            "...XXXXXXXXXX...",
            "...XX.XX.XX.X...",
            "...XXXXXXXXXX...",
            "....X.XX.XX.....",
            "................",
        };

        /// <summary>
        /// Storage slots: one large slot and two small ones, each with its item.
        /// </summary>
        private class Bag
        {
            public string Name;
            public Transform Big;
            public GrabbableObject BigItem;
            public Transform[] Small = new Transform[2];
            public GrabbableObject[] SmallItems = new GrabbableObject[2];
            /// <summary>
            /// A bag is empty only when all three item references are null.
            /// </summary>
            public bool Empty => BigItem == null && SmallItems[0] == null && SmallItems[1] == null;
            /// <summary>
            /// Index of the first free small slot, or -1 when both are full. For example, slot 0
            /// taken and slot 1 free gives 1.
            /// </summary>
            public int FreeSmall => SmallItems[0] == null ? 0 : (SmallItems[1] == null ? 1 : -1);
        }
    }
}
