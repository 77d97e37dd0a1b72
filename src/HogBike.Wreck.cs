/*
 * Handles the bike's damage effects and wreck behaviour. A per-frame flicker makes the headlight
 * stutter at higher damage stages. The running engine reports periodic noise to the game's monster
 * hearing, and backfires and pops come from sound clips built in code and played on one lazily
 * created source. Collisions and landings are measured and turned into Damage calls, and a frontal
 * hit at speed calls Explode. Explode stops the ride, raises the blast, chars the materials, adds
 * smoke and a cracked gauge glass, and, on the server, spawns scrap. FallSafety puts the bike back
 * on its last stored ground pose when it drops out of the level.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using System.Linq;
using Random = System.Random;
using Vector3 = UnityEngine.Vector3;
using TMPro;

namespace ZaldaFen.CompanyHog
{
    public partial class HogBike : MonoBehaviour, IHittable
    {
        /// <summary>
        /// Below stage 2 or with the engine off the light stays on and the schedule is cleared.
        /// Otherwise the first burst starts 0.5–2 s later and lasts 0.25–0.7 s. The next burst
        /// follows 1.5–4 s after that, or 0.9–2.4 s at stage 3 and above. During a burst the light
        /// stays lit for 0.03–0.12 s and dark for 0.02–0.07 s.
        /// </summary>
        void UpdateFlicker()
        {
            if (headlight == null) return;
            if (headLight == null) headLight = headlight.GetComponent<Light>();
            if (headLight == null) return;
            if (stage < 2 || !engineOn)
            {
                if (!headLight.enabled) headLight.enabled = true;
                flickNextBurst = -1f;
                return;
            }
            float now = Time.time;
            // A negative value means no burst is scheduled, so engine start or a lower stage
            // restarts the timing here.
            if (flickNextBurst < 0f) flickNextBurst = now + UnityEngine.Random.Range(0.5f, 2f);
            if (now >= flickNextBurst && now >= flickBurstEnd)
            {
                flickBurstEnd = now + UnityEngine.Random.Range(0.25f, 0.7f);
                flickNextBurst = flickBurstEnd + UnityEngine.Random.Range(1.5f, 4f) * (stage >= 3 ? 0.6f : 1f);
                flickNextToggle = now;
            }
            if (now < flickBurstEnd)
            {
                if (now >= flickNextToggle)
                {
                    flickOn = !flickOn;
                    flickNextToggle = now + (flickOn ? UnityEngine.Random.Range(0.03f, 0.12f) : UnityEngine.Random.Range(0.02f, 0.07f));
                }
            }
            else flickOn = true;
            // Only writes enabled when it changes, so the Light component is not touched every
            // frame.
            if (headLight.enabled != flickOn) headLight.enabled = flickOn;
        }
        void ScoutPop()
        {
            PlayDmg(Pop(), 0.7f, UnityEngine.Random.Range(0.95f, 1.25f));
            // Max keeps a brighter flash that is already fading from being cut short by this
            // weaker pop.
            popFlash = Mathf.Max(popFlash, 0.55f);
        }
        /// <summary>
        /// rpm is clamped to 0..1. At most one noise goes out every 0.45 s. At rpm 1 and a config
        /// value of 1 the range is 42 and the loudness 0.95, and at idle it is 20 and 0.55.
        /// </summary>
        void EngineNoiseForMonsters(float rpm)
        {
            if (!engineOn || wrecked || display || Plugin.EngineNoise.Value <= 0f) return;
            noiseT -= Time.deltaTime;
            if (noiseT > 0f) return;
            noiseT = 0.45f;
            RoundManager rm = RoundManager.Instance;
            if (rm == null) return;
            StartOfRound sor = StartOfRound.Instance;
            // The indoor flag is set only while the hangar doors are closed and the bike is
            // attached.
            bool indoor = sor != null && sor.hangarDoorsClosed && attached;
            float r = Mathf.Clamp01(rpm);
            try
            {
                rm.PlayAudibleNoise(transform.position + Vector3.up * 0.5f,
                    (20f + 22f * r) * Plugin.EngineNoise.Value, Mathf.Clamp01((0.55f + 0.4f * r) * Plugin.EngineNoise.Value),
                    0, indoor, 7461);
            }
            catch { }
        }
        /// <summary>
        /// Unlike ScoutPop, this sets popFlash outright to 0.7 and also sets roughJolt to full.
        /// </summary>
        void Backfire() { PlayDmg(Pop(), 1f, UnityEngine.Random.Range(0.85f, 1.15f)); popFlash = 0.7f; roughJolt = 1f; }
        void PlayDmg(AudioClip c, float vol, float pitch)
        {
            if (c == null) return;
            // A single shared 3D source is created on first use and reused after that. It fades
            // linearly from 4 to 50 m and borrows the engine's mixer group when one exists.
            if (dmgSrc == null)
            {
                dmgSrc = gameObject.AddComponent<AudioSource>();
                dmgSrc.playOnAwake = false;
                dmgSrc.spatialBlend = 1; dmgSrc.rolloffMode = AudioRolloffMode.Linear;
                dmgSrc.minDistance = 4; dmgSrc.maxDistance = 50;
                if (engine != null) dmgSrc.outputAudioMixerGroup = engine.outputAudioMixerGroup;
            }
            dmgSrc.pitch = pitch;
            dmgSrc.PlayOneShot(c, vol);
        }
        /// <summary>
        /// Builds a 0.28 s mono clip at 44.1 kHz (12348 samples) once and caches it in a static
        /// field. The fixed seed makes every pop identical.
        /// </summary>
        static AudioClip Pop()
        {
            if (popClip != null) return popClip;
            int n = (int)(44100 * 0.28f); float[] d = new float[n];
            System.Random r = new System.Random(3);
            float n1 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // One-pole low-pass noise: the smoothing factor slides from 0.55 to 0.08 over the
                // first 80 ms, so the crack turns duller as it fades.
                n1 = n1 + ((float)(r.NextDouble() * 2 - 1) - n1) * Mathf.Lerp(0.55f, 0.08f, Mathf.Clamp01(t / 0.08f));
                // A thump whose frequency falls from 150 to 55 Hz over 100 ms and decays at
                // e^-20t.
                float body = Mathf.Sin(2f * Mathf.PI * (Mathf.Lerp(150f, 55f, Mathf.Clamp01(t / 0.10f))) * t) * Mathf.Exp(-t * 20f);
                // The last factor ramps up over the first 0.8 ms (about 35 samples) so the clip
                // does not start with a hard click.
                d[i] = (n1 * 1.5f * Mathf.Exp(-t * 30f) + body * 0.95f) * Mathf.Min(1f, t / 0.0008f);
            }
            popClip = AudioClip.Create("HogFehlzuendung", n, 1, 44100, false); popClip.SetData(d, 0);
            return popClip;
        }
        /// <summary>
        /// Builds a 70 ms clip (3087 samples) once: three decaying partials at 640, 1850 and 3170
        /// Hz, plus a 2 ms noise tick that fades out linearly, with fixed seed 5.
        /// </summary>
        static AudioClip Knock()
        {
            if (knockClip != null) return knockClip;
            int n = (int)(44100 * 0.07f); float[] d = new float[n];
            System.Random r = new System.Random(5);
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float ring = Mathf.Sin(1850f * 2f * Mathf.PI * t) * 0.5f + Mathf.Sin(3170f * 2f * Mathf.PI * t) * 0.3f + Mathf.Sin(640f * 2f * Mathf.PI * t) * 0.6f;
                float click = t < 0.002f ? (float)(r.NextDouble() * 2 - 1) * (1f - t / 0.002f) : 0f;
                d[i] = (ring * Mathf.Exp(-t * 75f) + click * 0.8f) * 0.8f;
            }
            knockClip = AudioClip.Create("HogKlopfen", n, 1, 44100, false); knockClip.SetData(d, 0);
            return knockClip;
        }
        /// <summary>Aufprall: nur Wandkontakte zaehlen, gemessen entlang der Kontaktnormalen in m/s.</summary>
        void OnCollisionEnter(Collision c)
        {
            // Only the instance driving the physics judges hits. Remote, attached, display and
            // wrecked bikes ignore them, and crashCool stops one hit from counting several times.
            if (display || wrecked || attached || remote) return;
            if (crashCool > 0f || c.collider == null || c.collider.isTrigger) return;
            if (c.collider.GetComponentInParent<PlayerControllerB>() != null ||
                c.collider.GetComponentInParent<GrabbableObject>() != null) return;
            if (c.collider.transform.IsChildOf(transform)) return;

            // heading is where the bike points, while velocity follows slideYaw, so a sideways
            // slide still hits with its real direction.
            Vector3 heading = Quaternion.Euler(0f, yawDeg, 0f) * Vector3.forward;
            Vector3 velocity = Quaternion.Euler(0f, slideYaw, 0f) * Vector3.forward * speed;
            float impact = 0f, headOn = 0f;

            for (int i = 0; i < c.contactCount; i++)
            {
                Vector3 normal = c.GetContact(i).normal;
                // Normals with |y| above 0.6 belong to floors, ramps and ceilings, not walls.
                if (Mathf.Abs(normal.y) > 0.6f) continue;
                // Beruehrung knapp ueber der Unterkante ist kein Aufprall.
                if (c.GetContact(i).point.y - BottomY() < Plugin.KantenHoehe.Value) continue;
                // Takes the larger of the bike's own planar speed and Unity's relative velocity
                // along the normal, so a wall hit counts even when one of the two reads low.
                impact = Mathf.Max(impact, Mathf.Max(
                    Mathf.Abs(Vector3.Dot(velocity, normal)),
                    Mathf.Abs(Vector3.Dot(c.relativeVelocity, normal))));
                // 1 means the wall is hit square on and 0 means scraping along it. The 0.77
                // threshold below is roughly cos 40°, so the hit must be within about 40° of
                // straight ahead.
                headOn = Mathf.Max(headOn,
                    Mathf.Abs(Vector3.Dot(heading, Vector3.ProjectOnPlane(normal, Vector3.up).normalized)));
            }

            // Frontalcrash gegen eine Wand.
            if (Plugin.FrontalKill.Value > 0f && speed >= Plugin.FrontalKill.Value && headOn > 0.77f
                && Time.time >= graceUntil && graceUntil >= 0f && WallAhead())
            {
                crashCool = 1f;
                MagnetBang();
                Plugin.Log.LogInfo("[Schaden] Frontalcrash mit " + (speed * 3.6f).ToString("0") + " km/h");
                Explode("Frontalcrash mit " + (speed * 3.6f).ToString("0") + " km/h.");
                return;
            }

            // CrashMin is in km/h and is turned into m/s. Example: CrashMin 36 gives a limit of 10
            // m/s. An impact of 14 m/s leaves 4 over, and with CrashFactor 0.5 that is 4*4*0.5 = 8
            // damage.
            float limit = Plugin.CrashMin.Value / 3.6f;
            // Abs(speed) lets reverse-speed hits count too.
            if (Mathf.Abs(speed) < limit || impact < limit) return;
            // The cooldown and the 85% speed loss apply to every hit above the limit, even one
            // whose damage stays under 2 and is dropped.
            crashCool = 0.5f;
            MagnetBang();
            speed *= 0.15f;
            float over = impact - limit;
            float raw = over * over * Plugin.CrashFactor.Value;
            if (raw >= 2f) Damage(raw, "Aufprall");
        }
        /// <summary>Tiefster Punkt der Raeder im Welt-Koordinatensystem.</summary>
        float BottomY()
        {
            // Example: wheel centres at world y 1.2 and 1.1, radius 0.34, scale 1 gives 0.76.
            float s = transform.localScale.y;
            Vector3 f = transform.TransformPoint(frontLocal), r = transform.TransformPoint(rearLocal);
            return Mathf.Min(f.y, r.y) - wheelRadius * s;
        }
        /// <summary>Trifft ein Strahl vor dem Motorrad eine annaehernd senkrechte Flaeche (kein Spieler, kein Gegenstand,
        /// kein Anhaenger)?</summary>
        bool WallAhead()
        {
            // Falls back to all layers when the round object is missing.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            Vector3 dir = Quaternion.Euler(0f, yawDeg, 0f) * Vector3.forward;
            float s = Mathf.Max(1f, transform.localScale.y);
            // The ray starts 1 m above the wheel bottom, so curbs below that height are missed.
            // Its length is 2.6 m times the scale, and the scale is never taken below 1.
            Vector3 start = new Vector3(rb.position.x, BottomY() + 1f, rb.position.z);
            // RaycastAll results are not sorted by distance, so any steep surface that passes the
            // filters makes this return true.
            foreach (RaycastHit h in Physics.RaycastAll(start, dir, 2.6f * s, mask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                if (h.collider.GetComponentInParent<GrabbableObject>() != null) continue;
                if (trailer != null && h.collider.transform.IsChildOf(trailer.transform)) continue;
                if (Mathf.Abs(h.normal.y) < 0.6f) return true;
            }
            return false;
        }

        /// <summary>Ein Motorrad, das durch einen Fehler in den Abgrund faellt, verschwindet sonst fuer immer – Notnetz im FixedUpdate.</summary>
        bool FallSafety(bool groundUnder)
        {
            // Returns true only on the step where the bike was teleported.
            if (rb == null || (rb.isKinematic && !grounded)) return false;
            safeT -= Time.fixedDeltaTime;
            // A new safe pose is stored at most every 0.5 s, and only while the bike stands on
            // ground and is not falling faster than 3 m/s. Only the yaw is kept, so the bike is
            // put back upright.
            if (grounded && groundUnder && safeT <= 0f && rb.velocity.y > -3f)
            {
                safeT = 0.5f; safePos = rb.position; safeRot = Quaternion.Euler(0f, yawDeg, 0f); safeY = rb.position.y;
            }

            // The long downward probe (400 m) tells a short hop or a ledge apart from open void.
            bool anyGround = groundUnder || GroundBelow(rb.position + Vector3.up * 0.5f, 400f, out _);
            noGroundT = anyGround ? 0f : noGroundT + Time.fixedDeltaTime;
            // A NaN safeY blocks any recovery.
            if (float.IsNaN(safeY)) return false;
            // Counts as lost after 0.4 s with no ground and 4 m below the last safe height, or
            // after 1.5 s of void while falling faster than 8 m/s, or anywhere below y -400.
            bool lost = (noGroundT > 0.4f && rb.position.y < safeY - 4f) || (noGroundT > 1.5f && rb.velocity.y < -8f) || rb.position.y < -400f;
            if (!lost) return false;

            Plugin.Log.LogWarning("[Sicherheit] Motorrad ist durch den Boden gefallen (y " + rb.position.y.ToString("0.0") + ") -> zurueck auf " + safePos.ToString("F1"));
            bool wasKinematic = rb.isKinematic;
            // The body is made non-kinematic for a moment so its velocities can be zeroed, and the
            // original flag is restored afterwards.
            rb.isKinematic = false;
            rb.velocity = rb.angularVelocity = Vector3.zero;
            // Placed 0.6 m above the stored point so the wheels do not start inside the ground.
            rb.position = safePos + Vector3.up * 0.6f;
            rb.rotation = safeRot;
            transform.SetPositionAndRotation(rb.position, rb.rotation);
            rb.isKinematic = wasKinematic;
            speed = 0f; pitchNow = 0f; noGroundT = 0f; fallMinVy = 0f; airT = 0f;
            yawDeg = safeRot.eulerAngles.y;
            // slideYaw is matched to yawDeg so the bike does not keep a sideways slide after
            // reappearing.
            slideYaw = yawDeg;
            // Moves the colliders now, so queries later in this step already see the new position.
            Physics.SyncTransforms();
            if (rider != null)
            {
                // Clears the rider's fall tracking fields that were built up during the drop.
                rider.fallValue = 0f; rider.fallValueUncapped = 0f; rider.takingFallDamage = false;
                if (rider == HogController.LocalPlayer())
                    HogController.Tip("Zurueckgesetzt", "Das Motorrad ist durch den Boden gefallen und wurde zurueckgeholt.");
            }
            return true;
        }

        void TrackFall()
        {
            // While the bike is kinematic, attached or being pulled, the fall record is cleared
            // and wasGrounded keeps up, so a later touchdown is not taken for a landing.
            if (rb.isKinematic || attached || pullT >= 0f) { wasGrounded = grounded; fallMinVy = 0f; return; }
            if (!grounded)
            {
                // On the first airborne step the peak height and air time start fresh. airTopY
                // then follows the highest point, so a jump measures its drop from the top of its
                // arc.
                if (wasGrounded) { airTopY = rb.position.y; airT = 0f; }
                airTopY = Mathf.Max(airTopY, rb.position.y);
                airT += Time.fixedDeltaTime;
                fallMinVy = Mathf.Min(fallMinVy, rb.velocity.y);
            }
            else
            {
                // Needs a landing, a downward speed above FallMin and more than 0.45 s in the air.
                // Example: FallMin 8, lowest vy -12, FallFactor 5 gives 20 damage.
                if (!wasGrounded && -fallMinVy > Plugin.FallMin.Value && airT > 0.45f)
                {
                    // Ueber 2.5 m freier Fall von einer deutlich hoeheren Ebene (Levelhoehe, nicht Boden-Rauschen).
                    if (airTopY - rb.position.y > 2.5f)
                    {
                        MagnetBang();
                        Damage((-fallMinVy - Plugin.FallMin.Value) * Plugin.FallFactor.Value, "Sturz");
                    }
                }
                // Reset on every grounded step, landing or not.
                fallMinVy = 0f;
            }
            wasGrounded = grounded;
        }
        /// <summary>
        /// The point between the two wheels, raised by 0.2. Without wheel transforms this gives (0,
        /// 0.54, 0). It is used for the smoke, the blast centre and the scrap drop point.
        /// </summary>
        Vector3 EngineLocal()
        {
            Vector3 f = wheelF != null ? transform.InverseTransformPoint(wheelF.position) : new Vector3(0, 0.34f, 0.8f);
            Vector3 r = wheelR != null ? transform.InverseTransformPoint(wheelR.position) : new Vector3(0, 0.34f, -0.8f);
            return (f + r) * 0.5f + Vector3.up * 0.2f;
        }
        void EnsureDmgSmoke()
        {
            // Idempotent: the smoke is built once, and only from an existing exhaust particle
            // template.
            if (dmgSmoke != null || exhaustTemplate == null) return;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate(exhaustTemplate.gameObject, transform);
                go.name = "SchadenRauch";
                go.transform.localPosition = EngineLocal();
                // The copied emitter points up, with the bike's forward as its up vector.
                go.transform.rotation = Quaternion.LookRotation(Vector3.up, transform.forward);
                go.transform.localScale = Vector3.one * 0.8f;
                ParticleSystem ps = go.GetComponent<ParticleSystem>();
                // A clone with no ParticleSystem on its root is thrown away, so dmgSmoke stays
                // null and a later call tries again.
                if (ps == null) { UnityEngine.Object.Destroy(go); return; }
                foreach (ParticleSystem kid in go.GetComponentsInChildren<ParticleSystem>())
                {
                    // World simulation leaves the smoke behind as the bike moves, instead of
                    // dragging it along with the bike.
                    var m = kid.main; m.simulationSpace = ParticleSystemSimulationSpace.World;
                    m.playOnAwake = false; m.startSizeMultiplier *= 1.7f; m.startLifetimeMultiplier *= 1.6f;
                }
                dmgSmoke = ps; ps.Play(true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Schadensrauch: " + e.Message); }
        }
        void SetDmgSmokeColor(Color c)
        {
            if (dmgSmoke == null) return;
            foreach (ParticleSystem ps in dmgSmoke.GetComponentsInChildren<ParticleSystem>())
            {
                var m = ps.main;
                // Only the colour is replaced. Each system's own start alpha is kept.
                Color a = m.startColor.color;
                m.startColor = new Color(c.r, c.g, c.b, a.a);
            }
        }
        internal void Explode(string why)
        {
            // Runs once. The wrecked flag is set before anything else.
            if (wrecked) return;
            // Only a local explosion is sent to the others, so a remote copy that receives it does
            // not send it back.
            if (!remote) HogNet.SendSimple(HogNet.MExplode, netId);        // Explosion an die anderen Clients melden
            wrecked = true; health = 0f; stage = 3;
            Plugin.Log.LogInfo("[Schaden] EXPLOSION – " + why);
            boostOn = false; boostVis = 0f; misfireT = 0f;
            if (engineOn) SetEngine(false);
            if (rider != null) Dismount();
            PassengerOff();
            remotePassenger = null;
            // Taken before the wreck motion starts, so the blast sits at the engine's current
            // position.
            Vector3 at = transform.TransformPoint(EngineLocal());
            PlayAlarm(Boom(), 1f, 1f);
            try { Landmine.SpawnExplosion(at, true, Plugin.BlastKillRange.Value, Plugin.BlastDamageRange.Value,
                                          Mathf.RoundToInt(Plugin.BlastPlayerDamage.Value), 25, null, false); }
            catch (Exception e) { Plugin.Log.LogWarning("Explosion: " + e.Message); }
            // Char runs before the crack mesh and smoke are made, so the glass cracks stay light
            // and the smoke keeps its own colour.
            Char();
            if (engineBay != null) foreach (Renderer r in engineBay.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            MakeCracks();
            EnsureDmgSmoke();
            SetDmgSmokeColor(new Color(0.05f, 0.05f, 0.05f));
            if (headlight != null) headlight.SetActive(false);
            if (seatTrigger != null) seatTrigger.interactable = false;
            wreckT = 0f; wreckHop = 3.6f; wreckSide = UnityEngine.Random.value < 0.5f ? 1f : -1f; steerNow = 0f;
            // A parked kinematic bike is released so the wreck can be pushed by physics.
            if (rb.isKinematic) { rb.isKinematic = false; parkTimer = 0f; }
            UpdateSeatTip();
            DropScrapEngine();
            HogController.Tip("BUMM! Totalschaden", why);
        }
        /// <summary>
        /// Only the server spawns items, since they are network objects. Items are found by their
        /// exact name, and the last match in the list wins.
        /// </summary>
        void DropScrapEngine()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer) return;
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || sor.allItemsList == null) return;
                Item engineItem = null, sheet = null;
                foreach (Item it in sor.allItemsList.itemsList)
                {
                    if (it == null) continue;
                    if (it.itemName == "V-type engine") engineItem = it;
                    if (it.itemName == "Metal sheet") sheet = it;
                }
                // Raised 0.4 m and set 0.6 m to the side away from wreckSide.
                Vector3 at = transform.TransformPoint(EngineLocal()) + Vector3.up * 0.4f + transform.right * (wreckSide * -0.6f);
                // Die Scout-Variante zerfaellt meist in mehrere Metallbleche statt in einen Motorblock.
                if (scout && sheet != null && sheet.spawnPrefab != null && UnityEngine.Random.value < 0.7f)
                {
                    // Range with ints excludes the upper bound, so 2 to 4 pieces. They are spread
                    // evenly around the drop point, each about ±20° off its slot and 0.6–1.2 m
                    // out.
                    int pieces = UnityEngine.Random.Range(2, 5);
                    for (int i = 0; i < pieces; i++)
                    {
                        Vector3 p = at + Quaternion.Euler(0f, i * 360f / pieces + UnityEngine.Random.Range(-20f, 20f), 0f) * Vector3.forward * UnityEngine.Random.Range(0.6f, 1.2f);
                        // Each piece is worth 40% of a normal sheet value, held to 8..60. Example:
                        // a roll of 30 becomes 12.
                        int scrapValue = Mathf.Clamp(Mathf.RoundToInt(UnityEngine.Random.Range(sheet.minValue, sheet.maxValue + 1) * 0.4f), 8, 60);
                        SpawnScrap(sheet, p, scrapValue);
                    }
                    Plugin.Log.LogInfo("[Schaden] Scout zerlegt: " + pieces + " Metallbleche");
                    return;
                }
                if (engineItem == null || engineItem.spawnPrefab == null) { Plugin.Log.LogWarning("[Schaden] Schrott-Motor nicht gefunden"); return; }
                // Min and max are sorted first so a swapped config still works. The upper bound is
                // inclusive through the +1.
                int lo = Mathf.Min(Plugin.ScrapEngineMin.Value, Plugin.ScrapEngineMax.Value);
                int hi = Mathf.Max(Plugin.ScrapEngineMin.Value, Plugin.ScrapEngineMax.Value);
                SpawnScrap(engineItem, at, UnityEngine.Random.Range(lo, hi + 1));
                Plugin.Log.LogInfo("[Schaden] Schrott-Motor abgeworfen");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Schaden] Schrott: " + e.Message); }
        }
        static void SpawnScrap(Item item, Vector3 pos, int scrapValue)
        {
            Transform parent = RoundManager.Instance != null && RoundManager.Instance.spawnedScrapContainer != null ? RoundManager.Instance.spawnedScrapContainer : null;
            GameObject go = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), parent);
            // The value is set before Spawn, and SyncScrapValuesClientRpc sends it to clients
            // afterwards.
            GrabbableObject g = go.GetComponent<GrabbableObject>(); if (g != null) { g.fallTime = 0; g.SetScrapValue(scrapValue); }
            NetworkObject net = go.GetComponent<NetworkObject>();
            if (net != null) net.Spawn();
            // Gegenstand auf den Boden fallen lassen.
            if (g != null) { try { g.FallToGround(false, true, pos); } catch { } }

            if (net != null && RoundManager.Instance != null)
                RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { net }, new int[] { scrapValue });
        }
        void Char()
        {
            // Renderer.materials gives per-renderer instances, so the shared material assets are
            // left unchanged. Particle renderers are skipped.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                foreach (Material m in r.materials)
                {
                    if (m == null) continue;
                    foreach (string p in new[] { "_BaseColor", "_Color", "_UnlitColor" })
                        if (m.HasProperty(p)) { Color c = m.GetColor(p); m.SetColor(p, new Color(c.r * 0.12f + 0.025f, c.g * 0.11f + 0.022f, c.b * 0.1f + 0.02f, c.a)); }
                    if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                    if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.08f);
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                }
            }
        }
        /// <summary>Gerissene Scheibe: ein paar helle Risslinien knapp vor dem Zeiger.</summary>
        void MakeCracks()
        {
            // Built at most once, and only when a gauge needle exists.
            if (crackObj != null || needle == null) return;
            try
            {
                Transform par = needle.parent;
                Vector3 center = par.TransformPoint(gaugePivot);
                Vector3 axisW = par.TransformDirection(gaugeAxisLocal).normalized;
                Vector3 t0 = par.TransformVector(gaugeT0);
                // The needle's world length R sets the scale. Crack coordinates live in a unit
                // disc and are scaled by glassR (R/0.86*0.97), so with R 0.086 the disc radius is
                // 0.097.
                float R = t0.magnitude;
                if (R < 0.0001f) return;
                Vector3 right = Vector3.ProjectOnPlane(t0, axisW).normalized;
                Vector3 up = Vector3.Cross(axisW, right).normalized;
                float glassR = R / 0.86f * 0.97f;

                // Moves the crack plane 12% of R along the gauge axis, in front of the needle.
                Vector3 gpos = center + axisW * (R * 0.12f);
                List<Vector3> verts = new List<Vector3>(); List<int> tris = new List<int>();

                // Seeding with the instance ID gives each bike its own fixed pattern for as long
                // as the object exists.
                System.Random rnd = new System.Random(GetInstanceID());
                Func<float> rfn = () => (float)rnd.NextDouble();
                Vector2 brk = new Vector2(-0.36f, 0.32f);
                float w0 = 0.022f;
                int arms = 4;
                for (int a = 0; a < arms; a++)
                {
                    // Four arms leave the break point roughly 90° apart, each turned by up to
                    // ±0.25 rad.
                    float ang = a * Mathf.PI * 2f / arms + (rfn() - 0.5f) * 0.5f;
                    Vector2 prev = brk; float w = w0 * 1.2f;
                    for (int s = 0; s < 12; s++)
                    {
                        // Each step turns by up to ±0.35 rad and is 0.10–0.26 units long.
                        ang += (rfn() - 0.5f) * 0.7f;
                        Vector2 d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (0.10f + 0.16f * rfn());
                        Vector2 next = prev + d;
                        // A step that would leave the 0.98 disc is cut at the edge, and that arm
                        // ends.
                        bool clip = next.magnitude > 0.98f;
                        if (clip) next = ClipToCircle(prev, next, 0.98f);
                        CrackSeg(prev, next, w, gpos, right, up, glassR, axisW, par, verts, tris);
                        // 30% of unclipped steps sprout a thinner side branch 0.5–1 rad off the
                        // arm.
                        if (!clip && rfn() < 0.30f)
                        {
                            float ang2 = ang + (rfn() < 0.5f ? 1f : -1f) * (0.5f + 0.5f * rfn());
                            Vector2 d2 = new Vector2(Mathf.Cos(ang2), Mathf.Sin(ang2)) * (0.08f + 0.10f * rfn());
                            Vector2 next2 = next + d2;
                            if (next2.magnitude > 0.98f) next2 = ClipToCircle(next, next2, 0.98f);
                            CrackSeg(next, next2, w * 0.6f, gpos, right, up, glassR, axisW, par, verts, tris);
                        }
                        // Width starts at 0.0264 and narrows by 15% per step, but never below
                        // 0.0099.
                        prev = next; w = Mathf.Max(w0 * 0.45f, w * 0.85f);
                        if (clip) break;
                    }
                }

                Mesh mesh = new Mesh { name = "GlasRisse" };
                mesh.SetVertices(verts); mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds(); mesh.RecalculateNormals();
                crackObj = new GameObject("GlasRisse");
                // With an identity local transform under the gauge, the vertices (stored in the
                // parent's local space) show up exactly where they were computed.
                crackObj.transform.SetParent(par, false);
                crackObj.transform.localPosition = Vector3.zero;
                crackObj.transform.localRotation = Quaternion.identity;
                crackObj.transform.localScale = Vector3.one;
                crackObj.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = crackObj.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                // If the HDRP unlit shader is not found, the renderer is left with no material.
                Shader hu = Shader.Find("HDRP/Unlit");
                if (hu != null)
                {
                    Material mat = new Material(hu);
                    mat.SetColor("_UnlitColor", new Color(0.72f, 0.76f, 0.8f));
                    mr.sharedMaterial = mat;
                }
                // CrackSeg adds four vertices per segment, so this is the segment count.
                Plugin.Log.LogInfo("[Schaden] Glas gesprungen (" + (verts.Count / 4) + " Risse)");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Glasrisse: " + e.Message); }
        }
        /// <summary>
        /// Bisects 18 times on the segment parameter, which gives a precision of about 4e-6 of the
        /// segment. t0 always stays on the inside, so the result is just within rad, as long as a
        /// starts inside.
        /// </summary>
        static Vector2 ClipToCircle(Vector2 a, Vector2 b, float rad)
        {
            float t0 = 0f, t1 = 1f;
            for (int i = 0; i < 18; i++)
            {
                float mid = (t0 + t1) * 0.5f;
                if (Vector2.Lerp(a, b, mid).magnitude > rad) t1 = mid; else t0 = mid;
            }
            return Vector2.Lerp(a, b, t0);
        }
        /// <summary>Flaches, beidseitig sichtbares Rissstueck auf der Tachoscheibe.</summary>
        static void CrackSeg(Vector2 a, Vector2 b, float width, Vector3 center, Vector3 right, Vector3 up,
                             float R, Vector3 axisW, Transform par, List<Vector3> verts, List<int> tris)
        {
            Vector2 d = b - a;
            // Near-zero segments are skipped so normalizing perp never divides by zero.
            if (d.sqrMagnitude < 0.000001f) return;
            Vector2 perp = new Vector2(-d.y, d.x).normalized * width * 0.5f;
            Vector2[] corners = { a - perp, a + perp, b - perp, b + perp };
            int baseI = verts.Count;
            // Disc coordinates are scaled by R, placed in world space on the plane, then stored in
            // the parent's local space.
            foreach (Vector2 c in corners) verts.Add(par.InverseTransformPoint(center + (right * c.x + up * c.y) * R));
            // Each quad is written with both windings, so it is drawn from either side without a
            // double-sided material.
            tris.AddRange(new int[] { baseI, baseI + 1, baseI + 2, baseI + 2, baseI + 1, baseI + 3,
                                      baseI, baseI + 2, baseI + 1, baseI + 2, baseI + 3, baseI + 1 });
        }

    }
}
