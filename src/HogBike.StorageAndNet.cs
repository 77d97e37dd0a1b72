/*
 * Adds rider handlebar IK, seat-pose teardown, collider fitting, a cloned headlight, saddlebag
 * storage and network state sync to the bike. HandsIK saves the arm IK targets into ikSaved once,
 * then drives them onto the grips; StopSeatPose calls RestoreIK, which puts them back and empties
 * the list so the next seating saves afresh. TryStore assigns a held item to a bag slot, and
 * UpdateStorage keeps pinning stored items to their slots until someone picks them up. The owning
 * machine sends state through NetSend, and other machines apply it in ReadState and ease towards
 * it in RemoteUpdate. ReadState reads eight singles, a byte and an int, so WriteState must keep
 * that order and width.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Rendering.HighDefinition;
using GameNetcodeStuff;
using Unity.Netcode;

namespace ZaldaFen.CompanyHog
{
    public partial class HogBike : MonoBehaviour, IHittable
    {
        /// <summary>
        /// Does nothing while the HandsOnBars option is off or either handle transform is missing.
        /// </summary>
        void HandsIK(PlayerControllerB p, bool apply)
        {
            if (!Plugin.HandsOnBars.Value || handleL == null || handleR == null) return;
            // Any exception logs a warning and switches HandsOnBars off, so a broken rig disables
            // the feature instead of failing again on every call.
            try
            {
                // Picks the grips by geometry, not by transform name: a handle whose offset from
                // the bike points against transform.right lies on the bike's left.
                bool leftIsLeft = Vector3.Dot(handleL.position - transform.position, transform.right) < 0f;
                Transform gripL = leftIsLeft ? handleL : handleR;
                Transform gripR = leftIsLeft ? handleR : handleL;
                // Saves only while ikSaved is empty, so repeated calls don't overwrite the
                // original poses with values this method has already driven.
                if (apply && ikSaved.Count == 0)
                { Save(p.leftArmRig); Save(p.rightArmRig);
                  Save(p.leftArmRigSecondaryLocal); Save(p.rightArmRigSecondaryLocal); }
                // Moves both the main and the secondary-local arm rigs, so each arm rig is pointed
                // at the same grip.
                Drive(p.leftArmRig, gripL);
                Drive(p.leftArmRigSecondaryLocal, gripL);
                Drive(p.rightArmRig, gripR);
                Drive(p.rightArmRigSecondaryLocal, gripR);

                // Diagnostics are throttled to one dump per second and stop once the diagLeft
                // countdown reaches zero.
                if (diagLeft > 0 && Time.time >= diagNext)
                {
                    diagNext = Time.time + 1f;
                    diagLeft--;
                    Diag("leftArmRig", p.leftArmRig, gripL);
                    Diag("rightArmRig", p.rightArmRig, gripR);
                    Diag("leftLocal", p.leftArmRigSecondaryLocal, gripL);
                    Diag("rightLocal", p.rightArmRigSecondaryLocal, gripR);
                    Diag("rightNormal", p.rightArmNormalRig, gripR);
                    Diag("rightProc", p.rightArmProceduralRig, gripR);
                    var cam = p.gameplayCamera;
                    Plugin.Log.LogInfo("[HandDiag] cam=" + (cam != null ? cam.transform.position.ToString("F2") : "-") +
                        " grips L=" + gripL.position.ToString("F2") + " R=" + gripR.position.ToString("F2") +
                        " armsRenderer=" + (p.thisPlayerModelArms != null ? p.thisPlayerModelArms.enabled + "/" + p.thisPlayerModelArms.gameObject.activeInHierarchy : "-") +
                        " localArmsMatchCamera=" + p.localArmsMatchCamera + " anim=" + seatAnim);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Haende-IK: " + e.Message); Plugin.HandsOnBars.Value = false; }
        }

        /// <summary>
        /// Logs a constraint's weight, its target with the target's parent, the tip and root
        /// distances to the grip, and its hierarchy path; a null constraint logs just its name.
        /// </summary>
        static void Diag(string name, ChainIKConstraint c, Transform grip)
        {
            if (c == null) { Plugin.Log.LogInfo("[HandDiag] " + name + " = null"); return; }
            var d = c.data;
            string tip = d.tip != null ? d.tip.name + " dist=" + Vector3.Distance(d.tip.position, grip.position).ToString("F2") : "-";
            string rt = d.root != null ? d.root.name + " rootDist=" + Vector3.Distance(d.root.position, grip.position).ToString("F2") : "-";
            Plugin.Log.LogInfo("[HandDiag] " + name + " w=" + c.weight.ToString("F2") + " active=" + c.isActiveAndEnabled +
                " target=" + (d.target != null ? d.target.name + "(" + (d.target.parent != null ? d.target.parent.name : string.Empty) + ")" : "-") + " tip=" + tip + " root=" + rt +
                " path=" + Path(c.transform));
        }

        /// <summary>
        /// Prepends up to four ancestors, so a chain a/b/c/d/e/t yields "b/c/d/e/t".
        /// </summary>
        static string Path(Transform t)
        {
            string s = t.name;
            for (int i = 0; i < 4 && t.parent != null; i++) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }

        /// <summary>
        /// Records the constraint, its target, the target's local pose and the weight; constraints
        /// without a target are skipped, so RestoreIK never touches them.
        /// </summary>
        void Save(ChainIKConstraint c)
        {
            if (c == null || c.data.target == null) return;
            ikSaved.Add((c, c.data.target, c.data.target.localPosition, c.data.target.localRotation, c.weight));
        }
        /// <summary>
        /// Sets only the target's world position and leaves its rotation alone; weight 1 lets the
        /// constraint fully override the animation.
        /// </summary>
        static void Drive(ChainIKConstraint c, Transform grip)
        {
            if (c == null || c.data.target == null || grip == null) return;
            c.data.target.position = grip.position;   // Welt statt local – in Fahrt-Hierarchie Bindefehler
            c.weight = 1f;
        }
        /// <summary>
        /// Restores each saved target's local position and rotation and the constraint weight.
        /// </summary>
        void RestoreIK()
        {
            foreach (var t in ikSaved)
            {
                if (t.tf != null) { t.tf.localPosition = t.pos; t.tf.localRotation = t.rot; }
                // The explicit null check after the pattern match uses Unity's overloaded
                // equality, which catches a destroyed constraint that the type test alone still
                // accepts.
                if (t.c is ChainIKConstraint ck && ck != null) ck.weight = t.w;
            }
            // Emptying the list lets the next HandsIK call save fresh originals.
            ikSaved.Clear();
        }

        /// <summary>
        /// Undoes the seat pose in a fixed order: camera roll, then IK, then look clamp, then
        /// animator state.
        /// </summary>
        void StopSeatPose(PlayerControllerB p)
        {
            if (p == null) return;
            // Zeroes only the camera's z roll and only when this bike rolled it, so the pitch and
            // yaw stay as they are.
            if (camRolled && p.gameplayCamera != null)
            { Vector3 e = p.gameplayCamera.transform.localEulerAngles; e.z = 0f;
              p.gameplayCamera.transform.localEulerAngles = e; camRolled = false; }
            RestoreIK();
            ClampLook(p, false);
            // Without a body animator the camera and IK are already restored, and only the
            // animation reset is skipped.
            if (p.playerBodyAnimator == null) return;
            // The stop trigger fires only when a seat animation was started.
            if (!string.IsNullOrEmpty(seatAnim)) p.playerBodyAnimator.SetTrigger("SA_stopAnimation");
            p.inVehicleAnimation = false;
            // A failing reset of the special-animation value is ignored so that dismounting still
            // finishes.
            try { p.UpdateSpecialAnimationValue(false, 0, 0f, false); } catch { }
        }

        /// <summary>
        /// Resizes only the vertical extent of the box collider to fit the union of all child
        /// renderer bounds, and keeps its x and z.
        /// </summary>
        void FitColliderToWheels()
        {
            var box = col as BoxCollider;
            var rs = GetComponentsInChildren<Renderer>();
            if (box == null || rs.Length == 0) return;
            // Starting from the first renderer's bounds keeps the world origin out of the union.
            Bounds b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            // Min and max are taken again after conversion because a rotated bike can swap which
            // corner is lower in local space.
            Vector3 lo = transform.InverseTransformPoint(b.min), hi = transform.InverseTransformPoint(b.max);
            float bottom = Mathf.Min(lo.y, hi.y) - 0.03f;
            // Example: local y from 0 to 1.2 gives bottom -0.03 and top min(1.02, 0.8) = 0.8, so
            // size 0.83 and centre 0.385.
            float top = Mathf.Min(Mathf.Max(lo.y, hi.y) * 0.85f, 0.8f);
            Vector3 c = box.center, s = box.size;
            s.y = top - bottom;
            c.y = (top + bottom) / 2f;
            box.center = c; box.size = s;
        }

        /// <summary>
        /// Clones the bulb light of the first item named "Pro-flashlight" in the round's item list
        /// as a child of the bike.
        /// </summary>
        void CreateHeadlight()
        {
            Light src = null;
            var r = StartOfRound.Instance;
            if (r != null && r.allItemsList != null)
                foreach (var it in r.allItemsList.itemsList)
                    if (it != null && it.itemName == "Pro-flashlight" && it.spawnPrefab != null)
                    { var fl = it.spawnPrefab.GetComponent<FlashlightItem>(); if (fl != null) src = fl.flashlightBulb; break; }
            // Without that item the bike simply has no headlight.
            if (src == null) { Plugin.Log.LogWarning("Pro-flashlight nicht gefunden – kein Scheinwerfer."); return; }
            headlight = Instantiate(src.gameObject, transform);
            headlight.name = "Headlight";
            headlight.transform.localPosition = new Vector3(0f, 1.0f, 0.95f);
            headlight.transform.localRotation = Quaternion.Euler(6f, 0f, 0f);
            headlight.transform.localScale = Vector3.one;
            var light = headlight.GetComponent<Light>();
            if (light != null) light.enabled = true;
            var hdata = headlight.GetComponent<HDAdditionalLightData>();
            // Intensity is scaled on the HDRP light data when present, otherwise on the plain
            // Light.
            if (hdata != null) hdata.intensity *= Plugin.HeadlightFactor.Value;
            else if (light != null) light.intensity *= Plugin.HeadlightFactor.Value;
            // warmweisser Balken
            Color warm = scout ? new Color(1f, 0.68f, 0.28f) : new Color(1f, 0.82f, 0.52f);
            if (light != null)
            {
                light.useColorTemperature = false;   // Farbtemperatur wuerde warm wieder ueberschreiben
                light.color = warm;
                // Widens the cone by HeadlightWidth, capped at 150; the inner angle is scaled too
                // but never exceeds the outer. Example: 60 and 40 with width 1.5 become 90 and 60.
                float angle = Mathf.Min(150f, light.spotAngle * Plugin.HeadlightWidth.Value);
                light.innerSpotAngle = Mathf.Min(angle, light.innerSpotAngle * Plugin.HeadlightWidth.Value);
                light.spotAngle = angle;
                if (hdata != null)
                {
                    // The HDRP setters are wrapped so that a failing call leaves the values
                    // already set on the plain Light.
                    try { hdata.SetColor(warm, -1f); } catch { }
                    try { hdata.SetSpotAngle(angle, 70f); } catch { }
                }
            }
            // The headlight starts switched off.
            headlight.SetActive(false);
        }

        /// <summary>
        /// Slot 0 is the left bag and slot 1 the right bag; TryStore and UpdateStorage rely on this
        /// order.
        /// </summary>
        void CreateStorage()
        {
            bags[0] = MakeBag("L", "links", -1f);
            bags[1] = MakeBag("R", "rechts", 1f);
        }

        /// <summary>
        /// Reuses model transforms named Bag&lt;side&gt;_Big, _S1 and _S2 when the model has them,
        /// otherwise creates empty slots on the rack, with the small slots 0.12 in front of and
        /// behind the big one.
        /// </summary>
        Bag MakeBag(string side, string name, float xSign)
        {
            var b = new Bag { Name = name };
            // Gepaeckraeger hinter der Rueckbank
            var pos = new Vector3(xSign * 0.25f, 0.72f, -0.92f);
            b.Big = FindDeep(transform, "Bag" + side + "_Big") ?? MakeSlot("Bag" + side + "_Big", pos);
            b.Small[0] = FindDeep(transform, "Bag" + side + "_S1") ?? MakeSlot("Bag" + side + "_S1", pos + new Vector3(0f, 0f, 0.12f));
            b.Small[1] = FindDeep(transform, "Bag" + side + "_S2") ?? MakeSlot("Bag" + side + "_S2", pos - new Vector3(0f, 0f, 0.12f));
            return b;
        }

        /// <summary>
        /// Passing false keeps the given values as local coordinates relative to the bike.
        /// </summary>
        Transform MakeSlot(string n, Vector3 local)
        {
            var t = new GameObject(n).transform;
            t.SetParent(transform, false); t.localPosition = local; return t;
        }

        void TryStore(PlayerControllerB p)
        {
            GrabbableObject item = p.currentlyHeldObjectServer;
            // A null first bag means storage was never created.
            if (item == null || item.itemProperties == null || bags[0] == null) return;
            float dL = Vector3.Distance(p.transform.position, bags[0].Big.position);
            float dR = Vector3.Distance(p.transform.position, bags[1].Big.position);
            // The reach grows with the bike's x scale: at scale 1 the player must be within 2.4 of
            // a bag's big slot.
            if (Mathf.Min(dL, dR) > 1.6f + 0.8f * transform.localScale.x) return;    // bleibt in den Haenden
            // The nearer bag is tried first and the other one second.
            Bag near = dL <= dR ? bags[0] : bags[1], other = near == bags[0] ? bags[1] : bags[0];
            bool big = item.itemProperties.twoHanded;   // 2H = passt (fast) nur in die grosse Tasche
            Bag target = null; int slot = -1;
            foreach (var b in new[] { near, other })
            {
                // A two-handed item needs a completely empty bag; a one-handed item needs a bag
                // without a big item and a free small slot.
                if (big && b.Empty) { target = b; break; }
                if (!big && b.BigItem == null && b.FreeSmall >= 0) { target = b; slot = b.FreeSmall; break; }
            }
            if (target == null)
            {
                HogController.Tip("Taschen voll", big ? "Fuer ein grosses Item muss eine Tasche ganz leer sein." : "Keine Tasche hat mehr Platz.");
                return;
            }
            // The item is dropped first and only then recorded in the bag, so UpdateStorage
            // doesn't find it still held and clear the slot.
            p.DiscardHeldObject(false, null, default(Vector3), true);
            if (big) target.BigItem = item; else target.SmallItems[slot] = item;
            // irregulaerer Koerper: Kollision im Fahren abschalten
            if (col != null) foreach (var c in item.GetComponentsInChildren<Collider>(true))
                if (c != null) Physics.IgnoreCollision(col, c, true);
            HogController.Tip("In Tasche " + target.Name, "Zum Rausnehmen einfach mit E aufheben.");
        }

        /// <summary>
        /// Hold returns null for a missing or picked-up item, which frees that slot; this is how
        /// taking an item out with E clears the bag.
        /// </summary>
        internal void UpdateStorage()
        {
            foreach (var b in bags)
            {
                if (b == null) continue;
                b.BigItem = Hold(b.BigItem, b.Big);
                for (int i = 0; i < 2; i++) b.SmallItems[i] = Hold(b.SmallItems[i], b.Small[i]);
            }
        }

        // Item liegt in der Tasche: kein Physik-/Schatten-Flimmern an den Hofwaenden
        static GrabbableObject Hold(GrabbableObject item, Transform slot)
        {
            // An item that is held, pocketed or owned by a player is released from the slot.
            if (item == null || slot == null) return null;
            if (item.isHeld || item.isPocketed || item.playerHeldBy != null) return null;
            // Marking the item as landed keeps the game from letting it fall while it is pinned to
            // the slot.
            item.fallTime = 1f; item.hasHitGround = true; item.reachedFloorTarget = true;
            item.transform.position = slot.position;
            // Uses only the slot's yaw, then applies the item's own resting rotation.
            item.transform.rotation = Quaternion.Euler(0f, slot.eulerAngles.y, 0f) * Quaternion.Euler(item.itemProperties.restingRotation);
            return item;
        }

        /// <summary>
        /// Id 0 means unregistered: the bike is not added to HogNet.Bikes and NetSend sends
        /// nothing.
        /// </summary>
        internal void SetNet(int id, bool asRemote)
        {
            netId = id;
            if (id != 0) HogNet.Bikes[id] = this;
            if (asRemote) MakeRemote();
        }

        /// <summary>
        /// A remote copy is kinematic so that only network data moves it; an attached bike keeps
        /// its body settings.
        /// </summary>
        void MakeRemote()
        {
            remote = true;
            if (rb != null && !attached) { rb.isKinematic = true; rb.interpolation = RigidbodyInterpolation.None; }
            // Seeds the network targets with the current pose so RemoteUpdate doesn't snap towards
            // stale values.
            if (netT < 0f) { netPos = transform.position; netRot = transform.rotation; netT = Time.time; }
            // UpdateFuel no longer runs here, so a seat collider it switched off for a held can is
            // switched on again.
            var sc = seatTrigger != null ? seatTrigger.GetComponent<Collider>() : null;
            if (sc != null) sc.enabled = true;
        }

        /// <summary>
        /// Ignored while a local rider is seated; otherwise the newest reported player replaces the
        /// previous one, whose collisions are restored.
        /// </summary>
        internal void NetMounted(PlayerControllerB p)
        {
            if (rider != null) return;
            // Duo: Passagier oder Fahrer eines anderen Mitfahrers – immer der ZULETZT gemeldete zaehlt
            if (remoteRider != null && remoteRider != p) IgnorePass(remoteRider, false);
            remoteRider = p;
            if (p != null) IgnorePass(p, true);   // nicht gegen die eigene Karosserie kollidieren
            MakeRemote();
            // The seat is offered only when nobody is reported on it and the bike is not wrecked.
            if (seatTrigger != null) seatTrigger.interactable = p == null && !wrecked;
        }

        /// <summary>
        /// Only a remote copy changes owner: physics turns dynamic again unless the bike is
        /// attached or on display, and the last network speed is carried over so the bike doesn't
        /// stop dead.
        /// </summary>
        void TakeOwnership(PlayerControllerB p)
        {
            if (!remote) return;
            remote = false; remoteRider = null;
            if (rb != null && !attached && !display) { rb.isKinematic = false; rb.interpolation = RigidbodyInterpolation.Interpolate; rb.velocity = Vector3.zero; }
            yawInit = false;
            speed = netSpeed;
            HogNet.SendMount(this, p);
        }

        /// <summary>
        /// The seat stays closed after dismount for a wrecked or attached bike.
        /// </summary>
        internal void NetDismounted()
        {
            if (remoteRider != null) IgnorePass(remoteRider, false);   // alter Mitfahrer kollidiert wieder normal
            remoteRider = null;
            if (seatTrigger != null) seatTrigger.interactable = !wrecked && !attached;
        }

        internal void NetExplode()
        {
            // The guard keeps a repeated explosion message from exploding the bike twice.
            if (wrecked) return;
            Explode("Das Motorrad ist explodiert.");
            // Remote copies are forced kinematic again after the explosion.
            if (remote && rb != null) { rb.isKinematic = true; rb.interpolation = RigidbodyInterpolation.None; }
        }

        internal void WriteState(BinaryWriter w)
        {
            // Flag bits: 1 engine, 2 wrecked, 4 gas, 8 brake, 16 and 32 for positive and negative
            // paddle direction; engine on, gas and a negative paddle give 1|4|32 = 37.
            byte flags = (byte)((engineOn ? 1 : 0) | (wrecked ? 2 : 0) | (lastGas ? 4 : 0) | (lastBrake ? 8 : 0)
                | (paddleDir > 0 ? 16 : 0) | (paddleDir < 0 ? 32 : 0));
            w.Write(speed); w.Write(revRpm); w.Write(steerNow); w.Write(lean);
            w.Write(boostVis); w.Write(drift); w.Write(health); w.Write(fuel); w.Write(flags);
            // -1 means no local rider.
            w.Write(rider != null ? (int)rider.playerClientId : -1);
        }

        internal void ReadState(BinaryReader r, Vector3 pos, Quaternion rot, ulong from)
        {
            // The whole payload is read before any early return, so the reader has always consumed
            // every field of this message.
            float sp = r.ReadSingle(), rpm = r.ReadSingle(), ste = r.ReadSingle(), lea = r.ReadSingle();
            float bst = r.ReadSingle(), drf = r.ReadSingle();
            float h = r.ReadSingle(), fu = r.ReadSingle(); byte flags = r.ReadByte(); int riderId = r.ReadInt32();
            // A bike with a local rider is driven here and ignores remote state.
            if (rider != null) return;   // Fahrer fahren selbst
            if (!remote) MakeRemote();
            // Extrapolations-Geschwindigkeit nur aus nicht angehaengten Zustaenden ableiten
            if (!attached)
            {
                // Velocity comes from two consecutive packets only when they are 0.01 to 1 s
                // apart: 0.5 m in 0.066 s gives about 7.6 m/s; other gaps give zero.
                if (netPrevT > 0f && Time.time - netPrevT > 0.01f && Time.time - netPrevT < 1f)
                    netVel = (pos - netPrevPos) / (Time.time - netPrevT);
                else netVel = Vector3.zero;
                netPrevPos = pos; netPrevT = Time.time;
                netPos = pos; netRot = rot; netT = Time.time;
            }
            netSpeed = sp; netRpm = rpm; netSteer = ste; netLean = lea;
            netBoost = bst; netDrift = drf;
            netEngine = (flags & 1) != 0; netGas = (flags & 4) != 0; netBrake = (flags & 8) != 0;
            paddleDir = (flags & 16) != 0 ? 1 : ((flags & 32) != 0 ? -1 : 0);
            // Fuel is taken directly, while health is handled below.
            fuel = fu;
            // Fahrer folgt dem zuletzt gemeldeten Zustand
            var reportedRider = riderId >= 0 ? HogNet.Player(riderId) : null;
            if (reportedRider != remoteRider)
            {
                if (remoteRider != null) IgnorePass(remoteRider, false);   // alter Mitfahrer kollidiert wieder normal
                if (reportedRider != null) IgnorePass(reportedRider, true);
                remoteRider = reportedRider;
                if (seatTrigger != null) seatTrigger.interactable = reportedRider == null && !wrecked && !attached;
            }
            // The wrecked flag triggers the explosion; otherwise health is only ever lowered, and
            // only when it drops by more than 0.01.
            if ((flags & 2) != 0 && !wrecked) NetExplode();
            else if (h < health - 0.01f) SetHealthRemote(h);
        }

        /// <summary>
        /// Damage stages: above 75 is 0, up to 75 is 1, up to 50 is 2, up to 25 is 3; health 40
        /// gives stage 2, and wear starts at 35 or less. The stage only rises.
        /// </summary>
        void SetHealthRemote(float h)
        {
            health = Mathf.Max(0f, h);
            if (health <= 35f && !worn) MakeWorn();
            int st = health <= 25f ? 3 : health <= 50f ? 2 : health <= 75f ? 1 : 0;
            if (st > stage) { stage = st; ApplyStage(); }
        }

        /// <summary>
        /// Only the local owner of a registered, non-display bike sends, and only while online.
        /// </summary>
        void NetSend()
        {
            if (netId == 0 || display || remote || !HogNet.Online) return;
            netSendT -= Time.deltaTime;
            if (netSendT > 0f) return;
            // Sends about fifteen times a second while ridden, moving or wrecked for under 4 s
            // (wreckT), otherwise every half second.
            netSendT = rider != null || Mathf.Abs(speed) > 0.05f || (wrecked && wreckT < 4f) ? 0.066f : 0.5f;
            HogNet.SendState(this);
        }

        void RemoteUpdate()
        {
            // A remote copy is held kinematic even if something switched its physics back on.
            if (rb != null && !rb.isKinematic) { rb.isKinematic = true; rb.interpolation = RigidbodyInterpolation.None; }
            if (netT > 0f)
            {
                // Extrapolates along netVel for at most 0.25 s past the last packet.
                float e = Mathf.Clamp(Time.time - netT, 0f, 0.25f);
                Vector3 target = netPos + netVel * e;
                // Snaps when more than 8 m away (squared 64) and otherwise eases towards the
                // target; 1 - exp(-14·dt) is about 0.21 at 60 fps and keeps the smoothing
                // independent of frame rate.
                if ((transform.position - target).sqrMagnitude > 64f) transform.position = target;
                else transform.position = Vector3.Lerp(transform.position, target, 1f - Mathf.Exp(-14f * Time.deltaTime));
                transform.rotation = Quaternion.Slerp(transform.rotation, netRot, 1f - Mathf.Exp(-14f * Time.deltaTime));
            }
            if (netEngine != engineOn && !wrecked) SetEngine(netEngine);
            // Speed, steering and lean ease at rate 12, about 0.18 per frame at 60 fps, while rpm
            // and drift are taken as received.
            float k = 1f - Mathf.Exp(-12f * Time.deltaTime);
            speed = Mathf.Lerp(speed, netSpeed, k);
            steerNow = Mathf.Lerp(steerNow, netSteer, k);
            lean = Mathf.Lerp(lean, netLean, k);
            revRpm = netRpm;
            boostVis = Mathf.MoveTowards(boostVis, netBoost, Time.deltaTime * 3f);
            drift = netDrift;
            // The scout variant scales top speed by ScoutSpeed, clamped to 0.3–1.5.
            float top = Plugin.TopSpeed.Value * (scout ? Mathf.Clamp(Plugin.ScoutSpeed.Value, 0.3f, 1.5f) : 1f);
            float f = Mathf.Min(1f, Mathf.Max(0f, speed) / top);
            // effektive Drehzahl: im Stand zaehlt die Motordrehzahl
            float rreal = Mathf.Max(f, revRpm);
            // A wrecked copy only stops its animated parts and skips all effects.
            if (wrecked) { AnimateParts(0f, false); return; }
            UpdateSkull(boostVis > 0.5f);
            Vibrate(rreal, lean);
            ApplyWheelie();
            UpdateFire();
            // Schleifen im Drift erst ab Tempo
            Skid(drift * (0.7f + 0.3f * f) * Mathf.Clamp01(f * 5f));
            TireSmoke(drift * Mathf.Clamp01(f * 1.5f));
            AnimateParts(speed, netGas);
            UpdateGauge(engineOn, Mathf.Max(Mathf.Abs(speed) / top, revRpm));
            UpdateTaillight(engineOn, netBrake);
            EngineSound(rreal);
        }

        // ------------- Aufsitzen -------------
        bool DriverFree => rider == null && remoteRider == null;
        bool PassFree => passenger == null && remotePassenger == null;
        /// <summary>
        /// Only the local player can sit down, and not within 1.5 s of leaving; the driver seat is
        /// tried before the passenger seat.
        /// </summary>
        void SeatInteract(PlayerControllerB pl)
        {
            if (pl == null || pl != HogController.LocalPlayer() || rider == pl || passenger == pl) return;
            if (Time.time - leftAt < 1.5f) return;   // direkt nach dem Absteigen nicht sofort wieder aufsitzen
            if (wrecked) return;
            if (DriverFree) { Mount(pl); return; }
            // Scout and display bikes have no pillion seat here; on a scout bike the passenger
            // uses the sidecar trigger.
            if (!scout && !display && PassFree) { MountPassenger(pl); return; }
            HogController.Tip("Besetzt", scout ? "Vorne sitzt schon jemand – steig in den Beiwagen." : "Beide Plaetze sind besetzt.");
        }

        /// <summary>
        /// Creates the sidecar trigger once, slightly above the seat and scaled with the bike's
        /// height; it applies the same checks as the main seat but offers only the passenger place.
        /// </summary>
        void SetupSidecarTrigger()
        {
            if (sidecarSeat == null || sideTrigger != null) return;
            sideTrigger = MakeTrigger("HogBeiwagenTrigger", sidecarSeat.position + transform.up * 0.10f * transform.lossyScale.y,
                new Vector3(0.55f, 0.45f, 0.8f), "Beiwagen einsteigen : [E]", 0.5f, pl =>
                {
                    if (pl == null || pl != HogController.LocalPlayer() || rider == pl || passenger == pl || wrecked) return;
                    if (Time.time - leftAt < 1.5f) return;
                    if (PassFree) MountPassenger(pl);
                    else HogController.Tip("Besetzt", "Im Beiwagen sitzt schon jemand.");
                });
        }

        /// <summary>
        /// Triggers made here are attached to the bike's own transform.
        /// </summary>
        internal InteractTrigger MakeTrigger(string name, Vector3 worldPos, Vector3 size, string tip, float hold, Action<PlayerControllerB> act)
        {
            return MakeTriggerOn(transform, name, worldPos, size, tip, hold, act);
        }
    }
}
