/*
 * Plays a one-off animation that flies a copy of the supply dropship in with a dangling motorcycle
 * model, then swaps the model for a real bike. Begin only creates the host object and stores the
 * dropship. Start then finds the ground under the dropship, builds the mesh and sound copy and the
 * bike model with ropes, and tells the player the distance and direction. Update runs a 20-second
 * timeline: approach until 7 s, then hover and lower the bike, release at 10.2 s, then climb away.
 * The static Busy flag stays set from Begin until the object is destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZaldaFen.CompanyHog;

public class HogDelivery : MonoBehaviour
{
    /// <summary>
    /// Starting height above the landing point, and the height the approach eases down from.
    /// </summary>
    private const float StartH = 75f;
    private const float HoverH = 9f;
    /// <summary>
    /// Metres behind the landing point, against its forward direction, where the approach starts;
    /// also used as the half-angle in degrees for "in front of you".
    /// </summary>
    private const float Approach = 35f;

    /// <summary>
    /// Set by Begin and cleared by the failure path, the end of the timeline, and OnDestroy.
    /// </summary>
    internal static bool Busy;

    private ItemDropship ds;
    private Transform ship;
    private GameObject bikeVis;
    private readonly List<LineRenderer> ropes = new();
    private readonly List<AudioSource> sounds = new();
    private Vector3 land;
    private Quaternion rot;
    private float t;
    private float bikeH;
    /// <summary>
    /// How far the bike model's root sits above its lowest rendered point, measured with the root
    /// at the origin in BuildBike.
    /// </summary>
    private float rootAboveBottom;
    private float shipBottomOffset;
    /// <summary>
    /// Gap between the ship copy's bottom centre and the top of the bike, which is the visible rope
    /// length.
    /// </summary>
    private float hangNow;
    private bool released;

    /// <summary>
    /// Start runs on a later frame, so everything it reads from ds must still exist then.
    /// </summary>
    internal static void Begin(ItemDropship ds)
    {
        Busy = true;
        var go = new GameObject("HogDelivery");
        var d = go.AddComponent<HogDelivery>();
        d.ds = ds;
    }

    private void Start()
    {
        try
        {
            land = ds.transform.position;
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            var me = HogController.LocalPlayer();
            Plugin.Log.LogInfo($"[Lieferung] Dropship-Wurzel {ds.transform.position}, Animator {(ds.shipAnimator != null ? ds.shipAnimator.transform.position.ToString() : "-")}, Fahrzeugpunkt {(ds.deliverVehiclePoint != null ? ds.deliverVehiclePoint.position.ToString() : "-")}, Item-Punkt {(ds.itemSpawnPositions != null && ds.itemSpawnPositions.Length > 0 && ds.itemSpawnPositions[0] != null ? ds.itemSpawnPositions[0].position.ToString() : "-")}, Spieler {(me != null ? me.transform.position.ToString() : "-")}");
            // If nothing is hit from 3 m above, the ray is retried from 300 m above; if both miss,
            // land stays at the dropship root.
            if (Physics.Raycast(land + Vector3.up * 3f, Vector3.down, out var ground, 600f, mask, QueryTriggerInteraction.Ignore))
            {
                land = ground.point;
            }
            else if (Physics.Raycast(land + Vector3.up * 300f, Vector3.down, out ground, 900f, mask, QueryTriggerInteraction.Ignore))
            {
                land = ground.point;
            }
            // Only the yaw is kept, so the ship and bike stay upright whatever tilt the dropship
            // has.
            rot = Quaternion.Euler(0f, ds.transform.eulerAngles.y, 0f);

            ship = BuildShip();
            BuildBike();
            Plugin.Log.LogInfo($"[Lieferung] Landepunkt {land}, Schiff-Teile {ship.childCount}, Sounds {sounds.Count}");
            var local = HogController.LocalPlayer();
            string note = string.Empty;
            if (local != null)
            {
                var toGround = land - local.transform.position;
                Plugin.Log.LogInfo($"[Lieferung] Boden-Landepunkt {land}, Hoehenunterschied zum Spieler {toGround.y:F1} m");
                toGround.y = 0f;
                var rel = Vector3.SignedAngle(Vector3.ProjectOnPlane(local.transform.forward, Vector3.up), toGround, Vector3.up);
                // SignedAngle around up is positive clockwise seen from above. So rel 20 gives
                // front, 60 gives right, -60 gives left, and -150 gives behind.
                string where = Mathf.Abs(rel) < Approach ? "vor dir" : Mathf.Abs(rel) > 145f ? "hinter dir" : rel > 0f ? "rechts von dir" : "links von dir";
                note = $" Landeplatz: {Mathf.RoundToInt(toGround.magnitude)} m {where}.";
                Plugin.Log.LogInfo($"[Lieferung] Spieler {Mathf.RoundToInt(toGround.magnitude)} m entfernt");
            }
            HogController.Tip("Lieferschiff im Anflug", "Dein Motorrad wird gebracht!" + note);
        }
        catch (Exception e)
        {
            // Any exception skips the animation: the real bike is placed 0.5 m above the dropship
            // root and the object removes itself.
            Plugin.Log.LogWarning($"[Lieferung] Animation fehlgeschlagen, Motorrad wird direkt abgestellt: {e}");
            HogController.SpawnBike(ds.transform.position + Vector3.up * 0.5f, Quaternion.Euler(0f, ds.transform.eulerAngles.y, 0f), false, 0);
            Busy = false;
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Copies every renderer with a mesh under the dropship visual, except pieces whose world
    /// bounds diagonal exceeds 60 m. It then adds copies of its looping sounds and places the root
    /// at the start of the approach.
    /// </summary>
    private Transform BuildShip()
    {
        Transform root = new GameObject("HogDropship").transform;
        root.SetParent(transform, false);
        // Build the copy in the local space of the dropship visual.
        Transform visual = ds.shipAnimator != null ? ds.shipAnimator.transform : ds.transform;
        Matrix4x4 space = visual.worldToLocalMatrix;
        Bounds box = new();
        bool any = false;
        foreach (MeshRenderer mr in visual.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            if (mr.bounds.size.magnitude > 60f) continue;
            // Maps the piece's local space into the visual's local space, so the copies keep their
            // layout relative to each other under the new root.
            Matrix4x4 m = space * mr.transform.localToWorldMatrix;
            var piece = new GameObject(mr.name).transform;
            piece.SetParent(root, false);
            piece.localPosition = m.GetColumn(3);
            piece.localRotation = m.rotation;
            piece.localScale = m.lossyScale;
            var nf = piece.gameObject.AddComponent<MeshFilter>();
            nf.sharedMesh = mf.sharedMesh;
            var nr = piece.gameObject.AddComponent<MeshRenderer>();
            nr.sharedMaterials = mr.sharedMaterials;
            nr.enabled = true;
            // The box grows from four corners of each mesh's local bounds, transformed into the
            // visual's space.
            foreach (Vector3 corner in new[]
                     { mf.sharedMesh.bounds.min, mf.sharedMesh.bounds.max,
                       new Vector3(mf.sharedMesh.bounds.min.x, mf.sharedMesh.bounds.max.y, mf.sharedMesh.bounds.min.z),
                       new Vector3(mf.sharedMesh.bounds.max.x, mf.sharedMesh.bounds.min.y, mf.sharedMesh.bounds.max.z) })
            {
                Vector3 p = m.MultiplyPoint3x4(corner);
                // The first point seeds a zero-size box so the world origin of a default Bounds is
                // not swept in.
                if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                else box.Encapsulate(p);
            }
        }
        // Move the copy so its bottom centre sits on the root.
        var bottomCenter = new Vector3(box.center.x, box.min.y, box.center.z);
        // After this shift the root's position is the ship's bottom centre, which the hang and
        // rope maths in Update rely on.
        foreach (Transform child in root)
            child.localPosition -= bottomCenter;

        shipBottomOffset = 0f;
        // Only looping clips are copied. Volume is raised to at least 0.3 so a quiet source is
        // still heard over the 25–350 m linear range, and Update fades it out later.
        foreach (AudioSource src in ds.GetComponentsInChildren<AudioSource>(true))
        {
            if (src.clip == null || !src.loop) continue;
            var s = root.gameObject.AddComponent<AudioSource>();
            s.clip = src.clip;
            s.loop = true;
            s.volume = Mathf.Max(0.3f, src.volume);
            s.pitch = src.pitch;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 25f;
            s.maxDistance = 350f;
            s.dopplerLevel = 0f;
            s.Play();
            sounds.Add(s);
        }
        root.position = land + rot * new Vector3(0f, 0f, -Approach) + Vector3.up * StartH;
        root.rotation = rot;
        return root;
    }

    private void BuildBike()
    {
        // Builds a visual-only bike: physics bodies and colliders are destroyed and sounds are
        // muted, so it cannot collide or play audio while hanging.
        bikeVis = Instantiate(Plugin.BikePrefab);
        bikeVis.transform.localScale = Vector3.one * Mathf.Max(0.2f, Plugin.BikeScale.Value);
        foreach (var rb in bikeVis.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
        foreach (var col in bikeVis.GetComponentsInChildren<Collider>(true)) Destroy(col);
        foreach (var src in bikeVis.GetComponentsInChildren<AudioSource>(true)) src.enabled = false;
        bikeVis.transform.rotation = rot;
        // At the origin, renderer bounds are relative to the root. For example, bounds from y -0.4
        // to 1.1 give bikeH 1.5 and rootAboveBottom 0.4. With no renderers the values fall back to
        // 1.5 and 0.
        bikeVis.transform.position = Vector3.zero;
        Bounds b = new();
        bool any = false;
        foreach (Renderer r in bikeVis.GetComponentsInChildren<Renderer>())
        {
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }
        bikeH = any ? b.size.y : 1.5f;
        rootAboveBottom = any ? -b.min.y : 0f;
        // Reuses the first rope material found on the dropship, else a new HDRP/Unlit material.
        Material rope = null;
        if (ds.ropes != null)
            foreach (LineRenderer lr in ds.ropes)
                if (lr != null && lr.sharedMaterial != null) { rope = lr.sharedMaterial; break; }
        for (int i = 0; i < 4; i++) // the bike hangs on four ropes
        {
            var seil = new GameObject("Seil" + i).AddComponent<LineRenderer>();
            seil.transform.SetParent(transform, false);
            seil.positionCount = 2;
            seil.widthMultiplier = 0.035f;
            seil.useWorldSpace = true;
            seil.sharedMaterial = rope != null ? rope : new Material(Shader.Find("HDRP/Unlit"));
            ropes.Add(seil);
        }
        hangNow = 1.2f;
    }

    private void Update()
    {
        if (ship == null) return;
        t += Time.deltaTime;
        Vector3 target;
        float hang = hangNow;
        // Final gap that puts the bike's bottom 7.9 m below the ship's bottom, about 1.1 m above
        // ground at the 9 m hover. For example, bikeH 1.5 gives a gap of 6.4.
        float couplingH = 7.9f - bikeH;
        if (t < 7f)
        {
            // Cubic ease-out. At t=3.5, a=0.875, so the ship is 4.375 m back and at Lerp(75, 9,
            // 0.875) = 17.25 m.
            float a = 1f - Mathf.Pow(1f - t / 7f, 3f);
            target = land + rot * new Vector3(0f, 0f, -Approach * (1f - a))
                   + Vector3.up * Mathf.Lerp(StartH, HoverH, a);
        }
        else if (t < 11f)
        {
            target = land + Vector3.up * HoverH;
            // Lowers from 7.5 s to 10 s; release waits until 10.2 s so the bike has fully come
            // down.
            if (t > 7.5f)
                hang = Mathf.Lerp(1.2f, couplingH, Mathf.SmoothStep(0f, 1f, (t - 7.5f) / 2.5f));
            if (t >= 10.2f && !released) Release();
        }
        else
        {
            // Quadratic climb. At t=15, u=4, so the ship is at 9+35.2 = 44.2 m height and 19.2 m
            // ahead.
            float u = t - 11f;
            target = land + Vector3.up * (HoverH + u * u * 2.2f)
                   + rot * new Vector3(0f, 0f, u * u * 1.2f);
            // Volume drops 0.08 per second, so a source at 0.3 is silent after about 3.75 s.
            foreach (var s in sounds) if (s != null) s.volume = Mathf.Max(0f, s.volume - Time.deltaTime * 0.08f);
            if (t > 20f)
            {
                Busy = false;
                Destroy(gameObject);
                return;
            }
        }

        // sway a little
        float sway = Mathf.Sin(t * 1.3f) * (t < 7f ? 3f : 1.2f);
        ship.position = target + Vector3.up * Mathf.Sin(t * 2.1f) * 0.15f;
        // Pitch sways at 0.6 of the roll; the roll is ±3° on approach and ±1.2° afterwards.
        ship.rotation = rot * Quaternion.Euler(sway * 0.6f, 0f, sway);

        // Outside the lowering window, hang keeps its last value on the next frame.
        hangNow = hang;
        if (!released && bikeVis != null)
        {
            Vector3 hangPoint = ship.position - Vector3.up * hang;
            // Sets the root so the bike's bottom is bikeH below the hang point, which puts the
            // bike's top exactly at the hang point.
            bikeVis.transform.position = hangPoint - Vector3.up * bikeH + Vector3.up * rootAboveBottom;
            bikeVis.transform.rotation = rot * Quaternion.Euler(0f, 0f, Mathf.Sin(t * 1.7f) * 2f);
            // The bike's top point.
            Vector3 bikeTop = bikeVis.transform.position + Vector3.up * (bikeH - rootAboveBottom);
            Vector3 fwd = rot * Vector3.forward;
            Vector3 side = rot * Vector3.right;
            for (int i = 0; i < ropes.Count; i++)
            {
                // Ropes 0 and 1 attach at the front, 2 and 3 at the back; even indices are on the
                // right. The ship end uses 0.6 of the offset and the bike end 0.8, so the ropes
                // splay outward toward the bike.
                Vector3 off = (i < 2 ? fwd : -fwd) * 0.7f + (i % 2 == 0 ? side : -side) * 0.35f;
                ropes[i].SetPosition(0, ship.position + off * 0.6f);
                ropes[i].SetPosition(1, bikeTop + off * 0.8f);
            }
        }
    }

    /// <summary>
    /// The real bike appears where the model's root was. Clearing the list keeps Update from
    /// touching destroyed ropes.
    /// </summary>
    private void Release()
    {
        released = true;
        Vector3 at = bikeVis.transform.position;
        Destroy(bikeVis);
        foreach (var r in ropes) if (r != null) Destroy(r.gameObject);
        ropes.Clear();
        HogController.SpawnBike(at, rot, false, 0);
        Plugin.Log.LogInfo($"[Lieferung] Motorrad abgesetzt bei {at}");
    }

    /// <summary>
    /// Clears Busy and removes the unparented bike model, if not yet released, however the object
    /// is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        Busy = false;
        if (bikeVis != null) Destroy(bikeVis);
    }
}
