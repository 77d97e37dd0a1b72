/*
 * Puts a mounted rider's hands on the handlebars with a small two-bone IK solver, and moves the
 * rider up to 6 cm toward the bars first if the arms fall short. Mounts and dismounts riders and
 * sends the matching network messages. Drives the taillight emission and an HD spot light with a
 * smoothed intensity. Takes hits, forwarding them to the owner when the bike is remote, and turns
 * falling health into damage stages. Damage raises `stage` and calls ApplyStage once; UpdateDamage
 * then reads `stage` and `health` every frame for smoke, misfires and knocking, and MakeWorn adds
 * a worn look at low health.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace ZaldaFen.CompanyHog
{
    public partial class HogBike : MonoBehaviour, IHittable
    {
        /// <summary>
        /// Maps the handles to the rider's left and right hands, nudges the rider toward the bars,
        /// then solves both the local secondary arm rigs and the body arm rigs and turns the hands.
        /// Any exception switches the HandsOnBars setting off, so every later call returns at the
        /// first check.
        /// </summary>
        void GripBars(PlayerControllerB p)
        {
            if (!Plugin.HandsOnBars.Value || handleL == null || handleR == null) return;
            try
            {
                // The handle on the bike's negative right side counts as the left grip; if handleL
                // lies on the positive side, the two are swapped.
                bool innerLeft = Vector3.Dot(handleL.position - transform.position, transform.right) < 0;
                Transform griL = innerLeft ? handleL : handleR, griR = innerLeft ? handleR : handleL;

                // A missing rig gives default data whose tip is null, and the reach loop below
                // skips that side.
                ChainIKConstraintData cdl = p.leftArmRigSecondaryLocal ? p.leftArmRigSecondaryLocal.data : default, cdr = p.rightArmRigSecondaryLocal ? p.rightArmRigSecondaryLocal.data : default;
                Vector3 bikeFwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;

                // Fahrer nachruecken, wenn die Arme die Griffe nicht erreichen (hoechstens 6 cm)
                Vector3 shift = Vector3.zero;
                // `shift` is the total offset so far, and `applied - shift` moves the player only
                // by the new increment. For example, a first pass with one arm 0.04 m short moves
                // 0.04 m. A second pass still 0.03 m short gives 0.07, which is clamped to 0.06,
                // so the player moves 0.02 more and the loop stops.
                for (int it = 0; it < 3; it++)
                {
                    Vector3 acc = Vector3.zero; int cnt = 0;
                    for (int side = 0; side < 2; side++)
                    {
                        ChainIKConstraintData cd = side == 0 ? cdl : cdr;
                        // Side 0 is the left arm. The reach test uses the neutral handle positions
                        // passed through WheelieP, not the current handle transforms.
                        Vector3 grip = Wrist(transform.TransformPoint(WheelieP(side == 0 ? (innerLeft ? neutralL : neutralR) : (innerLeft ? neutralR : neutralL))), bikeFwd);
                        if (cd.tip == null || cd.tip.parent == null || cd.tip.parent.parent == null) continue;
                        Transform lower = cd.tip.parent, upperT = lower.parent;
                        // Arm length is the upper bone plus the lower bone as currently posed.
                        // Aiming at 92 % of that keeps the IK target short of full extension.
                        float reach = Vector3.Distance(upperT.position, lower.position) + Vector3.Distance(lower.position, cd.tip.position);
                        Vector3 dir = grip - upperT.position;
                        float over = dir.magnitude - reach * 0.92f;
                        if (over > 0)
                        {
                            acc += dir.normalized * over; cnt++;
                        }
                    }
                    if (cnt == 0) break;
                    Vector3 applied = Vector3.ClampMagnitude(shift + acc / cnt, 0.06f);
                    p.transform.position += applied - shift; shift = applied;
                    if (shift.magnitude >= 0.0599f) break;
                }
                Vector3 wristL = Wrist(griL.position, bikeFwd), wristR = Wrist(griR.position, bikeFwd);
                // GripHand runs after Solve because it reads the hand position that the arm solve
                // has just set. The outward vector is -right for the left arm so that the elbows
                // splay apart.
                Solve(cdl, wristL, -transform.right, bikeFwd); GripHand(cdl.tip, griL.position, bikeFwd);
                Solve(cdr, wristR, transform.right, bikeFwd); GripHand(cdr.tip, griR.position, bikeFwd);
                if (p.leftArmRig != null) { Solve(p.leftArmRig.data, wristL, -transform.right, bikeFwd); GripHand(p.leftArmRig.data.tip, griL.position, bikeFwd); }
                if (p.rightArmRig != null) { Solve(p.rightArmRig.data, wristR, transform.right, bikeFwd); GripHand(p.rightArmRig.data.tip, griR.position, bikeFwd); }
                // Mount sets four log lines, the first 1.5 s after mounting and then one per
                // second.
                if (diagLeft > 0 && Time.time >= diagNext)
                {
                    diagNext = Time.time + 1f; diagLeft--;
                    if (cdl.tip != null) Plugin.Log.LogInfo("[HandDiag2] L dist=" + Vector3.Distance(cdl.tip.position, griL.position).ToString("F2")
                        + " R dist=" + (cdr.tip != null ? Vector3.Distance(cdr.tip.position, griR.position).ToString("F2") : "-")
                        + " bodyL=" + (p.leftArmRig != null && p.leftArmRig.data.tip != null ? Vector3.Distance(p.leftArmRig.data.tip.position, griL.position).ToString("F2") : "-"));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Haende: " + e);
                Plugin.HandsOnBars.Value = false;
            }
        }
        /// <summary>
        /// Rotates a model-local point about modelBasePos around the z axis by `lean` degrees.
        /// Below 0.01 degrees of lean, or with no model, the point is returned unchanged.
        /// </summary>
        Vector3 LeanP(Vector3 local)
        {
            if (Mathf.Abs(lean) < 0.01f || model == null) return local;
            return modelBasePos + Quaternion.Euler(0, 0, lean) * (local - modelBasePos);
        }
        // Handgelenk etwas hinter und ueber dem Griffpunkt
        Vector3 Wrist(Vector3 grip, Vector3 fwd)
        {
            return grip - fwd * Plugin.WristBack.Value + Vector3.up * Plugin.WristUp.Value;
        }
        // Hand zum Griff drehen und die Finger einkrummen
        void GripHand(Transform hand, Vector3 grip, Vector3 fwd)
        {
            // Finds the centroid of the finger children and turns the hand so that this centroid
            // points 3 cm ahead of and 2 cm below the grip point. It then curls each finger chain.
            if (hand == null || hand.childCount == 0) return;
            Vector3 fingerMid = Vector3.zero; int n = 0;
            foreach (Transform c in hand)
            {
                if (!IsFinger(c)) continue;
                fingerMid += c.position; n++;
            }
            if (n == 0) return;
            fingerMid /= n;
            Vector3 toFingers = fingerMid - hand.position;
            if (toFingers.sqrMagnitude < 1e-6f) return;
            // `handLogged` makes the child names print once per bike instance.
            if (!handLogged)
            {
                handLogged = true;
                var names = new List<string>();
                foreach (Transform c in hand) names.Add(c.name);
                Plugin.Log.LogInfo(string.Format("[Hand] {0}: {1}", hand.name, string.Join(", ", names)));
            }
            Vector3 want = grip + fwd * 0.03f - Vector3.up * 0.02f - hand.position;
            if (want.sqrMagnitude < 1e-6f) return;
            hand.rotation = Quaternion.FromToRotation(toFingers, want) * hand.rotation;
            // The axis lies perpendicular to both the reach direction and up. Its sign is flipped
            // when a +10° turn would raise the direction, so positive curl always bends the
            // fingers downward around the bar. A straight-up or straight-down reach gives no axis
            // and no curl.
            Vector3 axis = Vector3.Cross(want.normalized, Vector3.up);
            if (axis.sqrMagnitude < 1e-6f) return;
            axis.Normalize();
            if ((Quaternion.AngleAxis(10f, axis) * want).y > want.y) axis = -axis;
            float curl = Plugin.FingerCurl.Value;
            foreach (Transform c in hand)
                if (IsFinger(c)) CurlChain(c, axis, curl, 0);
        }
        /// <summary>
        /// Every child whose lowercase name contains none of these words counts as a finger, so
        /// other unrelated children are included too.
        /// </summary>
        static bool IsFinger(Transform c)
        {
            string n = c.name.ToLower();
            return !(n.Contains("item") || n.Contains("holder") || n.Contains("target") || n.Contains("ik") || n.Contains("hint") || n.Contains("light") || n.Contains("camera"));
        }
        /// <summary>
        /// Follows only the first child, so at most four bones are turned (depth 0 to 3). Each bone
        /// also inherits its parent's turn, so the world bend adds up: about 4 × `ang` at the last
        /// bone.
        /// </summary>
        static void CurlChain(Transform b, Vector3 axis, float ang, int depth)
        {
            if (depth > 3) return;
            b.rotation = Quaternion.AngleAxis(ang, axis) * b.rotation;
            if (b.childCount > 0) CurlChain(b.GetChild(0), axis, ang, depth + 1);
        }
        /// <summary>
        /// The tip's parent is used as the lower bone and its grandparent as the upper bone; if
        /// either is missing, nothing is solved.
        /// </summary>
        static void Solve(ChainIKConstraintData d, Vector3 target, Vector3 outward, Vector3 fwd)
        {
            Transform tip = d.tip;
            if (tip == null || tip.parent == null || tip.parent.parent == null) return;
            Solve2(tip.parent.parent, tip.parent, tip, target, outward, fwd, false);
        }
        // Zwei-Glieder-IK: Ellenbogen (bzw. Knie) zeigt nach aussen/unten (bzw. nach vorn)
        static void Solve2(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 outward, Vector3 fwd, bool knee)
        {
            Vector3 root = upper.position;
            float lenA = Vector3.Distance(root, lower.position);
            float lenB = Vector3.Distance(lower.position, hand.position);
            if (lenA < 0.0001f || lenB < 0.0001f) return;
            Vector3 toTarget = target - root;
            // The clamp keeps the triangle solvable, between |lenA − lenB| + 1 cm and 99.9 % of
            // full length.
            float dist = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(lenA - lenB) + 0.01f, (lenA + lenB) * 0.999f);
            Vector3 dir = toTarget.normalized;
            // Knees bend forward and slightly outward; elbows bend outward, down and a little
            // back. The hint is projected off the reach line, and if it is parallel to that line,
            // the code falls back to down.
            Vector3 hint = knee ? fwd * 0.9f + outward * 0.25f : outward * 0.6f - Vector3.up * 0.8f - fwd * 0.2f;
            Vector3 bend = Vector3.ProjectOnPlane(hint, dir);
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.ProjectOnPlane(-Vector3.up, dir);
            bend.Normalize();
            float cos = Mathf.Clamp((lenA * lenA + dist * dist - lenB * lenB) / (2f * lenA * dist), -1f, 1f);
            float sin = Mathf.Sqrt(1f - cos * cos);
            Vector3 joint = root + dir * (cos * lenA) + bend * (sin * lenA);
            // The upper bone turns first, which moves the lower bone and the hand. The lower
            // bone's direction is then measured again from those new positions.
            upper.rotation = Quaternion.FromToRotation(lower.position - root, joint - root) * upper.rotation;
            Vector3 end = root + dir * dist;
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, end - lower.position) * lower.rotation;
        }

        /// <summary>
        /// Refuses the mount if the bike is wrecked or someone else already rides the remote bike.
        /// A remote bike is taken over; a local one announces the mount.
        /// </summary>
        void Mount(PlayerControllerB p)
        {
            if (wrecked) { HogController.Tip("Totalschaden", "Das Motorrad ist explodiert."); return; }
            if (remoteRider != null && remoteRider != p)
            { HogController.Tip("Besetzt", remoteRider.playerUsername + " sitzt schon drauf."); return; }
            if (remote) TakeOwnership(p); else HogNet.SendMount(this, p);
            // Only a display bike sends the display message.
            if (display) HogNet.SendDisplay(p);
            DropHeld(p, true);
            rider = p; LocalRiding = true; ActiveRide = this;
            p.disableMoveInput = true;
            SetRiderCollision(p, true);
            if (seatTrigger != null) seatTrigger.interactable = false;
            StartSeatPose(p);
            ClampLook(p, true);
            // Starts the hand diagnostics that GripBars counts down.
            diagLeft = 4; diagNext = Time.time + 1.5f;
            // The kickstart hint appears only while the engine is off.
            if (display) HogController.Tip("Probesitzen", "Nach links schauen + E halten = absteigen. Das ist ein Ausstellungsstueck ...");
            else if (scout) HogController.Tip("Company Scout", (engineOn ? "" : Plugin.KickKey.Value + " = Kickstarter  |  ") + "W Gas  |  S Bremse  |  links schauen + E halten: absteigen  |  Items: auf den Anhaenger schauen + E  |  Rolltor hinten am Anhaenger  |  Gallone in die Seitentasche links");
            else HogController.Tip("Aufgestiegen", (engineOn ? "" : Plugin.KickKey.Value + " = Kickstarter (Motor an)  |  ") + "W Gas  |  " + Plugin.BoostKey.Value + " Boost  |  W+S reffen  |  S Bremse / rueckwaerts  |  A/D lenken  |  links schauen + E halten: absteigen  |  " + Plugin.StoreKey.Value + " Item in Seitentasche");
        }

        void Dismount()
        {
            // `rider` is cleared before the message goes out. The player is placed 0.8 × x-scale +
            // 0.6 m to the bike's left and 0.2 m up, so 1.4 m left at scale 1. Collision is
            // restored only after the teleport.
            if (rider == null) return;
            var p = rider;
            ShowOwnLegs(p, false);
            rider = null;
            HogNet.SendSimple(HogNet.MDismount, netId);
            if (display) HogNet.SendDisplay(null);
            LocalRiding = false;
            if (ActiveRide == this) ActiveRide = null;
            p.disableMoveInput = false;
            Vector3 pos = transform.position - transform.right * (0.8f * transform.lossyScale.x + 0.6f) + Vector3.up * 0.2f;
            p.TeleportPlayer(pos, false, 0, false, true);
            SetRiderCollision(p, false);
            StopSeatPose(p); if (seatTrigger != null) seatTrigger.interactable = true;
        }

        /// <summary>
        /// Depth-first search by exact name, checking the root first; returns the first match or
        /// null.
        /// </summary>
        internal static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name) return root;
            foreach (Transform c in root) { var r = FindDeep(c, name); if (r != null) return r; }
            return null;
        }

        void SetupTaillight()
        {
            // Accessing `materials` gives this renderer its own copies, so the emission edits
            // affect only this bike. Index i is the same slot in both arrays.
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                var mats = r.sharedMaterials; bool any = false;
                foreach (var m in mats) if (m != null && m.name.StartsWith("Taillight")) any = true;
                if (!any) continue;
                var inst = r.materials;
                for (int i = 0; i < inst.Length; i++)
                    if (mats[i] != null && mats[i].name.StartsWith("Taillight")) tailMats.Add(inst[i]);
            }
            var tl = FindDeep(transform, "TailLight");
            if (tl != null)
            {
                try
                {
                    // A red cone spot light with no shadows is added under the TailLight node and
                    // starts at 0 lumen. If this fails, `tailLight` stays null and only the
                    // emission is driven.
                    var obj = new GameObject("Bremslicht"); obj.transform.SetParent(tl, false);
                    tailLight = obj.AddHDLight(HDLightTypeAndShape.ConeSpot);
                    var l = obj.GetComponent<Light>();
                    l.color = new Color(1f, 0.08f, 0.04f); l.range = 2.5f; l.shadows = LightShadows.None;
                    tailLight.SetIntensity(0f, LightUnit.Lumen);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Bremslicht: " + e.Message); tailLight = null; }
            }
            // Sets the starting off-state right away.
            UpdateTaillight(false, false);
        }
        void UpdateTaillight(bool on, bool braking)
        {
            // Target brightness: 0 when wrecked, 0.3 when off, otherwise the brake or dim level.
            float target = wrecked ? 0f : !on ? 0.3f : (braking ? Plugin.TailBrake.Value : Plugin.TailDim.Value);
            // The exponential smoothing does not depend on frame rate; at 60 fps each frame closes
            // about 21 % of the gap (1 − e^(−14/60) ≈ 0.208).
            tailNow = Mathf.Lerp(tailNow, target, 1 - Mathf.Exp(-14f * Time.deltaTime));
            var col = new Color(1f, 0.05f, 0.03f) * tailNow;
            foreach (var m in tailMats)
            {
                if (m == null) continue;
                // The same color goes to both emission property names, so it applies whichever one
                // the shader uses.
                m.SetColor("_EmissiveColor", col);
                m.SetColor("_EmissionColor", col);
            }
            if (tailLight != null)
            {
                // The spot light goes from 0 at the dim level to full lumen at the brake level. It
                // stays dark when the light is off, even though the emission then glows at 0.3.
                float k = Mathf.InverseLerp(Plugin.TailDim.Value, Plugin.TailBrake.Value, tailNow);
                tailLight.SetIntensity(on ? Plugin.TailLightLumen.Value * Mathf.Clamp01(k) : 0f, LightUnit.Lumen);
            }
        }

        // Schaden durch Treffer (ein fremdes Motorrad meldet ihn an seinen Besitzer weiter)
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null,
                        bool playHitSFX = false, int hitID = -1)
        {
            // Ignored while wrecked or during a blast. Force below 1 counts as 1, so force 2 with
            // HitDamage 10 deals 20. Returns true even if Damage later drops the hit because of
            // the grace period.
            if (wrecked || InBlast > 0) return false;
            if (remote)
                HogNet.SendDamage(netId, Mathf.Max(1, force) * Plugin.HitDamage.Value);
            else
                Damage(Mathf.Max(1, force) * Plugin.HitDamage.Value, "Schlag");
            return true;
        }

        internal void Damage(float amount, string why)
        {
            // Only the owning, non-display bike applies damage. The first call starts a 4 s grace
            // period.
            if (display || wrecked || amount <= 0 || remote) return;
            if (graceUntil < 0) graceUntil = Time.time + 4f;   // erste 4 s = Spawn-Schonfrist
            if (Time.time < graceUntil) return;
            // Non-scout bikes scale damage by HogSchaden, clamped to 0–2; the test key is always
            // unscaled.
            if (!scout && why != "Test-Taste") amount *= Mathf.Clamp(Plugin.HogSchaden.Value, 0f, 2f);
            health = Mathf.Max(0, health - amount);
            Plugin.Log.LogInfo("[Schaden] " + why + ": -" + amount.ToString("0") + " -> " + health.ToString("0") + " LP");
            if (health <= 0) { Explode("Totalschaden (" + why + ")."); return; }
            // Abgenutzt-Look kommt schon bei 35 % LP, daher unabhaengig von den Kritisch-Stufen
            if (health <= 35 && !worn) MakeWorn();

            // Health above 75 is stage 0; at or below 75, 50 and 25 it is stage 1, 2 and 3. For
            // example, 60 − 20 = 40 gives stage 2.
            int s = health <= 25 ? 3 : health <= 50 ? 2 : health <= 75 ? 1 : 0;
            bool imFahrer = rider != null && rider == HogController.LocalPlayer();
            // The stage only ever rises. ApplyStage also applies the lower stages' effects, so a
            // jump from stage 0 straight to 3 still adds the cracks. Tips go only to the local
            // rider.
            if (s > stage)
            {
                stage = s;
                ApplyStage();
                if (imFahrer) HogController.Tip("Motorrad beschaedigt: " + health.ToString("0") + " %",
                    stage == 1 ? "Das Glas der Anzeige ist gesprungen."
                    : stage == 2 ? "Der Motor qualmt."
                    : "Der Motor laeuft unruhig – gleich ist er hin!");
            }
            else if (imFahrer && amount >= 5) HogController.Tip("Motorrad: " + health.ToString("0") + " %", why);
            UpdateSeatTip();
        }

        void ApplyStage()
        {
            // Effects add up: cracks from stage 1, and smoke from stage 2, which turns darker at
            // stage 3.
            if (stage >= 1) MakeCracks();
            if (stage >= 2)
            {
                EnsureDmgSmoke();
                SetDmgSmokeColor(stage >= 3 ? new Color(0.22f, 0.22f, 0.21f) : new Color(0.62f, 0.62f, 0.6f));
            }
        }

        void UpdateSeatTip()
        {
            if (seatTrigger == null) return;
            if (display)
            {
                seatTrigger.hoverTip = "Probesitzen : [E]";
                seatTrigger.disabledHoverTip = "";
                return;
            }
            // Condition shows only below 99.5, so anything that rounds to 100 is hidden. Fuel is a
            // 0–1 fraction shown as a percent.
            seatTrigger.hoverTip = "Aufsteigen : [E]   (" + (health < 99.5f ? "Zustand " + health.ToString("0") + " %, " : "") + "Tank " + (fuel * 100f).ToString("0") + " %)";
            seatTrigger.disabledHoverTip = wrecked ? "Totalschaden" : "";
        }

        // Rauch, Test-Taste und unrunder Motor (Fehlzuendungen, Klopfen) ab Stufe 3
        void UpdateDamage(Keyboard kb, PlayerControllerB p)
        {
            // Called every frame. popFlash fades at 9 per second.
            if (graceUntil < 0) graceUntil = Time.time + 4f;
            crashCool -= Time.deltaTime;
            popFlash = Mathf.MoveTowards(popFlash, 0f, Time.deltaTime * 9f);
            if (wrecked)
            {
                if (seatTrigger != null && seatTrigger.interactable) seatTrigger.interactable = false;
                wreckT += Time.deltaTime;
                if (dmgSmoke != null)
                {
                    var em = dmgSmoke.emission;
                    // Wreck smoke runs at 3× the base rate for the first 40 s, then fades to zero
                    // at 80 s; at wreckT 60 it is 1.5×.
                    em.rateOverTimeMultiplier = smokeBaseRate * 3f * Mathf.Clamp01(1f - (wreckT - 40f) / 40f);
                }
                roughPitch = 1; roughVol = 1; roughJolt = 0;
                return;
            }
            // Only the local rider can use the test key. Clearing the grace period makes the 25
            // damage apply at once.
            if (rider == p && Plugin.DamageTestKey.Value != Key.None && !HogController.Blocked(p) && kb[Plugin.DamageTestKey.Value].wasPressedThisFrame)
            {
                graceUntil = 0;
                Damage(25f, "Test-Taste");
                if (wrecked) return;
            }
            if (dmgSmoke != null)
            {
                // k is 0 at health 50 and 1 at 0, so the rate goes from 0.9× to 2.8× base, and is
                // 30 % of that with the engine off. At health 25 it is 1.85×.
                float k = Mathf.InverseLerp(50f, 0f, health);
                var em = dmgSmoke.emission;
                em.rateOverTimeMultiplier = smokeBaseRate * Mathf.Lerp(0.9f, 2.8f, k) * (engineOn ? 1f : 0.3f);
            }
            UpdateFlicker();
            // Rough running happens only at stage 3 with the engine on; otherwise the values reset
            // to neutral and any pending misfire is cancelled.
            if (stage < 3 || !engineOn)
            {
                roughPitch = 1; roughVol = 1; roughJolt = 0; misfireT = 0;
                return;
            }
            // Severity goes from 0.6 at health 25 to 1 at 0. The pitch wobbles by at most ±9 % ×
            // severity.
            float sev = Mathf.Lerp(0.6f, 1f, Mathf.InverseLerp(25f, 0f, health));
            float slow = Mathf.PerlinNoise(Time.time * 3.1f, 0.3f) - 0.5f;
            float fast = Mathf.PerlinNoise(Time.time * 9.7f, 4.1f) - 0.5f;
            roughPitch = 1f + (slow * 0.12f + fast * 0.06f) * sev;
            roughVol = 1f + fast * 0.3f * sev;
            roughJolt = Mathf.MoveTowards(roughJolt, 0.14f * sev, Time.deltaTime * 2f);
            // During a misfire the engine is quieter and lower, with a hard jolt. When the misfire
            // ends, a backfire follows with chance 0.45 + 0.3 × severity, so 0.75 at full
            // severity.
            if (misfireT > 0)
            {
                misfireT -= Time.deltaTime;
                roughVol *= 0.2f;
                roughPitch *= 0.85f;
                roughJolt = 0.6f * sev;
                if (misfireT <= 0 && UnityEngine.Random.value < 0.45f + 0.3f * sev) Backfire();
            }
            else if (Time.time >= nextMisfire)
            {
                // The next misfire is scheduled when this one starts: its length plus a 0.25–1.4 s
                // gap divided by severity.
                misfireT = UnityEngine.Random.Range(0.05f, 0.16f) * (0.7f + 0.6f * sev);
                nextMisfire = Time.time + misfireT + UnityEngine.Random.Range(0.25f, 1.4f) / sev;
            }
            knockT -= Time.deltaTime;
            if (knockT <= 0)
            {
                // Knock interval: at lastRpm 1 it is about 0.06–0.086 s, and at 0 about 0.17–0.24
                // s. About 80 % of knocks play, and none during a misfire.
                knockT = UnityEngine.Random.Range(0.85f, 1.2f) / Mathf.Lerp(5f, 14f, Mathf.Clamp01(lastRpm));
                if (misfireT <= 0 && UnityEngine.Random.value < 0.8f)
                    PlayDmg(Knock(), 0.25f * sev * UnityEngine.Random.Range(0.7f, 1.1f), UnityEngine.Random.Range(0.9f, 1.15f));
            }
        }

        // Dauerhafter Abgenutzt-Look: Lack je Teil in Erdtoene gezogen und abgedunkelt, matter
        void MakeWorn()
        {
            // Set first so that Damage calls MakeWorn only once.
            worn = true;
            Color bronze = new Color(0.32f, 0.2f, 0.12f), erde = new Color(0.24f, 0.22f, 0.19f);
            int faerbt = 0;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers and renderers without a MeshFilter are skipped, as is the
                // crack overlay.
                if (r is ParticleSystemRenderer || r.GetComponent<MeshFilter>() == null) continue;
                if (crackObj != null && r.gameObject == crackObj) continue;
                // Seeded from the renderer name and the bike instance, so the parts of one bike
                // get different tints.
                var zufall = new System.Random(r.name.GetHashCode() ^ GetInstanceID());
                foreach (var m in r.materials)
                {
                    if (m == null || m.shader == null || m.shader.name.Contains("Unlit")) continue;
                    // Crack, gauge, taillight, glass and light materials keep their look.
                    if (m.name.StartsWith("Crack") || m.name.StartsWith("Gauge") || m.name.StartsWith("Taillight") || m.name.Contains("Glass") || m.name.Contains("Light")) continue;
                    float staerke = 0.3f + 0.25f * (float)zufall.NextDouble();
                    Color farbton = Color.Lerp(erde, bronze, (float)zufall.NextDouble());
                    foreach (var prop in new[] { "_BaseColor", "_Color" })
                        if (m.HasProperty(prop)) { var c = m.GetColor(prop); Color nu = Color.Lerp(c, farbton, staerke) * (0.82f - 0.1f * (float)zufall.NextDouble()); nu.a = c.a; m.SetColor(prop, nu); }
                    if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", m.GetFloat("_Smoothness") * 0.3f);
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", m.GetFloat("_Metallic") * 0.45f);
                    faerbt++;
                }
            }
            Plugin.Log.LogInfo("[Schaden] Abgenutzt-Look aktiv (" + faerbt + " Materialien)");
            // Also turns on the crack objects for the tail and head.
            foreach (var nm in new[] { "CracksTail", "CracksHead" })
            {
                var o = FindDeep(transform, nm);
                if (o != null) o.gameObject.SetActive(true);
            }
        }
    }
}
