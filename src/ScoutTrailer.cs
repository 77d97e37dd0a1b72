/*
 * Tows a trailer behind a HogBike and places it locally on every machine each frame. Setup builds
 * the bed colliders, the cover and the two interaction triggers. LateUpdate then drags the axle
 * behind the hitch, sets it on the ground, tilts the body and spins the wheels, and every quarter
 * second it scans for loose items to parent as cargo before animating the cover. The closed flag
 * controls both the lid collider and whether cargo can be grabbed, and SetClosed only sends it
 * over the network when asked to. The Harmony patches deal explosion damage to bikes by distance,
 * block jumping and slot scrolling for the local rider, and run the bike's pose, leg and storage
 * updates after each player's LateUpdate.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;
using Unity.Collections;
using Unity.Netcode;
using GameNetcodeStuff;
using Object = UnityEngine.Object;

namespace ZaldaFen.CompanyHog {
// =====================================================================
//  Scout-Anhaenger: wird vom Hog an einer starren Deichsel nachgezogen
//  und auf jedem Rechner lokal positioniert.
// =====================================================================
public class ScoutTrailer : MonoBehaviour {
    /// <summary>
    /// Owning bike; once it is gone, LateUpdate destroys the trailer.
    /// </summary>
    internal HogBike bike;
    Transform hitch, wheels;
    readonly List<Collider> cols = new List<Collider>();
    /// <summary>
    /// Bed corners and axle point in trailer-local space; Setup sorts the corners so that bedMin is
    /// at most bedMax on every axis.
    /// </summary>
    Vector3 bedMin, bedMax, axleLocal;
    /// <summary>
    /// len is the horizontal hitch-to-axle distance in local units, wheelR is the local wheel
    /// radius, spin is the accumulated wheel angle in degrees, and scanT counts down to the next
    /// cargo scan.
    /// </summary>
    float len, wheelR, spin, scanT;
    Quaternion wheelsBase = Quaternion.identity;
    Vector3 wheelAxis = Vector3.right;
    /// <summary>
    /// World axle position kept between frames so the axle trails behind the hitch instead of
    /// snapping to it.
    /// </summary>
    Vector3 axleW;
    /// <summary>
    /// Set on the first LateUpdate, which places the axle straight behind the bike.
    /// </summary>
    bool init;

    // Rolltor & Beladung
    Transform cover;              // visuelles Rolltor-Blatt
    Vector3 coverBase;            // Ausgangsscale
    float closedT;                // 0..1 glatte Bewegung
    internal bool closed;
    Collider lid;
    InteractTrigger coverTrig, placeTrig;
    AudioSource coverSrc;
    /// <summary>
    /// Index of the cover's local scale axis that shrinks when it opens; SetupCover replaces this
    /// default of z.
    /// </summary>
    int coverAxis = 2;

    // ---- Anbau am Motorrad ----
    internal void Setup(HogBike b) {
        // The hitch is searched under the bike and the wheels under the trailer; either may be
        // null, and LateUpdate and the wheel spin handle that.
        bike = b;
        hitch = HogBike.FindDeep(b.transform, "Hitch");
        wheels = HogBike.FindDeep(transform, "TrailerWheels");

        // authored Frame: Ladeflaeche bei z -2.6/-1.2, Plattform-y 0.10..0.50
        Transform bn = HogBike.FindDeep(transform, "BedMin");
        Transform bx = HogBike.FindDeep(transform, "BedMax");
        Transform ax = HogBike.FindDeep(transform, "Axle");
        // Marker points are converted into trailer-local space; a missing marker falls back to
        // fixed defaults.
        bedMin = bn != null ? transform.InverseTransformPoint(bn.position) : new Vector3(-0.55f, 0.10f, -2.60f);
        bedMax = bx != null ? transform.InverseTransformPoint(bx.position) : new Vector3(0.55f, 0.50f, -1.20f);
        // Sorting per axis keeps the box maths valid even if the two markers are swapped, e.g. x
        // 0.55 and -0.55 become min -0.55 and max 0.55.
        Vector3 lo = Vector3.Min(bedMin, bedMax), hi = Vector3.Max(bedMin, bedMax);
        bedMin = lo; bedMax = hi;
        axleLocal = ax != null ? transform.InverseTransformPoint(ax.position) : new Vector3(0f, 0.35f, -1.90f);
        // Only x and z count; the default axle (0, 0.35, -1.90) gives len 1.90, and the value is
        // never below 0.5.
        len = Mathf.Max(0.5f,
            new Vector2(axleLocal.x, axleLocal.z).magnitude);
        // Starting at 0 means the lowest point is at most the trailer origin. The radius is the
        // axle height above the lowest renderer bound, e.g. axle y 0.35 over a lowest point of 0
        // gives 0.35, with 0.1 as the minimum.
        float minY = 0f;
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
            minY = Mathf.Min(minY, transform.InverseTransformPoint(r.bounds.min).y);
        wheelR = Mathf.Max(0.1f, axleLocal.y - minY);
        if (wheels != null && wheels.parent != null) {
            wheelsBase = wheels.localRotation;
            // The trailer's right axis expressed in the wheels' parent space, so rotating about it
            // rolls the wheels forwards.
            wheelAxis = wheels.parent.InverseTransformDirection(transform.right);
        }

        // Ladeflaeche: massiver Boden unter der Plattform, Bordwaende und
        // ein Deckel, der nur bei geschlossenem Rolltor aktiv ist.
        int layer = LayerMask.NameToLayer("Room");
        // Fixed layer index used when no layer is named "Room".
        if (layer < 0) layer = 8;
        // Wall thickness; every box sits just outside the bed volume, so the inside keeps exactly
        // the size of the bed.
        float t = 0.05f;
        Vector3 size = bedMax - bedMin;
        Vector3 ctr = (bedMin + bedMax) * 0.5f;
        // Floor and lid reach t beyond the walls on each side so the corners close.
        AddBox("Boden", new Vector3(ctr.x, bedMin.y - t * 0.5f, ctr.z),
            new Vector3(size.x + 2 * t, t, size.z + 2 * t), layer);
        AddBox("WandL", new Vector3(bedMin.x - t * 0.5f, ctr.y, ctr.z),
            new Vector3(t, size.y, size.z + 2 * t), layer);
        AddBox("WandR", new Vector3(bedMax.x + t * 0.5f, ctr.y, ctr.z),
            new Vector3(t, size.y, size.z + 2 * t), layer);
        AddBox("WandV", new Vector3(ctr.x, ctr.y, bedMax.z + t * 0.5f),
            new Vector3(size.x, size.y, t), layer);
        AddBox("WandH", new Vector3(ctr.x, ctr.y, bedMin.z - t * 0.5f),
            new Vector3(size.x, size.y, t), layer);
        AddBox("Deckel", new Vector3(ctr.x, bedMax.y + t * 0.5f + 0.02f, ctr.z),
            new Vector3(size.x + 2 * t, t, size.z + 2 * t), layer);
        // The lid must be the last AddBox call; adding a box after it would make a different
        // collider the lid.
        lid = cols[cols.Count - 1];
        // Starts disabled because closed starts false, i.e. the cover is open.
        lid.enabled = false;
        // Kollisionen zwischen Motorrad und Anhaenger-Kasten ignorieren
        foreach (Collider bc in b.GetComponentsInChildren<Collider>(true))
            foreach (Collider tc in cols)
                Physics.IgnoreCollision(bc, tc, true);

        // Runs after the boxes because the trigger placement reads the sorted bed bounds.
        SetupCover();
        Plugin.Log.LogInfo("[Scout] Anhaenger dran: Ladeflaeche " + size.ToString("F2")
            + ", Deichsel " + len.ToString("F2") + " m, Rolltor " + (cover != null));
    }

    // Rolltor: Blatt (visuell), [E] am Griff-Marker; Ablegen nur bei
    // offenem Tor.
    void SetupCover() {
        cover = HogBike.FindDeep(transform, "TrailerCover");
        if (cover != null) {
            coverBase = cover.localScale;
            Vector3 fwd = cover.InverseTransformDirection(transform.forward);
            // Picks the cover axis most aligned with the trailer's forward by largest absolute
            // component, with ties going to z. For example, a forward of (0, 0.9, 0.3) selects y.
            coverAxis = Mathf.Abs(fwd.x) > Mathf.Abs(fwd.y)
                ? (Mathf.Abs(fwd.x) > Mathf.Abs(fwd.z) ? 0 : 2)
                : (Mathf.Abs(fwd.y) > Mathf.Abs(fwd.z) ? 1 : 2);
            // closedT is still 0 here, so the cover starts hidden.
            ApplyCover();
        }
        Transform hd = HogBike.FindDeep(transform, "CoverHandle");
        // Without a handle marker, the handle sits at the bed's centre x, top height and rear
        // edge.
        Vector3 hp = hd != null ? hd.position
            : transform.TransformPoint(new Vector3((bedMin.x + bedMax.x) * 0.5f, bedMax.y, bedMin.z));
        coverTrig = HogBike.MakeTriggerOn(transform, "AnhaengerRolltor",
            hp - transform.forward * 0.12f, new Vector3(0.70f, 0.35f, 0.30f),
            "Rolltor schliessen : [E]", 0.50f, pl => {
                // Only the local player's own interaction toggles the cover, and the change is
                // then sent to the others.
                if (pl == null || pl != HogController.LocalPlayer()) return;
                SetClosed(!closed, true);
            });
        // Ablegen: Trigger ueber der Mitte der Ladeflaeche
        Vector3 pc = transform.TransformPoint(new Vector3(
            (bedMin.x + bedMax.x) * 0.5f, bedMax.y + 0.2f,
            (bedMin.z + bedMax.z) * 0.5f + 0.08f));
        // World size of the bed; the trigger covers 95% of its width and 75% of its length.
        Vector3 sz = Vector3.Scale(bedMax - bedMin, transform.lossyScale);
        placeTrig = HogBike.MakeTriggerOn(transform, "AnhaengerAblegen", pc,
            new Vector3(sz.x * 0.95f, 0.55f, sz.z * 0.75f),
            "Item in den Anhaenger legen : [E]", 0f, pl => {
                // The closed check repeats the trigger gating from UpdateCover in case the trigger
                // still fires.
                if (pl == null || pl != HogController.LocalPlayer() || closed) return;
                PlaceItem(pl);
            });
        // 3D sound that fades linearly out to 20 m.
        coverSrc = gameObject.AddComponent<AudioSource>();
        coverSrc.playOnAwake = false; coverSrc.spatialBlend = 1f;
        coverSrc.rolloffMode = AudioRolloffMode.Linear; coverSrc.maxDistance = 20f;
    }

    /// <summary>Rolltor oeffnen/schliessen. Zu = Deckel-Collider aktiv,
    /// Ladung nicht greifbar.</summary>
    internal void SetClosed(bool c, bool send) {
        // Setting the same state again does nothing, so it neither replays the rattle nor sends
        // again.
        if (closed == c) return;
        closed = c;
        if (lid != null) lid.enabled = c;
        // Affects every item parented under the trailer, including inactive ones; OnDestroy makes
        // them grabbable again.
        foreach (GrabbableObject g in GetComponentsInChildren<GrabbableObject>(true))
            if (g != null) g.grabbable = !c;
        if (coverSrc != null) {
            AudioClip cl = HogBike.Rattle();
            if (cl != null) {
                // Opening plays the rattle slightly higher (1.15) than closing.
                coverSrc.pitch = c ? 1.0f : 1.15f;
                coverSrc.PlayOneShot(cl, 0.8f);
            }
        }
        // Sent only when send is true and a bike supplies the netId.
        if (send && bike != null) HogNet.SendCover(bike.netId, c);
    }

    void ApplyCover() {
        if (cover == null) return;
        Vector3 s = coverBase;
        // Scales the cover axis from 2% to full size along a smoothstep; closedT 0.5 gives f =
        // 0.51.
        float f = Mathf.Lerp(0.02f, 1f, Mathf.SmoothStep(0f, 1f, closedT));
        s[coverAxis] *= f;
        cover.localScale = s;
        // Hidden below 0.01 so the 2% sliver does not show when open.
        cover.gameObject.SetActive(closedT > 0.01f);
    }

    void UpdateCover() {
        float target = closed ? 1f : 0f;
        if (!Mathf.Approximately(closedT, target)) {
            // At 1.6 per second, a full open or close takes about 0.63 s.
            closedT = Mathf.MoveTowards(closedT, target, Time.deltaTime * 1.6f);
            ApplyCover();
        }
        PlayerControllerB me = HogController.LocalPlayer();
        if (coverTrig != null)
            coverTrig.hoverTip = closed ? "Rolltor oeffnen : [E]" : "Rolltor schliessen : [E]";
        if (placeTrig != null) {
            // Placing is offered only with the cover open and the local player alive and holding
            // something. The trigger and its collider are both switched, but only when the value
            // changes.
            bool can = !closed && me != null
                && me.currentlyHeldObjectServer != null && !me.isPlayerDead;
            if (placeTrig.interactable != can) placeTrig.interactable = can;
            Collider pc = placeTrig.GetComponent<Collider>();
            if (pc != null && pc.enabled != can) pc.enabled = can;
        }
    }

    /// <summary>Legt das gehaltene Item auf den am wenigsten belegten
    /// Platz der Ladeflaeche.</summary>
    void PlaceItem(PlayerControllerB pl) {
        GrabbableObject g = pl.currentlyHeldObjectServer;
        if (g == null) return;
        // Tries six floor spots on a 2x3 grid: x at 27% and 73% of the width, z at 20%, 50% and
        // 80% of the length. It picks the first spot with the fewest items within 0.30, so ties
        // keep the earlier spot.
        Vector3 best = Vector3.zero; int bestN = int.MaxValue;
        GrabbableObject[] all = GetComponentsInChildren<GrabbableObject>(true);
        for (int a = 0; a < 2; a++)
            for (int b = 0; b < 3; b++) {
                Vector3 lp = new Vector3(
                    Mathf.Lerp(bedMin.x, bedMax.x, 0.27f + a * 0.46f), bedMin.y,
                    Mathf.Lerp(bedMin.z, bedMax.z, 0.20f + b * 0.30f));
                Vector3 wp = transform.TransformPoint(lp);
                int n = 0;
                foreach (GrabbableObject o in all)
                    if (o != null && Vector3.Distance(o.transform.position, wp) < 0.30f) n++;
                if (n < bestN) { bestN = n; best = wp; }
            }
        // Lifts the item by its vertical offset, or 0.10 without item properties, plus 0.03 above
        // the floor point.
        float vo = g.itemProperties != null ? g.itemProperties.verticalOffset : 0.10f;
        try {
            pl.DiscardHeldObject(true, null, best + Vector3.up * (0.03f + vo), false);
        } catch (Exception e) {
            Plugin.Log.LogWarning("[Scout] Ablegen: " + e.Message);
            // If the positioned discard throws, the parameterless overload drops the item where
            // the player stands.
            pl.DiscardHeldObject();
        }
    }

    void AddBox(string n, Vector3 c, Vector3 s, int layer) {
        GameObject go = new GameObject("Anhaenger" + n);
        go.layer = layer;
        // c is trailer-local because the parent is set without keeping the world pose.
        go.transform.SetParent(transform, false);
        go.transform.localPosition = c;
        Vector3 ls = transform.lossyScale;
        // Counter-scaling cancels the trailer's scale on the child, and multiplying the box size
        // by that scale gives the collider its intended world size.
        go.transform.localScale = new Vector3(1f / ls.x, 1f / ls.y, 1f / ls.z);
        BoxCollider bc = go.AddComponent<BoxCollider>();
        bc.size = Vector3.Scale(s, ls);
        // Collection order matters: Setup treats the last entry as the lid.
        cols.Add(bc);
    }

    void LateUpdate() {
        if (bike == null) { Destroy(gameObject); return; }
        // Fallback hitch point 1.6 behind and 0.45 above the bike origin.
        Vector3 hp = hitch != null ? hitch.position
            : bike.transform.position - bike.transform.forward * 1.6f + Vector3.up * 0.45f;
        Vector3 back = -bike.transform.forward;
        // Turns the local tow length into world units using the z scale.
        float L = len * transform.lossyScale.z;
        if (!init) { axleW = hp + back * L; init = true; }

        // Deichselrichtung: die Achse wird nachgezogen, Knick hoechstens 80 Grad
        Vector3 to = Vector3.ProjectOnPlane(axleW - hp, Vector3.up);
        if (to.sqrMagnitude < 1e-4f) to = Vector3.ProjectOnPlane(back, Vector3.up);
        float sg = Vector3.SignedAngle(Vector3.ProjectOnPlane(back, Vector3.up), to, Vector3.up);
        // Limits the bend to 80 degrees from straight behind; a 95-degree bend becomes 80 degrees
        // on the same side.
        if (Mathf.Abs(sg) > 80f) to = Quaternion.AngleAxis(Mathf.Sign(sg) * 80f, Vector3.up)
            * Vector3.ProjectOnPlane(back, Vector3.up);
        Vector3 want = hp + to.normalized * L;

        // Achse auf die Strasse, Hoehe glatt gedaempft (Rampen, Gruben)
        float wheelW = wheelR * transform.lossyScale.y;
        float groundY = float.NaN;
        // Without StartOfRound, every layer is tested.
        int mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        float best = float.MaxValue;
        // Casts from 2 above the wanted point down 8, covering 2 above to 6 below.
        foreach (RaycastHit h in Physics.RaycastAll(want + Vector3.up * 2f,
                Vector3.down, 8f, mask, QueryTriggerInteraction.Ignore)) {
            Collider c = h.collider;
            // Ignores the trailer's own boxes, anything under the trailer or bike, players and
            // items, then keeps the nearest remaining hit.
            if (c == null || cols.Contains(c) || c.transform.IsChildOf(transform)
                || c.transform.IsChildOf(bike.transform)) continue;
            if (c.GetComponentInParent<PlayerControllerB>() != null
                || c.GetComponentInParent<GrabbableObject>() != null) continue;
            if (h.distance < best) { best = h.distance; groundY = h.point.y; }
        }
        // With no ground found, the current height is kept.
        if (float.IsNaN(groundY)) groundY = axleW.y - wheelW;
        float targetY = groundY + wheelW;
        // Jumps over 0.6 snap at once; smaller ones ease in at rate 25, which is about 34% per
        // frame at 60 fps.
        want.y = Mathf.Abs(targetY - axleW.y) > 0.6f ? targetY
            : Mathf.Lerp(axleW.y, targetY, 1f - Mathf.Exp(-25f * Time.deltaTime));

        // Starre Deichsel: feste 3D-Laenge von der Hitch zur Achse; die Hoehe
        // bestimmt nur, wie viel davon waagerecht bleibt.
        float barLen = Vector3.Scale(axleLocal, transform.lossyScale).magnitude;
        // The height drop is capped at 90% of the length, and the rest stays horizontal. For
        // example, a length of 1.93 and a drop of -0.5 leave about 1.87 horizontal, so the
        // distance stays fixed.
        float dy = Mathf.Clamp(want.y - hp.y, -barLen * 0.9f, barLen * 0.9f);
        float rr = Mathf.Sqrt(Mathf.Max(0.01f, barLen * barLen - dy * dy));
        Vector3 towDir = Vector3.ProjectOnPlane(want - hp, Vector3.up).normalized;
        want = new Vector3(hp.x, hp.y + dy, hp.z) + towDir * rr;
        // Horizontal distance the axle moved this frame, used to spin the wheels.
        float roll = Vector3.Distance(    // abgerollte Strecke fuers Drehen
            Vector3.ProjectOnPlane(want, Vector3.up),
            Vector3.ProjectOnPlane(axleW, Vector3.up));
        // Positive when the motion points toward the hitch (forward) and negative when reversing.
        float fbSign = Vector3.Dot(want - axleW, hp - want) >= 0f ? 1f : -1f;
        axleW = want;

        Vector3 target = Vector3.ProjectOnPlane(hp - axleW, Vector3.up);
        if (target.sqrMagnitude < 1e-6f) target = bike.transform.forward;
        Quaternion yaw = Quaternion.LookRotation(target.normalized, Vector3.up);
        // Ausrichtung: Blick zur Hitch, dann um die Querachse gekippt, bis
        // die Achse auf der berechneten Position liegt.
        Vector3 lAxle = Vector3.Scale(axleLocal, transform.lossyScale);
        // Axle offset in the yaw-only frame. Rotating the authored axle offset onto it pitches the
        // trailer so its axle lands on axleW while its origin stays at the hitch.
        Vector3 fr = Quaternion.Inverse(yaw) * (axleW - hp);
        Quaternion tilt = Quaternion.FromToRotation(
            new Vector3(0f, lAxle.y, lAxle.z), new Vector3(0f, fr.y, fr.z));
        transform.rotation = yaw * tilt;
        transform.position = hp;
        if (wheels != null && wheelW > 0.01f) {
            // Rolled distance divided by radius gives the angle; 0.35 rolled on a radius of 0.35
            // adds about 57 degrees.
            spin += fbSign * roll / wheelW * Mathf.Rad2Deg;
            wheels.localRotation = Quaternion.AngleAxis(spin, wheelAxis) * wheelsBase;
        }

        scanT -= Time.deltaTime;
        // Runs the cargo scan four times a second instead of every frame.
        if (scanT <= 0f) { scanT = 0.25f; GrabCargo(); }
        UpdateCover();
    }

    // Faellt etwas auf die Ladeflaeche, zaehlt es als Ladung.
    void GrabCargo() {
        // Searches every item in the scene on each scan.
        GrabbableObject[] all = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        foreach (GrabbableObject g in all) {
            // Skips items that are held, pocketed, held by an enemy or have a parent object. It
            // also skips cargo already on the trailer and items that have been falling for under 1
            // second.
            if (g == null || g.isHeld || g.isHeldByEnemy || g.isPocketed
                || g.parentObject != null) continue;
            if (g.transform.parent == transform) continue;
            if (g.fallTime < 1f) continue;       // noch frisch gefallen: lassen
            Vector3 lp = transform.InverseTransformPoint(g.transform.position);
            // Accepts items over the bed footprint within a 0.1 margin, from 0.3 below the floor
            // up to 0.8 above the bed top.
            if (lp.x < bedMin.x - 0.1f || lp.x > bedMax.x + 0.1f
                || lp.z < bedMin.z - 0.1f || lp.z > bedMax.z + 0.1f) continue;
            if (lp.y < bedMin.y - 0.3f || lp.y > bedMax.y + 0.8f) continue;
            // With the cover closed, no new items become cargo.
            if (closed) continue;                 // Tor zu: Fracht sicher
            // Reparenting keeps the world pose; both positions are then set to the item's new
            // trailer-local position.
            g.transform.SetParent(transform, true);
            g.targetFloorPosition = g.transform.localPosition;
            g.startFallingPosition = g.transform.localPosition;
            Plugin.Log.LogInfo("[Scout] Ladung: " + (g.itemProperties != null
                ? g.itemProperties.itemName : ""));
        }
    }

    void OnDestroy() {
        // Unparents all cargo at its world pose and makes it grabbable again, even if the cover
        // was closed.
        foreach (GrabbableObject g in GetComponentsInChildren<GrabbableObject>(true))
            if (g != null) { g.grabbable = true; g.transform.SetParent(null, true); }
    }
}

// =====================================================================
//  Harmony-Patches rund ums Motorrad
// =====================================================================

// Explosionen in der Naehe beschaedigen das Motorrad, abgestuft nach Abstand.
[HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))]
internal static class HogBlastPatch {
    /// <summary>
    /// InBlast is raised for the duration of SpawnExplosion, and Postfix lowers it without going
    /// below zero.
    /// </summary>
    static void Prefix() { HogBike.InBlast++; }
    static void Postfix(Vector3 explosionPosition, float killRange, float damageRange) {
        HogBike.InBlast = Mathf.Max(0, HogBike.InBlast - 1);
        try {
            // Range is 2.5 beyond the larger radius, and damage falls from 90 at the centre to 25
            // at the edge; with R = 10 and d = 5 the damage is 57.5.
            float R = Mathf.Max(killRange, damageRange) + 2.5f;
            // Loops over a copy, so changes to All during Damage do not disturb the loop, and
            // measures from 0.5 above each bike's origin.
            foreach (HogBike b in HogBike.All.ToArray()) {
                if (b == null || b.wrecked) continue;
                float d = Vector3.Distance(b.transform.position + Vector3.up * 0.5f,
                    explosionPosition);
                if (d < R) b.Damage(Mathf.Lerp(90f, 25f, d / R), "Explosion");
            }
        } catch (Exception e) {
            Plugin.Log.LogWarning("Explosionsschaden: " + e.Message);
        }
    }
}

// Waehrend der Fahrt: kein Slot-Wechsel per Mausrad und kein Sprung.
[HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
internal static class NoSlotScrollWhileRiding {
    /// <summary>
    /// Returning false skips the game's handler, but only for the local player while riding; other
    /// players, or no StartOfRound, run normally.
    /// </summary>
    static bool Prefix(PlayerControllerB __instance) {
        return !HogBike.LocalRiding || StartOfRound.Instance == null
            || __instance != StartOfRound.Instance.localPlayerController;
    }
}

/// <summary>
/// Same rule as the scroll patch, applied to jumping.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
internal static class NoJumpWhileRiding {
    static bool Prefix(PlayerControllerB __instance) {
        return !HogBike.LocalRiding || StartOfRound.Instance == null
            || __instance != StartOfRound.Instance.localPlayerController;
    }
}

// Nach dem Spieler-Update: Fahrer-, Mitfahrer- und Beinposen nachziehen,
// fuer den lokalen Spieler zusaetzlich die Ablage aktualisieren.
[HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
internal static class RiderLatePatch {
    /// <summary>
    /// The active ride's rider gets RiderLate. A bike where this player is the remote rider,
    /// passenger or remote passenger gets OtherLate, and display bikes do the same for their remote
    /// rider.
    /// </summary>
    static void Postfix(PlayerControllerB __instance) {
        HogBike a = HogBike.ActiveRide;
        if (a != null && a.Rider == __instance) a.RiderLate();
        foreach (HogBike b in HogBike.All) {
            if (b == null) continue;
            if (b.remoteRider == __instance || b.passenger == __instance
                || b.remotePassenger == __instance)
                b.OtherLate(__instance);
        }
        foreach (HogBike b in HogBike.Displays)
            if (b != null && b.display && b.remoteRider == __instance)
                b.OtherLate(__instance);
        // The leg passes run on every bike after the poses above.
        foreach (HogBike b in HogBike.All) {
            if (b != null) { b.KickLeg(__instance); b.PaddleLegs(__instance); }
        }
        // Storage is refreshed once per frame, on the local player's update only.
        if (__instance == StartOfRound.Instance?.localPlayerController)
            foreach (HogBike b in HogBike.All)
                if (b != null) b.UpdateStorage();
    }
}
}
