/*
 * Adds the motorcycle's visual, audio and docking behaviour. SetupBoost, SetupGlow, SetupSkid,
 * SetupKick and SetupSeatTrigger build child objects, materials, lights, audio sources and the
 * seat trigger once. Per-frame methods then drive them from shared state such as boostVis,
 * engineOn, revRpm, wreckT and failT. Vibrate writes an absolute model pose, and ApplyWheelie
 * tilts whatever pose is current. ShipCarry, AttachTo, Detach, StartPull and StepPull move the
 * bike between free physics and being parented to the ship, and StepPull animates the magnetic
 * pull and rebound.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ZaldaFen.CompanyHog;

public partial class HogBike : MonoBehaviour, IHittable
{
    /// <summary>
    /// Builds the boost flames: for each exhaust, one hidden child holding two capsules (outer,
    /// then core) and an optional point light. flames always gets two entries per exhaust, in that
    /// order. flameMats gets the same two entries only when a taillight material exists, so the two
    /// lists are parallel only in that case.
    /// </summary>
    private void SetupBoost()
    {
        if (wheelR != null)
        {
            // Dividing the world wheel radius by the Y scale gives a local offset, so the pivot
            // sits at the rear tyre's contact point rather than at its centre; the 0.01 floor
            // keeps a zero scale from dividing by zero.
            float scaleY = Mathf.Max(0.01f, transform.lossyScale.y);
            wheeliePivot = transform.InverseTransformPoint(wheelR.position) - Vector3.up * (wheelRadius / scaleY);
            hasPivot = true;
        }
        Material tailMat = null;
        // Takes the first material whose name starts with Taillight, searching inactive renderers
        // too; the flames copy it so they use the same shader.
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            Material[] sharedMaterials = renderer.sharedMaterials;
            foreach (Material mat in sharedMaterials)
            {
                if (mat != null && mat.name.StartsWith("Taillight"))
                {
                    tailMat = mat;
                    break;
                }
            }
            // Stops the outer loop once a material is found, because the inner break only leaves
            // one renderer's material list.
            if (tailMat != null)
            {
                break;
            }
        }
        Transform[] exhausts = new Transform[2] { exhaust1, exhaust2 };
        foreach (Transform exhaust in exhausts)
        {
            if (exhaust == null)
            {
                continue;
            }
            GameObject fireObject = new GameObject("BoostFeuer");
            Transform fire = fireObject.transform;
            fire.SetParent(exhaust, false);
            // The inverse of the exhaust's X scale cancels its scale, so flame sizes set later are
            // in roughly unscaled units; this assumes the exhaust is scaled uniformly.
            float exhaustScale = Mathf.Max(0.0001f, exhaust.lossyScale.x);
            fire.localScale = Vector3.one / exhaustScale;
            // Points the capsule's up axis backwards and tilted slightly up, so the flame extends
            // along local up out of the pipe.
            fire.rotation = Quaternion.FromToRotation(Vector3.up, (-transform.forward + transform.up * 0.12f).normalized);
            for (int j = 0; j < 2; j++)
            {
                GameObject flame = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                // DestroyImmediate removes the collider at once, so the flames never collide, even
                // in the frame they are created.
                Object.DestroyImmediate(flame.GetComponent<Collider>());
                flame.name = ((j == 0) ? "Flamme" : "FlammeKern");
                flame.transform.SetParent(fire, false);
                MeshRenderer meshRenderer = flame.GetComponent<MeshRenderer>();
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
                if (tailMat != null)
                {
                    Material flameMat = new Material(tailMat);
                    Color flameColor = ((j == 0) ? new Color(1f, 0.35f, 0.05f) : new Color(1f, 0.85f, 0.4f));
                    flameMat.SetColor("_BaseColor", flameColor);
                    flameMat.SetColor("_Color", flameColor);
                    flameMats.Add(flameMat);
                    meshRenderer.sharedMaterial = flameMat;
                }
                flames.Add(flame.transform);
            }
            // A failure while adding the HD light is only logged, so the flames still work without
            // a light. In that case flameLights has fewer entries than there are exhausts.
            try
            {
                GameObject lightObject = new GameObject("FeuerLicht");
                lightObject.transform.SetParent(fire, false);
                lightObject.transform.localPosition = Vector3.up * 0.15f;
                HDAdditionalLightData lightData = GameObjectExtension.AddHDLight(lightObject, HDLightTypeAndShape.Point);
                Light fireLight = lightObject.GetComponent<Light>();
                fireLight.color = new Color(1f, 0.45f, 0.1f);
                fireLight.range = 4f;
                fireLight.shadows = LightShadows.None;
                // The light starts dark; UpdateFire sets its brightness every frame while the fire
                // is visible.
                lightData.SetIntensity(0f, LightUnit.Lumen);
                flameLights.Add(lightData);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Feuerlicht: " + ex.Message);
            }
            // Hidden until UpdateFire sees enough boost or a pop flash.
            fire.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Tilts the model back around wheeliePivot by up to WheelieDeg, eased by SmoothStep of
    /// boostVis. Above 0.6 boost it adds a sway of up to 1.5 degrees.
    /// </summary>
    private void ApplyWheelie()
    {
        if (!(model == null))
        {
            float target = Plugin.WheelieDeg.Value * Mathf.SmoothStep(0f, 1f, boostVis);
            if (boostVis > 0.6f)
            {
                target += Mathf.Sin(Time.time * 2.6f) * 1.5f * boostVis;
            }
            // Exponential smoothing that does not depend on frame rate: at 60 fps the factor is 1
            // - e^(-7/60) ≈ 0.11, so each frame closes about 11% of the gap to the target.
            wheelieNow = Mathf.Lerp(wheelieNow, target, 1f - Mathf.Exp(-7f * Time.deltaTime));
            if (!(wheelieNow < 0.01f) && hasPivot)
            {
                // The rotation is applied to the model's current pose, not to a stored base pose.
                // It therefore needs the pose rewritten each frame (Vibrate does this) before it
                // runs; otherwise the tilt would build up frame after frame.
                Quaternion wheelieQ = WheelieQ;
                model.localPosition = wheeliePivot + wheelieQ * (model.localPosition - wheeliePivot);
                model.localRotation = wheelieQ * model.localRotation;
            }
        }
    }

    /// <summary>
    /// Animates the flames from the larger of boostVis and popFlash, and only while the engine
    /// runs. Flames are read in pairs: flames[i] is the outer capsule and flames[i+1] the core, and
    /// their shared parent is the fire object that gets shown or hidden.
    /// </summary>
    private void UpdateFire()
    {
        float intensity = Mathf.Max(boostVis, popFlash);
        bool visible = intensity > 0.05f && engineOn;
        // Moves the Perlin sample point forward in time. A different Y for each exhaust (i * 3.1)
        // keeps the two flames from flickering in step.
        fireNoise += Time.deltaTime * 23f;
        int lightIndex = 0;
        for (int i = 0; i < flames.Count; i += 2)
        {
            Transform parent = flames[i].parent;
            if (parent.gameObject.activeSelf != visible)
            {
                parent.gameObject.SetActive(visible);
            }
            if (!visible)
            {
                continue;
            }
            float noise = Mathf.PerlinNoise(fireNoise, i * 3.1f);
            // A second, slower noise channel makes the flame 35% longer whenever its value is
            // above 0.62.
            float burst = ((!(Mathf.PerlinNoise(fireNoise * 0.5f + 7f, i) > 0.62f)) ? 1f : 1.35f);
            // Example: noise 0.5, no burst, intensity 1 and BoostFire 1 give (0.22 + 0.14) * 1.3 ≈
            // 0.47 for the flame length.
            float length = (0.22f + 0.28f * noise) * burst * intensity * Plugin.BoostFire.Value * 1.3f;
            float width = (0.07f + 0.03f * noise) * Plugin.BoostFire.Value * 1.2f;
            for (int j = 0; j < 2; j++)
            {
                Transform flame = flames[i + j];
                float partScale = ((j == 0) ? 1f : 0.55f);
                flame.localScale = new Vector3(width * partScale, length * 0.5f * partScale, width * partScale);
                // A Unity capsule is 2 units tall, so a Y scale of half the length makes it
                // exactly length long. Moving it up by half that puts its base at the exhaust
                // opening.
                flame.localPosition = Vector3.up * (length * 0.5f * partScale);
            }
            float glow = (6f + 10f * noise) * burst * intensity;
            // Since i is even, this is the same as checking that i+1 < flameMats.Count. It skips
            // colouring when no taillight material was found and the flames have no materials.
            if ((i / 2) * 2 + 1 < flameMats.Count)
            {
                Material outer = flameMats[i];
                Material core = flameMats[i + 1];
                // Sets both the HDRP emissive property and the built-in emission property, so
                // whichever one the copied shader reads gets the glow.
                outer.SetColor("_EmissiveColor", new Color(1f, 0.32f, 0.04f) * glow);
                outer.SetColor("_EmissionColor", new Color(1f, 0.32f, 0.04f) * glow);
                core.SetColor("_EmissiveColor", new Color(1f, 0.8f, 0.35f) * glow * 1.6f);
                core.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.35f) * glow * 1.6f);
            }
            if (lightIndex < flameLights.Count && flameLights[lightIndex] != null)
            {
                // Light brightness runs from 150 to 400 lumen, scaled by burst and intensity.
                // lightIndex counts exhausts that have flames, which is why it runs separately
                // from i.
                flameLights[lightIndex].SetIntensity((150f + 250f * noise) * burst * intensity, LightUnit.Lumen);
            }
            lightIndex++;
        }
    }

    /// <summary>
    /// Rebuilds the model pose every frame from modelBasePos and modelBaseRot in one of three
    /// modes: the wreck fall, the engine off (lean plus a failed-kick hop), or engine vibration.
    /// The pipes are reset or shaken to match.
    /// </summary>
    private void Vibrate(float speed01, float leanDeg)
    {
        if (model == null)
        {
            return;
        }
        if (wrecked && hasPivot)
        {
            float t = wreckT;
            // Nothing happens until wreckT reaches 0.15; the fall then takes 0.75 more. Example:
            // at t = 0.525, fall = 0.5 and the angle is 78 * 0.25 = 19.5°; at t = 0.9 it reaches
            // the full 78°.
            float fall = Mathf.Clamp01((t - 0.15f) / 0.75f);
            float angle = 78f * fall * fall;
            if (t > 0.9f)
            {
                // After landing, subtracts a rebound of up to 7° that fades out, so the bike
                // bounces on its side.
                angle -= Mathf.Abs(Mathf.Sin((t - 0.9f) * 16f)) * Mathf.Exp(-(t - 0.9f) * 6f) * 7f;
            }
            // The hinge is 0.34 to the side given by wreckSide, at ground height, so the bike tips
            // over one footprint edge instead of spinning around its centre.
            Vector3 hinge = new Vector3(wreckSide * 0.34f, wheeliePivot.y, modelBasePos.z);
            Quaternion tilt = Quaternion.AngleAxis(-wreckSide * angle, Vector3.forward);
            model.localPosition = hinge + tilt * (modelBasePos - hinge);
            model.localRotation = tilt * modelBaseRot;
            if (pipes != null)
            {
                pipes.localPosition = pipesPos;
                pipes.localRotation = pipesRot;
            }
            return;
        }
        if (!engineOn)
        {
            Vector3 pos = modelBasePos;
            Quaternion rot = Quaternion.AngleAxis(leanDeg, Vector3.forward);
            // A failed kick start adds a short shudder. decay ramps up over the first 0.04 s and
            // then falls as e^(-5t): at ft = 0.5 it is about 0.08, so the shudder has almost died
            // out.
            if (failT >= 0f)
            {
                float ft = failT;
                float decay = Mathf.Exp(-ft * 5f) * Mathf.Clamp01(ft / 0.04f);
                float scaleY = Mathf.Max(0.01f, transform.localScale.y);
                float hop = (Mathf.Abs(Mathf.Sin(ft * 38f)) * 0.025f + 0.012f) * decay;
                pos += Vector3.up * (hop / scaleY);
                rot = Quaternion.Euler(Mathf.Sin(ft * 47f) * 2.2f * decay, Mathf.Sin(ft * 31f) * 0.8f * decay, Mathf.Sin(ft * 53f) * 1.8f * decay) * rot;
            }
            model.localPosition = pos;
            model.localRotation = rot * modelBaseRot;
            if (pipes != null)
            {
                pipes.localPosition = pipesPos;
                pipes.localRotation = pipesRot;
            }
        }
        else
        {
            // The phase speed sets the vibration frequency, from 22 Hz at idle to 48 Hz at full
            // speed.
            vibT += Time.deltaTime * Mathf.Lerp(22f, 48f, speed01);
            float shake = 0f;
            if (startShake >= 0f)
            {
                startShake += Time.deltaTime;
                // The start shake decays as e^(-4t) and is switched off with -1 after 1.2 s, when
                // only about 1% of it is left.
                shake = Mathf.Exp(-startShake * 4f) * 1f;
                if (startShake > 1.2f)
                {
                    startShake = -1f;
                }
            }
            float scaleY = transform.localScale.y;
            float speedCurve = Mathf.Pow(Mathf.Clamp01(speed01), 1.5f);
            shake += roughJolt;
            // The amplitude is multiplied by scaleY here and divided by it again when the position
            // is written, so the local bob size does not depend on the bike's Y scale.
            float amplitude = (Mathf.Lerp(0.0011f, 0.0062f, speedCurve) + shake * 0.012f) * scaleY;
            float bob = (Mathf.Sin(vibT * 6.283f) * 0.7f + Mathf.Sin(vibT * 6.283f * 2.37f) * 0.3f) * amplitude;
            float roll = Mathf.Sin(vibT * 6.283f * 1.61f) * (Mathf.Lerp(0.07f, 0.38f, speedCurve) + shake * 2.2f);
            float pitch = Mathf.Sin(vibT * 6.283f * 1.23f) * shake * 1.6f;
            model.localRotation = Quaternion.Euler(pitch, 0f, leanDeg + roll) * modelBaseRot;
            model.localPosition = modelBasePos + Vector3.up * (bob / Mathf.Max(0.01f, scaleY));
            if (pipes != null)
            {
                float pipeShake = Mathf.Lerp(1f, 1.4f, speedCurve) + shake;
                pipes.localPosition = pipesPos + new Vector3(Mathf.Sin(vibT * 6.283f * 1.9f), Mathf.Sin(vibT * 6.283f * 2.7f + 1f), 0f) * (0.012f * pipeShake / Mathf.Max(0.01f, scaleY));
                pipes.localRotation = Quaternion.Euler(Mathf.Sin(vibT * 6.283f * 2.3f) * 1.4f * pipeShake, Mathf.Sin(vibT * 6.283f * 1.7f) * 0.9f * pipeShake, Mathf.Sin(vibT * 6.283f * 3.1f) * 1.2f * pipeShake) * pipesRot;
            }
        }
    }

    /// <summary>
    /// Maps speed to a gauge position that starts at 0.07 when speed is 0. The input is clamped to
    /// 0..1, and the same curve shape is used for the engine pitch.
    /// </summary>
    private static float GaugeT(float speed01)
    {
        float t = Mathf.Clamp01(speed01);
        t = t * t * 0.4f + t * 0.6f;
        return 0.07f + 0.93f * t;
    }

    /// <summary>
    /// Blends the exhaust smoke from light grey to dark as the gauge moves from 0.6 to 0.72; with
    /// scout the dark end is nearly black. Every particle system under either smoke object, the
    /// root included, gets the new colour, and each keeps its own start alpha.
    /// </summary>
    private void SmokeColor(float speed01)
    {
        float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.72f, GaugeT(speed01)));
        Color smokeColor = Color.Lerp(new Color(0.86f, 0.86f, 0.84f, 1f), scout ? new Color(0.06f, 0.06f, 0.06f, 1f) : new Color(0.42f, 0.42f, 0.41f, 1f), t);
        ParticleSystem[] smokes = new ParticleSystem[2] { smoke1, smoke2 };
        foreach (ParticleSystem smoke in smokes)
        {
            if (!(smoke == null))
            {
                ParticleSystem[] systems = smoke.GetComponentsInChildren<ParticleSystem>();
                foreach (ParticleSystem system in systems)
                {
                    ParticleSystem.MainModule main = system.main;
                    Color color = main.startColor.color;
                    main.startColor = new Color(smokeColor.r, smokeColor.g, smokeColor.b, color.a);
                }
            }
        }
    }

    /// <summary>
    /// Turns normalised speed into engine pitch and volume, and crossfades the scream and rasp
    /// layers against it. Runs only while the engine is on.
    /// </summary>
    private void EngineSound(float speed01)
    {
        if (engineOn)
        {
            SmokeColor(speed01);
        }
        if (!(engine == null) && engineOn)
        {
            // Computes the same curve as GaugeT before the offset, so pitch and gauge move
            // together.
            float rpmCurve = speed01 * speed01 * 0.4f + speed01 * 0.6f;
            float limiter = 1f;
            if (revRpm > 0.98f)
            {
                // Near the top of the rev range the pitch drops to 95.5% for half of each cycle,
                // 11 times a second, which sounds like a rev limiter.
                limiter = ((!(Mathf.Repeat(Time.time * 11f, 1f) < 0.5f)) ? 1f : 0.955f);
            }
            // Revving from 0.7 to 1 raises the pitch by up to 8%.
            float overRev = 1f + 0.08f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1f, revRpm));
            float boost = Mathf.SmoothStep(0f, 1f, boostVis);
            bool scoutSound = scout && engine.clip == Plugin.ScoutIdle && Plugin.ScoutIdle != null;
            float topPitch = (scoutSound ? Plugin.ScoutTopPitch.Value : Plugin.TopPitch.Value);
            engine.pitch = Mathf.Lerp(Plugin.IdlePitch.Value, topPitch, rpmCurve) * limiter * overRev * (1f + 0.14f * boost);
            engine.pitch *= roughPitch;
            // lastRpm keeps the unboosted speed, because the next line raises speed01 to at least
            // 85% of the boost.
            lastRpm = speed01;
            speed01 = Mathf.Max(speed01, boost * 0.85f);
            float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 0.8f, speed01));
            // The cosine term fades the base engine out as t rises. At t = 1 it is cos(67.5°) ≈
            // 0.38, while the scream's sine term below reaches 1, so the sound shifts from the
            // engine to the scream layer.
            engine.volume = Mathf.Lerp(Plugin.EngineVolume.Value, Plugin.EngineVolumeTop.Value, speed01) * Mathf.Cos(t * Mathf.PI * 0.5f * 0.75f) * startFade;
            startFade = Mathf.MoveTowards(startFade, 1f, Time.deltaTime * 2.5f);
            // While fuelCut is positive the engine plays at only 20% volume.
            engine.volume *= roughVol * ((fuelCut > 0f) ? 0.2f : 1f);
            if (scream != null)
            {
                scream.volume = Mathf.Min(1f, Mathf.Sin(t * Mathf.PI * 0.5f) * Plugin.ScreamVolume.Value * startFade * (1f + 0.6f * boost)) * roughVol;
                scream.pitch = (scoutSound ? (engine.pitch * 0.55f) : (engine.pitch / 1.13f));
            }
            if (rasp != null)
            {
                // The rasp layer comes in between 0.45 and 1 of speed. It starts playing from
                // speed alone, before the boost value is mixed in.
                float raspLevel = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, speed01));
                if (raspLevel > 0.005f && !rasp.isPlaying)
                {
                    rasp.Play();
                }
                raspLevel = Mathf.Max(raspLevel, boost);
                rasp.volume = Mathf.Min(1f, raspLevel * Plugin.RaspVolume.Value * (1f + 0.5f * boost)) * roughVol;
                rasp.pitch = (scoutSound ? (engine.pitch * 0.36666667f) : (engine.pitch / 1.13f));
            }
        }
    }

    /// <summary>
    /// Moves revRpm toward 1 while the input is held with the engine on, and toward 0 otherwise. It
    /// rises at 0.98/s from 0 and 0.72/s near 1, so the last part is slower. It falls at 0.54/s
    /// from 0 and 1.08/s from 1, so a high rev drops quickly.
    /// </summary>
    private void UpdateRev(bool held)
    {
        if (held && engineOn)
        {
            revRpm = Mathf.Min(1f, revRpm + 0.85f * (1.15f - 0.3f * revRpm) * Time.deltaTime);
        }
        else
        {
            revRpm = Mathf.Max(0f, revRpm - 0.9f * (0.6f + 0.6f * revRpm) * Time.deltaTime);
        }
    }

    /// <summary>
    /// Copies the vehicle seat template into a plain local trigger for mounting. On any failure
    /// seatTrigger stays null, so the code that uses it must handle null.
    /// </summary>
    private void SetupSeatTrigger()
    {
        if (seatTemplate == null)
        {
            Plugin.Log.LogWarning("Kein Cruiser-Sitz gefunden – Aufsteigen bleibt auf Taste " + Plugin.MountKey.Value);
            return;
        }
        try
        {
            GameObject seatObject = Object.Instantiate<GameObject>(seatTemplate.gameObject, transform);
            seatObject.name = "HogSeatTrigger";
            Transform seatTransform = seatObject.transform;
            // Removes the template's children so the copy brings no child objects along. This
            // removal is delayed until the end of the frame.
            foreach (Transform child in seatTransform)
            {
                Object.Destroy(child.gameObject);
            }
            // Removes the template's colliders and NetworkObject components at once, so the
            // AddComponent and GetComponent calls below see the copy without them and it is not
            // treated as a network object.
            Collider[] colliders = seatObject.GetComponents<Collider>();
            foreach (Collider collider in colliders)
            {
                Object.DestroyImmediate(collider);
            }
            NetworkObject[] networkObjects = seatObject.GetComponents<NetworkObject>();
            foreach (NetworkObject networkObject in networkObjects)
            {
                Object.DestroyImmediate(networkObject);
            }
            Transform seatPoint = FindDeep(transform, "SeatPoint");
            // Without a SeatPoint in the model, the seat is placed at a fixed local offset above
            // the middle of the bike and toward the back.
            seatTransform.position = ((seatPoint != null) ? seatPoint.position : transform.TransformPoint(0f, 0.6f, -0.25f));
            seatTransform.rotation = transform.rotation;
            seatTransform.localScale = Vector3.one;
            BoxCollider box = seatObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.42f, 0.35f, 0.75f);
            box.center = new Vector3(0f, 0.05f, 0f);
            InteractTrigger trigger = seatObject.GetComponent<InteractTrigger>();
            // New event objects replace the events copied from the template, so no listener from
            // the template stays attached to this seat.
            trigger.onInteract = new InteractEvent();
            trigger.onInteractEarly = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            trigger.onCancelAnimation = new InteractEvent();
            trigger.onInteractEarlyOtherClients = new InteractEvent();
            trigger.holdingInteractEvent = new InteractEventFloat();
            trigger.hoverTip = "Aufsteigen : [E]";
            trigger.disabledHoverTip = string.Empty;
            // The player has to hold the key for 0.6 s, and the cooldown keeps a second
            // interaction from starting within 0.6 s.
            trigger.holdInteraction = true;
            trigger.timeToHold = 0.6f;
            trigger.timeToHoldSpeedMultiplier = 1f;
            trigger.interactable = true;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.specialCharacterAnimation = false;
            trigger.lockPlayerPosition = false;
            trigger.clampLooking = false;
            trigger.setVehicleAnimation = false;
            trigger.isLadder = false;
            trigger.triggerOnce = false;
            trigger.hidePlayerItem = false;
            trigger.animationString = string.Empty;
            trigger.stopAnimationManually = false;
            trigger.interactCooldown = true;
            trigger.cooldownTime = 0.6f;
            trigger.playerPositionNode = null;
            trigger.overridePlayerParent = null;
            trigger.onInteract.AddListener(delegate (PlayerControllerB pl)
            {
                SeatInteract(pl);
            });
            seatTrigger = trigger;
            Plugin.Log.LogInfo("Sitz-Feld erstellt (Ebene " + LayerMask.LayerToName(seatObject.layer) + ", Tag " + seatObject.tag + ")");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Sitz-Feld: " + ex);
            seatTrigger = null;
        }
    }

    /// <summary>
    /// Makes the gauge marks and needle glow, using GaugeGlow as the strength. Reading
    /// renderer.materials gives per-renderer copies, so the shared gauge materials are left
    /// unchanged. Names are checked on the shared list, whose indexes match the copies.
    /// </summary>
    private void SetupGlow()
    {
        Renderer[] renderers = GetComponentsInChildren<Renderer>();
        foreach (Renderer renderer in renderers)
        {
            Material[] sharedMaterials = renderer.sharedMaterials;
            bool hasGauge = false;
            for (int j = 0; j < sharedMaterials.Length; j++)
            {
                if (sharedMaterials[j] != null && (sharedMaterials[j].name.StartsWith("GaugeMarks") || sharedMaterials[j].name.StartsWith("GaugeNeedle")))
                {
                    hasGauge = true;
                }
            }
            if (!hasGauge)
            {
                continue;
            }
            Material[] materials = renderer.materials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (sharedMaterials[i] == null)
                {
                    continue;
                }
                Color glowColor;
                if (sharedMaterials[i].name.StartsWith("GaugeMarks"))
                {
                    glowColor = new Color(1f, 0.45f, 0.08f);
                }
                else
                {
                    if (!sharedMaterials[i].name.StartsWith("GaugeNeedle"))
                    {
                        continue;
                    }
                    glowColor = new Color(1f, 0.12f, 0.04f);
                }
                materials[i].SetColor("_EmissiveColor", glowColor * Plugin.GaugeGlow.Value);
                materials[i].SetColor("_EmissionColor", glowColor * Plugin.GaugeGlow.Value);
            }
        }
    }

    /// <summary>
    /// Adds a looping 3D source for tyre skid. Linear falloff runs from 2 to 28 units, and it uses
    /// the engine's mixer group if there is one.
    /// </summary>
    private void SetupSkid()
    {
        skidSrc = gameObject.AddComponent<AudioSource>();
        skidSrc.playOnAwake = false;
        skidSrc.loop = true;
        skidSrc.clip = skidClip;
        skidSrc.volume = 0f;
        skidSrc.spatialBlend = 1f;
        skidSrc.rolloffMode = AudioRolloffMode.Linear;
        skidSrc.minDistance = 2f;
        skidSrc.maxDistance = 28f;
        skidSrc.dopplerLevel = 0f;
        if (engine != null)
        {
            skidSrc.outputAudioMixerGroup = engine.outputAudioMixerGroup;
        }
    }

    /// <summary>
    /// Moves skidVol toward the target at 6 per second going up and 3 per second going down, so
    /// skids start fast and fade out slowly. Playback stops below 0.01, and pitch runs from 0.9 to
    /// 1.1 with volume.
    /// </summary>
    private void Skid(float target)
    {
        if (skidSrc == null || skidSrc.clip == null)
        {
            return;
        }
        skidVol = Mathf.MoveTowards(skidVol, target, Time.deltaTime * ((target > skidVol) ? 6f : 3f));
        if (skidVol > 0.01f)
        {
            if (!skidSrc.isPlaying)
            {
                skidSrc.Play();
            }
            skidSrc.volume = skidVol * 0.9f;
            skidSrc.pitch = 0.9f + 0.2f * skidVol;
        }
        else if (skidSrc.isPlaying)
        {
            skidSrc.Stop();
        }
    }

    /// <summary>
    /// Returns whether the bike is fixed to the ship, and returns true once it has been destroyed.
    /// In the ship phase the bike is attached when within CarryRange of the elevator and destroyed
    /// otherwise. After landing it is released, unless a magnet holds it or a pull is running.
    /// </summary>
    private bool ShipCarry()
    {
        StartOfRound instance = StartOfRound.Instance;
        if (instance == null || instance.elevatorTransform == null)
        {
            return attached;
        }
        Transform elevatorTransform = instance.elevatorTransform;
        if (!attached && instance.inShipPhase)
        {
            if (Vector3.Distance(transform.position, elevatorTransform.position) <= CarryRange)
            {
                AttachTo(elevatorTransform);
            }
            else
            {
                Plugin.Log.LogInfo("[Mitflug] Motorrad wurde auf dem Mond zurueckgelassen");
                Object.Destroy(gameObject);
                return true;
            }
        }
        if (attached && !magnetHeld && pullT < 0f && instance.shipHasLanded && !instance.shipIsLeaving && !instance.inShipPhase)
        {
            Detach(snapToGround: true);
        }
        return attached;
    }

    /// <summary>
    /// Forces the rider off and stops the bike, then stores the current interpolation setting so
    /// Detach can restore it. Parenting keeps the world pose. The seat is disabled so no one can
    /// mount while the bike is carried. A second call does nothing.
    /// </summary>
    internal void AttachTo(Transform ship)
    {
        if (!attached)
        {
            if (rider != null)
            {
                ForceDismount();
            }
            oldInterp = rb.interpolation;
            rb.isKinematic = true;
            rb.interpolation = RigidbodyInterpolation.None;
            transform.SetParent(ship, true);
            attached = true;
            speed = 0f;
            if (seatTrigger != null)
            {
                seatTrigger.interactable = false;
            }
        }
    }

    /// <summary>
    /// Unparents the bike with its world pose kept. It can snap to the ground 0.15 above the
    /// nearest hit of a ray cast from 1.5 above it down to 40; GroundBelow skips the bike's own
    /// colliders and players, so it does not land on itself or on a body. Carry, pull and parking state is then reset and the seat is
    /// enabled again.
    /// </summary>
    internal void Detach(bool snapToGround)
    {
        if (!attached)
        {
            return;
        }
        transform.SetParent(null, true);
        StartOfRound instance = StartOfRound.Instance;
        if (snapToGround && instance != null)
        {
            if (GroundBelow(transform.position + Vector3.up * 1.5f, 40f, out Vector3 ground))
            {
                transform.position = ground + Vector3.up * 0.15f;
            }
        }
        rb.isKinematic = false;
        rb.interpolation = oldInterp;
        attached = false;
        magnetHeld = false;
        pullT = -1f;
        yawInit = false;
        parkTimer = 0f;
        if (seatTrigger != null)
        {
            seatTrigger.interactable = true;
        }
    }

    /// <summary>
    /// Begins a magnetic pull: turns the engine off, attaches the bike, and records the start pose.
    /// Setting pullT to 0 is what makes StepPull animate.
    /// </summary>
    internal void StartPull(Transform ship)
    {
        if (engineOn)
        {
            SetEngine(on: false);
        }
        AttachTo(ship);
        magnetHeld = true;
        pullT = 0f;
        pullFrom = transform.position;
        pullRotFrom = transform.rotation;
    }

    /// <summary>
    /// Advances the pull and returns true when no pull is active or it has finished. The travel
    /// time is distance / 14, limited to 0.25–2 s: 7 units take 0.5 s, 1 unit is raised to 0.25 s,
    /// and 40 units are capped at 2 s. Raising progress to the power 2.6 makes the bike speed up
    /// into the dock.
    /// </summary>
    internal bool StepPull(Vector3 dockPos, Quaternion dockRot, Vector3 away, float dt)
    {
        if (pullT < 0f)
        {
            return true;
        }
        if (pullT < 1f)
        {
            float distance = Vector3.Distance(pullFrom, dockPos);
            float duration = Mathf.Clamp(distance / 14f, 0.25f, 2f);
            pullT = Mathf.Min(1f, pullT + dt / duration);
            float eased = Mathf.Pow(pullT, 2.6f);
            transform.position = Vector3.Lerp(pullFrom, dockPos, eased);
            transform.rotation = Quaternion.Slerp(pullRotFrom, dockRot, eased);
            if (pullT >= 1f)
            {
                bounceT = 0f;
                MagnetBang();
            }
            return false;
        }
        bounceT += dt;
        // After the bang the bike bounces away from the dock along away, with a damped sine. By
        // 0.5 s the envelope is e^(-5.5) ≈ 0.004, and then the pose snaps exactly to the dock.
        float bounce = Mathf.Exp(-bounceT * 11f) * Mathf.Sin(bounceT * 42f);
        transform.position = dockPos + away.normalized * (Mathf.Abs(bounce) * 0.06f);
        transform.rotation = dockRot * Quaternion.Euler(0f, 0f, bounce * 3f);
        if (bounceT > 0.5f)
        {
            transform.position = dockPos;
            transform.rotation = dockRot;
            pullT = -1f;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Plays a random clip from bangClips at a raised pitch when the bike reaches the dock. The
    /// audio source is created the first time it is needed. With no clips it does nothing.
    /// </summary>
    private void MagnetBang()
    {
        if (bangClips != null && bangClips.Length != 0)
        {
            if (bangSrc == null)
            {
                bangSrc = gameObject.AddComponent<AudioSource>();
                bangSrc.playOnAwake = false;
                bangSrc.spatialBlend = 1f;
                bangSrc.rolloffMode = AudioRolloffMode.Linear;
                bangSrc.minDistance = 4f;
                bangSrc.maxDistance = 45f;
                if (bangGroup != null)
                {
                    bangSrc.outputAudioMixerGroup = bangGroup;
                }
            }
            bangSrc.pitch = 1.15f;
            bangSrc.PlayOneShot(bangClips[Random.Range(0, bangClips.Length)], 1f);
        }
    }

    /// <summary>
    /// Switches the engine audio, headlight and smoke together. Turning on sets startFade to 0.3,
    /// which EngineSound raises to 1 in about 0.28 s. Turning off also sets revRpm to 0, so a
    /// restart begins without rev.
    /// </summary>
    private void SetEngine(bool on)
    {
        engineOn = on;
        if (on)
        {
            startFade = 0.3f;
            if (engine != null && !engine.isPlaying)
            {
                engine.Play();
            }
            if (scream != null && !scream.isPlaying)
            {
                scream.Play();
            }
            if (headlight != null)
            {
                headlight.SetActive(true);
            }
            if (smoke1 != null)
            {
                smoke1.Play();
            }
            if (smoke2 != null)
            {
                smoke2.Play();
            }
        }
        else
        {
            if (engine != null)
            {
                engine.Stop();
            }
            if (scream != null)
            {
                scream.Stop();
            }
            if (rasp != null)
            {
                rasp.Stop();
            }
            revRpm = 0f;
            if (headlight != null)
            {
                headlight.SetActive(false);
            }
            if (smoke1 != null)
            {
                smoke1.Stop();
            }
            if (smoke2 != null)
            {
                smoke2.Stop();
            }
        }
    }

    /// <summary>
    /// Finds the kick lever and pedal and works out the swing axis and direction, then adds a
    /// looping idle source. The source copies the engine source's 3D settings when the engine
    /// exists.
    /// </summary>
    private void SetupKick()
    {
        kickLever = FindDeep(transform, "KickLever");
        kickPedal = FindDeep(transform, "KickPedal");
        if (kickLever != null && kickLever.parent != null)
        {
            Vector3 right = transform.right;
            // The bike's right axis is expressed in the lever parent's space, so rotating the
            // lever's local rotation about it swings the lever in the bike's plane.
            kickAxis = kickLever.parent.InverseTransformDirection(right);
            kickBase = kickLever.localRotation;
            if (kickPedal != null)
            {
                Vector3 toPedal = kickPedal.position - kickLever.position;
                Vector3 rotated = Quaternion.AngleAxis(10f, right) * toPedal;
                // Rotates the pedal offset by a test 10° to learn which sign lowers the pedal.
                // kickSign is 1 when a positive angle moves it down and -1 otherwise.
                kickSign = ((rotated.y < toPedal.y) ? 1f : -1f);
            }
        }
        kickSrc = gameObject.AddComponent<AudioSource>();
        kickSrc.playOnAwake = false;
        kickSrc.loop = true;
        kickSrc.clip = (scout && Plugin.ScoutIdle != null) ? Plugin.ScoutIdle : Plugin.IdleClip;
        if (engine != null)
        {
            kickSrc.spatialBlend = engine.spatialBlend;
            kickSrc.minDistance = engine.minDistance;
            kickSrc.maxDistance = engine.maxDistance;
            kickSrc.rolloffMode = engine.rolloffMode;
        }
    }

    /// <summary>
    /// Resets the kick timer and its resolved flag and records the kicking player.
    /// </summary>
    private void StartKick(PlayerControllerB p)
    {
        kickT = 0f;
        kickResolved = false;
        kicker = p;
    }
}
