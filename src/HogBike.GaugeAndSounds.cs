/*
 * Builds and drives the bike's rev gauge, the heat model behind it, and the side bag, alarm,
 * synthesized sounds, smoke and seat pose. SetupGauge and SetupAnimationParts find child
 * transforms by name once and cache their rest rotations and axes. UpdateGauge, UpdateSkull,
 * UpdateAlarm, UpdateGallonBag and AnimateParts then work from that cached state each frame.
 * boostHeat is the shared value: UpdateSkull raises and cools it, UpdateGauge reads it to swing
 * the needle further, and UpdateAlarm deals damage while it sits at 1. Clips are built once into
 * static fields or borrowed from game prefabs, and LookUpCruiser caches the exhaust particle,
 * clips and seat settings that the smoke and seat code reuse.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using GameNetcodeStuff;
using Unity.Netcode;

namespace ZaldaFen.CompanyHog
{
    public partial class HogBike : MonoBehaviour, IHittable
    {
        void SetupGauge()                 // Drehzahlanzeige: auf den Startpunkt spiegeln und vordrehen
        {
            needle = FindDeep(transform, "GaugeNeedle");
            Transform tip = FindDeep(transform, "GaugeTip");
            Transform axisRef = FindDeep(transform, "GaugeAxis");
            // All three named parts and a needle parent are required; otherwise needle is nulled,
            // and UpdateGauge returns early on that.
            if (needle == null || tip == null || axisRef == null || needle.parent == null)
            {
                needle = null;
                return;
            }
            // The axis is the world direction from the needle pivot to the axis marker. It is
            // stored in parent space so it stays valid as the bike moves and turns.
            Vector3 axisW = (axisRef.position - needle.position).normalized;
            needleAxis = needle.parent.InverseTransformDirection(axisW);
            needleBase = needle.localRotation;
            // tipRel0 is taken before SetNeedle, so it is the tip offset in the model's own pose,
            // which SetNeedle treats as 0 degrees.
            Vector3 tipRel0 = tip.position - needle.position;
            Vector3 tipRot = Quaternion.AngleAxis(10f, axisW) * tipRel0;
            // Test-turn the tip 10 degrees about the axis and check whether it moved toward the
            // bike's right. If it did, the sign is +1; otherwise it is -1, so positive angles
            // always sweep rightward whichever way the model's axis points.
            needleSign = Vector3.Dot(tipRot - tipRel0, transform.right) > 0f ? 1f : -1f;
            // -110 is the low end of the sweep that UpdateGauge maps 0..1 onto (-110..110
            // degrees).
            SetNeedle(-110f);

            // Parent-space copies of the axis, tip offset and pivot, so these values move with the
            // bike.
            gaugeAxisLocal = needle.parent.InverseTransformDirection(axisW);
            gaugeT0 = needle.parent.InverseTransformVector(tipRel0);
            gaugePivot = needle.parent.InverseTransformPoint(needle.position);
            // A skull failure is only logged, so the gauge keeps working without it.
            if (!scout)
            {
                try { MakeSkull(needle.position, axisW, tipRel0); }
                catch (Exception ex) { Plugin.Log.LogWarning("Totenkopf: " + ex.Message); }
            }
        }

        // ---- Zeiger-Totenkopf: hinter dem Ziffernblatt, leuchtet bei Überlast ------------
        void MakeSkull(Vector3 pivot, Vector3 axisW, Vector3 t0)
        {
            // 16x16 point-filtered mask: 'X' cells are white, all others black. The row index is
            // flipped (15 - y) because texture row 0 is the bottom, so the first string row lands
            // at the top.
            Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    tex.SetPixel(x, 15 - y, SkullPix[y][x] == 'X' ? Color.white : Color.black);
            tex.Apply();
            Shader sh = Shader.Find("HDRP/Unlit");
            // Without this shader, skullMat stays null and UpdateSkull stops after its heat
            // bookkeeping.
            if (sh == null) return;
            skullMat = new Material(sh);
            if (skullMat.HasProperty("_UnlitColorMap")) skullMat.SetTexture("_UnlitColorMap", tex);
            // Dim starting colour; UpdateSkull overwrites it every frame.
            skullMat.SetColor("_UnlitColor", new Color(0.35f, 0.04f, 0.02f));

            float len = t0.magnitude;
            // Placement: turn the model-pose tip direction 180 degrees in the positive sweep
            // direction. Go 62% of the needle length out along it, then push 0.004 units against
            // the axis direction.
            Quaternion toMax = Quaternion.AngleAxis(needleSign * 180f, axisW);
            Vector3 dirMax = toMax * t0.normalized;
            Vector3 pos = pivot + dirMax * (len * 0.62f) - axisW * 0.004f;
            // A quad shows only one face, so two quads facing opposite ways along the axis make
            // the skull visible from either side.
            for (int side = 0; side < 2; side++)
            {
                GameObject skull = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The primitive's collider is removed at once so the quad never blocks physics or
                // raycasts.
                DestroyImmediate(skull.GetComponent<Collider>());
                skull.name = "Totenkopf";
                skull.transform.SetParent(needle.parent, true);
                skull.transform.position = pos;
                // The quad's up direction is the needle tip direction flattened into the dial
                // plane.
                Vector3 upAx = Vector3.ProjectOnPlane(t0, axisW).normalized;
                skull.transform.rotation = Quaternion.LookRotation(side == 0 ? axisW : -axisW, upAx);
                // The world size is set to 42% of the needle length, whatever the parent scale:
                // local scale times target over lossy scale. For example, len 0.1, lossy 2, local
                // 1 gives 0.021. Max(1e-5) guards against a zero scale.
                float target = len * 0.42f;
                Vector3 ls = skull.transform.lossyScale;
                Vector3 s0 = skull.transform.localScale;
                skull.transform.localScale = new Vector3(
                    s0.x * target / Mathf.Max(1e-5f, ls.x),
                    s0.y * target / Mathf.Max(1e-5f, ls.y), s0.z);
                // Both quads share one material, so a single SetColor in UpdateSkull lights both.
                skull.GetComponent<MeshRenderer>().sharedMaterial = skullMat;
                skull.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // Überhitzung: der Totenkopf leuchtet mit der Hitze auf, ab 0.7 blinkt er als Warnung.
        // Ab 1 = Alarm und Hinweis-Meldung.
        void UpdateSkull(bool boosting)
        {
            // Heat climbs from 0 to 1 in boostTime seconds and cools 1.5 times slower. With
            // BoostLimit 4, it rises 0.25 per second and takes 6 s to fall from 1 to 0. Limits
            // below 1 are raised to 1.
            float boostTime = Mathf.Max(1f, Plugin.BoostLimit.Value);
            // Kühlen nur bei abgestelltem Motor oder wenn der Zeiger unter der Hälfte steht
            bool canCool = !engineOn || GaugeT(Mathf.Clamp01(lastRpm)) < 0.5f;
            // erneuter Boost bei schon heißem Motor: sofort überhitzt
            if (boosting && !prevBoosting && boostHeat >= 0.7f && engineOn && !wrecked)
                boostHeat = Mathf.Max(boostHeat, 1f);
            // The previous frame's state lets the check above act only on the first frame of a new
            // boost.
            prevBoosting = boosting;
            // Heat caps at 1.1, so a short cool-down is needed before h drops below 1 again. When
            // neither boosting nor canCool, heat simply holds.
            if (boosting) boostHeat = Mathf.Min(1.1f, boostHeat + Time.deltaTime / boostTime);
            else if (canCool) boostHeat = Mathf.Max(0f, boostHeat - Time.deltaTime / (boostTime * 1.5f));
            // With no skull material, the alarm and overheat damage below are skipped too, though
            // heat still changes.
            if (skullMat == null) return;
            float h = Mathf.Clamp01(boostHeat);
            // Brightness grows with h squared: h 0.5 gives Lerp(0.35, 6, 0.25) = 1.71, h 1 gives
            // 6. With the engine off it stays at 0.25.
            float bright = engineOn ? Mathf.Lerp(0.35f, 6f, h * h) : 0.25f;
            // The blink rate goes from 4 Hz at h 0.7 to 7 Hz at h 1. The skull drops to 15%
            // brightness for half of each cycle.
            if (h > 0.7f && Mathf.Repeat(Time.time * (4f + 10f * (h - 0.7f)), 1f) < 0.5f) bright *= 0.15f; // Warnblinken
            skullMat.SetColor("_UnlitColor", new Color(1f, 0.12f, 0.05f) * bright);
            if (h >= 1f && Time.time > skullTipNext)
            {
                // While h stays at 1, the tip repeats at most every 3 seconds.
                skullTipNext = Time.time + 3f;
                HogController.Tip("Motor ueberhitzt!", "Zu lange im Totenkopf-Bereich – lass die Leertaste los!");
            }
            // The alarm gets the clamped h, so it only acts once boostHeat has reached 1.
            UpdateAlarm(boosting, h);
        }

        // ---- Alarm & Schaden bei Überhitzung ----------------------------------------------
        void UpdateAlarm(bool boosting, float h)
        {
            // Releasing boost or cooling below 1 resets the alarm and drops any fractional damage
            // collected so far.
            if (!boosting || h < 1f) { alarmStep = -1; overDmgAcc = 0f; return; }
            // alarmStep -1 means idle. The first alarm frame shows a tip only to the local rider.
            if (alarmStep < 0)               // Alarm beginnt
            {
                alarmStep = 0; alarmT = 0f;
                if (rider != null && rider == HogController.LocalPlayer())
                    HogController.Tip("Motor ueberhitzt!", "Boost loslassen – sonst nimmt das Motorrad Schaden.");
            }
            alarmT += Time.deltaTime;
            // Beeps are due at 0, 0.55, 1.1 … seconds after the alarm starts, with at most one per
            // frame.
            if (alarmT >= alarmStep * 0.55f) { PlayAlarm(Beep(), 0.9f, 1f); alarmStep++; }
            // Damage builds up at OverheatDamage per second. Only whole points are applied and the
            // fraction carries over. At 2.5 per second, the first point lands after 0.4 s.
            overDmgAcc += Plugin.OverheatDamage.Value * Time.deltaTime;
            if (overDmgAcc >= 1f)
            {
                float full = Mathf.Floor(overDmgAcc); overDmgAcc -= full;
                graceUntil = 0f;                 // Karenzzeit ist HIER egal
                Damage(full, "Ueberhitzung");
                // Once wrecked, the alarm stops and heat clears, so no further beeps or damage
                // follow.
                if (wrecked) { alarmStep = -1; boostHeat = 0f; }
            }
        }

        void PlayAlarm(AudioClip c, float vol, float pitch)
        {
            if (c == null) return;
            // A single AudioSource is added on first use and then reused. It is mostly 3D (0.9
            // blend) and fades linearly from 4 to 60 units, on the engine source's mixer group if
            // there is one.
            if (alarmSrc == null)
            {
                alarmSrc = gameObject.AddComponent<AudioSource>();
                alarmSrc.playOnAwake = false; alarmSrc.spatialBlend = 0.9f;
                alarmSrc.rolloffMode = AudioRolloffMode.Linear; alarmSrc.minDistance = 4f; alarmSrc.maxDistance = 60f;
                if (engine != null) alarmSrc.outputAudioMixerGroup = engine.outputAudioMixerGroup;
            }
            alarmSrc.pitch = pitch;
            // PlayOneShot lets a new beep overlap one still playing instead of cutting it off.
            alarmSrc.PlayOneShot(c, vol);
        }

        // Rasselgeräusch aus kurzen Klicks – ein Mal erzeugt
        internal static AudioClip Rattle()
        {
            // The clip is static, so every bike shares one generated clip.
            if (rattleClip != null) return rattleClip;
            // 0.85 s of mono at 44.1 kHz is 37485 samples.
            var data = new float[(int)(44100 * 0.85f)];
            // The fixed seed gives the same rattle every time it is built.
            var rnd = new System.Random(11);
            for (int k = 0; k < 26; k++)                 // 26 Klicks nacheinander
            {
                // Clicks start every 30 ms from 20 ms on, each with up to 8 ms of random delay.
                // The 26th click starts near 0.77 s.
                int start = (int)(44100 * (0.02f + k * 0.03f + (float)rnd.NextDouble() * 0.008f));
                float f = 1800f + (float)rnd.NextDouble() * 900f;
                float amp = 0.35f + 0.25f * (float)rnd.NextDouble();
                // Each click lasts 30 ms (1323 samples) and decays by exp(-160 t), to under 1% at
                // the end. It mixes a sine between 1800 and 2700 Hz with noise, and the bounds
                // check stops it at the buffer end.
                for (int j = 0; j < 44100 * 0.03f && start + j < data.Length; j++)
                {
                    float tt = j / 44100f;
                    data[start + j] += amp * Mathf.Exp(-tt * 160f) *
                        (Mathf.Sin(2f * Mathf.PI * f * tt) * 0.6f + ((float)rnd.NextDouble() * 2f - 1f) * 0.5f);
                }
            }
            // The last 0.1 s fades linearly to zero: full level until 0.75 s, half at 0.8 s,
            // silent at 0.85 s.
            for (int i = 0; i < data.Length; i++) data[i] *= Mathf.Clamp01((0.85f - i / 44100f) / 0.1f);
            rattleClip = AudioClip.Create("HogRolltor", data.Length, 1, 44100, false);
            rattleClip.SetData(data, 0);
            return rattleClip;
        }

        // ---- Scout: die Gallone in der Seitentasche tragen & verstauen ---------------------
        void UpdateGallonBag()
        {
            // Only scout bikes with a bag part use this; display bikes skip it.
            if (!scout || gallonBag == null || display) return;
            // The trigger is created once, below the bag, scaled by the bike's height.
            if (bagTrigger == null)      // [E] an der Tasche – legt die Gallone weg/holt sie heraus
                bagTrigger = MakeTrigger("ScoutGallonenTasche", gallonBag.position - transform.up * 0.12f * transform.lossyScale.y,
                    new Vector3(0.45f, 0.5f, 0.6f), "Gallone verstauen : [E]", 0.4f, pl =>
                {
                    // The callback acts only for the local player; the result reaches others
                    // through SetBag's network send.
                    if (pl == null || pl != HogController.LocalPlayer()) return;
                    GrabbableObject h = pl.currentlyHeldObjectServer;
                    if (bagCan == null && HogFuelItem.IsPetrol(h))      // Benzin in der Hand → verstauen
                    {
                        // The first call places the can at the bag. If it throws, a plain drop is
                        // used instead, and SetBag then takes over the can either way.
                        try { pl.DiscardHeldObject(true, null, gallonBag.position, false); }
                        catch { pl.DiscardHeldObject(false); }
                        SetBag(h, true, true);
                    }
                    else if (bagCan != null && bagHidden && h == null)  // Hand leer → rausnehmen
                        SetBag(bagCan, false, true);
                });
            // No further bag handling happens if no trigger could be made.
            if (bagTrigger == null) return;
            PlayerControllerB local = HogController.LocalPlayer();
            bool canTake = bagCan == null && local != null && HogFuelItem.IsPetrol(local.currentlyHeldObjectServer);
            bool canGive = bagCan != null && bagHidden && local != null && local.currentlyHeldObjectServer == null;
            // This decides whether the trigger can be used: the bike is not
            // wrecked, one action applies, and the local player sits in neither seat.
            bool usable = !wrecked && (canTake || canGive) && rider != local && passenger != local;
            if (bagTrigger.interactable != usable) bagTrigger.interactable = usable;
            bagTrigger.hoverTip = canGive ? "Gallone rausnehmen : [E]" : "Gallone verstauen : [E]";
            // A disabled hint appears only while a can is stowed; otherwise it is empty.
            bagTrigger.disabledHoverTip = bagCan != null && bagHidden ? "Gallone ist verstaut" : string.Empty;

            if (bagCan == null) return;
            // When anyone holds or pockets the can, it is unparented and the bag forgets it.
            if (bagCan.isHeld || bagCan.isPocketed) { bagCan.transform.SetParent(null, true); bagCan = null; bagHidden = false; return; }
            // The can is marked as landed, and its fall targets are set to where it now sits in
            // the bag.
            bagCan.fallTime = 1f; bagCan.hasHitGround = true;
            if (bagCan.transform.parent != gallonBag) bagCan.transform.SetParent(gallonBag, true);
            // verstaut: tiefer in der Tasche, sonst obenauf
            bagCan.transform.position = gallonBag.position + transform.up * (bagHidden ? -0.10f : 0.18f) * transform.lossyScale.y;
            bagCan.transform.rotation = transform.rotation;
            bagCan.targetFloorPosition = bagCan.transform.localPosition;
            bagCan.startFallingPosition = bagCan.transform.localPosition;
            // Wrecked bikes reveal the can with send false, so no network message is sent from
            // here.
            if (wrecked) SetBag(bagCan, false, false);   // Kanister wird nach dem Totalschaden wieder sichtbar
        }

        // die Gallone in der Tasche – ohne Item-Regeln (keine Scanlinie, kein Nehmen)
        internal void SetBag(GrabbableObject can, bool stored, bool send)
        {
            if (can == null) return;
            bagCan = can; bagHidden = stored;
            // Failures while toggling the meshes are ignored, so grabbability and the scan node
            // below are still set.
            try { can.EnableItemMeshes(!stored); } catch {}
            can.grabbable = !stored; can.grabbableToEnemies = !stored;
            // Inactive children are included, so a scan node hidden earlier can be found and
            // switched back on.
            ScanNodeProperties scan = can.GetComponentInChildren<ScanNodeProperties>(true);
            if (scan != null) scan.gameObject.SetActive(!stored);
            if (send) HogNet.SendBag(netId, can, stored);
            // Fill level as a rounded percent: a content of 0.734 shows 73 %.
            if (stored) HogController.Tip("Seitentasche", "Gallone verstaut (" + Mathf.RoundToInt(HogFuelItem.Content(can) * 100f) + " %).");
        }

        // Warnton – ein Mal erzeugt
        internal static AudioClip Beep()
        {
            if (beepClip != null) return beepClip;
            // 0.32 s at 44.1 kHz is 14112 samples.
            int n = (int)(44100 * 0.32f);
            float[] data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float f0 = 392f;      // G4 mit ungeraden Obertönen und Quinte
                // Partials at 392, 1176 and 1960 Hz with weights 1, 1/3 and 1/6, plus 588 Hz at
                // 0.35.
                float wave = Mathf.Sin(2f * Mathf.PI * f0 * t) + Mathf.Sin(2f * 3f * Mathf.PI * f0 * t) / 3f
                           + Mathf.Sin(2f * 5f * Mathf.PI * f0 * t) / 6f + 0.35f * Mathf.Sin(2f * 1.5f * Mathf.PI * f0 * t);
                // The envelope has an 8 ms rise and a 70 ms fall starting at 0.25 s.
                float env = Mathf.Min(1f, t / 0.008f) * Mathf.Clamp01((0.32f - t) / 0.07f);   // kein Klicken an den Kanten
                // The peak sum is at most 1 + 1/3 + 1/6 + 0.35 = 1.85, so 0.42 keeps samples under
                // 0.78.
                data[i] = wave * env * 0.42f;
            }
            beepClip = AudioClip.Create("HogWarnton", n, 1, 44100, false);
            beepClip.SetData(data, 0);
            return beepClip;
        }

        // ---- Knall-Sound (ein Mal suchen): der Detonationsklang der Landmine aus den Levels,
        // sonst aus irgendeiner geladenen Landmine. Klappt beides nicht: synthetischer Bass + Rauschen.
        static AudioClip Boom()
        {
            if (!boomLooked)
            {
                // The search is marked done before it runs, so it happens only once even if
                // nothing is found. The synthesized fallback is then cached in boomClip as well.
                boomLooked = true;
                try
                {
                    StartOfRound sor = StartOfRound.Instance;
                    if (sor != null && sor.levels != null)
                    {
                        // The first landmine prefab with a detonation clip across all levels wins;
                        // the outer break stops the level loop.
                        foreach (SelectableLevel lv in sor.levels)
                        {
                            if (lv == null || lv.spawnableMapObjects == null) continue;
                            foreach (SpawnableMapObject so in lv.spawnableMapObjects)
                            {
                                Landmine mine = so?.prefabToSpawn != null ? so.prefabToSpawn.GetComponentInChildren<Landmine>(true) : null;
                                if (mine != null && mine.mineDetonate != null) { boomClip = mine.mineDetonate; break; }
                            }
                            if (boomClip != null) break;
                        }
                    }
                    // FindObjectsOfTypeAll also returns loaded but inactive objects and assets,
                    // not just scene instances.
                    if (boomClip == null)
                        foreach (Landmine m in Resources.FindObjectsOfTypeAll<Landmine>())
                            if (m.mineDetonate != null) { boomClip = m.mineDetonate; break; }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Knall-Sound: " + ex.Message); }
                Plugin.Log.LogInfo("[Boost] Knall-Sound: " + (boomClip != null ? boomClip.name : "eigener"));
            }
            if (boomClip != null) return boomClip;
            // The fallback is 1.6 s long.
            int n = (int)(44100 * 1.6f);
            float[] data = new float[n];
            var rnd = new System.Random(7);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                // One-pole low-pass on noise. Its coefficient slides from 0.5 to 0.04 over the
                // first 0.6 s.
                lp += (noise - lp) * Mathf.Lerp(0.5f, 0.04f, Mathf.Clamp01(t / 0.6f));     // Rauschen wird dunkler
                // The bass pitch falls from 90 to 38 Hz over 0.4 seconds.
                float fr = Mathf.Lerp(90f, 38f, Mathf.Clamp01(t / 0.4f));
                // The bass decays by exp(-5 t), to about 5% after 0.6 s.
                float boom = Mathf.Sin(2f * Mathf.PI * fr * t) * Mathf.Exp(-t * 5f);
                // A 3 ms fade-in avoids a click at the very start.
                data[i] = (lp * 1.6f * Mathf.Exp(-t * 2.6f) + boom * 0.9f) * Mathf.Min(1f, t / 0.003f);
            }
            boomClip = AudioClip.Create("HogKnall", n, 1, 44100, false);
            boomClip.SetData(data, 0);
            return boomClip;
        }

        // ---- Drehzahlanzeige --------------------------------------------------------------
        void SetNeedle(float deg)         // drehen relativ zur Ruhelage
        {
            // The turn is applied on top of the model pose, so 0 degrees is the mesh's own needle
            // pose and needleSign fixes the direction.
            needle.localRotation = Quaternion.AngleAxis(needleSign * deg, needleAxis) * needleBase;
        }

        // Nadel folgt der Drehzahl: kurze Trägheit, leichtes Zittern (nur bei laufendem Motor).
        // Beim Boost schnellt sie über die Skala hinaus – je heißer der Motor, desto weiter.
        void UpdateGauge(bool running, float speed01)
        {
            // Null here means SetupGauge found no usable gauge.
            if (needle == null) return;
            float target = 0f;
            if (running)
            {
                float s = Mathf.Clamp01(speed01);
                // Speed shaping: s squared times 0.4, plus 0.6 s. The result is clamped to
                // 0..1 further down.
                s = s * s * 0.4f + s * 0.6f;
                // Idle sits at 0.07 of the scale, and the remaining 0.93 follows speed.
                target = 0.07f + 0.93f * s;
                // Two sines add a small jitter of at most 0.01.
                target += Mathf.Sin(Time.time * 37f) * 0.006f + Mathf.Sin(Time.time * 23f) * 0.004f;
            }
            // With the engine off, target is 0 unless kickNeedle holds the needle up.
            if (!running) target = Mathf.Max(target, kickNeedle);
            // For example, 0.07 maps to -94.6 degrees.
            float deg = Mathf.Lerp(-110f, 110f, Mathf.Clamp01(target));
            if (running && boostVis > 0.01f)
            {
                float b = Mathf.SmoothStep(0f, 1f, boostVis);
                float heat = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(boostHeat));     // wie heiss der Motor ist
                // The overshoot runs from 20 degrees cold to 70 degrees hot. The wobble of up to
                // ±5 degrees shrinks to 40% when hot, so full boost on a hot engine gives about
                // 180 ± 2 degrees.
                float shake = Mathf.Lerp(20f, 70f, heat)                             // und wie weit sie ausschlägt
                            + (Mathf.Sin(Time.time * 29f) * 3f + Mathf.Sin(Time.time * 17f) * 2f) * (1f - 0.6f * heat);
                deg = Mathf.Lerp(deg, 110f + shake, b);
            }
            float rate = (running || kickNeedle > 0f) ? 9f : 4f;
            // The approach is exponential and independent of frame rate. At rate 9 and 60 fps,
            // each frame closes about 14% of the gap; at rate 4 the needle falls more slowly.
            needleNow = Mathf.Lerp(needleNow, deg, 1f - Mathf.Exp(-rate * Time.deltaTime));
            SetNeedle(needleNow);
        }

        // ---- Animierte Teile: Räder drehen sich, Rauch kommt aus den Auspuffspitzen --------
        void SetupAnimationParts()
        {
            // Every part is optional; later code skips any that are null.
            wheelF = FindDeep(transform, "WheelFront");
            wheelR = FindDeep(transform, "WheelRear");
            wheelSide = FindDeep(transform, "WheelSide");
            // Each axle is the bike's right axis expressed in that wheel's local space, because
            // AnimateParts rotates in Space.Self.
            if (wheelSide != null) axleS = wheelSide.InverseTransformDirection(transform.right).normalized;
            sidecarSeat = FindDeep(transform, "SidecarSeat");
            engineBay = FindDeep(transform, "EngineBay");
            gallonBag = FindDeep(transform, "GallonBag");
            steering = FindDeep(transform, "Steering");
            exhaust1 = FindDeep(transform, "ExhaustTip1");
            exhaust2 = FindDeep(transform, "ExhaustTip2");
            handleL = FindDeep(transform, "HandleL");
            handleR = FindDeep(transform, "HandleR");
            if (wheelF != null)                 // Rollachsen relativ zum Chassis merken (für korrekte Reifenabrollung)
                axleF = wheelF.InverseTransformDirection(transform.right).normalized;
            if (wheelR != null)
                axleR = wheelR.InverseTransformDirection(transform.right).normalized;
            if (steering != null)               // Lenkung dreht um die Hochachse des Chassis
            {
                // The rest rotation and the bike's up axis are stored in steering space, and
                // AnimateParts multiplies a turn about that axis onto the rest rotation.
                steeringBaseRot = steering.localRotation;
                steerAxis = steering.InverseTransformDirection(transform.up).normalized;
            }
            Renderer rr = wheelR != null ? wheelR.GetComponent<Renderer>() : null;
            if (rr != null)                     // Reifenradius merken
                wheelRadius = Mathf.Max(0.05f, rr.bounds.size.y * 0.5f);
            if (wheelF == null)
                Plugin.Log.LogWarning("Modell ohne einzelne Raeder – Raeder drehen sich nicht (altes AssetBundle?).");
            // Smoke is created only if LookUpCruiser found an exhaust template.
            LookUpCruiser();                    // den Auspuffrauch des Cruisers borgen
            if (exhaustTemplate != null)
            {
                smoke1 = MakeSmoke(exhaust1);
                smoke2 = MakeSmoke(exhaust2);
                MakeTireSmoke();
            }
        }

        // Einmal: Rauch, Reifen- und Aufprallklänge und den Fahrersitz des Cruiser-Prefabs suchen
        internal static void LookUpCruiser()
        {
            if (lookedUpCruiser) return;
            // The flag is set before searching, so a failed search is never retried.
            lookedUpCruiser = true;
            Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (term == null || term.buyableVehicles == null) return;
            foreach (BuyableVehicle bv in term.buyableVehicles)
            {
                if (bv == null || bv.vehiclePrefab == null) continue;
                // The search includes inactive children of the prefab.
                VehicleController vc = bv.vehiclePrefab.GetComponentInChildren<VehicleController>(true);
                if (vc == null) continue;
                exhaustTemplate = vc.carExhaustParticle;
                if (vc.skiddingAudio != null) skidClip = vc.skiddingAudio.clip;
                if (vc.maxCollisions != null && vc.maxCollisions.Length > 0) bangClips = vc.maxCollisions;
                if (vc.collisionAudio1 != null) bangGroup = vc.collisionAudio1.outputAudioMixerGroup;
                if (vc.driverSeatTrigger != null)                        // Sitz-Animation und Blickgrenzen
                { seatAnim = vc.driverSeatTrigger.animationString; seatTemplate = vc.driverSeatTrigger; }
                Plugin.Log.LogInfo(string.Format("Cruiser gefunden: Rauch={0}, Sitz-Animation='{1}'",
                    exhaustTemplate != null, seatAnim));
                // Only the first vehicle with a controller is used.
                break;
            }
        }

        // Hellgrauer Reifenqualm am Hinterrad
        void MakeTireSmoke()
        {
            if (wheelR == null || exhaustTemplate == null) return;
            try
            {
                // The smoke is parented to the bike root rather than the wheel, so it does not
                // spin with the tire.
                GameObject sm = Instantiate(exhaustTemplate.gameObject, transform);
                sm.name = "ReifenQualm";
                float scaleY = Mathf.Max(0.01f, transform.lossyScale.y);    // lokal: unterhalb der Hinterradmitte
                // Bike-local position of the rear hub, lowered by 0.8 radius and moved 0.1 back.
                // The radius is divided by the bike's vertical scale because local units are
                // scaled.
                sm.transform.localPosition = transform.InverseTransformPoint(wheelR.position)
                    - Vector3.up * (wheelRadius * 0.8f / scaleY) - Vector3.forward * 0.1f;
                sm.transform.rotation = Quaternion.LookRotation(-transform.forward + Vector3.up * 0.6f, Vector3.up);
                sm.transform.localScale = Vector3.one * 0.9f;
                ParticleSystem ps = sm.GetComponent<ParticleSystem>();
                // If the copied root has no ParticleSystem, the copy is destroyed.
                if (ps == null) { Destroy(sm); return; }
                foreach (ParticleSystem p in sm.GetComponentsInChildren<ParticleSystem>())   // bleibt in der Welt zurück
                {
                    ParticleSystem.MainModule m = p.main;
                    m.simulationSpace = ParticleSystemSimulationSpace.World;
                    m.playOnAwake = false;                              // weder im Stillstand qualmen noch beim Laden!
                    m.startSizeMultiplier *= 2f;
                    m.startLifetimeMultiplier *= 1.4f;
                    Color c = m.startColor.color;
                    // The smoke is light grey but keeps the template's alpha.
                    m.startColor = new Color(0.88f, 0.88f, 0.86f, c.a);
                }
                ParticleSystem.EmissionModule em0 = ps.emission;
                em0.rateOverTimeMultiplier = 0f;
                // Starting at rate 0 means TireSmoke only has to change the rate.
                ps.Play(true);                     // mit Rate 0 starten – die Rate setzt TireSmoke
                tireSmoke = ps;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Reifenqualm: " + ex.Message); }
        }

        // Reifenqualm: Rate nach Faktor k
        void TireSmoke(float k)
        {
            if (tireSmoke == null) return;
            ParticleSystem.EmissionModule em = tireSmoke.emission;
            // For example, a base of 10 and k 0.5 gives 20 particles per second; k 0 stops the
            // smoke.
            em.rateOverTimeMultiplier = smokeBaseRate * 4f * k;
        }

        // den Auspuffrauch des Cruisers an einer Auspuffspitze, nach hinten gerichtet
        ParticleSystem MakeSmoke(Transform tip)
        {
            if (tip == null || exhaustTemplate == null) return null;
            // Parenting to the tip keeps the emitter at the exhaust as the bike moves.
            GameObject sm = Instantiate(exhaustTemplate.gameObject, tip);
            sm.transform.localPosition = Vector3.zero;
            sm.transform.rotation = Quaternion.LookRotation(-transform.forward + Vector3.up * 0.15f, Vector3.up);
            sm.transform.localScale = Vector3.one * 0.6f;
            ParticleSystem ps = sm.GetComponent<ParticleSystem>();
            if (ps == null) return null;
            ParticleSystem.MainModule m = ps.main;
            m.simulationSpace = ParticleSystemSimulationSpace.World;     // Rauch bleibt hinter dem Motorrad zurück
            m.playOnAwake = false;                                       // weder im Stillstand qualmen noch beim Laden!
            // The base rate comes from the template, at least 4. Both tips write the same value,
            // and the tire smoke and AnimateParts scale from it.
            smokeBaseRate = Mathf.Max(4f, ps.emission.rateOverTimeMultiplier);
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);   // ausgeschaltet bis der Motor läuft
            return ps;
        }

        // Räder drehen, Lenker schwenken, Rauchrate nach Gas
        void AnimateParts(float spd, bool gas)
        {
            // Roll angle is distance over radius. At 10 units/s with radius 0.35, that is about
            // 1637 degrees per second, or 27 degrees per frame at 60 fps. Both wheels use the rear
            // radius.
            float deg = spd / wheelRadius * Mathf.Rad2Deg * Time.deltaTime;   // Bogenmaß → Grad, dann Tick-Zeit
            if (wheelR != null) wheelR.Rotate(axleR, deg, Space.Self);
            if (wheelF != null) wheelF.Rotate(axleF, deg, Space.Self);
            if (steering != null)                       // Ruhelage plus Lenkeinschlag
                steering.localRotation = steeringBaseRot * Quaternion.AngleAxis(steerNow * 18f, steerAxis);
            // Rauchrate: beim Scout stärker, mit Gas mehr als im Leerlauf
            float rate = smokeBaseRate * (scout ? (gas ? 2.5f : 0.8f) : (gas ? 1.2f : 0.45f));
            if (wheelSide != null) wheelSide.Rotate(axleS, deg, Space.Self);   // das Seitenrad rollt mit
            if (smoke1 != null) { ParticleSystem.EmissionModule e = smoke1.emission; e.rateOverTimeMultiplier = rate; }
            if (smoke2 != null) { ParticleSystem.EmissionModule e = smoke2.emission; e.rateOverTimeMultiplier = rate; }
        }

        // Sitz-Pose: die Animation des Cruiser-Fahrersitzes am Spieler auslösen
        void StartSeatPose(PlayerControllerB p)
        {
            // With no borrowed seat animation or no animator, the pose is skipped.
            if (string.IsNullOrEmpty(seatAnim) || p.playerBodyAnimator == null) return;
            // A leftover stop trigger is cleared so it cannot cancel the seat trigger set next.
            p.playerBodyAnimator.ResetTrigger("SA_stopAnimation");
            p.playerBodyAnimator.SetTrigger(seatAnim);
            p.inVehicleAnimation = true;
            // Failures here are ignored; the animation trigger is already set.
            try { p.UpdateSpecialAnimationValue(true, (short)p.transform.eulerAngles.y, 0f, false); }
            catch {}
        }

        // Blickgrenzen wie am Cruiser-Fahrersitz setzen und beim Aussteigen wiederherstellen
        void ClampLook(PlayerControllerB p, bool on)
        {
            if (on)
            {
                // Turning off restores the values saved by the last on call, so on must come
                // before off.
                oldClamp = p.clampLooking; oldMinV = p.minVerticalClamp;
                oldMaxV = p.maxVerticalClamp; oldH = p.horizontalClamp;
                p.clampLooking = true;
                // The seat template's limits are used only if that seat clamps looking; otherwise
                // the fixed 25, -60 and 70 apply.
                p.minVerticalClamp = seatTemplate != null && seatTemplate.clampLooking ? seatTemplate.minVerticalClamp : 25f;
                p.maxVerticalClamp = seatTemplate != null && seatTemplate.clampLooking ? seatTemplate.maxVerticalClamp : -60f;
                p.horizontalClamp = seatTemplate != null && seatTemplate.clampLooking ? seatTemplate.horizontalClamp : 70f;
            }
            else
            {
                p.clampLooking = oldClamp; p.minVerticalClamp = oldMinV;
                p.maxVerticalClamp = oldMaxV; p.horizontalClamp = oldH;
            }
        }
    }
}
