/*
 * Runs the scooter's fuel system, headlight glow and damage cracks. UpdateFuel drives the
 * per-frame fuel work. On its first call it finds the gauge needle, filler and cap and clones the
 * seat's interact trigger into a tank trigger. Each frame it burns fuel according to engine load,
 * moves the needle and advances any refuelling. Refuelling starts when the tank trigger is used
 * and is timed by refuelT, which is -1 when idle. That clock runs the hose, the cap, the pouring
 * into the tank and the gurgle sound. CrackSurface builds generated crack meshes, and
 * UpdateHeadGlow fades the emission of headlight materials.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ZaldaFen.CompanyHog;

public partial class HogBike : MonoBehaviour, IHittable
{
    /// <summary>
    /// Covers every submesh on this bike whose material matches matPrefix with a crack mesh placed
    /// just in front of its outer face, and logs how many were made.
    /// </summary>
    private void CrackSurface(string matPrefix, Color col, float width, int rays, bool box)
    {
        // Counts created crack objects; it is logged even if an exception stops the loop partway.
        int n = 0;
        try
        {
            // Vorne und die Seite von außen
            var fwd = -transform.forward;
            var side = transform.right;
            var up = transform.up;
            foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                // GetComponentsInChildren also returns renderers of any nested HogBike, so only
                // renderers whose nearest HogBike is this one are kept.
                if (mr.GetComponentInParent<HogBike>() != this) continue;
                bool skip = false;
                // Walks up to the bike root and skips anything under a BoostFeuer transform.
                for (Transform p = mr.transform; p != null && p != transform; p = p.parent)
                    if (p.name == "BoostFeuer") { skip = true; break; }
                if (skip) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var mesh = mf.sharedMesh;
                var mats = mr.sharedMaterials;
                // Bounded by both counts because a renderer can have more material slots than
                // submeshes or fewer.
                for (int s = 0; s < mats.Length && s < mesh.subMeshCount; s++)
                {
                    if (mats[s] == null) continue;
                    string nm = mats[s].name;
                    // With prefix Body this matches Body, Body (Instance) and Body.001, but not
                    // BodyTrim.
                    if (nm != matPrefix && !nm.StartsWith(matPrefix + " ") && !nm.StartsWith(matPrefix + ".")) continue;
                    var bb = mesh.GetSubMesh(s).bounds;
                    // A flat or empty submesh would give zero extents, so it is skipped.
                    if (bb.size.sqrMagnitude < 1e-8f) continue;
                    // Flächenausdehnung in Fahrtrichtung, seitlich, hoch
                    float dx0 = 1e9f, dx1 = -1e9f, wy0 = 1e9f, wy1 = -1e9f, uz0 = 1e9f, uz1 = -1e9f;
                    var c0 = mr.transform.TransformPoint(bb.center);
                    // The three low bits of c choose the sign on each axis, giving the eight
                    // corners of the local bounds; c = 5 gives (+, -, +).
                    for (int c = 0; c < 8; c++)
                    {
                        var lp = bb.center + Vector3.Scale(bb.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                        // Offsets from the world centre projected on fwd, side and up give the
                        // extent in the bike's own axes, even when the part is rotated or scaled.
                        var dw = mr.transform.TransformPoint(lp) - c0;
                        float dx = Vector3.Dot(dw, fwd), dy = Vector3.Dot(dw, side), dz = Vector3.Dot(dw, up);
                        dx0 = Mathf.Min(dx0, dx); dx1 = Mathf.Max(dx1, dx);
                        wy0 = Mathf.Min(wy0, dy); wy1 = Mathf.Max(wy1, dy);
                        uz0 = Mathf.Min(uz0, dz); uz1 = Mathf.Max(uz1, dz);
                    }
                    // Half extents are used because BuildCracks works in coordinates from -1 to 1.
                    float w = (wy1 - wy0) * 0.5f, h = (uz1 - uz0) * 0.5f;
                    // Caps the width of a round panel at 1.1 times its height; w 0.5 and h 0.2
                    // give w 0.22.
                    if (!box) w = Mathf.Min(w, h * 1.1f);     // Verkleidung als Ellipse
                    // Centred in side and up, placed at the outermost point along fwd plus 2 mm,
                    // so the crack quads lie just outside the surface rather than in it.
                    var pos = c0 + side * ((wy0 + wy1) * 0.5f) + up * ((uz0 + uz1) * 0.5f)
                              + fwd * (dx1 + 0.002f);          // etwas vor die äußere Fläche
                    // The seed depends only on the prefix and this bike instance, so every
                    // matching submesh gets the same pattern, scaled to its own size.
                    var go = BuildCracks(pos, side, up, fwd, w, h, box, mr.transform, col, width, rays, matPrefix.GetHashCode() ^ GetInstanceID());
                    // A null result means no segment was produced, and that case is not counted.
                    if (go != null) { go.name = "Risse_" + matPrefix; n++; }
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Risse {matPrefix}: {e.Message}"); }
        Plugin.Log.LogInfo($"[Schaden] Risse auf {matPrefix}: {n}");
    }

    // Ein Mesh mit dünnen dunklen Linien auf der Außenfläche, vom Ursprung laufend
    private static GameObject BuildCracks(Vector3 center, Vector3 right, Vector3 up, Vector3 normal,
                                          float hx, float hy, bool box, Transform par,
                                          Color col, float wRel, int rays, int seed)
    {
        // Crack lines are drawn in normalized panel coordinates, scaled by hx along right and hy
        // along up, then stored in par's local space.
        var verts = new List<Vector3>();
        var tris = new List<int>();
        var rnd = new System.Random(seed);
        // Returns a value in [0, 1) from a generator seeded with seed, so equal seeds repeat the
        // same cracks.
        float R() => (float)rnd.NextDouble();
        // mehrere Strahlen von einem Punkt, Dicke sinkt zum Ende
        Func<Vector2, bool> inside = q =>
            box ? Mathf.Max(Mathf.Abs(q.x), Mathf.Abs(q.y)) < 0.95f
                : q.magnitude < 0.95f;
        // The cracks start from one random point within ±0.4 horizontally and ±0.3 vertically of
        // the panel centre.
        Vector2 origin = new((R() - .5f) * 0.8f, (R() - .5f) * 0.6f);
        float wTip = wRel * 0.2f;
        // Builds one quad per segment, offset by half the width at right angles to it.
        Action<Vector2, Vector2, float> seg = (a, b, ww) =>
        {
            var d = b - a;
            // A near-zero segment has no usable direction, so it is dropped.
            if (d.sqrMagnitude < 1e-7f) return;
            var p = new Vector2(-d.y, d.x).normalized * ww * 0.5f;
            int v0 = verts.Count;
            foreach (var q in new[] { a - p, a + p, b - p, b + p })
                verts.Add(par.InverseTransformPoint(center + right * (q.x * hx) + up * (q.y * hy)));
            tris.AddRange(new[] { v0, v0 + 1, v0 + 2, v0 + 2, v0 + 1, v0 + 3, v0, v0 + 2, v0 + 1, v0 + 2, v0 + 3, v0 + 1 }); // beide Seiten
        };
        for (int ray = 0; ray < rays; ray++)
        {
            // Ray directions are evenly spaced and jittered by ±0.3 rad; with rays = 5 the base
            // angles are 0°, 72°, 144°, 216° and 288°.
            float a = ray * Mathf.PI * 2f / rays + (R() - .5f) * 0.6f;
            Vector2 p = origin;
            float ww = wTip;
            // Each ray has at most 10 segments; each turns by up to ±0.4 rad and is 0.15 to 0.35
            // units long.
            for (int k = 0; k < 10; k++)
            {
                a += (R() - .5f) * 0.8f;
                var b = p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (0.15f + 0.2f * R());
                // If the end leaves the 0.95 boundary, 16 halvings find the last inside point to
                // within 1/65536 of the segment; lo always stays inside.
                bool hitEdge = !inside(b);
                if (hitEdge)
                {
                    float lo = 0, hi = 1;
                    for (int it = 0; it < 16; it++)
                    {
                        float m = (lo + hi) * 0.5f;
                        if (inside(Vector2.Lerp(p, b, m))) lo = m; else hi = m;
                    }
                    b = Vector2.Lerp(p, b, lo);
                }
                seg(p, b, ww);
                p = b;
                // Width drops 15% per segment down to a floor of 45% of wTip; from wTip 0.01 the
                // widths run 0.01, 0.0085, 0.0072, … and reach the floor of 0.0045 by the sixth
                // segment.
                ww = Mathf.Max(wTip * 0.45f, ww * 0.85f);  // dünner werdend, bleibt als feine Linie
                if (hitEdge) break;
            }
        }
        // No segments, for example when rays is 0, means no object.
        if (verts.Count == 0) return null;
        var mesh = new Mesh { name = "Risse" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        var go = new GameObject("Risse");
        // Parents without keeping the world position and resets the local transform, because the
        // vertices are already in par's local space.
        go.transform.SetParent(par, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The material is assigned only if the HDRP/Unlit shader is found.
        var sh = Shader.Find("HDRP/Unlit");
        if (sh != null)
        {
            var m = new Material(sh);
            m.SetColor("_UnlitColor", col);
            r.sharedMaterial = m;
        }
        return go;
    }

    // ----------------------------------------------------------------------------------------
    //  Licht: Scheinwerfer-Glas leuchtet, solange der Motor läuft
    // ----------------------------------------------------------------------------------------
    private void UpdateHeadGlow()
    {
        // Headlight materials are collected only once; because the flag is set first, a bike with
        // none found is never searched again.
        if (!headMatsInit)
        {
            headMatsInit = true;
            foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                var mats = mr.sharedMaterials;
                bool has = false;
                foreach (var m in mats)
                    if (IsHeadlight(m)) has = true;
                if (!has) continue;
                // Reading materials gives this renderer its own instances, so changing emission
                // leaves the shared assets alone; only the slots named Headlight are kept.
                var real = mr.materials;
                for (int i = 0; i < real.Length; i++)
                    if (IsHeadlight(mats[i])) headMats.Add(real[i]);
            }
            // A slot counts when its material is named Headlight, alone or followed by a space or dot.
            static bool IsHeadlight(Material m) => m != null && (m.name == "Headlight" || m.name.StartsWith("Headlight ") || m.name.StartsWith("Headlight."));
            Plugin.Log.LogInfo($"[Licht] Scheinwerfer-Glas: {headMats.Count} Material(e)");
        }
        if (headMats.Count == 0) return;
        float target = (wrecked || !engineOn) ? 0f : Plugin.HeadGlowOn.Value;
        // With a configured glow of 1 this dims to 0.04.
        if (engineOn && stage >= 2 && !flickOn) target *= 0.04f;   // nur Standlicht
        // A negative value counts as unset and jumps straight to the target. After that it eases
        // at a rate of 25/s, which covers about 34% of the gap per frame at 60 fps.
        headGlowNow = headGlowNow < 0 ? target : Mathf.Lerp(headGlowNow, target, 1f - Mathf.Exp(-25f * Time.deltaTime));
        var col = new Color(1f, 0.85f, 0.55f) * headGlowNow;
        foreach (var m in headMats)
        {
            if (m == null) continue;
            // Both emission property names are set, so the colour reaches whichever one the
            // material's shader reads.
            m.SetColor("_EmissiveColor", col);
            m.SetColor("_EmissionColor", col);
        }
    }

    /// <summary>Wohin der Schlauch geht, an den Tankeinfüllstutzen.</summary>
    internal Vector3 FillerPos => fuelFiller != null ? fuelFiller.position : transform.TransformPoint(new Vector3(0.05f, 1.05f, 0f));

    // ----------------------------------------------------------------------------------------
    //  Benzin satt/leer
    // ----------------------------------------------------------------------------------------
    private void SetupFuel()
    {
        // The flag is set first so missing parts don't trigger a new search every frame.
        fuelInit = true;
        fuelNeedle = FindDeep(transform, "FuelNeedle");
        fuelFiller = FindDeep(transform, "FuelFiller");
        var tip = FindDeep(transform, "FuelTip");
        var axis = FindDeep(transform, "FuelAxis");
        // The gauge needs the needle, tip, axis marker and a parent. If any is missing the needle
        // is set to null and UpdateFuel leaves the gauge alone.
        if (fuelNeedle != null && tip != null && axis != null && fuelNeedle.parent != null)
        {
            var a = (axis.position - fuelNeedle.position).normalized;
            // The axis is kept in the parent's local space so it composes with localRotation.
            fuelAxis = fuelNeedle.parent.InverseTransformDirection(a);
            fuelBase = fuelNeedle.localRotation;
            var v = tip.position - fuelNeedle.position;
            // Drehsinn einmal bestimmen, am Mesh ist er unbekannt
            var w = Quaternion.AngleAxis(10f, a) * v;
            // Turns the tip vector 10° about the axis and checks whether it moves toward the
            // bike's right. The sign is chosen so a positive angle, such as +55° at a full tank,
            // swings the needle right.
            fuelSign = Vector3.Dot(w - v, transform.right) > 0 ? 1f : -1f;
        }
        else fuelNeedle = null;
        fuelCap = FindDeep(transform, "FuelCap");
        if (fuelCap != null && fuelCap.parent != null)
        {
            capBase = fuelCap.localRotation;
            // Deckel klappt um die Querachse des Rollers
            capAxisLocal = fuelCap.parent.InverseTransformDirection(transform.right);
            var r = fuelCap.GetComponent<Renderer>();
            // The offset from the pivot to the visual centre of the cap shows which way it must
            // swing.
            var toC = (r != null ? r.bounds.center : fuelCap.position) - fuelCap.position;
            // Drehsinn so, dass sich die Mitte des Deckels hebt
            capSign = (Quaternion.AngleAxis(60f, transform.right) * toC).y >= (Quaternion.AngleAxis(-60f, transform.right) * toC).y ? 1f : -1f;
        }
        Plugin.Log.LogInfo($"[Benzin] Tankanzeige={fuelNeedle != null} Deckel={fuelCap != null} Einfuellstutzen={fuelFiller != null}");
    }

    /// <summary>
    /// Clones the seat trigger to get an InteractTrigger, strips its children, colliders and
    /// NetworkObject, and gives it a small box trigger at the filler.
    /// </summary>
    private void SetupTankTrigger()
    {
        if (seatTemplate == null || fuelFiller == null) return;
        try
        {
            var go = Instantiate(seatTemplate.gameObject, transform);
            go.name = "HogTankTrigger";
            foreach (Transform c in go.transform) Destroy(c.gameObject);
            // Colliders and the NetworkObject are removed at once, so the box added below is the
            // only collider left.
            foreach (var col in go.GetComponents<Collider>()) DestroyImmediate(col);
            foreach (var b in go.GetComponents<NetworkObject>()) DestroyImmediate(b);
            go.transform.position = fuelFiller.position;
            go.transform.rotation = transform.rotation;
            go.transform.localScale = Vector3.one;
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.45f, 0.3f, 0.45f);
            var tg = go.GetComponent<InteractTrigger>();
            // Fresh event objects replace any listeners copied from the seat, so using this
            // trigger does only what is added below.
            tg.onInteract = new InteractEvent();
            tg.onInteractEarly = new InteractEvent();
            tg.onStopInteract = new InteractEvent();
            tg.onCancelAnimation = new InteractEvent();
            tg.onInteractEarlyOtherClients = new InteractEvent();
            tg.holdingInteractEvent = new InteractEventFloat();
            tg.hoverTip = "Tanken : [E]";
            tg.disabledHoverTip = string.Empty;
            tg.holdInteraction = true;
            tg.timeToHold = HoseTime;
            tg.timeToHoldSpeedMultiplier = 1f;
            // Starts closed; UpdateFuel opens it while the local player holds petrol.
            tg.interactable = false;
            tg.oneHandedItemAllowed = true;
            tg.twoHandedItemAllowed = true;
            tg.specialCharacterAnimation = false;
            tg.lockPlayerPosition = false;
            tg.clampLooking = false;
            tg.setVehicleAnimation = false;
            tg.isLadder = false;
            tg.triggerOnce = false;
            tg.hidePlayerItem = false;
            tg.animationString = string.Empty;
            tg.stopAnimationManually = false;
            tg.interactCooldown = true;
            tg.cooldownTime = 0.5f;
            tg.playerPositionNode = null;
            tg.overridePlayerParent = null;
            tg.onInteract.AddListener(pl =>
            {
                // Reacts only on the interacting player's own client and only when that player
                // holds petrol.
                if (pl == null || pl != HogController.LocalPlayer()) return;
                var held = pl.currentlyHeldObjectServer;
                if (HogFuelItem.IsPetrol(held)) StartRefuel(held, pl);
            });
            // Stored only after full setup; after an exception it stays null and UpdateFuel skips
            // all trigger handling.
            tankTrigger = tg;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Benzin] Tank-Feld: {e.Message}"); }
    }

    private void UpdateFuel()
    {
        if (!fuelInit) { SetupFuel(); if (!display) SetupTankTrigger(); }   // der Ausstellungs-Roller bekommt kein Tank-Feld

        if (tankTrigger != null)
        {
            // Tankfeld offen, solange der Roller heil ist, nicht getankt wird, niemand drauf sitzt und der Spieler eine Gallone hält
            var lp = HogController.LocalPlayer();
            // Open only when the bike is intact, no refuel is running, nobody rides it and the
            // local player holds a petrol can.
            bool open = !wrecked && refuelT < 0f && rider == null && lp != null && HogFuelItem.IsPetrol(lp.currentlyHeldObjectServer);
            if (tankTrigger.interactable != open) tankTrigger.interactable = open;
            // Sitz-Knopf für die, die nichts in der Hand haben, sonst deckt er den Tank ab
            if (seatTrigger != null)
            {
                var c = seatTrigger.GetComponent<Collider>();
                // The seat collider is toggled only when its state differs, so it is off exactly
                // while the tank trigger is open.
                if (c != null && c.enabled == open) c.enabled = !open;
            }
        }
        // Verbrauch
        float dt = Time.deltaTime;
        if (engineOn && !wrecked)
        {
            // Im Leerlauf dreht der Motor langsam, also kostet er weniger, unter Gas mehr
            float idle = Mathf.Clamp01(Plugin.FuelIdle.Value);
            // Idle load costs a share set by FuelIdle; with FuelIdle 0.3 and lastRpm 0.5 the base
            // is 0.3 + 0.7 × 0.5 = 0.65.
            float baseNow = idle + (1f - idle) * Mathf.Clamp01(lastRpm);
            float use = baseNow
                * (boostOn ? Plugin.FuelBoost.Value : 1f)
                * (scout ? Plugin.ScoutFuel.Value : 1f)
                * Mathf.Clamp(Plugin.FuelSave.Value, 0.1f, 3f);
            // fuel is a fraction from 0 to 1. FuelMinutes is how long a full tank lasts at a use
            // of 1, with a minimum of 0.5. With FuelMinutes 10 and a use of 0.65, a full tank
            // lasts about 15.4 minutes.
            fuel = Mathf.Max(0f, fuel - use * dt / (Mathf.Max(0.5f, Plugin.FuelMinutes.Value) * 60f));
            var lp = HogController.LocalPlayer();
            bool amRider = rider != null && rider == lp;
            if (fuel < 0.15f && !lowFuelWarned)
            {
                lowFuelWarned = true;
                if (amRider) HogController.Tip("Benzin fast leer!", "Bald mit einer Petroleum-Gallone tanken.");
            }
            // Below 4%, a countdown from 0.08 to 0.2 s starts about 2.5 times per second on
            // average while no countdown is running.
            if (fuel < 0.04f && fuelCut <= 0f && UnityEngine.Random.value < dt * 2.5f) fuelCut = UnityEngine.Random.Range(0.08f, 0.2f);
            if (fuel <= 0f)
            {
                boostOn = false;
                SetEngine(false);
                // The message is shown if the local player rides or the bike has no rider.
                if (amRider || rider == null) HogController.Tip("Tank leer!", "Der Motor ist ausgegangen. Mit einer Petroleum-Gallone tanken.");
            }
        }
        fuelCut = Mathf.Max(0f, fuelCut - dt);
        if (fuel > 0.2f) lowFuelWarned = false;

        if (fuelNeedle != null)
        {
            // schwingt im Lauf leicht
            float want = Mathf.Lerp(-55f, 55f, fuel) + (engineOn ? Mathf.Sin(Time.time * 31f) * 0.5f : 0f);
            // Eases at a rate of 4/s, so the needle lags behind fast changes.
            fuelNeedleNow = Mathf.Lerp(fuelNeedleNow, want, 1f - Mathf.Exp(-4f * dt));
            fuelNeedle.localRotation = Quaternion.AngleAxis(fuelSign * fuelNeedleNow, fuelAxis) * fuelBase;
        }
        // Runs even with no refuel so an open cap still closes.
        UpdateRefuel(dt);
        // The seat tip is refreshed every 0.5 s instead of every frame.
        if (Time.time > seatTipNext)
        {
            seatTipNext = Time.time + 0.5f;
            UpdateSeatTip();
        }
    }

    private void ApplyCap()
    {
        if (fuelCap == null) return;
        // SmoothStep eases both ends of the swing; capOpen 0.5 gives 52.5°.
        float ang = Mathf.SmoothStep(0f, 1f, capOpen) * 105f;
        fuelCap.localRotation = Quaternion.AngleAxis(capSign * ang, capAxisLocal) * capBase;
    }

    // ----------------------------------------------------------------------------------------
    //  Tanken mit Petroleum, eine Gallone kommt als Ganzes, leert sich langsam
    // ----------------------------------------------------------------------------------------
    internal void StartRefuel(GrabbableObject can, PlayerControllerB p)
    {
        // Logged before the checks, so rejected attempts appear too.
        Plugin.Log.LogInfo($"[Benzin] Tanken gestartet (Tank {(fuel * 100f):0} %)");
        // A refuel already running (refuelT at or above 0), a wrecked bike or one that the ship
        // carries (its refuel would never run) ignores the request.
        if (refuelT >= 0f || wrecked || attached) return;
        float have = HogFuelItem.Content(can), room = 1f - fuel;
        if (room < 0.02f) { HogController.Tip("Tank ist voll", string.Empty); return; }
        if (have <= 0.005f) { HogController.Tip("Gallone ist leer", string.Empty); return; }
        // Fremder Roller: nur übernehmen, wenn niemand drauf sitzt
        if (remote && remoteRider == null) TakeOwnership(null);
        else if (remote) { HogController.Tip("Besetzt", "Erst tanken, wenn niemand drauf sitzt."); return; }
        // Transfers only what fits and what the can holds; a tank at 0.3 and a can at 0.5 give
        // room 0.7 and an amount of 0.5.
        refuelAmount = Mathf.Min(room, have);
        refuelStart = fuel;
        refuelCan = can;
        refuelPlayer = p;
        refuelT = 0f;
        // Schlauch rein, Gluckern solange es in den Tank läuft, raus
        refuelFill = Mathf.Max(0.8f, Plugin.FillSeconds.Value * refuelAmount);
        refuelTotal = 0.6f + refuelFill + HoseTime;
        // The hose object is created on the first refuel and reused after that.
        if (hose == null)
        {
            var o = new GameObject("TankSchlauch");
            hose = o.AddComponent<LineRenderer>();
            hose.useWorldSpace = true;
            hose.widthMultiplier = 0.026f;
            hose.numCapVertices = 3;
            hose.numCornerVertices = 2;
            hose.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var sh = Shader.Find("HDRP/Unlit");
            if (sh != null)
            {
                var m = new Material(sh);
                m.SetColor("_UnlitColor", new Color(0.05f, 0.05f, 0.05f));
                hose.sharedMaterial = m;
            }
        }
        hose.enabled = true;
        HogController.Tip("Tanken ...", "Gallone in der Hand behalten und stehen bleiben.");
    }

    /// <summary>
    /// The refuelT timeline runs from 0 to refuelTotal. The hose extends during the first HoseTime
    /// seconds and retracts during the last HoseTime seconds. Pouring happens between 0.6 s and the
    /// start of the retraction.
    /// </summary>
    private void UpdateRefuel(float dt)
    {
        if (refuelT < 0f)
        {
            // When idle the cap closes at 4 per second, taking 0.25 s from fully open.
            if (capOpen > 0f) { capOpen = Mathf.MoveTowards(capOpen, 0f, dt * 4f); ApplyCap(); }
            return;
        }
        refuelT += dt;
        // abbrechen, wenn die Gallone weggelegt wird, der Mann wegläuft oder kaputt liegt
        bool abortIt = refuelCan == null || refuelPlayer == null || refuelPlayer.isPlayerDead
            || refuelPlayer.currentlyHeldObjectServer != refuelCan
            || Vector3.Distance(refuelPlayer.transform.position, FillerPos) > 3.3f
            || wrecked;
        // An abort jumps the clock forward to the retraction, so the hose still withdraws and the
        // sequence ends normally; it never moves the clock back.
        if (abortIt && refuelT < refuelTotal - HoseTime) refuelT = refuelTotal - HoseTime;
        // der Deckel ist offen, solange getankt wird, und geht kurz vor dem Ende zu
        bool lidOpen = refuelT < refuelTotal - 0.2f;
        capOpen = Mathf.MoveTowards(capOpen, lidOpen ? 1f : 0f, dt * 4f);
        ApplyCap();
        // fillT rises from 0 at HoseTime + 0.2 s to 1 after refuelFill more seconds.
        float fillT = Mathf.Clamp01((refuelT - HoseTime - 0.2f) / refuelFill);
        bool pouring = !abortIt && refuelT > 0.6f && refuelT < refuelTotal - HoseTime;
        if (pouring)
        {
            float want = refuelStart + refuelAmount * fillT;
            // Fuel only ever rises. The can gives up exactly the difference, so the can and the
            // tank change by the same amount.
            if (want > fuel) { HogFuelItem.Take(refuelCan, want - fuel); fuel = want; }
        }
        FillSound(pouring, fillT);
        // Schlauch ausrollen, anliegen lassen, wieder einziehen
        float show = refuelT < HoseTime ? refuelT / HoseTime
            : (refuelT > refuelTotal - HoseTime ? (refuelTotal - refuelT) / HoseTime : 1f);
        // Without a can there is no spout to draw from, so the hose is hidden.
        if (refuelCan != null)
            DrawHose(Mathf.Clamp01(show));
        else if (hose != null) hose.enabled = false;
        // At the end the clock returns to -1, which reopens the tank trigger and lets the idle
        // branch close the cap.
        if (refuelT >= refuelTotal)
        {
            refuelT = -1f;
            if (hose != null) hose.enabled = false;
            FillSound(false, 0f);
            float left = HogFuelItem.Content(refuelCan);
            var lp = HogController.LocalPlayer();
            bool mine = refuelPlayer != null && refuelPlayer == lp;
            if (mine) HogController.Tip(fuel > 0.98f ? "Vollgetankt" : $"Tank {(fuel * 100f):0} %",
                left <= 0.005f ? "Die Gallone ist leer." : $"In der Gallone ist noch {(left * 100f):0} %.");
            // Only the refuelling player's client despawns the can, and only if it is empty and
            // still held.
            if (mine && left <= 0.005f && refuelCan != null && refuelPlayer.currentlyHeldObjectServer == refuelCan)
            {
                try { refuelPlayer.DespawnHeldObject(); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Benzin] Gallone entfernen: {e.Message}"); }
            }
            // References are cleared so a new refuel starts fresh.
            refuelCan = null;
            refuelPlayer = null;
        }
    }

    // Schlauch vom Tankstutzen der Gallone zum Einfüllstutzen am Roller, in einem Bogen durch die Luft
    private void DrawHose(float show)
    {
        if (hose == null) return;
        // Below 1% extension nothing is drawn.
        hose.enabled = show > 0.01f;
        if (!hose.enabled) return;
        var st = HogFuelItem.Spout(refuelCan);
        var en = FillerPos;
        var flat = Vector3.ProjectOnPlane(en - st, Vector3.up);
        float dist = Vector3.Distance(st, en);
        var p0 = st;
        // The first control point leaves the spout sideways toward the bike, up to 0.2 m out and
        // 0.08 m up.
        var p1 = st + flat.normalized * Mathf.Min(0.2f, flat.magnitude * 0.4f) + Vector3.up * 0.08f;
        // The last two control points drop straight down onto the filler, so the hose enters it
        // from above.
        var p2 = en + Vector3.up * 0.28f;
        var p3 = en - Vector3.up * 0.03f;
        // Points run at t = i/25, so 26 points cover the whole curve. With show 0.5 there are 13
        // points reaching t = 0.48, which draws the hose about halfway.
        int n = Mathf.Max(2, Mathf.RoundToInt(26 * show));
        hose.positionCount = n;
        for (int i = 0; i < n; i++)
        {
            float t = i / 25f, it = 1f - t;
            var q = it * it * it * p0 + 3 * it * it * t * p1 + 3 * it * t * t * p2 + t * t * t * p3;
            // Sag is largest mid-curve and capped at 0.18 m; at a distance of 1 m it is 0.12 m.
            q += Vector3.down * (Mathf.Sin(t * Mathf.PI) * Mathf.Min(0.18f, dist * 0.12f));   // Durchhang in der Mitte
            // Once extended, a faint ripple runs along the hose.
            if (refuelT >= 0f && refuelT > HoseTime)
                q += Vector3.up * Mathf.Sin(Time.time * 9f + t * 6f) * 0.002f * Mathf.Sin(t * Mathf.PI);
            hose.SetPosition(i, q);
        }
    }

    // Gluckern, leise, hörbar nah am Rad, sonst nichts
    private void FillSound(bool on, float ft)
    {
        // The source is created on first use; a stop request before then does nothing.
        if (fillSrc == null)
        {
            if (!on) return;
            fillSrc = gameObject.AddComponent<AudioSource>();
            fillSrc.playOnAwake = false;
            fillSrc.loop = true;
            fillSrc.spatialBlend = 1f;
            fillSrc.rolloffMode = AudioRolloffMode.Linear;
            fillSrc.minDistance = 2f;
            fillSrc.maxDistance = 18f;
            fillSrc.clip = Gurgle();
            // Uses the engine's mixer group, so the gurgle follows the same mix as the engine.
            if (engine != null) fillSrc.outputAudioMixerGroup = engine.outputAudioMixerGroup;
        }
        if (on)
        {
            if (!fillSrc.isPlaying) fillSrc.Play();
            fillSrc.volume = 0.55f;
            // Pitch rises from 0.85 to 1.2 as filling progresses.
            fillSrc.pitch = 0.85f + 0.35f * ft;        // höher, je weiter das Tanken ist
        }
        else if (fillSrc.isPlaying) fillSrc.Stop();
    }

    private static AudioClip Gurgle()
    {
        // The clip is built once and shared by all bikes.
        if (gurgleClip != null) return gurgleClip;
        // 88200 samples of mono audio at 44100 Hz make a 2 s loop; seed 11 makes every build
        // identical.
        const int len = 88200;
        var d = new float[len];
        var rnd = new System.Random(11);
        // rauschig, tief glucksend
        float prev1 = 0f, prev2 = 0f;
        for (int i = 0; i < len; i++)
        {
            float n = (float)(rnd.NextDouble() * 2.0 - 1.0);
            // Two chained one-pole low-pass filters turn white noise into a low rumble.
            prev1 += (n - prev1) * 0.06f;
            prev2 += (prev1 - prev2) * 0.2f;
            d[i] = prev2 * 1.8f;
        }
        // einzelne Blasen mit steigender Tonhöhe
        for (int b = 0; b < 34; b++)
        {
            // Start points stop 5512 samples before the end, and the longest bubble is 0.11 s
            // (4851 samples), so bubbles fit; the length check guards anyway.
            int at = rnd.Next(0, len - 22050 / 4);
            float f0 = 260f + (float)rnd.NextDouble() * 420f;
            float dur = 0.04f + (float)rnd.NextDouble() * 0.07f;
            float amp = 0.25f + (float)rnd.NextDouble() * 0.3f;
            int n = (int)(dur * 44100f);
            float ph = 0f;
            for (int i = 0; i < n && at + i < len; i++)
            {
                float x = i / 44100f;
                // Frequency rises linearly to 2.6 × f0 by the end of the bubble; phase is
                // accumulated so the sweep stays continuous.
                float f = f0 * (1f + 1.6f * x / dur);
                ph += 2f * Mathf.PI * f / 44100f;
                // A half-sine envelope fades each bubble in and out.
                d[at + i] += Mathf.Sin(ph) * amp * Mathf.Sin(Mathf.PI * x / dur);
            }
        }
        // A 2000-sample linear fade at both ends brings the loop seam to zero amplitude.
        for (int i = 0, fd = 2000; i < fd; i++) { float f = i / (float)fd; d[i] *= f; d[len - 1 - i] *= f; }
        gurgleClip = AudioClip.Create("HogGluckern", len, 1, 44100, false);
        gurgleClip.SetData(d, 0);
        return gurgleClip;
    }
}
