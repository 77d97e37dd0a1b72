/*
 * Replaces a cargo container near the company desk with a vehicle shop and runs that shop. Place
 * searches the area around the desk for an upright, container-sized collider, fits the stand
 * prefab to its measured axes through marker transforms, and hides the old container's renderers
 * and colliders in static lists that RestoreHidden turns back on. Start builds hold-to-confirm buy
 * triggers from the game's seat trigger, then the procedural bells and the decor. Each Update
 * animates the bells, the podium, the robot head and the anger state machine. A purchase deducts
 * team credits on the Terminal and spawns the vehicle through HogController; anger and shots go
 * out through HogNet, and incoming state arrives through NetRobot and NetShoot.
 */
using Unity.Netcode;
using GameNetcodeStuff;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;

namespace ZaldaFen.CompanyHog
{
    /// <summary>
    /// Digitale Kaufstelle: rote Hog- und blaue Scout-Klingel. Man KAUFT das Motorrad digital
    /// (Credits vom Hog-Konto), statt einen Frachtcontainer zu bestellen. Das echte Bike steht
    /// sofort neben der Klingel.
    /// </summary>
    public class HogStand : MonoBehaviour
    {
        /// <summary>
        /// Marker from the prefab, looked up in Start. When it is missing, no buy trigger and no
        /// bells are built; only the decor is set up. Buy also plays the terminal click at its
        /// position.
        /// </summary>
        private Transform buyPoint;
        /// <summary>
        /// Fallback spawn marker, used by Buy only while spawnPos is still Vector3.zero.
        /// </summary>
        private Transform spawnPoint;
        /// <summary>
        /// Set by Fit from the measured container: a point outside the desk-facing side, near one
        /// end. Fit's fallback without markers returns before setting it, and then Buy falls back
        /// to spawnPoint.
        /// </summary>
        internal Vector3 spawnPos;
        internal Quaternion spawnRot = Quaternion.identity;   // Ausrichtung, passend zum Stellplatz
        /// <summary>
        /// A value of -1 means idle. Buy sets it to 0 and Update advances it, ending the nod after
        /// 1.6 s.
        /// </summary>
        private float nodT = -1f;                             // kurzes 'Prima!'-Nicken nach dem Kauf
        private InteractTrigger trig;
        /// <summary>
        /// Seconds left before another purchase is accepted. The Hog and Scout bells share it; Buy
        /// sets it to 2 and Update counts it down.
        /// </summary>
        private float cooldown;

        // Originalcontainer, der kosmetisch durch unseren Shop ersetzt wurde
        internal static readonly System.Collections.Generic.List<Renderer> hiddenR = new System.Collections.Generic.List<Renderer>();
        internal static readonly System.Collections.Generic.List<Collider> hiddenC = new System.Collections.Generic.List<Collider>();

        // Ausstellung
        private Transform podium;
        private Transform robotHead;
        private Transform robotBody;
        /// <summary>
        /// Rest rotation of the head, captured after the decor lookups. The look-at rotation in
        /// Update is built on top of it.
        /// </summary>
        private Quaternion headBase;
        /// <summary>
        /// Horizontal unit vector from the ShopProps marker to PropsFront. It stays zero when
        /// either marker is missing, so every reader tests sqrMagnitude &gt; 0.1 and falls back to
        /// a fixed direction.
        /// </summary>
        private Vector3 frontDir;
        /// <summary>
        /// Rest position that the idle bob in Update offsets.
        /// </summary>
        private Vector3 bodyBase;
        /// <summary>
        /// Kinematic copy of the bike on the podium. EngineStarted nulls it, after which rider
        /// checks on it stop.
        /// </summary>
        private HogBike displayBike;

        // Wut-Filialleiter: 0 ruhig, 1 rot, 2 brutal rot, 3 Gewehr anlegen, 4 Schuss.
        // Ausloeser: jemand sitzt auf dem Ausstellungsstueck oder hat ein Bike gestohlen.
        internal PlayerControllerB angerTarget;
        /// <summary>
        /// anger is -1 while calm; otherwise it holds seconds of provocation, with thresholds 5, 9
        /// and 9 + 1.4. rage eases between 0 and 1 for the visuals, and gunUp blends the gun from
        /// its held pose (0) to its aimed pose (1).
        /// </summary>
        private float anger = -1f, rage, gunUp;
        /// <summary>
        /// A value of -1 means no shot is pending. Shoot sets it to 0. The local logic returns to
        /// stage 0 once it passes 4 s, and the network-driven path does so once it passes 6 s.
        /// </summary>
        private float afterShot = -1f;
        /// <summary>
        /// 0 calm, 1 first warning, 2 last warning, 3 gun raised, 4 shot fired.
        /// </summary>
        private int angerStage;
        private Light eyeLight;
        private HDAdditionalLightData eyeHd;
        /// <summary>
        /// eyeMats and eyeBase are parallel lists; index i of eyeBase is the boosted emissive
        /// colour that UpdateAnger multiplies on eyeMats[i].
        /// </summary>
        private readonly System.Collections.Generic.List<Material> eyeMats = new System.Collections.Generic.List<Material>();
        private readonly System.Collections.Generic.List<Color> eyeBase = new System.Collections.Generic.List<Color>();
        private readonly System.Collections.Generic.List<HDAdditionalLightData> eyeSpots = new System.Collections.Generic.List<HDAdditionalLightData>();
        /// <summary>
        /// Eyebrow transforms. SetupBrow fills the matching base rotation, tilt axis (in the
        /// parent's space) and sign for each side.
        /// </summary>
        private Transform browL, browR;
        private Quaternion browLBase, browRBase;
        private Vector3 browAxisL, browAxisR;
        private float browSignL = 1f, browSignR = 1f;
        private GameObject gun;
        /// <summary>
        /// Muzzle point, barrel direction and up direction in the shotgun prefab root's space.
        /// EnsureGun sets defaults of forward, up and 0.5 m forward, and reads real values from the
        /// ShotgunItem ray point when there is one.
        /// </summary>
        private Vector3 gunMuzzleLocal, gunDirLocal, gunUpLocal;
        private AudioClip[] gunSfx;
        private AudioSource gunSrc, voiceSrc;
        private Light flash;
        private HDAdditionalLightData flashHd;
        /// <summary>
        /// Seconds of muzzle flash left. Shoot sets 0.09, and UpdateAnger counts it down while
        /// fading the light's intensity.
        /// </summary>
        private float flashT;
        /// <summary>
        /// Set by EngineStarted and cleared once the robot has fired at this player. While it is
        /// set, the thief logic has priority over the display-rider logic.
        /// </summary>
        private PlayerControllerB thief;          // wer ein Bike gestohlen hat
        /// <summary>
        /// Becomes true the first time the thief leaves range. It chooses the "again" line on
        /// return and makes the farewell line play only once.
        /// </summary>
        private bool thiefWarned;
        /// <summary>
        /// Metres from the robot head within which the thief is targeted.
        /// </summary>
        private const float HuntRange = 9f;
        // Text, der mit dem naechsten Zustand an die anderen Clients geht.
        private string pendingSay;
        /// <summary>
        /// Last state sent to the other clients. sentStage starts at -1, so the first UpdateAnger
        /// on the local path always sends stage 0.
        /// </summary>
        private PlayerControllerB sentTarget;
        private int sentStage = -1;
        /// <summary>Zustand kommt vom Host (NetRobot/NetShoot).</summary>
        private bool netDriven;

        /// <summary>
        /// Synthesized once by ShotBoom and then reused by every stand.
        /// </summary>
        private static AudioClip shotBoom;

        /// <summary>
        /// Klingeln: Kolben, Wurzelobjekt, Ausgangslage und Tonquelle je Klingel.
        /// </summary>
        private Transform plungerHog, plungerScout;
        private Transform bellRootHog, bellRootScout;
        private Vector3 plHogBase, plScoutBase;
        private AudioSource bellSrcHog, bellSrcScout;
        private static AudioClip dingHog, dingScout;
        /// <summary>
        /// A value of -1 means the plunger is at rest. RingBell sets 0 and AnimBells advances it
        /// for the press animation.
        /// </summary>
        private float pressHog = -1f, pressScout = -1f;
        // Pixel-Schrift 3x5 fuer die Klingeln
        private static readonly System.Collections.Generic.Dictionary<char, string> Glyph = new System.Collections.Generic.Dictionary<char, string>
        {
            {'H',"101101111101101"},{'O',"111101101101111"},{'G',"111100101101111"},
            {'S',"111100111001111"},{'C',"111100100100111"},{'U',"101101101101111"},{'T',"111010010010010"},
        };
        /// <summary>
        /// Multiplies the bell's world size together with the container scale. MakeDing also uses
        /// it as the length of the Hog ding in seconds.
        /// </summary>
        private const float BellSize = 1.8f;               // Skalierung der Klingeln
        /// <summary>
        /// Stays null when no Scout prefab is configured; UpdateTip and FitTrigger check for that.
        /// </summary>
        private InteractTrigger scoutTrig;                     // Scout-Klingel

        /// <summary>Legt den Stand am Desk an die Stelle des naechstgelegenen (bevorzugt blauen) Frachtcontainers.</summary>
        internal static GameObject Place(DepositItemsDesk desk)
        {
            // Returns a stand in every case. Without a matching container, it is placed on open
            // ground between the desk and the ship instead.
            var so = StartOfRound.Instance;
            Vector3 desksPos = desk.transform.position;
            Transform shipT = so.elevatorTransform;

            // --- Container suchen: blaue Container werden bevorzugt ---
            Collider containerCol = null;
            // Best score found so far. The score is the distance to the desk, minus a bonus for
            // blue containers.
            float best = float.MaxValue;
            // Measured frame of the winning candidate: length, width and up axes, bottom centre,
            // and sizes L, W and H in metres.
            Vector3 bTL = Vector3.zero, bTW = Vector3.zero, bTU = Vector3.up, bBottom = Vector3.zero;
            float bl = 0, bw = 0, bh = 0;
            // Collected once and reused for the blue test of every candidate and for hiding
            // renderers later.
            var allRenderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
            int considered = 0;
            // Only solid colliders within 90 m of the desk that are not part of the ship are
            // considered.
            foreach (var col in UnityEngine.Object.FindObjectsOfType<Collider>())
            {
                if (!col.enabled || col.isTrigger) continue;
                if (shipT != null && col.transform.IsChildOf(shipT)) continue;
                if (Vector3.Distance(col.bounds.center, desksPos) > 90f) continue;
                // MeasureCollider only accepts Box and Mesh colliders whose up axis lies within
                // about 26 degrees of world up.
                if (!MeasureCollider(col, out var tl, out var tw, out var tu, out var bottom, out var L, out var W, out var H)) continue;
                string nm = col.name.ToLowerInvariant();
                // Either the collider's own name or its direct parent's name must contain
                // "container". At least 4 m of length is also required, which drops small boxes
                // that share the name.
                bool namedC = nm.Contains("container") || (col.transform.parent != null && col.transform.parent.name.ToLowerInvariant().Contains("container"));
                if (!namedC || L < 4f) continue;           // min. 4 m lang -> nur Frachtcontainer

                // Optional: Container per Name aus der Konfiguration
                string prefer = Plugin.ShopContainer.Value?.Trim();
                if (!string.IsNullOrEmpty(prefer) && !string.Equals(col.name, prefer, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Blaue Container werden bevorzugt
                bool blue = BlueAt(allRenderers, bottom + tu * (H * 0.5f), tl, tw, tu, L, W, H);
                // Blue candidates get 60 m off their distance. Example: a blue container 70 m away
                // scores 10 and beats a plain one 20 m away.
                float dist = Vector3.Distance(bottom, desksPos) - (blue ? 60f : 0f);
                // Only the first 40 candidates are logged, to keep the log short.
                if (considered++ < 40)
                    Plugin.Log.LogInfo($"[Shop] Kandidat '{col.name}' {L:F1}x{W:F1}x{H:F1} blau={blue} Name={namedC} Abstand={Vector3.Distance(bottom, desksPos):F0}");
                // On equal scores, the earlier candidate stays.
                if (dist < best) { best = dist; containerCol = col; bTL = tl; bTW = tw; bTU = tu; bBottom = bottom; bl = L; bw = W; bh = H; }
            }

            // Instantiated at the origin with identity rotation. Fit relies on that when it reads
            // the marker positions as prefab-space offsets.
            GameObject stand = UnityEngine.Object.Instantiate(Plugin.StandPrefab, Vector3.zero, Quaternion.identity);
            stand.name = "CompanyHogShop";

            if (containerCol != null)
            {
                // Richtung zum Desk entscheidet, wo Breite und Tiefe liegen
                Vector3 toD = Vector3.ProjectOnPlane(desksPos - bBottom, Vector3.up);
                if (Vector3.Dot(bTW, toD) < 0) bTW = -bTW;
                Fit(stand, bTL, -bTW, bTU, bBottom, bl, bw, bh);
                Hide(allRenderers, containerCol, bBottom, bTL, bTW, bTU, bl, bw, bh);
                Plugin.Log.LogInfo($"[Shop] Container '{containerCol.name}' ersetzt ({bl:F1}x{bw:F1}x{bh:F1} m) bei {bBottom}");
            }
            else
            {
                // Kein Container gefunden: frei zwischen Desk und Schiff aufstellen
                Vector3 toShip = shipT != null ? Vector3.ProjectOnPlane(shipT.position - desksPos, Vector3.up).normalized : Vector3.forward;
                // Boden unter dem Punkt suchen (Schiff ausgenommen)
                Vector3 p = desksPos + toShip * 10f;
                int mask = so.collidersAndRoomMaskAndDefault;
                // Casts down from 3 m above a point 10 m from the desk toward the ship, over 15 m.
                // It takes the nearest hit that is not on the ship. With no such hit, p stays at
                // the desk's height.
                var hits = UnityEngine.Physics.RaycastAll(p + Vector3.up * 3f, Vector3.down, 15f, mask, QueryTriggerInteraction.Ignore);
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var h in hits)
                {
                    if (shipT == null || !h.collider.transform.IsChildOf(shipT)) { p = h.point; break; }
                }
                // Horizontal axis at right angles to the ship direction. It serves as the length
                // axis, so the stand's broad side faces the ship.
                Vector3 axis = Vector3.Cross(Vector3.up, toShip).normalized;
                // Standardmass eines Frachtcontainers: 6,06 x 2,44 x 2,59 m
                Fit(stand, axis, toShip, Vector3.up, p, 6.06f, 2.44f, 2.59f);
                Plugin.Log.LogWarning("[Shop] Kein blauer Container gefunden – Shop frei aufgestellt bei " + p);
            }
            // Fit normally adds the component itself, but its path without markers returns first,
            // so it is added here in that case.
            if (stand.GetComponent<HogStand>() == null) stand.AddComponent<HogStand>();
            return stand;
        }

        /// <summary>Container-Masse aus einem MeshFilter.</summary>
        private static bool Measure(MeshFilter mf, out Vector3 TL, out Vector3 TW, out Vector3 TU, out Vector3 bottom, out float l, out float w, out float h)
        {
            // Shares the axis selection of MeasureCollider, with the box taken from the mesh
            // bounds instead of a collider.
            Transform t = mf.transform;
            Bounds mb = mf.sharedMesh.bounds;
            Vector3 s = t.lossyScale;
            Vector3[] axes = { t.right, t.up, t.forward };
            // Edge lengths in world metres, ignoring negative scale.
            float[] sz = { mb.size.x * Mathf.Abs(s.x), mb.size.y * Mathf.Abs(s.y), mb.size.z * Mathf.Abs(s.z) };

            int upIdx = 0; float bestUp = -1f;
            // The transform axis most aligned with world up becomes height. Of the other two, the
            // longer becomes length. Example: identity rotation and size (2.44, 2.59, 6.06) give
            // up = y and length = z (6.06 >= 2.44).
            for (int i = 0; i < 3; i++) { float d = Mathf.Abs(Vector3.Dot(axes[i], Vector3.up)); if (d > bestUp) { bestUp = d; upIdx = i; } }
            int a = (upIdx + 1) % 3, b = (upIdx + 2) % 3;
            int longIdx = sz[a] >= sz[b] ? a : b;
            int widIdx = longIdx == a ? b : a;
            // Sign flip so TU points upward even when the object is upside down.
            TU = axes[upIdx] * Mathf.Sign(Vector3.Dot(axes[upIdx], Vector3.up));
            TL = axes[longIdx]; TW = axes[widIdx];
            l = sz[longIdx]; w = sz[widIdx]; h = sz[upIdx];
            Vector3 center = t.TransformPoint(mb.center);
            bottom = center - TU * (h * 0.5f);
            // A dot product above 0.9 means a tilt under about 26 degrees; steeper boxes are
            // rejected.
            return bestUp > 0.9f;
        }

        /// <summary>Dasselbe fuer einen Box- oder MeshCollider.</summary>
        private static bool MeasureCollider(Collider col, out Vector3 TL, out Vector3 TW, out Vector3 TU, out Vector3 bottom, out float l, out float w, out float h)
        {
            // Every out value is assigned first, because the unsupported collider types return
            // before measuring.
            TL = TW = Vector3.zero; TU = Vector3.up; bottom = Vector3.zero; l = w = h = 0;
            Bounds mb;
            // A BoxCollider's center and size are in the collider's local space, the same space as
            // mesh bounds, so both feed the same code below.
            if (col is BoxCollider bc) mb = new Bounds(bc.center, bc.size);
            else if (col is MeshCollider mc && mc.sharedMesh != null) mb = mc.sharedMesh.bounds;
            else return false;

            Transform t = col.transform;
            Vector3 s = t.lossyScale;
            Vector3[] axes = { t.right, t.up, t.forward };
            float[] sz = { mb.size.x * Mathf.Abs(s.x), mb.size.y * Mathf.Abs(s.y), mb.size.z * Mathf.Abs(s.z) };
            int upIdx = 0; float bestUp = -1f;
            for (int i = 0; i < 3; i++) { float d = Mathf.Abs(Vector3.Dot(axes[i], Vector3.up)); if (d > bestUp) { bestUp = d; upIdx = i; } }
            int a = (upIdx + 1) % 3, b = (upIdx + 2) % 3;
            int longIdx = sz[a] >= sz[b] ? a : b;
            int widIdx = longIdx == a ? b : a;
            TU = axes[upIdx] * Mathf.Sign(Vector3.Dot(axes[upIdx], Vector3.up));
            TL = axes[longIdx]; TW = axes[widIdx];
            l = sz[longIdx]; w = sz[widIdx]; h = sz[upIdx];
            // Bottom centre: the world centre moved down by half the height along the upward axis.
            bottom = t.TransformPoint(mb.center) - TU * (h * 0.5f);
            return bestUp > 0.9f;
        }

        /// <summary>Prueft, ob ein Punkt im Container-Quader liegt.</summary>
        private static bool Inside(Vector3 p, Vector3 center, Vector3 TL, Vector3 TW, Vector3 TU, float l, float w, float h, float pad)
        {
            // Projects the offset onto each box axis and compares it with the half size plus pad.
            // This assumes TL, TW and TU are unit vectors, which transform axes are.
            Vector3 d = p - center;
            return Mathf.Abs(Vector3.Dot(d, TL)) <= l * 0.5f + pad &&
                   Mathf.Abs(Vector3.Dot(d, TW)) <= w * 0.5f + pad &&
                   Mathf.Abs(Vector3.Dot(d, TU)) <= h * 0.5f + pad;
        }

        /// <summary>Blaue Flaeche in oder am Container?</summary>
        private static bool BlueAt(Renderer[] all, Vector3 center, Vector3 TL, Vector3 TW, Vector3 TU, float l, float w, float h)
        {
            // Renderers centred within 0.3 m of the box count, so paint or panels just outside the
            // collider also qualify.
            foreach (var r in all)
            {
                if (r == null || !r.enabled) continue;
                if (!Inside(r.bounds.center, center, TL, TW, TU, l, w, h, 0.3f)) continue;
                // Skips renderers whose bounds diagonal exceeds 1.3 times the box's summed edges,
                // so terrain or large buildings near the centre do not make a container count as
                // blue. Example: a 6.06 x 2.44 x 2.59 box allows up to about 14.4 m.
                if (r.bounds.size.magnitude > (l + w + h) * 1.3f) continue;   // zu grosse Objekte nicht
                if (IsBlue(r)) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks each shared material: first its base colour, or for plain shaders its main
        /// colour, with white when neither exists.
        /// </summary>
        private static bool IsBlue(Renderer r)
        {
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null) continue;
                Color col = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : (m.HasProperty("_Color") ? m.color : Color.white);
                // Blue must beat red by more than 0.05 and be at least as high as green. Example:
                // (0.1, 0.2, 0.6) passes; (0.5, 0.5, 0.52) fails, because 0.52 is not above 0.55.
                if (col.b > col.r + 0.05f && col.b >= col.g) return true;
                // A material name containing "blue" also counts, whatever its colour.
                if (m.name.ToLowerInvariant().Contains("blue")) return true;
            }
            return false;
        }

        /// <summary>
        /// Skaliert und dreht den Stand anhand der Marker im Prefab auf das gemessene Containermass.
        /// </summary>
        private static void Fit(GameObject go, Vector3 TL, Vector3 TWback, Vector3 TU, Vector3 bottom, float L, float W, float H)
        {
            // The four markers span the prefab's box: one corner, and the ends of its length,
            // width and height edges.
            Transform t = go.transform;
            Transform mMin  = FindDeep(t, "BoxMin"),  mLong = FindDeep(t, "BoxLongEnd");
            Transform mWide = FindDeep(t, "BoxWideEnd"), mTop = FindDeep(t, "BoxTop");
            // Without markers, the stand is only moved to the bottom point, unscaled and
            // unrotated, and spawnPos stays unset.
            if (mMin == null || mLong == null || mWide == null || mTop == null)
            {
                // Fallback ohne Marker: grob platzieren
                t.position = bottom;
                return;
            }
            // The stand is still at the origin with identity rotation, so these world positions
            // are the marker offsets in prefab space.
            Vector3 o = mMin.position;
            Vector3 vL = mLong.position - o, vW = mWide.position - o, vT = mTop.position - o;
            float lenL = vL.magnitude, lenW = vW.magnitude, lenU = vT.magnitude;
            Vector3 eL = vL / lenL, eW = vW / lenW, eU = vT / lenU;

            // je Achse auf Meter strecken
            Vector3 s = Vector3.one;
            SetAxis(ref s, eL, L / lenL);
            SetAxis(ref s, eW, W / lenW);
            SetAxis(ref s, eU, H / lenU);

            // Ziel- und Quell-Dreibein muessen gleiche Haendigkeit haben
            float det = Vector3.Dot(Vector3.Cross(eL, eW), eU) * Vector3.Dot(Vector3.Cross(TL, TWback), TU);
            if (det < 0f) TL = -TL;

            // Sends a prefab direction to the world: its component along the prefab's length edge
            // goes to TL, along the width edge to TWback, and along the height edge to TU.
            Vector3 MapDir(Vector3 v) => TL * Vector3.Dot(eL, v) + TWback * Vector3.Dot(eW, v) + TU * Vector3.Dot(eU, v);
            // Rotation that takes the prefab's forward and up to their mapped directions. It is
            // built from both so that roll is fixed too.
            Quaternion R = Quaternion.LookRotation(MapDir(Vector3.forward), MapDir(Vector3.up));

            // Mitte der Grundflaeche (Mitte L x Mitte W x Boden) muss auf bottom liegen
            Vector3 floorCenter = o + vL * 0.5f + vW * 0.5f;
            Transform propsT = FindDeep(t, "ShopProps");
            Transform signT = FindDeep(t, "ShopSign");
            // World rotation and scale of props and sign are stored before detaching them, so the
            // non-uniform root scale below does not stretch them.
            Quaternion propsR = propsT != null ? propsT.rotation : Quaternion.identity;
            Quaternion signR = signT != null ? signT.rotation : Quaternion.identity;
            Vector3 propsS = propsT != null ? propsT.lossyScale : Vector3.one;
            Vector3 signS = signT != null ? signT.lossyScale : Vector3.one;
            if (propsT != null)
            {
                propsT.SetParent(null, true);
            }
            if (signT != null)
            {
                signT.SetParent(null, true);
            }

            t.localScale = s;
            t.rotation = R;
            // The centre of the prefab floor is scaled and rotated the way the root will be, then
            // subtracted, which puts that point exactly on the container's bottom centre.
            t.position = bottom - R * (Vector3.Scale(s, floorCenter));

            // Props und Schild behalten ihre Weltgroesse und werden neu angehaengt.
            float wallSetback = 0.06f * (W / lenW);    // Kabinette eine Handbreit von der Wand weg
            float floorLift = 0.12f * (H / lenU);      // ... und angehoben
            if (propsT != null)
            {
                propsT.SetParent(t, true);
                propsT.rotation = R * propsR;
                // Props go against the back wall (away from the desk), raised by floorLift.
                propsT.position = bottom + (TWback * (W * 0.5f - wallSetback)) + (TU * floorLift);
                SetWorldScale(propsT, propsS);
            }
            if (signT != null)
            {
                signT.SetParent(t, true);
                signT.rotation = R * signR;
                signT.position = bottom + TU * H;    // Schild zentriert UEBER dem ganzen Container
                // The sign grows with the container's length ratio, limited to 1–3. Example: L /
                // lenL = 2 doubles it; a ratio of 6.7 is capped at 3.
                SetWorldScale(signT, signS * Mathf.Clamp(L / lenL, 1f, 3f));
            }

            // Spawnpunkt vor dem Container + Blickrichtung passend zum Stellplatz
            HogStand ss = go.GetComponent<HogStand>() ?? go.AddComponent<HogStand>();
            // Points toward the desk, because TWback points away from it.
            Vector3 aussen = -TWback;   // vom Container weg nach aussen
            // 3 m beyond the desk-side face and 2.5 m in from the -TL end, lifted 0.4 m. Example:
            // L = 6.06 and W = 2.44 give 4.22 m out from the centre line and 0.53 m back from the
            // centre along TL.
            ss.spawnPos = bottom + aussen * (W * 0.5f + 3f) - TL * (L * 0.5f - 2.5f) + Vector3.up * 0.4f;
            // The spawned vehicle faces along the container's length.
            ss.spawnRot = Quaternion.LookRotation(TL, Vector3.up);
        }

        /// <summary>
        /// Setzt die Weltskalierung eines Objekts; der Parent bleibt erhalten.
        /// </summary>
        private static void SetWorldScale(Transform t, Vector3 world)
        {
            // Detaching keeps the world pose, so localScale equals the world scale while
            // unparented. Reattaching with true keeps that world scale as far as the parent
            // allows.
            var p = t.parent;
            if (p == null) { t.localScale = world; return; }
            t.SetParent(null, true);
            t.localScale = world;
            t.SetParent(p, true);
        }

        private static void SetAxis(ref Vector3 s, Vector3 e, float k)
        {
            // The local axis with the largest component of e receives k. Ties go to x first, then
            // y.
            float ax = Mathf.Abs(e.x), ay = Mathf.Abs(e.y), az = Mathf.Abs(e.z);
            if (ax >= ay && ax >= az) s.x = k; else if (ay >= az) s.y = k; else s.z = k;
        }

        internal static void RestoreHidden()
        {
            // Null checks skip objects destroyed since they were hidden. Clearing afterwards makes
            // a second call do nothing.
            foreach (var r in hiddenR) if (r != null) r.enabled = true;
            foreach (var c in hiddenC) if (c != null) c.enabled = true;
            hiddenR.Clear(); hiddenC.Clear();
        }

        /// <summary>
        /// Blendet Renderer und Collider des ersetzten Containers aus (wiederherstellbar ueber RestoreHidden).
        /// </summary>
        private static void Hide(Renderer[] all, Collider target, Vector3 bottom,
            Vector3 TL, Vector3 TW, Vector3 TU, float L, float W, float H)
        {
            // Box centre: half the height above the measured bottom.
            Vector3 center = bottom + TU * (H * 0.5f);
            int n = 0;
            // 1) der gefundene Container: alle Renderer in seinem Hierarchie-Baum innerhalb der Box
            foreach (var r in target.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled) continue;
                if (Inside(r.bounds.center, center, TL, TW, TU, L, W, H, 1.0f))
                { r.enabled = false; hiddenR.Add(r); n++; }
            }
            // Die Grafik haengt oft neben dem Collider: der naechstgelegene Renderer unter dem Parent wird ebenfalls ausgeblendet
            if (target.transform.parent != null)
            {
                Renderer best = null;
                float bestDist = float.MaxValue;
                foreach (var r in target.transform.parent.GetComponentsInChildren<Renderer>(true))
                {
                    if (!r.enabled) continue;
                    float d = Vector3.Distance(r.bounds.center, center);
                    if (d < bestDist) { bestDist = d; best = r; }
                }
                if (best != null && bestDist < Mathf.Max(L, H) * 0.6f)
                {
                    best.enabled = false; hiddenR.Add(best); n++;
                    Plugin.Log.LogInfo($"[Shop] Grafik '{best.name}' ({bestDist:F1} m von der Mitte) ausgeblendet");
                }
            }
            // 2) uebrige kleine Renderer, deren Mittelpunkt in der Box liegt
            foreach (var r in all)
            {
                if (r == null || !r.enabled) continue;
                if (r.GetComponentInParent<HogStand>() != null || r.GetComponentInParent<HogBike>() != null) continue;
                if (!Inside(r.bounds.center, center, TL, TW, TU, L, W, H, 0.2f)) continue;
                if (r.bounds.size.magnitude > (L + W + H) * 1.2f) continue;
                r.enabled = false; hiddenR.Add(r); n++;
            }
            // Collider abschalten
            target.enabled = false; hiddenC.Add(target);

            // Uebrige Collider im Container-Volumen ebenfalls abschalten (Terrain, Spieler, Bikes, Stand und Schiff ausgenommen)
            foreach (Collider other in Physics.OverlapBox(center, new Vector3(L * 0.45f, H * 0.45f, W * 0.45f),
                Quaternion.LookRotation(TW, TU), ~0, QueryTriggerInteraction.Ignore))
            {
                // Terrain is matched by type name, and very large colliders are skipped, so the
                // ground under the container stays solid.
                if (other.GetType().Name == "TerrainCollider" || other.bounds.size.magnitude > (L + W + H) * 1.2f) continue;
                if (other.GetComponentInParent<PlayerControllerB>() != null || other.GetComponentInParent<HogBike>() != null || other.GetComponentInParent<HogStand>() != null) continue;
                if (StartOfRound.Instance.elevatorTransform != null && other.transform.IsChildOf(StartOfRound.Instance.elevatorTransform)) continue;
                other.enabled = false; hiddenC.Add(other);
            }
            Plugin.Log.LogInfo($"[Shop] {n} Renderer des Original-Containers ausgeblendet");
        }

        /// <summary>
        /// Depth-first search that checks t itself first and returns the first match in child
        /// order, or null.
        /// </summary>
        private static Transform FindDeep(Transform t, string n)
        {
            if (t.name == n) return t;
            foreach (Transform c in t) { var f = FindDeep(c, n); if (f != null) return f; }
            return null;
        }

        private void Start()
        {
            // Markers are looked up by name anywhere in the stand hierarchy. Any of them may be
            // null, and each use below has a fallback.
            buyPoint = FindDeep(transform, "BuyPoint");
            spawnPoint = FindDeep(transform, "SpawnPoint");
            var front = FindDeep(transform, "FrontMarker");

            // Runs before seatTemplate is read on the next line.
            HogBike.LookUpCruiser();

            // Interaktions-Feld: Kopie des Sitz-Triggers aus dem Spiel; Lage und Groesse setzt FitTrigger an der Klingel.
            var template = HogBike.seatTemplate;
            // In this case no triggers and no bells are built, but the decor still is, and Update
            // keeps running with trig null.
            if (template == null || buyPoint == null)
            {
                Plugin.Log.LogWarning("[Stand] kein Interaktions-Feld moeglich");
                try { SetupDecor(); }
                catch (Exception e) { Plugin.Log.LogError("[Shop] Einrichtung: " + e); }
                return;
            }
            // The clone is a child of the stand, so it moves and is destroyed with it.
            var go = Instantiate(template.gameObject, transform);
            go.name = "HogBuyTrigger";
            foreach (Transform c in go.transform) Destroy(c.gameObject);                   // Kindobjekte raus
            // DestroyImmediate removes the copied colliders and network components at once, so the
            // BoxCollider added below is the clone's only collider.
            foreach (var c in go.GetComponents<Collider>()) DestroyImmediate(c);           // alte Collider raus
            foreach (var n in go.GetComponents<NetworkObject>()) DestroyImmediate(n);      // die Kopie ist kein Netzwerkobjekt
            // Horizontal direction from the stand root toward FrontMarker, or the stand's forward
            // when that marker is missing.
            Vector3 dir = front != null ? Vector3.ProjectOnPlane(front.position - transform.position, Vector3.up).normalized : transform.forward;
            go.transform.position = buyPoint.position + dir * 0.35f;
            go.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            go.transform.localScale = Vector3.one;

            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // Temporary size. FitTrigger resizes the box once the bells exist.
            box.size = new Vector3(1.1f, 1.7f, 0.7f);
            trig = go.GetComponent<InteractTrigger>();
            // Instantiate copies serialized event listeners from the template. Fresh events drop
            // them, so the trigger only does what is registered below.
            trig.onInteract = new InteractEvent();
            trig.onInteractEarly = new InteractEvent();
            trig.onStopInteract = new InteractEvent();
            trig.onCancelAnimation = new InteractEvent();
            trig.onInteractEarlyOtherClients = new InteractEvent();
            trig.holdingInteractEvent = new InteractEventFloat();
            // A 1 s hold confirms the purchase. The 1.5 s interact cooldown also stops immediate
            // repeats.
            trig.holdInteraction = true;
            trig.timeToHold = 1.0f;                 // 1 s halten bestaetigt den Kauf (kein aus Versehen)
            trig.timeToHoldSpeedMultiplier = 1f;
            // Keine Spezialanimation, keine Spielerfixierung.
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
            trig.cooldownTime = 1.5f;
            trig.playerPositionNode = null;
            trig.overridePlayerParent = null;
            trig.onInteract.AddListener(pl =>
            {
                // Only the client whose own player finished the hold rings and buys, so Buy runs
                // on that client alone.
                if (pl != null && pl == HogController.LocalPlayer()) { RingBell(false); Buy(pl, false); }
            });

            // Zwei Klingeln nebeneinander: SCOUT neben dem Hog.
            // Endgueltige Lage und Groesse setzt FitTrigger nach dem Bau der Klingeln.
            if (Plugin.ScoutPrefab != null)
            {
                // Horizontal right-hand direction of the stand.
                Vector3 sideways = Vector3.Cross(Vector3.up, dir).normalized;       // rechts vom Stand
                // The box is narrowed before copying so the Scout clone inherits the half width.
                // The two then sit 0.29 m to each side of the original centre: Hog to the right,
                // Scout to the left.
                box.size = new Vector3(0.55f, 1.7f, 0.7f);
                // The clone keeps the hold and cooldown settings, but its events are replaced
                // again so it does not also fire the Hog listener it copied.
                var scoutGo = Instantiate(go, transform);
                scoutGo.name = "ScoutBuyTrigger";
                go.transform.position += sideways * 0.29f;
                scoutGo.transform.position = go.transform.position - sideways * 0.58f;
                scoutTrig = scoutGo.GetComponent<InteractTrigger>();
                scoutTrig.onInteract = new InteractEvent();
                scoutTrig.onInteractEarly = new InteractEvent();
                scoutTrig.onStopInteract = new InteractEvent();
                scoutTrig.onCancelAnimation = new InteractEvent();
                scoutTrig.onInteractEarlyOtherClients = new InteractEvent();
                scoutTrig.holdingInteractEvent = new InteractEventFloat();
                scoutTrig.onInteract.AddListener(pl =>
                {
                    if (pl != null && pl == HogController.LocalPlayer()) { RingBell(true); Buy(pl, true); }
                });
            }

            // A failure while building the bells is logged and leaves the triggers at the
            // positions set above.
            try
            {
                BuildBells(buyPoint.position, dir);
                FitTrigger(go, bellRootHog, false);
                if (scoutTrig != null) FitTrigger(scoutTrig.gameObject, bellRootScout, true);
            }
            catch (Exception e) { Plugin.Log.LogError("[Shop] Klingeln: " + e); }
            // Sets the hover texts right away instead of waiting for the first Update.
            UpdateTip();
            try { SetupDecor(); }
            catch (Exception e) { Plugin.Log.LogError("[Shop] Einrichtung: " + e); }
        }

        /// <summary>Lampen, Ausstellungs-Motorrad, Roboter, Moebel und Lampenkabel einrichten.</summary>
        private void SetupDecor()
        {
            // Makes the colliders of the just-fitted stand count for the raycasts below.
            Physics.SyncTransforms();
            // Lamps are numbered from 1 and the loop stops at the first missing marker. Lamp 1 is
            // the main light: 1100 lm over 10 m, against 380 lm over 7 m for the others.
            for (int i = 1; i <= 8; i++)
            {
                var tip = FindDeep(transform, "Lampe" + i);
                if (tip == null) break;
                try
                {
                    var go = new GameObject("ShopLampe" + i);
                    go.transform.SetParent(tip, false);
                    var hd = go.AddHDLight(HDLightTypeAndShape.Point);
                    var l = go.GetComponent<Light>();
                    l.color = new Color(1f, 0.74f, 0.44f);
                    l.range = i == 1 ? 10f : 7f;
                    l.shadows = LightShadows.None;
                    hd.SetIntensity(i == 1 ? 1100 : 380, LightUnit.Lumen);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Shop] Lampe: " + e.Message); }
            }
            // Vorderrichtung aus den Transform-Markern
            Transform pf = FindDeep(transform, "PropsFront"), pu = FindDeep(transform, "ShopProps");
            if (pf != null && pu != null) frontDir = Vector3.ProjectOnPlane(pf.position - pu.position, Vector3.up).normalized;

            // Podest und Ausstellungs-Motorrad aus dem Prefab
            podium = FindDeep(transform, "Podium");
            Transform holder = FindDeep(transform, "DisplayBike");
            if (holder != null && Plugin.BikePrefab != null)
            {
                // Wie ein Ausstellungsstueck: kinematisch, kein Ton beim Start
                var bd = UnityEngine.Object.Instantiate(Plugin.BikePrefab, holder);
                bd.name = "AusstellungsMotorrad";
                bd.transform.localPosition = Vector3.zero;
                // Falls back to world forward when frontDir could not be derived.
                Vector3 f0 = frontDir.sqrMagnitude > 0.1f ? frontDir : Vector3.forward;
                // The bike points sideways to the shop front. Example: frontDir (0, 0, 1) gives up
                // × forward = (1, 0, 0), which shows its side to the customers.
                bd.transform.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, f0), Vector3.up);
                // Weltmass aus der Konfiguration, unabhaengig vom Holder-Scale
                SetWorldScaleOf(bd.transform, Vector3.one * Mathf.Max(0.2f, Plugin.BikeScale.Value));
                // nichts spielt von selbst Ton ab
                foreach (var asrc in bd.GetComponentsInChildren<AudioSource>(true)) asrc.playOnAwake = false;
                // Kennzeichen-Materialien durch ein dunkles Material ersetzen
                foreach (var r in bd.GetComponentsInChildren<Renderer>(true))
                {
                    // sharedMaterials returns a copy of the array, so changes only take effect
                    // once it is assigned back.
                    var m = r.sharedMaterials;
                    bool changed = false;
                    UnityEngine.Material dark = null;
                    // The first material whose name starts with Dark, Black or Frame stands in for
                    // every Plate material. Without such a material, the renderer's first material
                    // is used.
                    foreach (var mm in m) if (mm != null && (mm.name.StartsWith("Dark") || mm.name.StartsWith("Black") || mm.name.StartsWith("Frame"))) { dark = mm; break; }
                    for (int i = 0; i < m.Length; i++)
                        if (m[i] != null && m[i].name.StartsWith("Plate")) { m[i] = dark ?? m[0]; changed = true; }
                    if (changed) r.sharedMaterials = m;
                }
                // Kinematic, so physics does not move it off the spinning podium.
                var rb = bd.GetComponent<Rigidbody>(); if (rb != null) rb.isKinematic = true;   // steht still auf dem Podest
                HogBike.NextIsDisplay = true;                                     // das naechste HogBike ist nur Ausstellungsstueck
                displayBike = bd.AddComponent<HogBike>();
                // The owner link lets the bike report back to this stand.
                displayBike.displayOwner = this;
            }

            // Roboter aus dem Prefab
            robotHead = FindDeep(transform, "RobotHead");
            robotBody = FindDeep(transform, "RobotBody");

            // Helm + Werkbank an die Wand ruecken (breite Seite des Aufbaus)
            Transform propsT = FindDeep(transform, "ShopProps");
            foreach (string pn in new[] { "HelmRegal", "Werkbank" })
            {
                Transform pt = FindDeep(transform, pn);
                if (pt == null || propsT == null) continue;
                Vector3 toward = Vector3.ProjectOnPlane(pt.position - propsT.position, Vector3.up);
                // The front/back part is removed so the move runs only across the front. When
                // frontDir is zero, nothing is removed.
                toward -= Vector3.Dot(toward, frontDir) * frontDir;   // nur entlang der breiten Achse
                toward.Normalize();
                // The ray starts 0.6 m behind the object at 1.5 m above it, reaches 4 m, and
                // ignores the stand's own props.
                Vector3 pivot = pt.position + Vector3.up * 1.5f - toward * 0.6f;      // in Wandhoehe pruefen
                float dist = float.MaxValue;
                foreach (RaycastHit h in Physics.RaycastAll(pivot, toward, 4f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider.transform.IsChildOf(propsT)) continue;
                    if (h.distance < dist) dist = h.distance;
                }
                // The pivot sits 0.6 m behind the object, so moving by dist - 0.61 leaves a 1 cm
                // gap. Example: a hit at 1.5 m moves it 0.89 m.
                if (dist < float.MaxValue) pt.position += toward * (dist - 0.60f - 0.01f);
                Plugin.Log.LogInfo("[Shop] " + pn + " an die Wand: " + (dist < float.MaxValue ? (dist - 0.60f).ToString("F2") + " m" : "keine Wand gefunden"));
            }

            // Lampenkabel bis zur Decke (oder bis unter BoxTop), Material vom Roboterkoerper, Aufhaeng-Pin oben.
            Material cableMat = null;
            // Cable markers are numbered from 1, and the loop stops at the first missing one.
            for (int i = 1; i <= 8; i++)
            {
                Transform tip = FindDeep(transform, "LampTop" + i);
                if (tip == null) break;
                float drop = float.MaxValue;
                // Distance up to the nearest ceiling hit within 12 m, ignoring the stand's props.
                foreach (RaycastHit h in Physics.RaycastAll(tip.position, Vector3.up, 12f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (propsT != null && h.collider.transform.IsChildOf(propsT)) continue;
                    drop = Mathf.Min(drop, h.distance);
                }
                // With no ceiling hit, the cable runs to 0.25 m below the BoxTop marker. When that
                // marker is missing or not above the lamp, the lamp gets no cable.
                if (drop == float.MaxValue)
                {
                    var cTop = FindDeep(transform, "BoxTop");
                    if (cTop != null && cTop.position.y - 0.25f > tip.position.y) drop = cTop.position.y - 0.25f - tip.position.y;
                    else continue;
                }
                Plugin.Log.LogInfo($"[Shop] Lampenkabel {i}: {drop:F2} m");
                var cable = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.DestroyImmediate(cable.GetComponent<Collider>());
                cable.name = "Lampenkabel";
                cable.transform.SetParent(tip, true);
                // Unity's cylinder primitive is 2 units tall, so a y scale of drop * 0.5 centred
                // drop / 2 above the lamp spans exactly up to the ceiling. Example: drop 1.2 gives
                // centre 0.6 and scale 0.6.
                cable.transform.position = tip.position + Vector3.up * (drop * 0.5f);
                cable.transform.rotation = Quaternion.identity;
                SetWorldScaleOf(cable.transform, new Vector3(0.025f, drop * 0.5f, 0.025f));
                // The robot body's first renderer supplies the material. It is looked up once and
                // reused for all cables and pins.
                if (cableMat == null) { var rr = robotBody != null ? robotBody.GetComponentInChildren<Renderer>() : null; cableMat = rr != null ? rr.sharedMaterial : null; }
                if (cableMat != null) cable.GetComponent<Renderer>().sharedMaterial = cableMat;
                var pin = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.DestroyImmediate(pin.GetComponent<Collider>());
                pin.transform.SetParent(tip, true);
                // Flat disc just below the ceiling point, where the cable hangs from.
                pin.transform.position = tip.position + Vector3.up * (drop - 0.02f);
                pin.transform.rotation = Quaternion.identity;
                SetWorldScaleOf(pin.transform, new Vector3(0.16f, 0.02f, 0.16f));
                if (cableMat != null) pin.GetComponent<Renderer>().sharedMaterial = cableMat;
            }

            // Base poses are taken after all markers are found. SetupAnger then needs frontDir and
            // robotHead, both set above.
            if (robotHead != null) headBase = robotHead.localRotation;
            if (robotBody != null) bodyBase = robotBody.localPosition;
            SetupAnger();
            Plugin.Log.LogInfo($"[Shop] Einrichtung: Podest={podium != null} Roboter={robotHead != null} Motorrad={holder != null}");
        }

        /// <summary>Augenlichter, Brauen und Stimme fuer den Wut-Filialleiter.</summary>
        private void SetupAnger()
        {
            // Any exception in this block skips the rest of the anger setup, and the stand works
            // without it.
            try
            {
                // --- Augen: HDRP-Emission ueber das Material selbst, mindestens sechsfache Intensitaet ---
                if (robotHead != null)
                    foreach (var r in robotHead.GetComponentsInChildren<Renderer>(true))
                        foreach (var m in r.materials)
                            if (m != null && m.name.StartsWith("RobotEye"))
                            {
                                Color e = m.HasProperty("_EmissiveColor") ? m.GetColor("_EmissiveColor") : Color.black;
                                // The emission becomes pure red with an intensity of at least 6,
                                // or the old maximum if that is larger. eyeBase keeps this value
                                // as the calm level.
                                float lift = Mathf.Max(6f, e.maxColorComponent);
                                e = new Color(1f, 0f, 0f) * lift;
                                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(1f, 0.02f, 0.02f));
                                m.SetColor("_EmissiveColor", e);
                                eyeMats.Add(m);
                                eyeBase.Add(e);
                            }
                // --- Ein roter HDRP-Spot je Augen-Renderer, nach vorn leicht nach unten gerichtet ---
                if (robotHead != null)
                    foreach (var r in robotHead.GetComponentsInChildren<Renderer>(true))
                    {
                        bool isEye = false;
                        // Any RobotEye material on a renderer makes it an eye and earns it one
                        // spot light.
                        foreach (var mm in r.sharedMaterials) if (mm != null && mm.name.StartsWith("RobotEye")) isEye = true;
                        if (!isEye) continue;
                        try
                        {
                            var lg = new GameObject("AugenLicht");
                            lg.transform.SetParent(robotHead, false);
                            // Placed 5 cm in front of the eye's centre and aimed forward and
                            // slightly down. This uses the head's own forward when frontDir is
                            // missing.
                            lg.transform.position = r.bounds.center + (frontDir.sqrMagnitude > 0.1f ? frontDir : robotHead.forward) * 0.05f;
                            lg.transform.rotation = Quaternion.LookRotation((frontDir.sqrMagnitude > 0.1f ? frontDir : robotHead.forward) - Vector3.up * 0.15f, Vector3.up);
                            var hd = lg.AddHDLight(HDLightTypeAndShape.ConeSpot);
                            var light = lg.GetComponent<Light>();
                            light.color = new Color(1f, 0.05f, 0.03f);
                            light.range = 7f;
                            light.spotAngle = 38f;
                            light.shadows = LightShadows.None;
                            // Failures of the HDRP spot-angle call are ignored; the Light's
                            // spotAngle set above still applies.
                            try { hd.SetSpotAngle(38f, 40f); } catch { }
                            hd.SetIntensity(110, LightUnit.Lumen);
                            eyeSpots.Add(hd);
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("[Shop] Augenlicht: " + e.Message); }
                    }
                // --- Brauen: Drehachse entlang der Blickrichtung, Vorzeichen je Seite ---
                browL = FindDeep(transform, "BrowL");
                browR = FindDeep(transform, "BrowR");
                SetupBrow(browL, ref browLBase, ref browAxisL, ref browSignL);
                SetupBrow(browR, ref browRBase, ref browAxisR, ref browSignR);

                // --- Stimme: Roboter-Piep ---
                if (robotHead != null)
                {
                    // 3D source on the head with linear falloff to 30 m, so warnings are heard
                    // near the robot.
                    voiceSrc = robotHead.gameObject.AddComponent<AudioSource>();
                    voiceSrc.playOnAwake = false;
                    voiceSrc.spatialBlend = 1f;
                    voiceSrc.rolloffMode = AudioRolloffMode.Linear;
                    voiceSrc.maxDistance = 30f;
                }
                Plugin.Log.LogInfo("[Shop] Wut-Filialleiter: Augen=" + eyeMats.Count + " Brauen=" + (browL != null && browR != null) + " Ausstellungsstueck=" + (displayBike != null));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Shop] Wut: " + e.Message); }
        }

        private void SetupBrow(Transform b, ref Quaternion bas, ref Vector3 axis, ref float sign)
        {
            // Does nothing when the brow, its parent or the head is missing. The brow then keeps
            // its pose, and UpdateAnger skips it.
            if (b == null || b.parent == null || robotHead == null) return;
            bas = b.localRotation;
            Vector3 f = frontDir.sqrMagnitude > 0.1f ? frontDir : Vector3.forward;
            // The tilt axis is the shop front direction, expressed in the brow parent's local
            // space because the brow's localRotation is turned about it.
            axis = b.parent.InverseTransformDirection(f);
            // Vorzeichen so waehlen, dass die zur Kopfmitte zeigende Seite nach unten geht
            Vector3 toHead = Vector3.ProjectOnPlane(robotHead.position - b.position, Vector3.up).normalized * 0.1f;
            // A 10 cm vector toward the head's centre is turned ±10 degrees around the front axis.
            // The sign whose turn lowers that vector is kept, so the inner ends of both brows dip.
            sign = (Quaternion.AngleAxis(10f, f) * toHead).y < (Quaternion.AngleAxis(-10f, f) * toHead).y ? 1f : -1f;
        }

        /// <summary>Zusaetzliche Provokation: die Wut steigt um 3 Sekunden.</summary>
        internal void Provoke()
        {
            // Only while the manager is angry and has not fired. Example: anger 3 becomes 6, so
            // the second warning at 5 follows on the next local update.
            if (anger >= 0f && angerStage < 4) anger += 3f;
        }

        /// <summary>Wer ein echtes Spiel-Bike startet, wird mit "DIEB!!!" begruesst.</summary>
        internal void EngineStarted(PlayerControllerB p)
        {
            // thiefWarned is reset, so the first return of this thief gets "DIEB!!!" and the
            // farewell line can play again.
            thief = p;
            thiefWarned = false;
            // The display bike is handed off and forgotten, so from now on only the thief logic
            // can provoke the robot.
            if (displayBike != null) displayBike.Steal();
            displayBike = null;
            Say("DIEB!!! Bleib stehen!", 0.45f);
            // Starts at stage 3 with anger 9. While the thief stays within HuntRange, the shot
            // comes once anger reaches 10.4, about 1.4 s later.
            angerStage = 3; anger = 9f; angerTarget = p;
        }

        private void Say(string text, float pitch)
        {
            // SayLocal runs at once on this client, and UpdateAnger sends the text to the others
            // with the next state.
            pendingSay = text;   // wird mit dem naechsten Zustand verschickt
            SayLocal(text, pitch);
        }

        private void SayLocal(string text, float pitch)
        {
            var local = HogController.LocalPlayer();
            // The text tip appears only within 25 m of the head, or when the head or local player
            // is unknown. The beep plays through the 3D voice source regardless.
            if (robotHead == null || local == null || Vector3.Distance(local.transform.position, robotHead.position) < 25f)
                HogController.Tip("Filialleiter", text);
            if (voiceSrc != null)
            {
                var clip = HogBike.Beep();      // Roboter-Piep
                if (clip != null) { voiceSrc.pitch = pitch; voiceSrc.PlayOneShot(clip, 1f); }
            }
        }

        /// <summary>Zustand vom Host.</summary>
        internal void NetRobot(int stage, PlayerControllerB target, string say)
        {
            // Any stage above 0 hands control to the incoming state; stage 0 returns it to the
            // local rules.
            netDriven = stage > 0;
            angerStage = stage; angerTarget = target;
            if (stage == 0) { anger = -1f; angerTarget = null; }
            else anger = Mathf.Max(anger, stage >= 3 ? 9f : (stage == 2 ? 5f : 0f));
            // Pitch drops as the stage rises: 0.8, 0.65, then 0.5.
            if (!string.IsNullOrEmpty(say)) SayLocal(say, stage >= 3 ? 0.5f : (stage == 2 ? 0.65f : 0.8f));
        }

        /// <summary>
        /// Sets stage 4 and fires locally with fromNet, so the shot is not sent back out.
        /// </summary>
        internal void NetShoot(PlayerControllerB target) { netDriven = true; angerStage = 4; angerTarget = target; Shoot(target, fromNet: true); }

        /// <summary>Vom Netz gemeldet: jemand sitzt auf dem Ausstellungsstueck.</summary>
        internal void NetDisplaySit(PlayerControllerB p)
        {
            // Ignored when there is no display bike or a local player already sits on it.
            if (displayBike == null || displayBike.rider != null) return;
            displayBike.remoteRider = p;
        }

        private void UpdateAnger()
        {
            float dt = Time.deltaTime;
            // A display bike stolen on another machine is no display here either.
            if (displayBike != null && !displayBike.display) displayBike = null;
            // Wer auf dem Ausstellungsstueck sitzt, macht den Filialleiter wuetend
            var displayRider = displayBike != null ? displayBike.rider : null;
            bool displayRiderNow = displayRider != null && !displayRider.isPlayerDead;
            bool aborting = displayRiderNow || thief != null;
            if (aborting) netDriven = false;

            if (netDriven) { /* Zustand vom Host in NetRobot */ }
            else
            {
            bool thiefHandled = false;
            // Der DIEB in Reichweite wird ins Visier genommen
            if (thief != null && robotHead != null && angerStage != 4)
            {
                bool near = !thief.isPlayerDead && Vector3.Distance(thief.transform.position, robotHead.position) < HuntRange;
                if (near)
                {
                    angerTarget = thief;
                    // The first frame in range jumps straight to stage 3. The thief is called out
                    // again if already warned once.
                    if (angerStage < 3) { angerStage = 3; anger = 9f; Say(thiefWarned ? "DU schon wieder!" : "DIEB!!!", 0.45f); }
                    anger += dt;
                    // Fires at 10.4, 1.4 s after entering stage 3 with anger 9. Clearing thief
                    // ends the hunt for this player.
                    if (anger >= 9f + 1.4f) { angerStage = 4; Shoot(thief); thief = null; }
                }
                else if (angerStage == 3 && !displayRiderNow)
                {
                    // Once the thief leaves range at stage 3 and nobody sits on the display, the
                    // robot calms down. thief stays set, so coming back starts the hunt again.
                    angerStage = 0; anger = -1f; angerTarget = null;
                    if (!thiefWarned) { thiefWarned = true; Say("Lass dich hier NIE wieder blicken!", 0.5f); }
                }
                // While the thief is near or the stage is still 3, the display-rider rules below
                // are skipped this frame.
                thiefHandled = near || angerStage == 3;
            }

            if (!thiefHandled)
            {
            // A continuous sit on the display bike escalates on the anger clock. The first warning
            // comes at once, the last warning at 5 s, the gun goes up at 9 s, and the shot is
            // fired at 10.4 s.
            if (displayRiderNow)
            {
                angerTarget = displayRider;
                // A rider arriving while calm starts the clock at 0.
                if (anger < 0f) { anger = 0f; angerStage = 0; }
                anger += dt;
                if (angerStage == 0) { angerStage = 1; Say("Hey! Runter von meinem Ausstellungsstueck!", 0.8f); }
                if (angerStage == 1 && anger >= 5f) { angerStage = 2; Say("LETZTE WARNUNG! Sofort absteigen!", 0.65f); }
                if (angerStage == 2 && anger >= 9f) { angerStage = 3; Say("Ich hab dich gewarnt ...", 0.5f); }
                if (angerStage == 3 && anger >= 9f + 1.4f) { angerStage = 4; Shoot(displayRider); }
            }
            else
            {
                // The rider left or died. The relief line plays only when a warning was given and
                // no shot was fired.
                if (anger >= 0f)
                {
                    if (angerStage >= 1 && angerStage < 4) Say("Na also. Anschauen ja, draufsetzen nein.", 0.9f);
                    anger = -1f;
                    if (angerStage < 4) angerStage = 0;
                }
                // After a local shot, stage 4 is held for 4 s before it returns to 0, which lowers
                // the gun.
                if (afterShot >= 0f) { afterShot += dt; if (afterShot > 4f) { afterShot = -1f; angerStage = 0; } }
                if (angerStage == 0) angerTarget = null;
            }
            }

            // Senden, wenn sich die Wut geaendert hat
            if (angerStage != sentStage || angerTarget != sentTarget || pendingSay != null)
            {
                if (angerStage != 4) HogNet.SendRobot(angerStage, angerTarget, pendingSay);
                sentStage = angerStage; sentTarget = angerTarget; pendingSay = null;
            }

            }
            // A shot received over the network holds stage 4 for 6 s, then hands control back to
            // the local rules.
            if (netDriven && angerStage == 4)
            {
                afterShot = afterShot < 0f ? 0f : afterShot + dt;
                if (afterShot > 6f) { afterShot = -1f; angerStage = 0; netDriven = false; angerTarget = null; }
            }

            // Darstellung
            float target = angerStage == 1 ? 0.35f : angerStage == 2 ? 0.7f : angerStage >= 3 ? 1f : 0f;
            rage = Mathf.MoveTowards(rage, target, dt * (target > rage ? 2.5f : 0.4f));
            for (int i = 0; i < eyeMats.Count; i++)
                if (eyeMats[i] != null)
                    eyeMats[i].SetColor("_EmissiveColor", eyeBase[i] * (1f + rage * rage * 14f * (angerStage >= 3 ? 1f + 0.25f * Mathf.Sin(Time.time * 30f) : 1f)));
            // Brauen um ihre Achse drehen, staerker je wuetender
            float lift = 16f + rage * 16f;
            if (browL != null)
                browL.localRotation = Quaternion.AngleAxis(browSignL * lift, browAxisL) * browLBase;
            if (browR != null)
                browR.localRotation = Quaternion.AngleAxis(browSignR * lift, browAxisR) * browRBase;
            for (int i = 0; i < eyeSpots.Count; i++)
                if (eyeSpots[i] != null) eyeSpots[i].SetIntensity(Mathf.Lerp(110f, 260f, rage), LightUnit.Lumen);

            // Gewehr anlegen + schiessen
            bool armed = angerStage >= 3;
            // The gun is raised faster (2.2 per second) than it is lowered (0.8 per second). It is
            // built on first use and deactivated once fully lowered.
            gunUp = Mathf.MoveTowards(gunUp, armed ? 1f : 0f, dt * (armed ? 2.2f : 0.8f));
            if (gunUp > 0.001f) { EnsureGun(); PoseGun(); }
            else if (gun != null && gun.activeSelf) gun.SetActive(false);
            if (flash != null)
            {
                flashT -= dt;
                bool on = flashT > 0f;
                flash.enabled = on;
                // Intensity fades linearly from 30000 lm to 0 over the 0.09 s flash.
                if (on && flashHd != null) flashHd.SetIntensity(30000f * flashT / 0.09f, LightUnit.Lumen);
            }
        }

        /// <summary>Shotgun aus den echten Spiel-Meshes nachbauen und als Deko an den Stand haengen.</summary>
        private void EnsureGun()
        {
            // The gun is built once; later calls only reactivate it.
            if (gun != null) { if (!gun.activeSelf) gun.SetActive(true); return; }
            var so = StartOfRound.Instance;
            Item sg = null;
            // The game's item list is searched by item name. Without a match, the gun object stays
            // empty, with default muzzle data.
            if (so != null && so.allItemsList != null)
                foreach (var it in so.allItemsList.itemsList) if (it != null && it.itemName == "Shotgun") { sg = it; break; }
            gun = new GameObject("FilialleiterShotgun");
            gun.transform.SetParent(transform, true);   // Weltraum des Standes, unabhaengig vom Roboter

            gunDirLocal = Vector3.forward; gunUpLocal = Vector3.up; gunMuzzleLocal = Vector3.forward * 0.5f;
            if (sg != null && sg.spawnPrefab != null)
            {
                Transform src = sg.spawnPrefab.transform;
                foreach (var mf in sg.spawnPrefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    if (mr == null || mf.sharedMesh == null) continue;
                    // Objects on the ScanNode layer are left out of the copy.
                    if (mf.gameObject.layer == LayerMask.NameToLayer("ScanNode")) continue;   // Scan-Knoten nicht mitkopieren
                    // Pose of each mesh relative to the prefab root. Its translation column,
                    // rotation and scale rebuild the part under the empty gun root.
                    Matrix4x4 l2l = src.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    var go = new GameObject(mf.name);
                    go.transform.SetParent(gun.transform, false);
                    go.transform.localPosition = l2l.GetColumn(3);
                    go.transform.localRotation = l2l.rotation;
                    go.transform.localScale = l2l.lossyScale;
                    go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    var nr = go.AddComponent<MeshRenderer>();
                    nr.sharedMaterials = mr.sharedMaterials;
                }
                var ss = sg.spawnPrefab.GetComponent<ShotgunItem>();
                if (ss != null)
                {
                    gunSfx = ss.gunShootSFX;
                    if (ss.shotgunRayPoint != null)
                    {
                        // Muzzle point and barrel direction come from the shotgun's ray point,
                        // converted into the prefab root's space to match the copied parts.
                        gunMuzzleLocal = src.InverseTransformPoint(ss.shotgunRayPoint.position);
                        gunDirLocal = src.InverseTransformDirection(ss.shotgunRayPoint.forward).normalized;
                        gunUpLocal = Vector3.ProjectOnPlane(src.InverseTransformDirection(ss.shotgunRayPoint.up), gunDirLocal).normalized;
                        // When the ray point's up direction is nearly parallel to the barrel,
                        // world up projected off the barrel is used instead.
                        if (gunUpLocal.sqrMagnitude < 0.5f) gunUpLocal = Vector3.ProjectOnPlane(Vector3.up, gunDirLocal).normalized;
                    }
                }
            }
            gun.transform.localScale = Vector3.one;
            // The copied parts keep their relative layout. The whole gun is then sized to 1.3 in
            // world units, independent of the stand's scale.
            SetWorldScaleOf(gun.transform, Vector3.one * 1.3f);

            gunSrc = gun.AddComponent<AudioSource>();
            gunSrc.playOnAwake = false;
            gunSrc.spatialBlend = 1f;
            gunSrc.rolloffMode = AudioRolloffMode.Linear;
            gunSrc.maxDistance = 60f;

            var fl = new GameObject("Muendungsfeuer");
            fl.transform.SetParent(gun.transform, false);
            // The flash light sits at the muzzle, in gun-local space, so it follows the gun's pose
            // and scale.
            fl.transform.localPosition = gunMuzzleLocal;
            flashHd = fl.AddHDLight(HDLightTypeAndShape.Point);
            flash = fl.GetComponent<Light>();
            flash.color = new Color(1f, 0.75f, 0.4f);
            flash.range = 8f;
            flash.enabled = false;
            Plugin.Log.LogInfo("[Shop] Shotgun fuer den Filialleiter: " + (sg != null ? gun.transform.childCount + " Teile" : "Spiel-Shotgun nicht gefunden"));
        }

        /// <summary>Fuehrt die Shotgun von der Halte- in die Anschlagposition und richtet sie auf das Ziel aus.</summary>
        private void PoseGun()
        {
            // The pose is built from the robot body's first renderer bounds. Without a renderer, a
            // 2 m box one metre above the body origin stands in.
            if (gun == null || robotBody == null) return;
            var br = robotBody.GetComponentInChildren<Renderer>();
            Bounds b = br != null ? br.bounds : new Bounds(robotBody.position + Vector3.up, Vector3.one * 2f);
            Vector3 dir = frontDir.sqrMagnitude > 0.1f ? frontDir : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            // Smoothstep eases gunUp, so the gun starts and finishes its swing gently.
            float u = Mathf.SmoothStep(0f, 1f, gunUp);
            // gesenkt am Koerper gehalten, auf Kopfhoehe angelegt
            Vector3 pivotHeld = new Vector3(b.center.x, b.min.y, b.center.z) + side * 0.62f + dir * 0.30f + Vector3.up * 0.80f;
            Vector3 pivotAim = new Vector3(b.center.x, b.min.y, b.center.z) + side * 0.35f + dir * 0.50f + Vector3.up * 1.35f;
            Vector3 pivot = Vector3.Lerp(pivotHeld, pivotAim, u);
            // Aims at the target's camera, or 1.4 m above its feet. With no target, it points at
            // the ground 3 m ahead.
            Vector3 aimPt = angerTarget != null
                ? (angerTarget.gameplayCamera != null ? angerTarget.gameplayCamera.transform.position : angerTarget.transform.position + Vector3.up * 1.4f)
                : pivot + dir * 3f - Vector3.up * 2f;
            // Turns from a steeply lowered barrel (front minus 1.2 up) toward the target as u goes
            // from 0 to 1.
            Vector3 aimDir = Vector3.Slerp((dir - Vector3.up * 1.2f).normalized, (aimPt - pivot).normalized, u);
            Quaternion gunFrame = Quaternion.LookRotation(gunDirLocal, gunUpLocal);
            // Undoes the copied prefab's barrel/up frame, then applies the world aim, so the real
            // barrel points along aimDir.
            Quaternion qRot = Quaternion.LookRotation(aimDir, Vector3.up) * Quaternion.Inverse(gunFrame);
            gun.transform.rotation = qRot;
            // Shifts the gun back by half the scaled muzzle offset, which puts the middle of the
            // barrel on the pivot.
            gun.transform.position = pivot - qRot * Vector3.Scale(gunMuzzleLocal * 0.5f, gun.transform.lossyScale);
        }

        private void Shoot(PlayerControllerB target) { Shoot(target, fromNet:false); }

        /// <summary>Schuss auf den Ziel-Spieler; ein vom Netz gemeldeter Schuss wird nicht erneut gesendet.</summary>
        private void Shoot(PlayerControllerB target, bool fromNet)
        {
            EnsureGun();
            // The gun snaps straight to the aimed pose, so the shot never comes from the lowered
            // gun.
            gunUp = 1f; PoseGun();                 // sofort in Anschlag
            // Shots received from the network are not sent again.
            if (!fromNet) HogNet.SendShoot(target);
            if (gunSrc != null)
            {
                // The audible range is widened for the shot: full volume to 10 m and audible to
                // 110 m.
                gunSrc.minDistance = 10f; gunSrc.maxDistance = 110f;
                if (gunSfx != null && gunSfx.Length > 0)
                    gunSrc.PlayOneShot(gunSfx[UnityEngine.Random.Range(0, gunSfx.Length)], 1.6f);
                gunSrc.PlayOneShot(ShotBoom(), 1.4f);
            }
            flashT = 0.09f;
            afterShot = 0f;
            // Only the targeted player's own client applies the kill. Every other client only sees
            // and hears the shot.
            if (target != null && target == HogController.LocalPlayer() && !target.isPlayerDead)
            {
                // Horizontal push away from the gun with a 0.3 upward part, scaled by 22 for the
                // death force.
                Vector3 d = target.transform.position - gun.transform.position; d.y = 0f;
                d = d.normalized + Vector3.up * 0.3f;
                // Vor dem Tod von allen Bikes absteigen
                if (displayBike != null && displayBike.rider == target) displayBike.ForceDismount();
                // The victim is taken off every bike they ride first, including the display bike.
                foreach (var b in HogBike.All) if (b != null && b.rider == target) b.ForceDismount();
                try { target.KillPlayer(d * 22f, true, CauseOfDeath.Gunshots); }
                catch (Exception e) { Plugin.Log.LogWarning("[Shop] Schuss: " + e.Message); }
            }
            // This tip shows on every client that runs Shoot, without the 25 m limit of SayLocal.
            HogController.Tip("Filialleiter", "Nicht. Auf. Meinem. Ausstellungsstueck.");
        }

        /// <summary>Kurzer Knall (synthetisiert: Rauschen mit wanderndem Filter, fallender Koerperton, schneller Abfall).</summary>
        private static AudioClip ShotBoom()
        {
            // The clip is built once per session and shared by all stands.
            if (shotBoom != null) return shotBoom;
            // 1.6 s of mono audio at 44100 Hz, so 70560 samples. The fixed seed makes every build
            // sound the same.
            int n = (int)(44100 * 1.6f);
            float[] d = new float[n];
            var rnd = new System.Random(21);
            float hp = 0f, lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / 44100f;
                // weisses Rauschen, gefiltert mit wanderndem Koeffizienten
                float w = (float)(rnd.NextDouble() * 2 - 1);
                // A smoother whose coefficient drops from 0.6 to 0.04 over the first 0.25 s, so
                // the noise gets darker as it rings out. lp smooths it further.
                hp += (w - hp) * Mathf.Lerp(0.6f, 0.04f, Mathf.Clamp01(t / 0.25f));
                lp += (hp - lp) * 0.15f;
                // A raw noise crack that dies almost at once (e^-60t), plus a filtered rumble that
                // fades slowly (e^-2.2t).
                float noise = w * Mathf.Exp(-t * 60f) * 0.9f + lp * 2.2f * Mathf.Exp(-t * 2.2f);
                // Koerperton, faellt in der Frequenz ab
                float fr = Mathf.Lerp(90f, 32f, Mathf.Clamp01(t / 0.35f));
                float body = Mathf.Sin(2f * Mathf.PI * fr * t) * Mathf.Exp(-t * 4.5f);
                // A 0.5 ms fade-in avoids a click at the start. The sum is clipped to ±1 and
                // scaled to 0.9.
                d[i] = Mathf.Clamp((noise + body * 1.1f) * Mathf.Min(1f, t / 0.0005f), -1f, 1f) * 0.9f;
            }
            shotBoom = AudioClip.Create("FilialleiterKnall", n, 1, 44100, false);
            shotBoom.SetData(d, 0);
            return shotBoom;
        }

        private static void SetWorldScaleOf(Transform t, Vector3 world)
        {
            var p = t.parent;
            // Same as SetWorldScale, but it always reparents, which also works when the parent is
            // null.
            t.SetParent(null, true); t.localScale = world; t.SetParent(p, true);
        }

        private void Update()
        {
            // Refreshed every frame, so the hover texts always show the current prices.
            UpdateTip();
            if (cooldown > 0f) cooldown -= Time.deltaTime;
            AnimBells();
            UpdateAnger();
            if (podium != null)
                podium.Rotate(Vector3.up, 12f * Time.deltaTime, Space.World);
            if (robotBody != null)
                robotBody.localPosition = bodyBase + Vector3.up * (Mathf.Sin(Time.time * 1.7f) * 0.008f);

            // Kopf folgt dem naechsten Spieler (oder dem Wut-Ziel), gedaempft; nach dem Kauf ein kurzes Nicken.
            if (robotHead != null && robotHead.parent != null)
            {
                PlayerControllerB near = null;
                Transform headParent = robotHead.parent;
                var so = StartOfRound.Instance;
                // Only living, controlled players closer than 10 m can draw the head's attention.
                float bestD = 10f;
                if (so != null)
                    foreach (var p in so.allPlayerScripts)
                    {
                        if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                        float d = Vector3.Distance(p.transform.position, robotHead.position);
                        if (d < bestD) { bestD = d; near = p; }
                    }
                Quaternion baseWorld = headParent.rotation * headBase;
                Vector3 dir = frontDir.sqrMagnitude > 0.1f ? frontDir : Vector3.forward;
                float yawTarget;
                float pitchTarget = 0f;
                PlayerControllerB focus = angerTarget;
                // The anger target takes priority over the nearest player. Without either, the
                // head sways ±25 degrees slowly.
                if (focus != null || (near != null && Vector3.Distance(near.transform.position, robotHead.position) < 10f))
                {
                    if (focus != null) near = focus;   // die Wut gilt IHM, nicht dem/der Naechsten
                    Vector3 eye = near.gameplayCamera != null ? near.gameplayCamera.transform.position : near.transform.position + Vector3.up * 1.6f;
                    Vector3 lookDir = eye - robotHead.position;
                    // Yaw is measured from the shop front and limited to ±70 degrees.
                    yawTarget = Mathf.Clamp(Vector3.SignedAngle(dir, Vector3.ProjectOnPlane(lookDir, Vector3.up), Vector3.up),
                                            -70f, 70f);
                    // Negated so a target above the head gives a negative angle, which turns the
                    // head up about the right-hand axis. Limited to ±25 degrees.
                    pitchTarget = Mathf.Clamp(-Mathf.Atan2(lookDir.y, new Vector2(lookDir.x, lookDir.z).magnitude) * Mathf.Rad2Deg, -25f, 25f);
                }
                else yawTarget = Mathf.Sin(Time.time * 0.4f) * 25f;

                if (nodT >= 0f)
                {
                    nodT += Time.deltaTime;
                    // Damped nod: a 14-degree sine that decays as e^-2t and ends after 1.6 s.
                    pitchTarget += Mathf.Sin(nodT * 12f) * 14f * Mathf.Exp(-nodT * 2f);
                    if (nodT > 1.6f) nodT = -1f;
                }

                // Nicken um die seitliche Achse der gedrehten Blickrichtung
                Vector3 yawDir = Quaternion.AngleAxis(yawTarget, Vector3.up) * dir;
                Vector3 pitchAxis = Vector3.Cross(Vector3.up, yawDir).normalized;
                Quaternion worldRot = Quaternion.AngleAxis(pitchTarget, pitchAxis) * Quaternion.AngleAxis(yawTarget, Vector3.up) * baseWorld;
                // The world rotation is converted into the parent's space, because the head is
                // driven through localRotation.
                Quaternion localRot = Quaternion.Inverse(headParent.rotation) * worldRot;
                // The smoothing factor 1 - e^(-6·dt) gives the same speed at any frame rate, about
                // 0.095 per frame at 60 fps.
                robotHead.localRotation = Quaternion.Slerp(robotHead.localRotation, localRot, 1f - Mathf.Exp(-6f * Time.deltaTime));
            }
        }

        private static Material LitMat(Color c, float metal, float smooth)
        {
            // Uses HDRP Lit with colour, metallic and smoothness. It falls back to Unlit at 80%
            // brightness, and returns null when neither shader exists, in which case Part keeps
            // the primitive's default material.
            var sh = Shader.Find("HDRP/Lit");
            if (sh != null) { var mL = new Material(sh); mL.SetColor("_BaseColor", c); mL.SetFloat("_Metallic", metal); mL.SetFloat("_Smoothness", smooth); return mL; }
            sh = Shader.Find("HDRP/Unlit");
            if (sh == null) return null;
            var mU = new Material(sh); mU.SetColor("_UnlitColor", c * 0.8f); return mU;
        }

        private static Transform Part(PrimitiveType t, Transform parent, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default)
        {
            var g = GameObject.CreatePrimitive(t);
            // The collider is removed at once, so bell parts never block players or the
            // bell-height raycasts.
            var co = g.GetComponent<Collider>(); if (co != null) UnityEngine.Object.DestroyImmediate(co);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = Quaternion.Euler(euler);
            g.transform.localScale = scale;
            var mr = g.GetComponent<MeshRenderer>();
            if (m != null) mr.sharedMaterial = m;
            return g.transform;
        }

        /// <summary>Schreibt Text als Pixel-Felder in eine Ebene (Glyphen-Basis).</summary>
        private static void PixelText(Transform parent, string txt, Vector3 center, Vector3 right, Vector3 up, Vector3 outN, float px, Material m)
        {
            // Each glyph is 3 pixels wide with a 1-pixel gap. Example: "HOG" at 0.0068 gives 11 ×
            // 0.0068 = 0.0748 wide.
            float w = txt.Length * 3 * px + (txt.Length - 1) * px;
            // Centre of the top-left pixel. Rows run from +2 to -2 pixels around the text's
            // centre.
            Vector3 r0 = center - right * (w * 0.5f - px * 0.5f) + up * (2 * px);
            Vector3 euler = Quaternion.LookRotation(outN, up).eulerAngles;
            for (int ci = 0; ci < txt.Length; ci++)
            {
                if (!Glyph.TryGetValue(txt[ci], out string b)) continue;
                for (int row = 0; row < 5; row++)
                    for (int col = 0; col < 3; col++)
                    {
                        if (b[row * 3 + col] != '1') continue;
                        // Each character advances 4 pixels. Cubes are 2% oversized to close seams
                        // and sit 1 mm off the face to avoid flicker.
                        Vector3 pos = r0 + right * ((ci * 4 + col) * px) - up * (row * px) + outN * 0.001f;
                        Part(PrimitiveType.Cube, parent, pos, new Vector3(px * 1.02f, px * 1.02f, 0.003f), m, euler);
                    }
            }
        }

        /// <summary>Deckplatte + Kuppel + Knopf auf die Klingel; gibt den Klingelknopf zurueck.</summary>
        private static Transform BellTop(Transform parent, Vector3 basePos, Material plate, Material dome, Material knob, float domeH)
        {
            Part(PrimitiveType.Cylinder, parent, basePos + Vector3.up * 0.006f, new Vector3(0.135f, 0.006f, 0.135f), plate);
            // A unit sphere scaled to domeH × 2 in height, so its top is at 0.012 + domeH, where
            // the knob parent is placed.
            Part(PrimitiveType.Sphere, parent, basePos + Vector3.up * 0.012f, new Vector3(0.12f, domeH * 2f, 0.12f), dome);
            var knobP = new GameObject("Knopf").transform;
            knobP.SetParent(parent, false);
            knobP.localPosition = basePos + Vector3.up * (0.012f + domeH);
            Part(PrimitiveType.Cylinder, knobP, new Vector3(0, 0.008f, 0), new Vector3(0.009f, 0.008f, 0.009f), knob);
            Part(PrimitiveType.Sphere, knobP, new Vector3(0, 0.02f, 0), new Vector3(0.022f, 0.016f, 0.022f), knob);
            // The returned knob parent is what AnimBells moves down and back.
            return knobP;
        }

        /// <summary>Baut die zwei Tisch-Klingeln HOG und SCOUT auf die Theke.</summary>
        private void BuildBells(Vector3 counterPt, Vector3 fwd)
        {
            // Massstab aus den Containermarkern: Laenge, Tiefe und Hoehe
            Transform cMin = FindDeep(transform, "BoxMin"), cLong = FindDeep(transform, "BoxLongEnd"),
                      cWide = FindDeep(transform, "BoxWideEnd"), cTop = FindDeep(transform, "BoxTop");
            // Container scale comes from the marker edges over the standard 6.06 / 2.44 / 2.59 m,
            // with 1 for length when markers are missing. Depth and height fall back to the length
            // scale.
            Vector3 spanLong = cMin != null && cLong != null ? cLong.position - cMin.position : Vector3.Cross(Vector3.up, fwd);
            float scale = cMin != null && cLong != null ? spanLong.magnitude / 6.06f : 1f;
            // eigene Massstaebe fuer Tiefe und Hoehe
            float scaleW = cMin != null && cWide != null ? (cWide.position - cMin.position).magnitude / 2.44f : scale;
            float scaleH = cMin != null && cTop != null ? (cTop.position - cMin.position).magnitude / 2.59f : scale;
            Vector3 along = Vector3.ProjectOnPlane(spanLong, Vector3.up).normalized;
            Plugin.Log.LogInfo("[Shop] Massstab Theke " + scale.ToString("0.00") + " / Tiefe " + scaleW.ToString("0.00") + " / Hoehe " + scaleH.ToString("0.00"));
            // Falls back to all layers when the round instance is not available.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;

            for (int pass = 0; pass < 2; pass++)
            {
                bool scout = pass == 1;
                if (scout && Plugin.ScoutPrefab == null) continue;

                // Hog sits half a container-scale unit along the counter; Scout sits 0.42 units
                // the other way. Both are 0.88 depth units in front of the buy point.
                float along01 = scout ? -0.42f : 0.50f;
                Vector3 pt = counterPt + along * (along01 * scale) + fwd * (0.88f * scaleW);
                // Expected counter height: 0.25 height units below the buy point.
                float tgtY = counterPt.y - 0.25f * scaleH;
                // hoechste waagerechte Flaeche nahe der erwarteten Tresenhoehe (Spieler und Bikes ausgenommen)
                float bestY = float.NegativeInfinity;
                foreach (var h in Physics.RaycastAll(pt + Vector3.up * 0.6f, Vector3.down, 1.2f, mask, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider.GetComponentInParent<PlayerControllerB>() != null || h.collider.GetComponentInParent<HogBike>() != null) continue;
                    // Only upward-facing hits (normal.y at least 0.7, about 45 degrees) within
                    // 0.08 height units of the expected height count. The highest of them wins.
                    if (h.normal.y < 0.7f || Mathf.Abs(h.point.y - tgtY) > 0.08f * scaleH) continue;
                    if (h.point.y > bestY) bestY = h.point.y;
                }
                if (bestY > float.NegativeInfinity) tgtY = bestY;
                Transform bell = new GameObject(scout ? "KlingelScout" : "KlingelHog").transform;
                bell.SetParent(transform, true);
                bell.position = new Vector3(pt.x, tgtY, pt.z);
                bell.rotation = Quaternion.LookRotation(fwd, Vector3.up);
                Vector3 wsb = transform.lossyScale;
                float k = BellSize * scale;
                // Divides by the stand's world scale so the bell's world scale comes out at
                // BellSize × scale. Example: scale 1 gives 1.8.
                bell.localScale = new Vector3(k / Mathf.Max(0.01f, wsb.x), k / Mathf.Max(0.01f, wsb.y), k / Mathf.Max(0.01f, wsb.z));
                if (scout) bellRootScout = bell; else bellRootHog = bell;
                // The bell faces +Z. Seen from the front, local -X runs to the viewer's right, so
                // text laid out along it reads left to right.
                Vector3 right = Vector3.left;   // Leserichtung der Schrift

                if (!scout)
                {
                    // === HOG: brauner Sockel mit Schriftzug, Skalenstriche, Messingglocke ===
                    Material plate = LitMat(new Color(0.36f, 0.20f, 0.10f), 0f, 0.35f);
                    Material dome  = LitMat(new Color(0.17f, 0.09f, 0.045f), 0f, 0.30f);
                    Material brass = LitMat(new Color(0.85f, 0.62f, 0.25f), 1f, 0.78f);
                    Material steel = LitMat(new Color(0.22f, 0.21f, 0.20f), 0.8f, 0.35f);
                    Material black = LitMat(new Color(0.06f, 0.03f, 0.015f), 0f, 0.15f);

                    Part(PrimitiveType.Cube, bell, new Vector3(0, 0.006f, 0), new Vector3(0.24f, 0.012f, 0.19f), dome);
                    Part(PrimitiveType.Cube, bell, new Vector3(0, 0.034f, 0), new Vector3(0.22f, 0.044f, 0.17f), plate);
                    Part(PrimitiveType.Cube, bell, new Vector3(0, 0.058f, 0), new Vector3(0.225f, 0.004f, 0.175f), dome);
                    PixelText(bell, "HOG", new Vector3(0, 0.034f, 0.085f), right, Vector3.up, Vector3.forward, 0.0068f, black);

                    // Eleven ticks spread from -20 to 200 degrees on a 2.6 cm arc around the dome,
                    // each turned to face outward.
                    for (int j = 0; j <= 10; j++)   // Skalenstriche im Bogen um die Glocke
                    {
                        float a = Mathf.Lerp(-20f, 200f, j / 10f) * Mathf.Deg2Rad;
                        Vector3 np = new Vector3(Mathf.Cos(a) * 0.026f, 0.062f, 0.052f + Mathf.Sin(a) * 0.026f);
                        Part(PrimitiveType.Cube, bell, np, new Vector3(0.011f, 0.005f, 0.008f), steel, new Vector3(0, -a * Mathf.Rad2Deg + 90f, 0));
                    }

                    // The plunger's rest position is stored so AnimBells can press it relative to
                    // it.
                    plungerHog = BellTop(bell, new Vector3(0f, 0.06f, -0.03f), brass, brass, brass, 0.046f);
                    plHogBase = plungerHog.localPosition;
                    bellSrcHog = MakeBellSource(bell.gameObject);
                }
                else
                {
                    // === SCOUT: groesserer olivgruener Block mit Metallbeschlaegen, Schriftzug und Glocke ===
                    Material bodyM  = LitMat(new Color(0.27f, 0.29f, 0.17f), 0.20f, 0.30f);
                    Material trim   = LitMat(new Color(0.18f, 0.20f, 0.11f), 0.20f, 0.28f);
                    Material silver = LitMat(new Color(0.2f, 0.2f, 0.19f), 0.9f, 0.4f);
                    Material pale   = LitMat(new Color(0.86f, 0.80f, 0.55f), 0f, 0.2f);
                    Material dark   = LitMat(new Color(0.24f, 0.15f, 0.08f), 0f, 0.3f);

                    Part(PrimitiveType.Cube, bell, new Vector3(0, 0.050f, 0), new Vector3(0.25f, 0.10f, 0.15f), bodyM);   // Korpus
                    Part(PrimitiveType.Cube, bell, new Vector3(0, 0.112f, 0), new Vector3(0.256f, 0.026f, 0.156f), trim);
                    Part(PrimitiveType.Cube, bell, new Vector3(0, 0.103f, 0.079f), new Vector3(0.030f, 0.030f, 0.006f), silver);
                    Part(PrimitiveType.Cube, bell, new Vector3( 0.13f, 0.070f, 0), new Vector3(0.006f, 0.014f, 0.070f), dark);   // Seitenleisten
                    Part(PrimitiveType.Cube, bell, new Vector3(-0.13f, 0.070f, 0), new Vector3(0.006f, 0.014f, 0.070f), dark);
                    // Nieten an der Front
                    foreach (float fx in new[] { -0.11f, -0.055f, 0.055f, 0.11f })
                        foreach (float fy in new[] { 0.012f, 0.088f })
                            Part(PrimitiveType.Sphere, bell, new Vector3(fx, fy, 0.076f), Vector3.one * 0.008f, silver);
                    // Schriftzug
                    PixelText(bell, "SCOUT", new Vector3(0, 0.048f, 0.0755f), right, Vector3.up, Vector3.forward, 0.0058f, pale);

                    // Deckplatte oben + vier flache Schrauben
                    Part(PrimitiveType.Cube, bell, new Vector3(0, 0.129f, -0.01f), new Vector3(0.14f, 0.008f, 0.12f), silver);
                    foreach (float fx in new[] { -0.06f, 0.06f })
                        foreach (float fz in new[] { -0.06f, 0.04f })
                            Part(PrimitiveType.Cylinder, bell, new Vector3(fx, 0.135f, fz), new Vector3(0.011f, 0.003f, 0.011f), silver);

                    plungerScout = BellTop(bell, new Vector3(0, 0.133f, -0.01f), silver, bodyM, silver, 0.038f);
                    plScoutBase = plungerScout.localPosition;
                    bellSrcScout = MakeBellSource(bell.gameObject);
                }
                Plugin.Log.LogInfo("[Shop] Klingel " + (scout ? "Scout" : "Hog") + " auf Hoehe " + tgtY.ToString("0.00") + " (Theke-Punkt " + counterPt.y.ToString("0.00") + ")");
            }
        }

        /// <summary>Legt den Kauftrigger auf die Klingel: Hoehe und Groesse nach ihrer Skalierung.</summary>
        private void FitTrigger(GameObject g, Transform bell, bool scout)
        {
            // Does nothing when either the bell or the trigger is missing, for example when
            // building the bells failed.
            if (g == null || bell == null) return;
            // Bell world scale; the Y axis is used because BuildBells scales all axes alike.
            float scale = bell.lossyScale.y;
            g.transform.SetParent(transform, true);     // Weltscale des Shops, nicht bell.localScale
            // The trigger sits just above the bell body: 0.05 (Hog) or 0.09 (Scout) bell units
            // above its base.
            g.transform.position = bell.position + Vector3.up * ((scout ? 0.09f : 0.05f) * scale);
            g.transform.rotation = bell.rotation;       // Box entlang der Klingel ausrichten
            Vector3 kScale = g.transform.lossyScale;
            var bc = g.GetComponent<BoxCollider>();
            if (bc != null)
            {
                bc.center = Vector3.zero;
                // Size in world metres. Example: a Hog bell at scale 1.8 gives 0.486 × 0.306 ×
                // 0.36 m.
                Vector3 box = new Vector3(0.27f, scout ? 0.24f : 0.17f, 0.20f) * scale;
                // BoxCollider.size ist lokal: durch die Weltskalierung des Triggers teilen
                bc.size = new Vector3(box.x / Mathf.Max(0.01f, kScale.x), box.y / Mathf.Max(0.01f, kScale.y), box.z / Mathf.Max(0.01f, kScale.z));
            }
        }

        /// <summary>3D-Klangquelle auf der Klingel (nah am Tresen).</summary>
        private static AudioSource MakeBellSource(GameObject go)
        {
            var s = go.AddComponent<AudioSource>();
            // 3D source with linear falloff: full volume within 1.5 m, silent beyond 22 m.
            s.playOnAwake = false; s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 1.5f; s.maxDistance = 22f;
            s.volume = 0.75f;
            return s;
        }

        /// <summary>Klingel-Ton: Grundnote, inharmonische Obertoene mit eigenem Abklingen, kurzes Anschlagrauschen.</summary>
        private static AudioClip MakeDing(bool scout)
        {
            const int sr = 44100;
            // Scout rings 0.9 s and Hog BellSize seconds, which is 1.8 s or 79380 samples.
            int n = (int)(sr * (scout ? 0.90f : BellSize));
            var data = new float[n];
            // Grundfrequenz, inharmonische Verhaeltnisse, je Modell eigener Klang
            float f0 = scout ? 1480f : 2350f;
            // Partials at non-integer multiples of the base frequency give a bell-like tone.
            // Higher partials are quieter and die faster.
            float[] rat = scout ? new[] { 1f, 2.32f, 3.90f, 5.60f } : new[] { 1f, 2.76f, 5.4f, 8.9f };
            float[] amp = scout ? new[] { 1f, 0.55f, 0.30f, 0.15f } : new[] { 1f, 0.42f, 0.18f, 0.07f };
            float[] dec = scout ? new[] { 5.5f, 8f, 12f, 18f } : new[] { 2.2f, 3.6f, 6f, 10f };
            var rnd = new System.Random(scout ? 7 : 3);
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / sr;
                float s = 0f;
                for (int p = 0; p < rat.Length; p++)
                    s += amp[p] * Mathf.Exp(-dec[p] * t) * Mathf.Sin(2f * Mathf.PI * f0 * rat[p] * t)
                         * (p == 0 ? 0.85f + 0.15f * Mathf.Cos(7f * Mathf.PI * t) : 1f);   // langsame Schwebung
                // A short strike noise in the first 4 ms, fading linearly. The Scout's strike is
                // louder.
                float kl = t < 0.004f ? ((float)rnd.NextDouble() * 2 - 1) * (1f - t / 0.004f) * (scout ? 0.9f : 0.5f) : 0f;
                // A 0.8 ms fade-in removes the click at the start.
                data[i] = (s * 0.45f + kl) * Mathf.Min(1f, t / 0.0008f);
            }
            var clip = AudioClip.Create(scout ? "DingScout" : "DingHog", n, 1, sr, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void RingBell(bool scout)
        {
            // The plunger animation starts even when the bell has no audio source.
            if (scout) pressScout = 0f;
            else pressHog = 0f;
            var src = scout ? bellSrcScout : bellSrcHog;
            if (src == null) return;
            // Each ding clip is synthesized on first use and cached in a static field.
            if (scout) { if (dingScout == null) dingScout = MakeDing(true); src.PlayOneShot(dingScout, 1f); }
            else { if (dingHog == null) dingHog = MakeDing(false); src.PlayOneShot(dingHog, 1f); }
        }

        /// <summary>Knopf kurz herunterdruecken und zurueckfedern lassen.</summary>
        private void AnimBells()
        {
            if (plungerHog != null && pressHog >= 0f)
            {
                pressHog += Time.deltaTime;
                // Depth follows a triangle peaking at 0.06 s. It starts at 40% of the 9 mm travel,
                // peaks at 9 mm and is back to 0 at 0.16 s; the position is reset at 0.3 s.
                plungerHog.localPosition = plHogBase - Vector3.up * (0.009f * Mathf.Clamp01(1f - Mathf.Abs(pressHog - 0.06f) / 0.10f));
                if (pressHog > 0.30f) { pressHog = -1f; plungerHog.localPosition = plHogBase; }
            }
            if (plungerScout != null && pressScout >= 0f)
            {
                pressScout += Time.deltaTime;
                plungerScout.localPosition = plScoutBase - Vector3.up * (0.009f * Mathf.Clamp01(1f - Mathf.Abs(pressScout - 0.06f) / 0.10f));
                if (pressScout > 0.30f) { pressScout = -1f; plungerScout.localPosition = plScoutBase; }
            }
        }

        private void UpdateTip()
        {
            // Without the Hog trigger there is no text to set, and the Scout text is skipped too.
            if (trig == null) return;
            trig.hoverTip = $"Hog-Klingel: Company Hog kaufen (${HogShop.Price}) : [E]";
            trig.disabledHoverTip = "";
            if (scoutTrig != null) { scoutTrig.hoverTip = $"Scout-Klingel: Company Scout + Anhaenger kaufen (${ScoutPriceNow}) : [E]"; scoutTrig.disabledHoverTip = ""; }
        }

        /// <summary>
        /// Free while testing; otherwise the configured price, never negative.
        /// </summary>
        private static int ScoutPriceNow => HogShop.FreeForTesting ? 0 : Mathf.Max(0, Plugin.ScoutPrice.Value);

        private void Buy(PlayerControllerB p, bool scout)
        {
            // The cooldown is set before any check, so even a refused attempt blocks both bells
            // for 2 s.
            if (cooldown > 0f) return;
            cooldown = 2f;
            var term = UnityEngine.Object.FindObjectOfType<Terminal>();
            int price = scout ? ScoutPriceNow : HogShop.Price;
            string name = scout ? "Company Scout" : "Company Hog";
            // Without a Terminal there is no credit balance, so nothing is bought.
            if (term == null) return;

            // Only one of each model is allowed. For the Hog, a delivery still pending or in flight
            // also counts as owned.
            if (HogBike.Owns(scout) || (!scout && HogShop.HogOnItsWay))
            {
                HogController.Tip("Schon vorhanden", $"Ihr habt schon einen {name}. Mehr als einen gibt es nicht.");
                return;
            }
            if (term.groupCredits < price)
            {
                HogController.Tip("Nicht genug Credits", $"Der {name} kostet ${price}. Ihr habt ${term.groupCredits}.");
                return;
            }
            // Credits are deducted locally first, then synced. If the sync call throws, the local
            // balance stays reduced.
            term.groupCredits -= price;
            try { term.SyncGroupCreditsServerRpc(term.groupCredits, term.numberOfItemsInDropship); } catch { /* lokaler Restbetrag */ }

            try
            {
                if (term.syncedAudios != null && term.syncedAudios.Length > 0)
                    AudioSource.PlayClipAtPoint(term.syncedAudios[0], buyPoint.position);
            }
            catch { /* kein Klick */ }

            // A nonzero spawnPos from Fit has priority. Otherwise the spawn marker is used, or 3 m
            // to the stand's right, 0.4 m up and facing the front marker.
            if (spawnPos != Vector3.zero) { HogController.SpawnBike(spawnPos, spawnRot, scout, 0); }
            else
            {
                Vector3 p0 = spawnPoint != null ? spawnPoint.position : transform.position + transform.right * 3f;
                var front = FindDeep(transform, "FrontMarker");
                Vector3 dir = front != null ? Vector3.ProjectOnPlane(front.position - transform.position, Vector3.up).normalized : transform.forward;
                HogController.SpawnBike(p0 + Vector3.up * 0.4f, Quaternion.LookRotation(dir, Vector3.up), scout, 0);
            }
            // Starts the robot's nod in Update.
            nodT = 0f;
            HogController.Tip("Gekauft!", $"Dein {name} steht neben dem Stand. Restguthaben: ${term.groupCredits}. Stell ihn nah ans Schiff, dann fliegt er beim Abflug mit.");
            Plugin.Log.LogInfo("[Stand] Motorrad gekauft fuer $" + price);
        }
    }
}
