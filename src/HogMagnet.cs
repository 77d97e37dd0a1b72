/*
 * Builds a loading platform with a ramp and railings onto the ship's stern, adds a lever-switched
 * magnet that pulls motorcycles onto docks, and removes railing geometry and blocking colliders
 * from the stern area. The single component is created by Ensure. Its Start then parents it to the
 * ship hull and builds everything in hull-local coordinates, in this order: railing trim, platform
 * and ramp, magnet copies (which measure the magnet face), docks placed from that measurement,
 * audio, lever and trigger. Toggle is reached from the lever or from NetSet. It starts a short
 * charge, after which Update calls Grab; Grab hands each chosen HogBike a dock and a rotation and
 * starts the pull. Update then steps every held bike toward its dock each frame. Colliders that
 * are switched off are kept in the static list killed, and Update switches them off again every
 * 0.25 s.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ZaldaFen.CompanyHog
{
    // Magnet-Plattform am Heck des Schiffs.
    //
    // Plattform und Rampe werden ans Heck gebaut, eine verkleinerte Kopie des
    // Cruiser-Magneten sitzt an der Wand, ein Hebel schaltet den Magneten.
    // Gelaender-Dreiecke im Heckbereich werden gekappt, unsichtbare Waende an der
    // Plattformkante abgeschaltet. Fremde Collider bleiben an und werden protokolliert.
    public class HogMagnet : MonoBehaviour
    {
        /// <summary>
        /// Single live instance; Ensure only creates a new one while this is null.
        /// </summary>
        internal static HogMagnet Instance;

        private const float Floor = -0.07f;      // Lokalhoehe der Plattform
        private const float Edge = 12.97f;       // Schiffslokales x der Heckkante
        private const float Ext = 0.45f;
        private const float WallX = 11.3f;       // Wandebene fuer Magnet und Hebel
        /// <summary>
        /// Vertical drop of the ramp from platform level; the ramp bottom therefore sits at Floor -
        /// 3 = -3.07 hull-local.
        /// </summary>
        private const float RampDrop = 3f;
        private const float Range = 15f;         // Reichweite des Magneten

        private static readonly Vector3 DockLocal = new Vector3(11.72f, -0.01f, -9f);
        private static readonly Vector3 MagnetLocal = new Vector3(11.4f, 0.78f, -9f);
        private static readonly Vector3 MagnetLocal2 = new Vector3(11.4f, 0.78f, -6.5f);
        /// <summary>
        /// Horizontal run for a 3 m drop at 35 degrees: 3 / tan(35°) ≈ 3 / 0.700 ≈ 4.28 m along +x
        /// beyond the platform's outer edge.
        /// </summary>
        private static readonly float RampRun = RampDrop / Mathf.Tan(35f * Mathf.Deg2Rad);  // Rampe: 3 m runter, 35 Grad
        private static readonly Vector3 LeverLocal = new Vector3(11.36f, 1.4f, -4.4f);
        private static readonly Vector3 CruiserMagnetLocal = new Vector3(-2.3f, 2.46f, -9.97f);

        // Magnetvorderseite (schiffslokales x), wird am Modell gemessen.
        private float magnetFaceX = 11.75f;
        // Funken am Magnetbauch (Partikel der Kopie), schalten mit dem Hebel
        private readonly List<ParticleSystem> sparks = new List<ParticleSystem>();

        /// <summary>
        /// Seconds until the first edge probe (2 s after start); Update then resets it to 5 s
        /// between probes.
        /// </summary>
        private float probeNext = 2f;
        private float reNext;
        /// <summary>
        /// Remaining charge time after the magnet is switched on; a negative value means no grab is
        /// pending.
        /// </summary>
        private float chargeT = -1f;
        private Quaternion pullRot = Quaternion.identity;

        // Pruefpfad an der Plattformkante, xz-Punkte lokal
        private static readonly Vector2[][] EdgePaths =
        {
            new Vector2[] { new Vector2(13.03f, -2.6f), new Vector2(13.03f, -10.75f) },
        };

        /// <summary>
        /// hull is the parent of every generated object, and all positions in this class are local
        /// to it; dock serves non-scout bikes and dock2 serves scout bikes.
        /// </summary>
        private Transform hull, dock, dock2, lever, handle;
        private bool on;
        private AudioSource hum, sfx;
        /// <summary>
        /// Static, so it outlives an instance; Start clears it before any new colliders are added.
        /// </summary>
        private static readonly List<Collider> killed = new List<Collider>();
        private InteractTrigger trig;
        /// <summary>
        /// Lever position from 0 (off) to 1 (on), eased in Update and mapped to the handle's tilt.
        /// </summary>
        private float leverAngle;

        /// <summary>
        /// Does nothing until StartOfRound and its elevatorTransform exist, so it can be called
        /// repeatedly until the ship is ready; it creates the GameObject once, and the real setup
        /// happens later in Start.
        /// </summary>
        internal static void Ensure()
        {
            if (Instance != null) return;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.elevatorTransform == null) return;
            GameObject go = new GameObject("HogMagnet");
            Instance = go.AddComponent<HogMagnet>();
        }

        private void Start()
        {
            var sor = StartOfRound.Instance;
            // Searches down from the ship's root for "HangarShip" and falls back to the elevator
            // transform itself if no such object exists.
            hull = FindIn(sor.elevatorTransform.root, "HangarShip") ?? sor.elevatorTransform;
            transform.SetParent(hull, false);
            // Trimming runs before any Hog objects are built, so the triangle and collider filters
            // see only the ship's own railings.
            killed.Clear();
            TrimRailings();

            Transform catwalk = FindIn(hull, "CatwalkShip");
            Renderer catwalkRend = catwalk != null ? catwalk.GetComponent<Renderer>() : null;
            // The platform and ramp reuse the catwalk grate material when one is found; otherwise
            // MakeSlab keeps the renderer's default material.
            Material grate = catwalkRend != null ? catwalkRend.sharedMaterial : null;

            // Plattform + Rampe hinter dem Schiff
            float za = -10.82f, zb = -2.57f, xTop = 13.42f;
            // Corners run a, b, c, d around the rectangle from x 12.97 to 13.42 and z -10.82 to
            // -2.57, so the platform is 0.45 m deep and 8.25 m long, with grid UVs on its top.
            MakeSlab("HogPlattform", new Vector3(Edge, Floor, za), new Vector3(Edge, Floor, zb),
                     new Vector3(xTop, Floor, zb), new Vector3(xTop, Floor, za), grate, 0.12f, GridUv);
            // The ramp starts at the platform's outer edge xTop, and a rail is built on each long
            // side at za and zb.
            MakeRamp(za, zb, xTop, grate);
            RampRail(za, xTop);
            RampRail(zb, xTop);

            // Dock-Punkte (Ziel des Magneten)
            dock = new GameObject("HogDock").transform;
            // Temporary dock position; it is replaced below once CopyCruiserMagnet has measured
            // the magnet face.
            dock.SetParent(hull, false);
            dock.localPosition = DockLocal;
            dock.localRotation = Quaternion.identity;

            // Kopie des dicken Cruiser-Magneten, 40 % kleiner, an die Wandseite
            Transform big = FindIn(hull, "GiantCylinderMagnet");
            // Without the "GiantCylinderMagnet" model no copy, no sparks and no audio are created,
            // and magnetFaceX keeps its default of 11.75.
            if (big != null)
            {
                CopyCruiserMagnet(big, MagnetLocal);
                // The second copy for the scout dock is made only when Plugin.ScoutPrefab is set;
                // dock2 is still created either way.
                if (Plugin.ScoutPrefab != null) CopyCruiserMagnet(big, MagnetLocal2);
            }

            // Scout-Dock neben dem zweiten Magneten
            dock2 = new GameObject("ScoutDock").transform;
            // Both docks sit 0.16 m in front of the measured magnet face and 0.10 m up. With the
            // default face 11.75 that gives local x 11.91, at z -6.5 for the scout and z -9 for
            // the main dock.
            dock2.SetParent(hull, false);
            dock2.localPosition = new Vector3(magnetFaceX + 0.16f, 0.10f, MagnetLocal2.z);
            dock.localPosition = new Vector3(magnetFaceX + 0.16f, 0.10f, DockLocal.z);

            // Summton: Einstellungen vom AudioSource des Cruiser-Magneten
            if (big != null)
            {
                // The includeInactive flag lets the search also find an AudioSource on an inactive
                // child.
                AudioSource b = big.GetComponentInChildren<AudioSource>(true);
                GameObject h = new GameObject("HogMagnetSummen");
                h.transform.SetParent(hull, false);
                h.transform.localPosition = MagnetLocal;
                hum = h.AddComponent<AudioSource>();
                if (b != null)
                {
                    // Falloff settings come from the model's source, but the clip is replaced
                    // below by StartOfRound.magnetAudio when that clip exists.
                    hum.clip = b.clip;
                    hum.volume = b.volume;
                    hum.outputAudioMixerGroup = b.outputAudioMixerGroup;
                    hum.minDistance = b.minDistance;
                    hum.maxDistance = b.maxDistance;
                    hum.rolloffMode = b.rolloffMode;
                }
                // StartOfRound.magnetAudio ist der Sound, wie er auf dem Schiff klingt
                if (sor.magnetAudio != null && sor.magnetAudio.clip != null)
                    hum.clip = sor.magnetAudio.clip;
                // The hum plays fully in 3D at the first magnet's position and loops only while
                // the magnet is on (see Toggle).
                hum.spatialBlend = 1f;
                hum.loop = true;
                hum.playOnAwake = false;
                // A second source on the same object plays the one-shot on/off clips. Its
                // maxDistance is at least 30 m so the switch sound carries further than the hum
                // may.
                sfx = h.gameObject.AddComponent<AudioSource>();
                sfx.spatialBlend = 1f;
                sfx.playOnAwake = false;
                sfx.outputAudioMixerGroup = hum.outputAudioMixerGroup;
                sfx.minDistance = hum.minDistance;
                sfx.maxDistance = Mathf.Max(30f, hum.maxDistance);
                sfx.rolloffMode = hum.rolloffMode;

                // Original-Magnet auf seine neue Position setzen
                big.localPosition = CruiserMagnetLocal;
            }

            // Hebel
            Transform originLever = FindIn(hull, "MagnetLever");
            // The lever root is created even without a "MagnetLever" model; it then has no
            // renderer, and SnapToWall leaves it where it is.
            lever = new GameObject("HogMagnetLever").transform;
            lever.SetParent(hull, false);
            lever.localPosition = LeverLocal;
            lever.localRotation = Quaternion.identity;
            if (originLever != null)
            {
                // Gehaeuse um 57.9 Grad zur Wand gedreht
                Transform g = CopyMesh(originLever, "Gehaeuse");
                g.SetParent(lever, false);
                g.localPosition = Vector3.zero;
                // Turning by -57.9 degrees is applied before the source's own local rotation, so
                // the copied housing keeps its pose and is only turned about the hull's vertical
                // axis.
                g.localRotation = Quaternion.Euler(0f, -57.9f, 0f) * originLever.localRotation;
                g.localScale = originLever.localScale;
                // The handle copy is parented to the housing so Update can tilt it in place by
                // setting its local rotation.
                Transform h = FindIn(originLever, "LeverSwitchHandle");
                if (h != null)
                {
                    handle = CopyMesh(h, "Griff");
                    handle.SetParent(g, false);
                    handle.localPosition = h.localPosition;
                    handle.localRotation = h.localRotation;
                    handle.localScale = h.localScale;
                }
            }
            // Hebel an die Wand ruecken (gleiche Wandebene 11.3 wie der Magnet)
            SnapToWall(lever, WallX);

            // The trigger hangs on the lever root, so it follows the position that SnapToWall has
            // just set.
            MakeTrigger();
            Plugin.Log.LogInfo("[Magnet] Motorrad-Magnet am Schiff eingebaut");
        }

        // =====================================================================
        // MakeSlab: Oberflaeche + Unterseite + Wandung
        private const float Uv = 0.036f;

        // UV wie das Gitter des Laufstegs: z -> U, x -> V.
        private static Vector2 GridUv(Vector3 p)
        {
            // Maps hull-local z to U and x to V at fixed rates. Example: the corner (13.42, -0.07,
            // -10.82) gives U = 0.4466 - 10.82·0.03527 ≈ 0.065 and V = 0.4973 - 13.42·0.0378 ≈
            // -0.010.
            return new Vector2(0.4466f + p.z * 0.03527f, 0.4973f - p.x * 0.0378f);
        }

        /// <summary>
        /// Extrudes the quad a, b, c, d downward by thick into a closed box mesh with its own
        /// vertices per face. The mesh also becomes a MeshCollider on layer 8, parented to hull.
        /// </summary>
        private GameObject MakeSlab(string name, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                                    Material mat, float thick = 0.12f,
                                    Func<Vector3, Vector2> topUv = null)
        {
            // Extrusion is straight down in hull space, so for a sloped quad like the ramp the
            // underside is offset vertically rather than along the face normal.
            Vector3 down = Vector3.down * thick;
            Vector3[] top = { a, b, c, d };
            Vector3[] bot = { a + down, b + down, c + down, d + down };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            bool topFace = false;
            // Each quad emits 4 new vertices and 2 triangles (o,o+1,o+2) and (o,o+2,o+3). Unless
            // topUv applies, UVs are planar, measured along edge p0→p1 and its perpendicular in
            // the face plane and scaled by Uv, so 1 m is 0.036 UV units.
            Action<Vector3, Vector3, Vector3, Vector3> quad = (p0, p1, p2, p3) =>
            {
                int o = v.Count;
                Vector3 eu = (p1 - p0).normalized;
                Vector3 nv = Vector3.Cross(p1 - p0, p3 - p0).normalized;
                Vector3 ev = Vector3.Cross(nv, eu);
                foreach (Vector3 q in new[] { p0, p1, p2, p3 })
                {
                    v.Add(q);
                    uv.Add(topFace && topUv != null
                        ? topUv(q)
                        : new Vector2(Vector3.Dot(q - p0, eu), Vector3.Dot(q - p0, ev)) * Uv);
                }
                tri.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
            };
            // Oberflaeche Richtung Himmel, Unterseite zur Erde
            Vector3 up = Vector3.Cross(b - a, d - a).y > 0f ? Vector3.up : Vector3.down;
            // The upward normal's sign decides winding. For the platform, cross(b-a, d-a) =
            // cross((0,0,8.25),(0.45,0,0)) = (0, 3.71, 0), so top keeps the order a, b, c, d and
            // the bottom is reversed.
            topFace = true;
            // topFace is true only for this call, so only the top receives topUv coordinates; the
            // bottom and sides use planar UVs.
            if (up.y > 0f) quad(top[0], top[1], top[2], top[3]); else quad(top[3], top[2], top[1], top[0]);
            topFace = false;
            if (up.y > 0f) quad(bot[3], bot[2], bot[1], bot[0]); else quad(bot[0], bot[1], bot[2], bot[3]);
            // Each side wall is added twice with opposite windings, so the edges render from both
            // sides no matter which way the corners run.
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                quad(top[i], bot[i], bot[j], top[j]);
                quad(top[j], bot[j], bot[i], top[i]);
            }
            var m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            // Normals are recalculated after the mesh is built; because faces share no vertices,
            // each face stays flat-shaded.
            m.RecalculateNormals();
            m.RecalculateBounds();

            GameObject go = new GameObject(name);
            go.transform.SetParent(hull, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            go.AddComponent<MeshCollider>().sharedMesh = m;
            go.layer = 8;
            return go;
        }

        /// <summary>
        /// Builds the ramp as a slab from the platform edge xTop down RampDrop over RampRun along
        /// +x. Its V coordinate is stretched by the slope factor so the grid spacing per metre of
        /// ramp surface matches the flat platform.
        /// </summary>
        private void MakeRamp(float za, float zb, float xTop, Material mat)
        {
            const float depth = RampDrop;
            float run = RampRun;
            // Slope length ≈ sqrt(4.28² + 3²) ≈ 5.23 m, so slope = len / run ≈ 1.22, which is
            // 1/cos 35°.
            float len = Mathf.Sqrt(run * run + depth * depth);
            float yBottom = Floor - depth;
            // V at the ramp's top edge; it equals GridUv's V there, so the texture continues
            // without a seam from platform to ramp.
            float vTop = GridUv(new Vector3(xTop, Floor, 0)).y;
            float slope = len / run;
            // The UV lambda keeps GridUv's U from z and lowers V by 0.0378·1.22 per metre of x
            // past xTop. Example: at the ramp foot x ≈ 17.70, V ≈ -0.010 - 4.28·1.22·0.0378 ≈
            // -0.208.
            MakeSlab("HogRampe", new Vector3(xTop, Floor, za), new Vector3(xTop, Floor, zb),
                     new Vector3(xTop + run, yBottom, zb), new Vector3(xTop + run, yBottom, za),
                     mat, 0.12f,
                     p => new Vector2(GridUv(p).x, vTop - (p.x - xTop) * slope * 0.0378f));
        }

        // Verkleinerte Kopie des Cruiser-Magneten an der Wand
        private void CopyCruiserMagnet(Transform big, Vector3 where)
        {
            // The clone is parented to hull directly. The name check below only separates the
            // first copy from the second so that only the first one sets magnetFaceX.
            GameObject mg = Instantiate(big.gameObject, hull);
            mg.name = (where == MagnetLocal) ? "HogMagnetModell" : "ScoutMagnetModell";
            // Children whose names start with "MagnetAudio" or "MagnetPoint" are destroyed
            // immediately, so the copy holds neither the model's sound object nor its magnet
            // point.
            foreach (string pat in new[] { "MagnetAudio", "MagnetPoint" })
                foreach (Transform t in mg.GetComponentsInChildren<Transform>(true))
                    if (t != null && t != mg.transform && t.name.StartsWith(pat))
                        UnityEngine.Object.DestroyImmediate(t.gameObject);
            // Collider raus
            foreach (Collider c in mg.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            // Kein Audio und keine Skripte in der Kopie
            foreach (AudioSource a in mg.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(a);
            foreach (MonoBehaviour m in mg.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(m);

            mg.transform.localPosition = where;
            // The copy is turned -90 degrees about hull up relative to the model and scaled to 40
            // %, then pushed flat against the wall plane at x 11.3.
            mg.transform.localRotation =
                Quaternion.Euler(0f, -90f, 0f) * big.localRotation;
            mg.transform.localScale = big.localScale * 0.40f;
            SnapToWall(mg.transform, WallX);

            // Magnetvorderseite = auskragendste Geometrie (Partikel ausgenommen)
            float best = float.MinValue;
            // The face is the largest hull-local x over all eight corners of each non-particle
            // renderer's world bounds. Example: a copy snapped to 11.3 that juts 0.45 m gives best
            // ≈ 11.75.
            foreach (Renderer r in mg.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Bounds o = r.bounds;
                for (int i = 0; i < 8; i++)
                {
                    best = Mathf.Max(best, hull.InverseTransformPoint(new Vector3(
                        (i & 1) == 0 ? o.min.x : o.max.x,
                        (i & 2) == 0 ? o.min.y : o.max.y,
                        (i & 4) == 0 ? o.min.z : o.max.z)).x);
                }
            }
            // Only the first copy may set the face, and only if the value falls in the open range
            // 11.3 to 12.8; otherwise the default 11.75 stays.
            if (where == MagnetLocal && best > WallX && best < 12.8f) magnetFaceX = best;
            Plugin.Log.LogInfo($"[Magnet] Magnet-Vorderseite x={magnetFaceX:F2}");

            // Funken der Kopie: Emission halbieren, erst mit dem Hebel abspielen
            foreach (ParticleSystem ps in mg.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Hierarchy scaling lets the particles shrink with the 0.4 scale. Emission is
                // halved and every system is stopped and cleared, so sparks appear only once
                // Toggle plays them.
                ParticleSystem.MainModule main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.playOnAwake = false;
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTimeMultiplier *= 0.5f;
                em.rateOverDistanceMultiplier *= 0.5f;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                sparks.Add(ps);
            }
            Plugin.Log.LogInfo($"[Magnet] kleiner Cruiser-Magnet, Funken: {sparks.Count}");
        }

        // Objekt so verschieben, dass seine hinterste Geometrie an der Wand liegt
        private void SnapToWall(Transform t, float wallX)
        {
            // Finds the smallest hull-local x over all non-particle renderer bound corners, then
            // shifts t along x so that point lands 5 mm in front of wallX. Example: minX 11.10 and
            // wallX 11.3 move t by +0.205.
            bool found = false;
            float minX = float.MaxValue;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Bounds o = r.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = new Vector3((i & 1) == 0 ? o.min.x : o.max.x,
                                            (i & 2) == 0 ? o.min.y : o.max.y,
                                            (i & 4) == 0 ? o.min.z : o.max.z);
                    minX = Mathf.Min(minX, hull.InverseTransformPoint(p).x);
                    found = true;
                }
            }
            // With no renderer, for example a lever without a model, t keeps its position. The
            // shift is applied to localPosition, which is hull-local here because callers parent t
            // to hull.
            if (found)
                t.localPosition += new Vector3(wallX + 0.005f - minX, 0f, 0f);
        }

        private static bool BackZone(Vector3 p)
        {
            // The stern region cleared of railing: x beyond 12.75 and z strictly between -10.9 and
            // -2.45. The platform's z range -10.82 to -2.57 falls inside it.
            return p.x > 12.75f && p.z > -10.9f && p.z < -2.45f;
        }

        private static Material MatOf(Transform hull, string n)
        {
            Transform t = FindIn(hull, n);
            Renderer r = t != null ? t.GetComponent<Renderer>() : null;
            return r != null ? r.sharedMaterial : null;
        }

        // Gelaender entlang der Rampe: Stangen, Pfosten, Blenden und unsichtbare Wand
        private void RampRail(float z, float xTop)
        {
            // Materials are looked up by the ship's object names; whichever of rail or post
            // material is missing takes the other's, and the lining materials may stay null.
            Material gmat = MatOf(hull, "ShipRails");
            Material pmat = MatOf(hull, "ShipRailPosts");
            Material zmat = MatOf(hull, "CatwalkRailLining");
            var lmat = MatOf(hull, "CatwalkRailLiningB");
            if (gmat == null) gmat = pmat; if (pmat == null) pmat = gmat;
            // Invisible walls use the layer of the first child of "Railing" when it exists,
            // otherwise layer 28.
            int lay = 28;
            Transform grl = FindIn(hull, "Railing");
            if (grl != null && grl.childCount > 0) lay = grl.GetChild(0).gameObject.layer;
            // side is +1 for the rail at zb (-2.57) and -1 for the rail at za (-10.82). outz moves
            // the rail 0.065 m inward, to -2.635 and -10.755.
            float side = z > -6.7f ? 1f : -1f;
            float outz = z - side * 0.065f;
            const float fall = 2.6f;
            // The rail descends only 2.6 m of the ramp's 3 m, so its run is 4.28·2.6/3 ≈ 3.71 m.
            // edgeLine follows the platform edge and then the full ramp slope down to y -3.07.
            float run = RampRun * (fall / RampDrop);
            List<Vector3> edgeLine = new List<Vector3> {
                new Vector3(Edge, Floor, z), new Vector3(xTop, Floor, z),
                new Vector3(xTop + RampRun, -(3.07f), z) };
            List<Vector3> rmp = new List<Vector3> {
                new Vector3(xTop, Floor, outz), new Vector3(xTop + run, Floor - fall, outz) };
            // Schachtkopf hinten (Original x=12.96)
            Vector3 k0 = new Vector3(12.96f, Floor, -6.695f + side * 4.245f);
            // For each of the two heights, 1.47 m and 0.77 m, a rail runs from the ship's rail
            // head k0 to the knee above the ramp top and then down the slope. The first segment
            // starts 0.05 m behind k0, and each segment is 0.03 m longer so the joints overlap.
            foreach (float h in new[] { 1.47f, 0.77f })
            {
                Vector3 start = k0 + Vector3.up * h;
                Vector3 knee = rmp[0] + Vector3.up * h;
                Vector3 end = rmp[1] + Vector3.up * h;
                Vector3 from = start - (knee - start).normalized * 0.05f;
                Cyl("HogGelaenderStange", (from + knee) * 0.5f, (knee - from).normalized,
                    Vector3.Distance(from, knee) + 0.03f, 0.035f, gmat, true);
                Cyl("HogGelaenderStange", (knee + end) * 0.5f, (end - knee).normalized,
                    Vector3.Distance(knee, end) + 0.03f, 0.035f, gmat, true);
                // The zero-length cylinder and the sphere with the same radius, whose collider is
                // removed, round off the bend at the knee.
                Cyl("HogGelaenderKnick", knee, Vector3.up, 0.001f, 0.035f, gmat, true);
                GameObject kn = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.DestroyImmediate(kn.GetComponent<Collider>());
                kn.name = "HogGelaenderKnick";
                kn.transform.SetParent(hull, false);
                kn.transform.localPosition = knee;
                kn.transform.localScale = Vector3.one * 0.035f * 2f;
                if (gmat != null) kn.GetComponent<MeshRenderer>().sharedMaterial = gmat;
            }
            // Pfosten entlang der Rampenstange
            Vector3 dr = rmp[1] - rmp[0];
            // Posts are spaced at most 1.2 m apart along the sloped rail. Its length is sqrt(3.71²
            // + 2.6²) ≈ 4.53 m, so kp = 4 and 5 posts are placed. Each post starts 0.39 m below
            // the rail line and is 1.825 m tall.
            int kp = Mathf.Max(1, Mathf.CeilToInt(dr.magnitude / 1.2f));
            for (int i = 0; i <= kp; i++)
                Cyl("HogGelaenderPfosten", rmp[0] + dr * ((float)i / (float)kp) + Vector3.down * 0.39f, Vector3.up, 1.825f, 0.060f, pmat, false);
            // Two strips run along each edgeLine segment, the platform edge and the ramp: a trim panel
            // from 0.48 to 0.17 m below and a strip from 0.08 m below to 0.12 m above.
            for (int i = 0; i < edgeLine.Count - 1; i++)
            {
                Plate("HogBlende", edgeLine[i], edgeLine[i + 1], -0.48f, -0.17f, side, zmat);
                Plate("HogLeiste", edgeLine[i], edgeLine[i + 1], -0.08f, 0.12f, side, lmat);
            }
            // Unsichtbare Wand entlang der Stangen
            Vector3[] wall = { k0, rmp[0], rmp[1] };
            // The walls are colliders only, on two segments k0→knee and knee→ramp end. Each is
            // 0.12 m thick and 1.5 m tall, with its centre 0.75 m above the line, and its box z
            // axis is aimed along the segment by LookRotation.
            for (int w = 0; w < 2; w++)
            {
                Vector3 p = wall[w], q = wall[w + 1];
                Vector3 dir = q - p;
                GameObject wallGo = new GameObject("HogGelaenderWand");
                wallGo.transform.SetParent(hull, false);
                wallGo.layer = lay;
                wallGo.transform.localPosition = (p + q) * 0.5f + Vector3.up * 0.75f;
                wallGo.transform.localRotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
                BoxCollider bc = wallGo.AddComponent<BoxCollider>();
                bc.size = new Vector3(0.12f, 1.5f, dir.magnitude);
            }
        }

        /// <summary>
        /// Builds a thin vertical panel between a and b at heights y0 to y1, thickened by 0.06 m
        /// along hull z toward outward. It has front, back, top and bottom faces, with no collider.
        /// </summary>
        private void Plate(string name, Vector3 a, Vector3 b, float y0, float y1, float outward, Material m)
        {
            Vector3 o = new Vector3(0, 0, outward * 0.06f);
            Vector3[] p = {
                a + Vector3.up * y0, b + Vector3.up * y0,
                b + Vector3.up * y1, a + Vector3.up * y1 };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            // jede Flaeche beidseitig
            Action<Vector3, Vector3, Vector3, Vector3> q = (p0, p1, p2, p3) =>
            {
                // Each face is emitted twice with opposite winding so it is visible from both
                // sides; UVs are in metres of the face's width and height.
                for (int pass = 0; pass < 2; pass++)
                {
                    int front = v.Count;
                    v.Add(p0); v.Add(p1); v.Add(p2); v.Add(p3);
                    float w = Vector3.Distance(p0, p1), h = Vector3.Distance(p0, p3);
                    uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(w, 0f));
                    uv.Add(new Vector2(w, h)); uv.Add(new Vector2(0f, h));
                    if (pass == 0)
                        tri.AddRange(new[] { front, front + 1, front + 2, front, front + 2, front + 3 });
                    else
                        tri.AddRange(new[] { front, front + 2, front + 1, front, front + 3, front + 2 });
                }
            };
            q(p[0], p[1], p[2], p[3]);                 // Vorderseite
            // Only four faces are built, so the panel's two short ends stay open.
            q(p[0] + o, p[1] + o, p[2] + o, p[3] + o);  // Rueckseite
            q(p[3], p[2], p[2] + o, p[3] + o);           // Oberkante
            q(p[0], p[1], p[1] + o, p[0] + o);           // Unterkante
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject go = new GameObject(name);
            go.transform.SetParent(hull, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            if (m != null) r.sharedMaterial = m;
        }

        /// <summary>
        /// Replaces one railing box collider with rails and posts. The box's longer horizontal
        /// axis, scaled to world size, becomes the rail line, and its ends are flattened to
        /// platform height Floor. Boxes shorter than 0.2 m are skipped.
        /// </summary>
        private void BuildRail(BoxCollider bc, Material railMat, Material postMat)
        {
            Transform t = bc.transform;
            Vector3 s = Vector3.Scale(bc.size, t.lossyScale);
            Vector3 axis = s.x >= s.z ? t.right : t.forward;
            float len = s.x >= s.z ? s.x : s.z;
            Vector3 c = t.TransformPoint(bc.center);
            Vector3 pa = hull.InverseTransformPoint(c - axis * len * 0.5f);
            Vector3 pb = hull.InverseTransformPoint(c + axis * len * 0.5f);
            pa.y = pb.y = Floor;
            float L = Vector3.Distance(pa, pb);
            if (L < 0.2f) return;
            // Pfosten alle 1.2 m, zwei Querstangen
            int k = Mathf.Max(1, Mathf.CeilToInt(L / 1.20f));
            for (int i = 0; i <= k; i++)
                Cyl("HogGelaenderPfosten", pa + (pb - pa) * ((float)i / (float)k), Vector3.up, 1.1f, 0.025f, postMat, false);
            foreach (float y in new[] { 1.08f, 0.58f })
                Cyl("HogGelaenderStange", (pa + pb) * 0.5f + Vector3.up * y, (pb - pa).normalized, L, 0.022f, railMat, true);
        }

        private void Cyl(string name, Vector3 from, Vector3 dir, float len, float rad, Material m,
                         bool centered = false)
        {
            // The cylinder primitive is 2 units tall and 1 unit wide, so a y scale of len/2 and an
            // x and z scale of 2·rad give exactly len and rad. Its collider is removed, so these
            // pieces are visual only.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = name;
            go.transform.SetParent(hull, false);
            go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
            // When centered is false, from is one end and the cylinder extends len along dir; when
            // it is true, from is the midpoint.
            go.transform.localPosition = centered ? from : from + dir * (len * 0.5f);
            go.transform.localScale = new Vector3(rad * 2f, len * 0.5f, rad * 2f);
            if (m != null) go.GetComponent<MeshRenderer>().sharedMaterial = m;
        }

        private static Transform CopyMesh(Transform src, string name)
        {
            // The result copies only the mesh and the materials, has no parent and an identity
            // transform; the caller places it.
            Transform root = new GameObject(name).transform;
            MeshFilter f = src.GetComponent<MeshFilter>();
            MeshRenderer r = src.GetComponent<MeshRenderer>();
            if (f != null)
                root.gameObject.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
            if (r != null)
                root.gameObject.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            return root;
        }

        /// <summary>
        /// Depth-first search that checks t itself first and returns the first transform whose name
        /// matches exactly, or null.
        /// </summary>
        private static Transform FindIn(Transform t, string n)
        {
            if (t == null) return null;
            if (t.name == n) return t;
            foreach (Transform c in t)
            {
                Transform f = FindIn(c, n);
                if (f != null) return f;
            }
            return null;
        }

        // Collider an der Plattformkante abtasten und pruefen
        private void ProbeEdges()
        {
            // done prevents a collider found by several overlapping spheres from being judged more
            // than once in a single probe.
            var done = new HashSet<Collider>();
            foreach (Vector2[] path in EdgePaths)
                for (int i = 0; i < path.Length - 1; i++)
                {
                    float seg = Vector2.Distance(path[i], path[i + 1]);
                    // Samples about every 0.35 m. The single path is 8.15 m long, so n = 24,
                    // giving 25 points at two heights, or 50 sphere queries of radius 0.22 on all
                    // layers, with triggers ignored.
                    int n = Mathf.Max(1, Mathf.CeilToInt(seg / 0.35f));
                    for (int k = 0; k <= n; k++)
                    {
                        Vector2 p = Vector2.Lerp(path[i], path[i + 1], (float)k / n);
                        // zwei Hoehen ueber der Plattform
                        foreach (float h in new[] { 0.35f, 0.9f })
                        {
                        Vector3 wp = hull.TransformPoint(new Vector3(p.x, Floor + h, p.y));
                        foreach (Collider c in Physics.OverlapSphere(wp, 0.22f, ~0, QueryTriggerInteraction.Ignore))
                            if (c != null && done.Add(c)) Judge(c);
                        }
                    }
                }
        }

        // Fremde Collider, die schon gemeldet wurden
        private static readonly HashSet<string> foreign = new HashSet<string>();

        /// <summary>
        /// Colliders outside the hull stay enabled and are logged only once per name, since foreign
        /// is static. Hull colliders that pass every exclusion are disabled and recorded in killed
        /// so Update keeps them off.
        /// </summary>
        private void Judge(Collider c)
        {
            if (!c.enabled) return;
            // Nicht vom Schiff:
            if (!c.transform.IsChildOf(hull))
            {
                // Players, items, bikes and terrain are expected near the edge, so they are not
                // logged.
                if (c.GetComponentInParent<PlayerControllerB>() == null
                    && c.GetComponentInParent<GrabbableObject>() == null
                    && c.GetComponentInParent<HogBike>() == null
                    && c.GetType().Name != "TerrainCollider"
                    && foreign.Add(c.name))
                    Plugin.Log.LogInfo($"[Magnet] fremder Collider an der Plattformkante (nicht vom Schiff, bleibt an): {c.name} (Ebene {c.gameObject.layer})");
                return;
            }
            string n = c.name;
            // Triggers, layer 9, ladders, insulators, the mod's own "Hog" objects and the main
            // hull and catwalk meshes are kept, so the floor under the platform is never switched
            // off.
            if (c.isTrigger || c.gameObject.layer == 9 || n.Contains("Ladder")
                || n.Contains("Insulator")) return;
            if (n.StartsWith("Hog") || n == "ShipInside" || n == "CatwalkShip"
                || n == "ShipHull" || n == "CatwalkUnderneathSupports") return;
            if (c.GetComponentInParent<PlayerControllerB>() != null
                || c.GetComponentInParent<GrabbableObject>() != null
                || c.GetComponentInParent<HogBike>() != null) return;
            if (c.GetComponentInParent<EnemyAI>() != null
                || c.GetComponentInParent<VehicleController>() != null)
                return;
            if (c.GetComponentInParent<HogMagnet>() != null) return;
            Plugin.Log.LogInfo($"[Magnet] unsichtbare Wand abgeschaltet: {Path(c.transform)} (Ebene {c.gameObject.layer}, {c.GetType().Name})");
            c.enabled = false;
            killed.Add(c);
        }

        /// <summary>
        /// Builds a slash path from t up to but not including hull, or up to the scene root if t is
        /// not under hull; it is used only for log lines.
        /// </summary>
        private string Path(Transform t)
        {
            string s = t.name;
            while (t.parent != null && t.parent != hull) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }

        // ------------------------------------------------------------------
        // Gelaender-Dreiecke im Heckbereich entfernen; sind die Meshes nicht
        // lesbar, wird ein eigenes Gelaender gebaut.
        private void TrimRailings()
        {
            // For each readable railing mesh, every vertex is moved into hull space, the mesh is
            // cloned, and each triangle whose centroid lies in BackZone is dropped, one submesh at
            // a time. The clone replaces the shared mesh, so other users of the original mesh keep
            // it unchanged.
            int killedTris = 0, keptTris = 0, fenced = 0;
            bool needHolz = false;
            Transform fence = null;
            foreach (string root in new[] { "ShipRails", "ShipRailPosts",
                                             "CatwalkRailLining", "CatwalkRailLiningB" })
            {
                Transform rt = FindIn(hull, root);
                if (rt == null) continue;
                foreach (MeshFilter f in rt.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer r = f.GetComponent<MeshRenderer>();
                    Mesh m0 = f.sharedMesh;
                    if (m0 == null || r == null) continue;
                    // An unreadable mesh cannot be trimmed; it only raises needHolz, which later
                    // hides the whole ship railing and rebuilds it from colliders.
                    if (!m0.isReadable)
                    {
                        needHolz = true;
                        Plugin.Log.LogWarning($"[Magnet] {root}: Mesh nicht lesbar -> eigenes Gelaender");
                        continue;
                    }
                    else
                    {
                    Vector3[] v = m0.vertices;
                    Vector3[] loc = new Vector3[v.Length];
                    for (int i = 0; i < v.Length; i++)
                        loc[i] = hull.InverseTransformPoint(f.transform.TransformPoint(v[i]));
                    Mesh m = UnityEngine.Object.Instantiate(m0);
                    m.name = m0.name + "_Hog";
                    for (int s = 0; s < m0.subMeshCount; s++)
                    {
                        int[] tris = m0.GetTriangles(s);
                        var keep = new List<int>(tris.Length);
                        for (int i = 0; i < tris.Length; i += 3)
                        {
                            Vector3 cen = (loc[tris[i]] + loc[tris[i + 1]] + loc[tris[i + 2]]) / 3f;
                            if (BackZone(cen))
                            {
                                killedTris++;
                            }
                            else
                            {
                                keep.Add(tris[i]);
                                keep.Add(tris[i + 1]);
                                keep.Add(tris[i + 2]);
                                keptTris++;
                            }
                        }
                        // Submesh indices are kept, so materials per submesh still line up. A
                        // submesh whose triangles all lie in the stern zone simply ends up empty.
                        m.SetTriangles(keep, s);
                    }
                    m.RecalculateBounds();
                    f.sharedMesh = m;
                    r.enabled = true;
                    MeshCollider mc = f.GetComponent<MeshCollider>();
                    // A MeshCollider on the same object gets the trimmed mesh too, so the removed
                    // part no longer blocks.
                    if (mc != null) { mc.sharedMesh = m; mc.enabled = true; }
                    }
                }
            }

            // Gelaender-Collider im Heckbereich abschalten
            fence = FindIn(hull, "Railing");
            // Every railing collider is first enabled and then disabled if its bounds centre lies
            // in BackZone. Those disabled ones are also skipped later by BuildRail.
            if (fence != null)
            {
                foreach (Collider c in fence.GetComponentsInChildren<Collider>(true))
                {
                    Bounds b = c.bounds;
                    c.enabled = true;
                    if (BackZone(hull.InverseTransformPoint(b.center)))
                    {
                        c.enabled = false;
                        killed.Add(c);
                        fenced++;
                    }
                }
            }

            // Fallback: all renderers and colliders under the four railing roots are switched off,
            // keeping the first rail and post material found. Rails are then rebuilt from each
            // still-enabled box under "Railing", so none appear in the stern zone.
            if (needHolz)
            {
                // Schiffsgelaender ausblenden und durch eigenes ersetzen
                Material railMat = null;
                Material postMat = null;
                foreach (string n in new[] {"ShipRails", "ShipRailPosts",
                    "CatwalkRailLining", "CatwalkRailLiningB"})
                {
                    Transform t = FindIn(hull, n);
                    if (t == null) continue;
                    foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                    {
                        if (n == "ShipRails" && railMat == null) railMat = r.sharedMaterial;
                        if (n == "ShipRailPosts" && postMat == null) postMat = r.sharedMaterial;
                        r.enabled = false;
                    }
                    foreach (Collider c in t.GetComponentsInChildren<Collider>(true)) { c.enabled = false; killed.Add(c); }
                }
                if (fence != null)
                {
                    foreach (BoxCollider bc in fence.GetComponentsInChildren<BoxCollider>(true))
                        if (bc.enabled) BuildRail(bc, railMat ?? postMat, postMat ?? railMat);
                }
            }

            Plugin.Log.LogInfo($"[Magnet] Gelaender: {keptTris} Dreiecke bleiben, {killedTris} hinten entfernt, {fenced} Waende hinten aus, eigenes Gelaender: {needHolz}");
        }

        // ------------------------------------------------------------------
        // Hebel: Interaktions-Trigger aus der Sitz-Vorlage des Cruisers
        private void MakeTrigger()
        {
            // The trigger is cloned from the seat template that HogBike provides after
            // LookUpCruiser. Without a template no trigger exists and the lever cannot be used.
            HogBike.LookUpCruiser();
            InteractTrigger template = HogBike.seatTemplate;
            if (template == null) return;
            GameObject go = Instantiate(template.gameObject, lever);
            go.name = "HogMagnetTrigger";
            // Children are destroyed with deferred Destroy. Colliders and NetworkObjects go at
            // once, so the clone is not a network object and only the new 0.6×0.7×0.6 box trigger
            // takes hover and interaction.
            foreach (Transform child in go.transform)
                Destroy(child.gameObject);
            foreach (Collider c in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
            foreach (NetworkObject no in go.GetComponents<NetworkObject>())
                UnityEngine.Object.DestroyImmediate(no);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.6f, 0.7f, 0.6f);

            trig = go.GetComponent<InteractTrigger>();
            // Fresh event objects replace the template's, so none of its listeners fire. The
            // settings below make a plain tap with a 0.6 s cooldown that allows held items and
            // neither animates nor locks the player.
            trig.onInteract = new InteractEvent();
            trig.onInteractEarly = new InteractEvent();
            trig.onStopInteract = new InteractEvent();
            trig.onCancelAnimation = new InteractEvent();
            trig.onInteractEarlyOtherClients = new InteractEvent();
            trig.holdingInteractEvent = new InteractEventFloat();
            trig.holdInteraction = false;
            trig.interactable = true;
            trig.oneHandedItemAllowed = true;
            trig.twoHandedItemAllowed = true;
            trig.specialCharacterAnimation = false;
            trig.lockPlayerPosition = false;
            trig.clampLooking = false;
            trig.setVehicleAnimation = false;
            trig.isLadder = false;
            trig.triggerOnce = false;
            trig.hidePlayerItem = false;
            trig.animationString = string.Empty;
            trig.stopAnimationManually = false;
            trig.interactCooldown = true;
            trig.cooldownTime = 0.6f;
            trig.playerPositionNode = null;
            trig.overridePlayerParent = null;
            // A local interaction toggles the magnet and sends the new state through HogNet.
            trig.onInteract.AddListener((PlayerControllerB pl) => Toggle(false));
            UpdateTip();
        }

        private void UpdateTip()
        {
            // The hover text shows the action that pressing [E] will take, depending on the
            // current state.
            if (trig != null)
                trig.hoverTip = on ? "Motorrad-Magnete AUS : [E]" : "Motorrad-Magnete AN (Hog + Scout) : [E]";
        }

        /// <summary>
        /// Applies a state received from the network. It toggles only if the state differs, and
        /// fromNet skips both the landing check and sending the state back.
        /// </summary>
        internal void NetSet(bool want)
        {
            if (want != on) Toggle(true);
        }

        private void Toggle(bool fromNet = false)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Only a local switch-off is checked: it is refused while the ship is in orbit,
            // leaving or not yet landed, so a held bike is not dropped in flight.
            if (!fromNet && on)
            {
                if (sor.inShipPhase || sor.shipIsLeaving || !sor.shipHasLanded)
                {
                    HogController.Tip("Magnet", "Das Motorrad kann erst nach der Landung losgelassen werden.");
                    return;
                }
            }
            // State flips before the send, so HogNet receives the new value.
            on = !on;
            if (!fromNet) HogNet.SendMagnet(on);
            UpdateTip();
            if (sfx != null && sor != null)
            {
                AudioClip clip = on ? sor.magnetOnAudio : sor.magnetOffAudio;
                if (clip != null) sfx.PlayOneShot(clip, 1f);
            }
            if (hum != null)
            {
                if (on) hum.Play(); else hum.Stop();
            }
            foreach (ParticleSystem ps in sparks)
            {
                if (ps == null) continue;
                if (on) ps.Play(true);
                else ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            // Switching on waits 0.5 s, counted down in Update, before Grab runs. Switching off
            // cancels a pending grab and detaches every bike the magnet holds.
            if (on)
            {
                chargeT = 0.5f;
                HogController.Tip("Magnet", "Laedt auf ...");
            }
            else
            {
                chargeT = -1f;
                foreach (HogBike bike in HogBike.All)
                    if (bike != null && bike.magnetHeld) bike.Detach(false);
                HogController.Tip("Magnet aus", "Das Motorrad ist losgelassen.");
            }
        }

        // Naechstes Motorrad je Dock (Hog, Scout) in Reichweite anziehen
        private void Grab()
        {
            // Pass 0 serves dock with non-scout bikes and pass 1 serves dock2 with scout bikes.
            // Each pass takes the nearest free bike strictly closer than Range (15 m); held and
            // display bikes are skipped.
            int pulled = 0;
            for (int pass = 0; pass < 2; pass++)
            {
                bool scout = pass == 1;
                Transform target = scout ? dock2 : dock;
                if (target == null) continue;
                HogBike best = null;
                float bestDist = Range;
                foreach (HogBike bike in HogBike.All)
                {
                    if (bike == null || bike.magnetHeld || bike.display || bike.scout != scout) continue;
                    float dist = Vector3.Distance(bike.transform.position, target.position);
                    if (dist < bestDist) { bestDist = dist; best = bike; }
                }
                if (best == null) continue;
                // Scouts are always turned 180° about hull up. A Hog keeps whichever end already
                // points along hull +z: forward z ≥ 0 gives identity, otherwise 180°.
                if (scout)
                {
                    best.pullRot = Quaternion.Euler(0f, 180f, 0f);
                }
                else
                {
                    float fz = hull.InverseTransformDirection(best.transform.forward).z;
                    best.pullRot = fz >= 0f ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
                }
                best.pullDock = target;
                best.StartPull(hull);
                pulled++;
            }
            // The tip reports both bikes, one bike, or none in range, with the range rounded to 15
            // m.
            if (pulled > 0)
                HogController.Tip("Magnet an", pulled > 1 ? "Hog und Scout werden angezogen und fliegen mit." : "Das Motorrad wird angezogen und fliegt mit.");
            else
                HogController.Tip("Magnet an", $"Kein Motorrad in Reichweite ({Mathf.RoundToInt(Range)} m).");
        }

        private void Update()
        {
            // Nothing runs until Start has found hull.
            if (hull == null) return;
            reNext -= Time.deltaTime;
            // Every 0.25 s, every recorded collider that something has turned back on is switched
            // off again.
            if (reNext <= 0f)
            {
                reNext = 0.25f;
                foreach (Collider c in killed)
                    if (c != null && c.enabled) c.enabled = false;
            }
            probeNext -= Time.deltaTime;
            if (probeNext <= 0f)
            {
                probeNext = 5f;
                // The edge probe runs every 5 s. An exception only logs a warning, so the rest of
                // Update keeps running.
                try
                {
                    ProbeEdges();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Magnet] Kantenpruefung: " + ex.Message);
                }
            }
            // At 4 per second a full swing takes 0.25 s, mapped to a handle tilt from -35° (off)
            // to +35° (on).
            leverAngle = Mathf.MoveTowards(leverAngle, on ? 1f : 0f, Time.deltaTime * 4f);
            if (handle != null)
                handle.localRotation = Quaternion.Euler(Mathf.Lerp(-35f, 35f, leverAngle), 0f, 0f);
            if (!on) return;
            // Grab fires once, on the frame the charge drops below zero; chargeT then stays
            // negative until the next switch-on.
            if (chargeT >= 0f)
            {
                chargeT -= Time.deltaTime;
                if (chargeT < 0f) Grab();
            }
            // Each frame, every held bike whose pull is active moves toward its own dock, falling
            // back to dock. The target rotation is the hull rotation times the bike's pullRot, and
            // hull.right is passed along.
            foreach (HogBike bike in HogBike.All)
            {
                if (bike != null && bike.magnetHeld && bike.pullT >= 0f)
                    bike.StepPull((bike.pullDock != null ? bike.pullDock : dock).position,
                                  hull.rotation * bike.pullRot, hull.right, Time.deltaTime);
            }
        }
    }
}
