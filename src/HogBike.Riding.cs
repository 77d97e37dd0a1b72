/*
 * Runs a ridden bike in four connected parts: a kick-start timeline, a physics step that follows
 * the ground, leg posing for the rider, and placement of the rider's seat and camera. UpdateKick
 * advances kickT, and on a failed start failT, to drive the lever, starter sound and rev needle;
 * at 0.3 s it starts the engine from fuel and a percentage roll. FixedUpdate casts rays under both
 * wheel points to choose a pitch, to block slopes that are too steep, to park the body as
 * kinematic and to set its velocity along the lagging drift heading. KickLeg, PaddleLegs and
 * ShowOwnLegs find leg bones by name and blend their poses. KickLeg and RiderLate read kickT,
 * kicker and kickDip, which UpdateKick writes.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace ZaldaFen.CompanyHog
{
    /// <summary>
    /// Das Rad: kinematischer Rigidbody, der dem Boden nachläuft.
    /// Kein CharacterController – der rutschte frei über alles.
    /// </summary>
    public partial class HogBike : MonoBehaviour, IHittable
    {
        /// <summary>
        /// A negative kickT or failT means that timeline is idle. Each call adds Time.deltaTime.
        /// The lever angle is 0 until 0.15 s, eases up to 58° by 0.3 s and eases back to 0 by 0.55
        /// s; at t = 0.225 the ease input is 0.075/0.15 = 0.5, which gives 29°.
        /// </summary>
        void UpdateKick()
        {
            float angle = 0f;
            // Reset on every call, so kickDip is 0 outside a kick; RiderLate uses it to push the
            // rider down.
            kickDip = 0f;
            if (kickT >= 0f)
            {
                kickT += Time.deltaTime;
                float t = kickT;
                if (t < 0.15f) angle = 0f;
                else if (t < 0.3f) angle = Mathf.SmoothStep(0f, 1f, (t - 0.15f) / 0.15f) * 58f;
                else angle = Mathf.Lerp(58f, 0f, Mathf.SmoothStep(0f, 1f, (t - 0.3f) / 0.25f));
                // The dip eases from 0 at 0.12 s to 1 at 0.3 s, then falls linearly to 0 at 0.55
                // s; at t = 0.21 the input is 0.09/0.18 = 0.5, which gives 0.5.
                kickDip = t < 0.3f
                    ? Mathf.SmoothStep(0f, 1f, Mathf.Max(0f, t - 0.12f) / 0.18f)
                    : Mathf.Lerp(1f, 0f, (t - 0.3f) / 0.25f);

                // Anlasser-Geraeusch waehrend des Tritts
                if (kickSrc != null && kickSrc.clip != null && t >= 0.17f && !kickResolved)
                {
                    // Play is guarded so the clip is not restarted every frame. Pitch rises over
                    // 0.17–0.3 s, in a lower band when scout is set; at t = 0.235 a non-scout bike
                    // is at 0.6.
                    if (!kickSrc.isPlaying) kickSrc.Play();
                    kickSrc.pitch = scout
                        ? Mathf.Lerp(0.3f, 0.62f, (t - 0.17f) / 0.13f)
                        : Mathf.Lerp(0.45f, 0.75f, (t - 0.17f) / 0.13f);
                    kickSrc.volume = Plugin.EngineVolume.Value * 0.9f;
                }

                // Am tiefsten Punkt entscheidet sich, ob er anspringt
                if (!kickResolved && t >= 0.3f)
                {
                    // The flag latches, so the start roll and its hints run once per kick even
                    // though t keeps growing until 0.55 s.
                    kickResolved = true;
                    // An empty tank stops the starter sound and shows the hint; failT stays
                    // untouched, so no backfire plays.
                    if (fuel <= 0f)
                    {
                        if (kickSrc != null) kickSrc.Stop();
                        HogController.Tip("Tank leer", "Ohne Benzin springt der Motor nicht an. Mit einer Petroleum-Gallone tanken.");
                    }
                    else if (Random.value * 100f < (display ? Plugin.DisplayKickChance.Value : Plugin.KickChance.Value))
                    {
                        // The chance is a percentage checked against Random.value * 100, so a
                        // setting of 70 starts the engine on about 70 of 100 kicks; display bikes
                        // use their own setting.
                        if (kickSrc != null) kickSrc.Stop();
                        SetEngine(true);
                        startShake = 0f;
                        if (scout)
                            revRpm = 0.62f;
                        else
                        {
                            // Max keeps a higher rev value that is already set.
                            revRpm = Mathf.Max(revRpm, 0.55f);
                            hogStartPop = 0.18f;
                        }
                        // Display bikes report the start to their owner together with the current
                        // rider.
                        if (display && displayOwner != null) displayOwner.EngineStarted(rider);
                        HogController.Tip(display ? "Er laeuft ... oh oh." : "Motor laeuft", Plugin.KickKey.Value + " = Motor aus");
                    }
                    else
                        failT = 0f;        // Fehlstart: Rueckschlag abspielen
                }
                // At 0.55 s the kick ends; clearing kicker also makes KickLeg return at once.
                if (t >= 0.55f)
                {
                    kickT = -1f;
                    kicker = null;
                }
            }

            // The backfire lasts 0.8 s. Up to 0.22 s the pitch rises from 0.6 to 1.75 with a
            // smoothstep written out as u*u*(3-2u). After that it falls along a square root to
            // 0.32 by 0.77 s, and the volume falls quadratically. At t = 0.495, u = 0.5 gives
            // pitch ≈ 0.74 and volume 0.9375.
            if (failT >= 0f)
            {
                failT += Time.deltaTime;
                float t = failT;
                if (kickSrc != null && !engineOn)
                {
                    if (!kickSrc.isPlaying) kickSrc.Play();
                    float pitch, vol;
                    if (t < 0.22f)
                    {
                        float u = t / 0.22f;
                        pitch = Mathf.Lerp(0.6f, 1.75f, u * u * (3f - 2f * u));
                        vol = Mathf.Lerp(0.8f, 1.25f, u);
                    }
                    else
                    {
                        float u = Mathf.Clamp01((t - 0.22f) / 0.55f);
                        pitch = Mathf.Lerp(1.75f, 0.32f, Mathf.Sqrt(u));
                        vol = 1.25f * (1f - u * u);
                    }
                    // After 0.5 s the volume is scaled by a |sin| flutter between 0.6 and 1.
                    if (t > 0.5f) vol *= 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(t * 45f));
                    kickSrc.pitch = pitch;
                    kickSrc.volume = Plugin.EngineVolumeTop.Value * vol;
                }
                // The sound stops only if the engine is still off, so a running engine clip is
                // left alone.
                if (t >= 0.8f)
                {
                    failT = -1f;
                    if (kickSrc != null && !engineOn) kickSrc.Stop();
                }
            }

            // Drehzahlnadel zuckt beim Treten mit
            float needle = 0f;
            // Before the start roll the needle climbs from 0.08 to 0.3 between 0.15 s and 0.3 s,
            // then falls to 0 by 0.55 s; an active backfire overrides this with a rise to 0.55 and
            // a decay.
            if (kickT >= 0.15f && !engineOn)
                needle = kickResolved
                    ? Mathf.Lerp(0.3f, 0f, (kickT - 0.3f) / 0.25f)
                    : 0.08f + 0.22f * Mathf.Clamp01((kickT - 0.15f) / 0.15f);
            if (failT >= 0f && !engineOn)
                needle = failT < 0.22f
                    ? Mathf.Lerp(0.3f, 0.55f, failT / 0.22f)
                    : Mathf.Lerp(0.55f, 0f, Mathf.Sqrt(Mathf.Clamp01((failT - 0.22f) / 0.55f)));
            kickNeedle = Mathf.Max(0f, needle);

            // The lever rotates about kickAxis relative to its stored rest rotation kickBase;
            // kickSign sets the direction of the swing.
            if (kickLever != null)
                kickLever.localRotation = Quaternion.AngleAxis(kickSign * angle, kickAxis) * kickBase;
        }

        /// <summary>
        /// Display bikes are forced kinematic and do nothing else here; attached or remote bikes
        /// are skipped. For all other bikes the steps run in this order: yaw, slip, ground probes,
        /// fall checks, pitch, steep lock, parking, velocity.
        /// </summary>
        void FixedUpdate()
        {
            if (display) // nur die Deko-Show wippt
            {
                if (rb != null && !rb.isKinematic) rb.isKinematic = true;
                return;
            }
            if (attached || remote) return;

            // The first step takes yaw from the transform, so the bike keeps its spawn heading.
            if (!yawInit)
            {
                yawDeg = transform.eulerAngles.y;
                slideYaw = yawDeg;
                yawInit = true;
            }
            // pendingYaw collects steering between physics steps and is used up exactly once here.
            yawDeg += pendingYaw;
            pendingYaw = 0f;

            // Schlupf: die Fahrtrichtung folgt der Lenkung exponentiell, beim Driften langsamer.
            float rate = Mathf.Lerp(18f, Plugin.DriftSlide.Value, drift);
            {
                // The fraction 1 − exp(−rate·dt) keeps the smoothing independent of step length.
                // With rate 18 and dt 0.02 it is 0.30, so slideYaw closes 30 % of the gap to
                // yawDeg each step; drift lowers the rate toward DriftSlide.
                float catchUp = 1f - Mathf.Exp(-rate * Time.fixedDeltaTime);
                slideYaw = Mathf.LerpAngle(slideYaw, yawDeg, catchUp);
            }

            // Wheel points are cached once in local space, with fixed offsets when a wheel
            // transform is missing.
            if (!wheelPtsInit)
            {
                frontLocal = wheelF != null ? transform.InverseTransformPoint(wheelF.position) : new Vector3(0f, 0.34f, 0.8f);
                rearLocal = wheelR != null ? transform.InverseTransformPoint(wheelR.position) : new Vector3(0f, 0.34f, -0.8f);
                wheelPtsInit = true;
            }
            // All lengths scale with the local y scale. Probes use only the x/z wheel offsets
            // turned by the new yaw, so they ignore the current pitch.
            float sc = transform.localScale.y;
            Quaternion yawQ = Quaternion.Euler(0f, yawDeg, 0f);
            Vector3 frontOld = transform.TransformPoint(frontLocal);
            Vector3 rearOld = transform.TransformPoint(rearLocal);
            Vector3 origin = rb.position;
            Vector3 front = origin + yawQ * new Vector3(frontLocal.x * sc, 0f, frontLocal.z * sc);
            Vector3 rear = origin + yawQ * new Vector3(rearLocal.x * sc, 0f, rearLocal.z * sc);

            // Rays start 1.2·sc above the highest of the old wheels and the origin, and reach
            // 1.5·sc + 0.6 below the lowest wheel. With sc = 1, wheels at 10 and 10.4 and origin
            // 10.2, a ray starts at 11.6 and reaches down to 7.9.
            float rayStartY = Mathf.Max(frontOld.y, rearOld.y, origin.y) + 1.2f * sc;
            bool frontDown = GroundBelow(new Vector3(front.x, rayStartY, front.z), rayStartY - Mathf.Min(frontOld.y, rearOld.y) + 1.5f * sc + 0.6f, out Vector3 fHit);
            bool rearDown = GroundBelow(new Vector3(rear.x, rayStartY, rear.z), rayStartY - Mathf.Min(frontOld.y, rearOld.y) + 1.5f * sc + 0.6f, out Vector3 rHit);

            // Bodenraeder senken, Luftraeder heben – skaliert mit Upgrade
            float tol = (wheelRadius + 0.03f) * sc + 0.3f;
            // A ray hit counts only within tol below the wheel's old height; with wheelRadius 0.34
            // and sc 1, tol = 0.67, and deeper hits count as air.
            bool fBelow = frontDown && frontOld.y - fHit.y < tol;
            bool rBelow = rearDown && rearOld.y - rHit.y < tol;
            grounded = fBelow || rBelow;
            TrackFall();
            // When FallSafety returns true, nothing below runs in this step.
            if (FallSafety(frontDown || rearDown))
                return;

            // Steigung
            float maxP = Plugin.MaxPitch.Value;
            // Defaulting to the current pitch makes the unknown cases hold their pitch.
            float target = pitchNow;
            if (grounded && frontDown && rearDown)
            {
                // The slope between the two hits is atan2(rise, horizontal run): d = (0, 0.5, 1.6)
                // gives about 17.4°. Runs under 0.05 keep the old target, so a near-vertical pair
                // cannot yield ±90°.
                Vector3 d = fHit - rHit;
                float hyp = new Vector2(d.x, d.z).magnitude;
                if (hyp > 0.05f) target = Mathf.Atan2(d.y, hyp) * Mathf.Rad2Deg;
            }
            else if (grounded)
                target = 0f;                 // ein Rad berührt nur – nicht raten
            else
            {
                // Luft (Flug/Nose Dive): aus der Flugbahn, nie anhalten
                Vector3 v = rb.velocity;
                // In the air the nose follows the flight path, but only above 1 unit of horizontal
                // speed.
                float hyp = new Vector2(v.x, v.z).magnitude;
                if (hyp > 1f) target = Mathf.Atan2(v.y, hyp) * Mathf.Rad2Deg;
            }
            groundSlope = grounded ? target : 0f;
            // Kipp-Schutz: ueber der Kipp-Grenze ist Bergauf-Fahren gesperrt.
            // 0.3s, damit nur stehendes/angestemmtes Kippen ausloest, nicht durchfahrene Kanten.
            bool steepNow = grounded && ((speed >= 0f && groundSlope > Plugin.MaxClimb.Value) || (speed < 0f && groundSlope < -Plugin.MaxClimb.Value));
            // Forward (or zero) speed tests the uphill angle; reverse tests the negative angle,
            // which means climbing backwards. Any step that is not steep resets the timer.
            steepTimer = steepNow ? steepTimer + Time.fixedDeltaTime : 0f;
            tooSteep = steepTimer > 0.3f;
            // The clamp comes after the steep test, so the lock sees the real slope and not the
            // limited pitch.
            target = Mathf.Clamp(target, -maxP, maxP);
            float slewRate = grounded ? 120f : 35f;
            // Pitch moves at 120°/s on the ground and 35°/s in the air, which is 2.4° or 0.7° per
            // 0.02 s step.
            pitchNow = Mathf.MoveTowards(pitchNow, target, slewRate * Time.fixedDeltaTime);
            // Nick +pitch = Nase runter: bei Anstieg gehoert die Nase nach oben
            Quaternion body = Quaternion.Euler(-pitchNow, yawDeg, 0f);
            rb.MoveRotation(body);

            // Kinematisch parken wenn alle Bedingungen zutreffen
            bool park = grounded && wreckHop <= 0f && Mathf.Abs(speed) < 0.03f
                && failT < 0f && Mathf.Abs(target - pitchNow) < 0.5f;
            // The parking conditions must hold for more than 0.35 s before the body turns
            // kinematic; isKinematic is written only when it changes.
            parkTimer = park ? parkTimer + Time.fixedDeltaTime : 0f;
            bool parkKinematic = parkTimer > 0.35f;
            if (rb.isKinematic != parkKinematic) rb.isKinematic = parkKinematic;
            if (parkKinematic)              // geparkt: weder springt das Rad,
                return;                     // noch rinnt es lokale Strassenneigung hinab
            // Spin is cleared so rotation comes only from MoveRotation.
            rb.angularVelocity = Vector3.zero;

            // Fahren; ein Boden-Wheelie kippt die Fahrtrichtung mit
            Vector3 vel;
            if (grounded)
            {
                // Grounded motion follows the pitched slideYaw, so while drifting the body points
                // at yawDeg but travels along the lagging direction.
                vel = Quaternion.Euler(-pitchNow, slideYaw, 0f) * Vector3.forward * speed;
                if (tooSteep && speed > 0f)
                    vel = Vector3.zero;     // zu steil: vorwaerts geht es nicht weiter
                // kein Abheben – sanft absenken, aber nicht gegen wachsenden Fall
                vel.y -= 0.4f;
                // A fall faster than the 0.4 press-down by more than 0.5 is kept: at rb.velocity.y
                // = −3, vel.y stays −3 instead of −0.4.
                if (rb.velocity.y < vel.y - 0.5f) vel.y = rb.velocity.y;
            }
            else
            {
                // Flug: ballistisch, in der Luft keine Drift
                vel = Quaternion.Euler(0f, slideYaw, 0f) * Vector3.forward * speed * Mathf.Cos(pitchNow * Mathf.Deg2Rad);
                // Horizontal speed in the air is scaled by cos(pitch), and vertical velocity
                // carries over from the body.
                vel.y = rb.velocity.y;   // Schwerkraft setzt sich fort
            }
            // wreckHop is a one-shot upward velocity that is used up here.
            if (wreckHop > 0f) { vel.y = wreckHop; wreckHop = 0f; }
            rb.velocity = vel;
        }

        /// <summary>
        /// Runs only during a kick, for the kicking player, and only with a pedal. Bones are looked
        /// up once per player: the first right-suffixed thigh, shin and foot found. Solve2's result
        /// is blended from the prior rotations by w, which ramps in over 0.12 s and out from 0.42 s
        /// to 0.55 s; at kickT = 0.485, w = 0.5.
        /// </summary>
        internal void KickLeg(PlayerControllerB p)         // rechter Beinknochen nur am eigenen Fahrer
        {
            if (kickT < 0 || kicker != p || kickPedal == null) return;

            if (legOwner != p)
            {
                legOwner = p;
                legUpper = legLower = legFoot = null;
                foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                {
                    string nm = t.name.ToLowerInvariant();
                    if (!(nm.EndsWith(".r") || nm.EndsWith("_r") || nm.EndsWith(".right"))) continue;
                    if (legUpper == null && nm.StartsWith("thigh")) legUpper = t;
                    else if (legLower == null && nm.StartsWith("shin")) legLower = t;
                    else if (legFoot == null && nm.StartsWith("foot")) legFoot = t;
                }
                Plugin.Log.LogInfo("[Kick] Beinknochen: " + (legUpper != null ? legUpper.name : "-") + " / " + (legLower != null ? legLower.name : "-") + " / " + (legFoot != null ? legFoot.name : "-"));
            }
            // Without all three bones the leg is left to the animation.
            if (legUpper == null || legLower == null || legFoot == null) return;

            // Bein ein- und ausblenden: voll zwischen 0.12s und 0.42s
            float w = kickT < 0.12f ? kickT / 0.12f : kickT > 0.42f ? Mathf.Max(0f, (0.55f - kickT) / 0.13f) : 1f;
            Quaternion u0 = legUpper.rotation;
            Quaternion l0 = legLower.rotation;
            Vector3 fwdP = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            Solve2(legUpper, legLower, legFoot, kickPedal.position, transform.right, fwdP, true);
            legUpper.rotation = Quaternion.Slerp(u0, legUpper.rotation, w);
            legLower.rotation = Quaternion.Slerp(l0, legLower.rotation, w);
        }

        /// <summary>
        /// Only the rider or remoteRider get paddled; any other player whose legs were shown is
        /// released. paddleW eases toward 1 at 4 per second while paddleDir is nonzero, and toward
        /// 0 when it is zero.
        /// </summary>
        internal void PaddleLegs(PlayerControllerB p)               // Nachlauf-Paddeln
        {
            if (p == null || (p != rider && p != remoteRider))
            {
                if (p != null && p == legsOwner) ShowOwnLegs(p, false);
                return;
            }
            paddleW = Mathf.MoveTowards(paddleW, paddleDir != 0 ? 1f : 0f, Time.deltaTime * 4f);
            if (paddleW <= 0.001f) return;

            // pLeg holds the left thigh, shin and foot at 0–2 and the right ones at 3–5; side is
            // the base index.
            if (pLegOwner != p)
            {
                pLegOwner = p;
                for (int i = 0; i < 6; i++) pLeg[i] = null;
                foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                {
                    string nm = t.name.ToLowerInvariant();
                    int side = nm.EndsWith(".l") || nm.EndsWith("_l") || nm.EndsWith(".left") ? 0
                             : nm.EndsWith(".r") || nm.EndsWith("_r") || nm.EndsWith(".right") ? 3 : -1;
                    if (side < 0) continue;
                    if (pLeg[side] == null && nm.StartsWith("thigh")) pLeg[side] = t;
                    else if (pLeg[side + 1] == null && nm.StartsWith("shin")) pLeg[side + 1] = t;
                    else if (pLeg[side + 2] == null && nm.StartsWith("foot")) pLeg[side + 2] = t;
                }
            }

            float absSpeed = Mathf.Abs(speed);
            // The phase advances max(0.6, |speed|/0.9) cycles per second, so speed 2.7 gives 3.
            // Repeat wraps it into 0–1.
            paddlePhase = Mathf.Repeat(paddlePhase + Time.deltaTime * Mathf.Max(0.6f, absSpeed / 0.9f), 1f);
            Vector3 fwdP = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fwdP);
            Vector3 seatP = (seat != null ? seat.position : transform.position) + fwdP * 0.12f;
            float footY = transform.position.y + 0.06f;
            // Fahrt: abwechselnd Schlag nach hinten / Spitze nach vorn. Waehrend des
            // Kicks fuehrt der Kick das rechte Bein – deshalb die rechte Bahn aussetzen.
            for (int side = 0; side < 2; side++)
            {
                // The right leg is skipped during a kick, as the existing note says, and so keeps
                // KickLeg's pose.
                if (side == 1 && kickT >= 0) continue;   // 0=links, 1=rechts
                Transform thigh = pLeg[side * 3], shin = pLeg[side * 3 + 1], foot = pLeg[side * 3 + 2];
                if (thigh == null || shin == null || foot == null) continue;
                // The legs run half a cycle apart. For 62 % of a cycle a foot slides along the
                // ground from +0.32 to −0.32 forward; in the rest it eases back while lifting up
                // to 0.12 on a sine arc. paddleDir flips the stroke.
                float ph = Mathf.Repeat(paddlePhase + side * 0.5f, 1f);
                float s, lift;
                if (ph < 0.62f) { float t = ph / 0.62f; s = Mathf.Lerp(0.32f, -0.32f, t); lift = 0f; }
                else { float t = (ph - 0.62f) / 0.38f; s = Mathf.Lerp(-0.32f, 0.32f, Mathf.SmoothStep(0f, 1f, t)); lift = Mathf.Sin(t * Mathf.PI) * 0.12f; }
                s *= paddleDir;
                // Foot targets sit 0.36 to each side of a point 0.12 ahead of the seat, at 0.06
                // above the bike origin.
                Vector3 tgt = seatP + right * (side == 0 ? -0.36f : 0.36f) + fwdP * s;
                tgt.y = footY + lift;
                Quaternion u0 = thigh.rotation, l0 = shin.rotation;
                Solve2(thigh, shin, foot, tgt, side == 0 ? -right : right, fwdP, true);
                thigh.rotation = Quaternion.Slerp(u0, thigh.rotation, paddleW);
                shin.rotation = Quaternion.Slerp(l0, shin.rotation, paddleW);
            }
        }

        /// <summary>
        /// On the first call with on for a player, any earlier owner is released first. The first
        /// thigh bone is found, and every sibling that is not a thigh is recorded with its scale.
        /// That setup is abandoned if the gameplay camera sits under one of those siblings. Later
        /// calls with on only shrink the recorded bones again and turn shadow casting on.
        /// </summary>
        internal void ShowOwnLegs(PlayerControllerB p, bool on)   // eigene Beine zeigen
        {
            try
            {
                var sk = p != null ? p.thisPlayerModel : null;
                if (sk == null) return;
                if (on)
                {
                    if (legsOwner != p)
                    {
                        if (legsOwner != null) ShowOwnLegs(legsOwner, false);
                        Transform th = null;
                        foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                        {
                            string nm = t.name.ToLowerInvariant();
                            if (nm.StartsWith("thigh")) { th = t; break; }
                        }
                        // Without a thigh, legsOwner stays unset, so the next call scans again.
                        if (th == null || th.parent == null) return;
                        // hidScales is kept index-parallel to hidBones, which restoring relies on.
                        hidBones.Clear(); hidScales.Clear();
                        foreach (Transform c in th.parent)
                        {
                            string nm = c.name.ToLowerInvariant();
                            if (nm.StartsWith("thigh")) continue;
                            if (p.gameplayCamera != null && p.gameplayCamera.transform.IsChildOf(c))
                            {
                                // seine Kamera haengt am Oberkoerper – alle Beine schrumpfen haette ihn blind gemacht
                                hidBones.Clear(); hidScales.Clear();
                                Plugin.Log.LogInfo("[Beine] Kamera haengt am Oberkoerper – eigene Beine bleiben unsichtbar");
                                return;
                            }
                            hidBones.Add(c);
                            hidScales.Add(c.localScale);
                        }
                        bodyMode = sk.shadowCastingMode;
                        legsOwner = p;
                    }
                    sk.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    foreach (Transform b in hidBones)
                        if (b != null) b.localScale = Vector3.one * 0.0001f;
                }
                else if (legsOwner == p)
                {
                    // Only the current owner restores the stored scales and shadow mode; calls for
                    // other players change nothing.
                    for (int i = 0; i < hidBones.Count; i++)
                        if (hidBones[i] != null) hidBones[i].localScale = hidScales[i];
                    sk.shadowCastingMode = bodyMode;
                    legsOwner = null;
                    hidBones.Clear(); hidScales.Clear();
                }
            }
            catch { /* kosmetisch – nie den Rest des Fahrers stoeren */ }
        }

        // Naechster Bodenpunkt unter origin – das eigene Rad und Spieler zaehlen nicht
        bool GroundBelow(Vector3 origin, float reach, out Vector3 point)
        {
            // Without a round instance the mask is −1, which covers all layers.
            point = default(Vector3);
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -1;
            // RaycastNonAlloc returns hits unsorted and at most hitBuf's length, so the loop picks
            // the nearest hit itself.
            int hits = Physics.RaycastNonAlloc(origin, Vector3.down, hitBuf, reach, mask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits; i++)
            {
                Collider c = hitBuf[i].collider;
                // The bike's own colliders, the rider and any player collider are ignored, so the
                // wheels never rest on a body.
                if (c == null || c == col || c.transform.IsChildOf(transform)) continue;
                if (rider != null && c.transform.IsChildOf(rider.transform)) continue;
                if (c.GetComponentInParent<PlayerControllerB>() != null) continue;
                if (hitBuf[i].distance < best) { best = hitBuf[i].distance; point = hitBuf[i].point; found = true; }
            }
            return found;
        }

        void LateUpdate()
        {
            UpdateStorage();
        }

        /// <summary>
        /// LeaveCheck may clear rider, hence the second null check.
        /// </summary>
        internal void RiderLate()
        {
            if (rider == null) return;
            LeaveCheck(rider, true);
            if (rider == null) return;

            // Sitz
            Vector3 restPos = (seat != null ? seat.position : transform.position + Vector3.up * 0.75f * transform.localScale.y)
                            + Vector3.up * Plugin.SeatOffset.Value;
            // The rider goes to the seat, or 0.75·scale above the bike origin, raised by
            // SeatOffset.
            rider.transform.position = restPos;

            // Auge auf die Lenkerenden: hinter den Enden, leicht darueber
            Camera cam = rider.gameplayCamera;
            if (cam != null && handleL != null && handleR != null)
            {
                // Eye target: the midpoint of the neutral grips, passed through LeanP and WheelieP
                // into world space, moved EyeBehindBars back horizontally and EyeAboveBars up.
                // Moving the whole rider by the gap puts the camera there; a camera 0.1 below the
                // target lifts the rider by 0.1.
                Vector3 grip = transform.TransformPoint(WheelieP(LeanP((neutralL + neutralR) * 0.5f)));
                Vector3 bikeFwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                Vector3 eye = grip - bikeFwd * Plugin.EyeBehindBars.Value + Vector3.up * Plugin.EyeAboveBars.Value;
                rider.transform.position += eye - cam.transform.position;
            }
            if (kickDip > 0f)  // Stempeln in den Schultern mitpumpen
                rider.transform.position += Vector3.down * (0.06f * kickDip);
            if (cam != null)
            {
                var e = cam.transform.localEulerAngles;
                // The roll is set in local euler angles from lean times CameraLean; camRolled
                // records that the roll was changed.
                e.z = lean * Plugin.CameraLean.Value;
                cam.transform.localEulerAngles = e;
                camRolled = true;
            }
            GripBars(rider);

            // Visier dranhaengen
            if (rider.localVisor != null && rider.localVisorTargetPoint != null)
            {
                rider.localVisor.position = rider.localVisorTargetPoint.position;
                rider.localVisor.rotation = rider.localVisorTargetPoint.rotation;
            }

            // Landefall weg: auf Rädern, nicht auf Füßen – egal aus welcher Höhe
            rider.fallValue = 0f;
            // Fall values are cleared every frame so no landing deals fall damage, and external
            // forces cannot push the rider off the seat.
            rider.fallValueUncapped = 0f;
            rider.takingFallDamage = false;
            rider.externalForces = Vector3.zero;
        }
    }
}
