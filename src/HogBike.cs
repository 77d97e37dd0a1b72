/*
 * Puts a rideable, physics-driven motorbike in the world, either as a shop display prop or as a
 * normal or scout bike that players can drive. Awake reads and clears the static one-shot flags
 * that pick the variant, then sets up a rotation-frozen, frictionless rigidbody, caches the base
 * poses of model parts and layers two extra looping audio sources on the engine source. Each
 * frame, Update first does upkeep that runs for every bike: passenger, damage, glow, noise and
 * fuel bag. A remote bike then hands off to RemoteUpdate. A local bike reads keys for storing,
 * kick-starting and mounting, turns W/S/boost into a signed speed, adds slope roll, and collects
 * heading changes in pendingYaw while turning the rider with them. It finishes by driving the
 * animation, gauge, light and sound helpers. Steal turns a display prop into a normal, registered
 * and networked bike. The wheelie helpers rotate bike-local points about a rear pivot.
 */
using System.Collections.Generic;
using Unity.Netcode;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ZaldaFen.CompanyHog;

public partial class HogBike : MonoBehaviour, IHittable
{
    private Rigidbody rb;
    private Collider col;
    private Transform seat, model;
    private AudioSource engine;
    private AudioSource scream;          // looping drive-high audio

    /// <summary>
    /// Hit buffer with 12 slots, allocated once per bike and reused instead of a new array per
    /// query.
    /// </summary>
    private readonly RaycastHit[] hitBuf = new RaycastHit[12];

    private Vector3 axleS = Vector3.right;

    /// <summary>
    /// Countdown in seconds; a negative value means idle. Update subtracts deltaTime and fires
    /// exactly one pop when the value drops below zero, then it stays negative. For example, 0.3
    /// pops once after about 0.3 s.
    /// </summary>
    private float hogStartPop = -1f;

    private Quaternion modelBaseRot, steeringBaseRot;
    private Vector3 modelBasePos;
    private Vector3 neutralL, neutralR;
    private float vibT;

    private Collider[] riderColliders;
    private Transform wheelF, wheelR, steering, exhaust1, exhaust2;

    internal PlayerControllerB rider;
    internal static bool LocalRiding;
    private float speed;
    private float steerNow;
    private float lean;
    private float brakeHold;
    private float pendingYaw;
    private float drift;
    private float slideYaw;
    private ParticleSystem tireSmoke;
    private float yawDeg;
    private float pitchNow;
    private float groundSlope;
    private bool yawInit;
    private bool grounded;
    private bool tooSteep;
    private Vector3 frontLocal;
    private Vector3 rearLocal;
    private bool wheelPtsInit;
    private float steepTipNext;
    private float steepTimer;
    private float parkTimer;
    /// <summary>
    /// Static hand-off flags. The spawning code sets NextIsDisplay/NextIsScout just before the bike
    /// is created, and Awake copies them into display/scout and clears them, so each setting
    /// applies to one bike only.
    /// </summary>
    internal static HogBike ActiveRide;
    internal static bool NextIsDisplay;
    internal static bool NextIsScout;
    internal bool scout;
    private ScoutTrailer trailer;
    private bool trailerTried;
    internal bool display;
    internal HogStand displayOwner;
    private Transform wheelSide;
    private Transform sidecarSeat;
    private Transform engineBay;
    private Transform gallonBag;
    private Vector3 axleF;
    private Vector3 axleR;
    private Vector3 steerAxis;
    private ParticleSystem smoke1;
    private ParticleSystem smoke2;
    private static string seatAnim;
    internal static InteractTrigger seatTemplate;
    private Transform handleL;
    private Transform handleR;
    private bool oldClamp;
    private float oldMinV;
    private float oldMaxV;
    private float oldH;
    private static ParticleSystem exhaustTemplate;
    private static bool lookedUpCruiser;
    private float boostVis;
    private float wheelieNow;
    private bool boostOn;
    private Vector3 wheeliePivot;
    private bool hasPivot;
    private float fireNoise;
    private float revRpm;
    private Transform pipes;
    private Vector3 pipesPos;
    private Quaternion pipesRot;
    private InteractTrigger seatTrigger;
    private AudioSource skidSrc;
    private AudioSource rasp;
    private float skidVol;
    private bool attached;
    private const float CarryRange = 30f;
    private RigidbodyInterpolation oldInterp;
    internal bool magnetHeld;
    internal Transform pullDock;
    private Vector3 pullFrom;
    private Quaternion pullRotFrom;
    private float bounceT;
    private static AudioClip[] bangClips;
    private static AudioMixerGroup bangGroup;
    private AudioSource bangSrc;
    internal bool engineOn;
    private float kickDip;
    private bool kickResolved;
    private Transform kickLever;
    private Transform kickPedal;
    private Vector3 kickAxis;
    private Quaternion kickBase;
    private AudioSource kickSrc;
    private PlayerControllerB kicker;
    private float kickNeedle;
    private Transform legUpper;
    private Transform legLower;
    private Transform legFoot;
    private PlayerControllerB legOwner;
    private int paddleDir;
    private float paddleW;
    private float paddlePhase;
    private PlayerControllerB pLegOwner;
    private PlayerControllerB legsOwner;
    private ShadowCastingMode bodyMode;
    private bool camRolled;
    private static bool handLogged;
    private HDAdditionalLightData tailLight;
    private float tailNow;
    internal bool wrecked;
    internal static int InBlast;
    private int stage;
    private Vector3 gaugeAxisLocal;
    private Vector3 gaugeT0;
    private Vector3 gaugePivot;
    private GameObject crackObj;
    private ParticleSystem dmgSmoke;
    private float roughJolt;
    private float misfireT;
    private float nextMisfire;
    private float popFlash;
    private float knockT;
    private float lastRpm;
    private float crashCool;
    private float fallMinVy;
    private float wreckT;
    private float wreckHop;
    private AudioSource dmgSrc;
    private static AudioClip popClip;
    private static AudioClip knockClip;
    private bool worn;
    private bool headMatsInit;
    private Transform fuelNeedle;
    private Transform fuelCap;
    private Transform fuelFiller;
    private Vector3 fuelAxis;
    private Vector3 capAxisLocal;
    private Quaternion fuelBase;
    private Quaternion capBase;
    private float capOpen;
    private float fuelCut;
    private float seatTipNext;
    private bool fuelInit;
    private bool lowFuelWarned;
    private InteractTrigger tankTrigger;
    private GrabbableObject refuelCan;
    private PlayerControllerB refuelPlayer;
    private float refuelStart;
    private float refuelAmount;
    private float refuelTotal;
    private float refuelFill;
    private LineRenderer hose;
    private AudioSource fillSrc;
    private static AudioClip gurgleClip;
    private const float HoseTime = 0.4f;
    private Light headLight;
    private float flickBurstEnd;
    private float flickNextToggle;
    private float noiseT;
    private float airTopY;
    private float airT;
    private Vector3 safePos;
    private Quaternion safeRot;
    private float noGroundT;
    private Transform needle;
    private Vector3 needleAxis;
    private Quaternion needleBase;
    private Material skullMat;
    private float boostHeat;
    private bool prevBoosting;
    private static AudioClip beepClip;
    private static AudioClip boomClip;
    private static bool boomLooked;
    private AudioSource alarmSrc;
    private float alarmT;
    private float overDmgAcc;
    private static AudioClip rattleClip;
    private InteractTrigger bagTrigger;
    internal GrabbableObject bagCan;
    private bool bagHidden;
    private float skullTipNext;
    private static AudioClip skidClip;
    private int diagLeft;
    private float diagNext;
    private GameObject headlight;
    internal int netId;
    internal bool remote;
    internal PlayerControllerB remoteRider;
    private Vector3 netPos;
    private Vector3 netVel;
    private Vector3 netPrevPos;
    private float netSendT;
    private float netSpeed;
    private float netRpm;
    private float netSteer;
    private float netLean;
    private float netBoost;
    private float netDrift;
    private bool netEngine;
    private bool netGas;
    private bool netBrake;
    private bool lastGas;
    private bool lastBrake;
    internal PlayerControllerB passenger;
    internal PlayerControllerB remotePassenger;
    private Collider[] passCols;
    private InteractTrigger sideTrigger;
    private float leaveHold;
    private bool leaveShown;
    /// <summary>
    /// Used to turn linear speed into wheel spin: degrees per second = speed / 0.34 * Rad2Deg.
    /// </summary>
    private float wheelRadius = 0.34f;
    private float smokeBaseRate = 10f;
    private readonly List<(IRigConstraint c, Transform tf, Vector3 pos, Quaternion rot, float w)> ikSaved = new List<(IRigConstraint, Transform, Vector3, Quaternion, float)>();
    private readonly List<Transform> flames = new List<Transform>();
    private readonly List<Material> flameMats = new List<Material>();
    private readonly List<HDAdditionalLightData> flameLights = new List<HDAdditionalLightData>();
    private float startShake = -1f;
    internal float pullT = -1f;
    internal Quaternion pullRot = Quaternion.identity;
    private float startFade = 1f;
    /// <summary>
    /// Negative means no kick-start is running; Update only calls StartKick while this is below
    /// zero.
    /// </summary>
    private float kickT = -1f;
    private float kickSign = 1f;
    private float failT = -1f;
    private Transform[] pLeg = new Transform[6];
    private readonly List<Transform> hidBones = new List<Transform>();
    private readonly List<Vector3> hidScales = new List<Vector3>();
    private readonly List<Material> tailMats = new List<Material>();
    internal float health = 100f;
    private float roughPitch = 1f;
    private float roughVol = 1f;
    private float graceUntil = -1f;
    private bool wasGrounded = true;
    private float wreckSide = 1f;
    private readonly List<Material> headMats = new List<Material>();
    private float headGlowNow = -1f;
    internal float fuel = 1f;
    private float fuelSign = 1f;
    private float fuelNeedleNow = 55f;
    private float capSign = 1f;
    private float refuelT = -1f;
    private float flickNextBurst = -1f;
    private bool flickOn = true;
    private float safeT = -1f;
    private float safeY = float.NaN;
    private float needleSign = 1f;
    private float needleNow = -110f;
    private int alarmStep = -1;
    private readonly Bag[] bags = new Bag[2];
    private Quaternion netRot = Quaternion.identity;
    private float netT = -1f;
    private float netPrevT = -1f;

    internal PlayerControllerB Rider { get { return rider; } }

    /// <summary>
    /// Scans All and returns true on the first entry that is non-null, not a display prop, not
    /// wrecked and matches the requested scout flag; an empty list gives false. Display bikes are
    /// never in All until stolen, so they are ignored either way.
    /// </summary>
    internal static bool Owns(bool wantScout) {
        foreach (HogBike h in All) if (h != null && !h.display && !h.wrecked && h.scout == wantScout) return true;
        return false;
    }
    internal ScoutTrailer Trailer { get { return trailer; } }

    /// <summary>
    /// Only acts on display bikes, so a second call does nothing. It unparents the bike while
    /// keeping its world pose and clears yawInit so the heading is read again. It switches the
    /// rigidbody to dynamic and interpolated, adds storage for non-scout bikes and adds the bike to
    /// All once. The tank trigger is rebuilt only if fuel setup already ran. When online and HogNet
    /// is not busy, it takes a new net id and broadcasts the steal.
    /// </summary>
    internal void Steal() {
        if (!display) return;
        display = false;
        transform.SetParent(null, true);
        yawInit = false;
        if (rb != null) { rb.isKinematic = false; rb.interpolation = RigidbodyInterpolation.Interpolate; }
        if (!scout) CreateStorage();
        if (!All.Contains(this)) All.Add(this);

        if (fuelInit) SetupTankTrigger();
        UpdateSeatTip();
        if (!HogNet.Busy && HogNet.Online) {
            SetNet(HogNet.NewId(), false);
            HogNet.SendSteal(netId);
        }
        Plugin.Log.LogInfo("[Shop] Ausstellungs-Motorrad geklaut!");
    }
    private void Awake() {
        // Consume the one-shot spawn flags straight away so they cannot leak into the next bike
        // that is created.
        display = NextIsDisplay; NextIsDisplay = false;
        scout = NextIsScout; NextIsScout = false;
        rb = gameObject.GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        rb.mass = 150;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        // Heading lives in the script, not the physics.
        rb.constraints = RigidbodyConstraints.FreezeRotation;
        col = GetComponent<Collider>();
        // Zero friction with Minimum combine makes every contact frictionless whatever the other
        // surface uses, so the scripted speed alone decides how the bike moves.
        if (col != null) col.material = new PhysicMaterial("HogSlide") { dynamicFriction = 0f, staticFriction = 0f, frictionCombine = PhysicMaterialCombine.Minimum };
        FitColliderToWheels();
        seat = transform.Find("Seat");
        model = transform.Find("Model");
        if (model != null) {
            // Rest pose of the model, cached before any wheelie, lean or vibration offset is
            // applied.
            modelBaseRot = model.localRotation; modelBasePos = model.localPosition;
        }
        SetupAnimationParts();
        SetupGauge();
        // Crack meshes start hidden; the bike is intact at spawn.
        foreach (string tag in new[] { "CracksTail", "CracksHead" }) {
            Transform c = FindDeep(transform, tag);
            if (c != null) c.gameObject.SetActive(false);
        }
        SetupKick();
        SetupSeatTrigger();
        SetupGlow();
        SetupSkid();
        pipes = FindDeep(transform, "ExhaustPipes");
        if (pipes != null) { pipesPos = pipes.localPosition; pipesRot = pipes.localRotation; }

        // Handlebar grip positions in bike-local space, recorded in the rest pose as the neutral
        // reference.
        if (handleL != null) neutralL = transform.InverseTransformPoint(handleL.position);
        if (handleR != null) neutralR = transform.InverseTransformPoint(handleR.position);
        CreateHeadlight();
        SetupTaillight();
        SetupBoost();

        // Display props get no storage and stay out of All, so Owns does not count them; Steal
        // adds both later.
        if (!display && !scout) CreateStorage();
        if (!display) All.Add(this);
        if (display) { rb.isKinematic = true; Displays.Add(this); }  // parked prop, never moves
        if (rb != null) rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        engine = GetComponent<AudioSource>();
        // Builds the layered engine sound. scream and rasp copy the engine's 3D settings with 1.5x
        // and 1.8x the distances and start silent. Missing clips fall back along the chain:
        // HighClip to the engine clip, RaspClip to scream's clip.
        if (engine != null) {
            if (engine.clip == null) engine.clip = Plugin.IdleClip;
            engine.volume = Plugin.EngineVolume.Value;
            engine.loop = true;
            scream = gameObject.AddComponent<AudioSource>();
            scream.clip = Plugin.HighClip != null ? Plugin.HighClip : engine.clip;
            scream.loop = true; scream.playOnAwake = false;
            scream.spatialBlend = engine.spatialBlend;
            scream.minDistance = engine.minDistance * 1.5f;
            scream.maxDistance = engine.maxDistance * 1.5f;
            scream.rolloffMode = engine.rolloffMode;
            scream.volume = 0f;
            rasp = gameObject.AddComponent<AudioSource>();
            rasp.clip = Plugin.RaspClip != null ? Plugin.RaspClip : scream.clip;
            rasp.loop = true; rasp.playOnAwake = false;
            rasp.spatialBlend = engine.spatialBlend;
            rasp.minDistance = engine.minDistance * 1.8f;
            rasp.maxDistance = engine.maxDistance * 1.8f;
            rasp.rolloffMode = engine.rolloffMode;
            rasp.volume = 0f;
            // The scout clip set replaces all three clips, and only when every one of the three
            // scout clips is loaded, so the sets are never mixed.
            if (scout && Plugin.ScoutIdle != null && Plugin.ScoutDrive != null && Plugin.ScoutHigh != null) {
                engine.clip = Plugin.ScoutIdle; scream.clip = Plugin.ScoutDrive; rasp.clip = Plugin.ScoutHigh;
            }
        }
    }
    private void Update() {
        Keyboard kb = Keyboard.current;
        PlayerControllerB localPlayer = HogController.LocalPlayer();
        // Without a keyboard or a local player nothing runs this frame, remote bikes included.
        if (kb == null || localPlayer == null) {
            return;
        }
        // Only tried once per scout bike, whether or not the spawn succeeds.
        if (scout && !trailerTried) { trailerTried = true; SpawnTrailer(); }
        // Passenger checks
        if (passenger != null) {
            if (passenger.isPlayerDead || wrecked || attached) {
                PassengerOff();
            }
        }
        EngineOffOnFoot(kb, localPlayer);
        if (remotePassenger != null && remotePassenger.isPlayerDead) { remotePassenger = null; }
        UpdateSeatAccess();
        // While ShipCarry reports true, the rest of the frame is skipped: no damage, sound,
        // driving or networking.
        if (ShipCarry()) { return; }
        UpdateDamage(kb, localPlayer);
        UpdateHeadGlow();
        EngineNoiseForMonsters(Mathf.Max(lastRpm, revRpm));
        if (hogStartPop >= 0f) {
            hogStartPop -= Time.deltaTime;
            if (hogStartPop < 0f) { PlayDmg(Pop(), 0.45f, 0.72f); popFlash = Mathf.Max(popFlash, 0.35f); }
        }

        UpdateGallonBag();

        if (remote) { RemoteUpdate(); return; }       // another player's bike: they drive, we show it
        UpdateFuel();
        NetSend();

        if (!HogController.Blocked(localPlayer) && kb[Plugin.StoreKey.Value].wasPressedThisFrame) TryStore(localPlayer);

        // Kick key only works for the local rider. On a display bike it provokes the stand owner
        // first. A running engine is switched off; otherwise a kick starts only when none is in
        // progress.
        if (!HogController.Blocked(localPlayer) && kb[Plugin.KickKey.Value].wasPressedThisFrame && rider == localPlayer) {
            if (display && displayOwner != null) displayOwner.Provoke();
            if (engineOn) { SetEngine(false); HogController.Tip("Motor aus", string.Empty); }
            else if (kickT < 0f) StartKick(localPlayer);
        }

        UpdateKick();
        // Manual mount is used only when there is no seat trigger. Range grows with scale: at
        // scale 1 it is 2 + 1.5 = 3.5 m.
        if (!HogController.Blocked(localPlayer) && kb[Plugin.MountKey.Value].wasPressedThisFrame && rider == null
            && seatTrigger == null
            && Vector3.Distance(localPlayer.transform.position, transform.position) < 2f + 1.5f * transform.localScale.x)
            Mount(localPlayer);
        // Riderless: speed coasts to zero at 4 m/s² (7 when wrecked), so 8 m/s stops in 2 s or
        // about 1.1 s. Visuals and sound keep running on revRpm and engineOn, and input handling
        // is skipped.
        if (rider == null) {
            lastGas = false; lastBrake = false;
            speed = Mathf.MoveTowards(speed, 0f, (wrecked ? 7f : 4f) * Time.deltaTime);
            steerNow = Mathf.MoveTowards(steerNow, 0f, Time.deltaTime);
            AnimateParts(speed, false);
            UpdateGauge(engineOn, revRpm);
            UpdateTaillight(engineOn, false);
            UpdateRev(false);
            boostVis = Mathf.MoveTowards(boostVis, 0f, Time.deltaTime * 1.6f);
            UpdateSkull(false);
            Vibrate(revRpm, 0f);
            ApplyWheelie();
            UpdateFire();
            EngineSound(revRpm);
            Skid(0f);
            drift = 0f;
            TireSmoke(0f);
            return;
        }

        if (rider.isPlayerDead) {
            ForceDismount();
            return;
        }
        DropHeld(rider, false);

        bool hasCtrl = !HogController.Blocked(rider);

        // Seat height: [Page Up] higher / [Page Down] lower, applies immediately
        if (hasCtrl && (kb.pageUpKey.wasPressedThisFrame || kb.pageDownKey.wasPressedThisFrame)) {
            // Steps 0.03 m and rounds to two decimals so repeated presses don't collect float
            // error: 0.10 becomes 0.13. If both keys hit in one frame, Page Up wins.
            Plugin.EyeAboveBars.Value = Mathf.Round((Plugin.EyeAboveBars.Value + (kb.pageUpKey.wasPressedThisFrame ? 0.03f : -0.03f)) * 100f) / 100f;
            HogController.Tip("Sitzhoehe", "Augen " + Plugin.EyeAboveBars.Value.ToString("0.00") + " m ueber dem Lenker  (Bild hoch / Bild runter)");
        }
        // W+S together only revs in place: it is not gas, and it blocks the reverse branch below.
        // brakes is still true, so a moving bike slows.
        bool gasKeys = hasCtrl && engineOn && kb.wKey.isPressed && kb.sKey.isPressed;
        bool gas = hasCtrl && engineOn && kb.wKey.isPressed && !gasKeys;
        bool brakes = hasCtrl && kb.sKey.isPressed;             // S alone = brake
        // With the engine off, W alone pushes the bike along toward WalkFwdSpeed.
        bool neutral = hasCtrl && !engineOn && kb.wKey.isPressed && !kb.sKey.isPressed;    // dead engine = coasting
        UpdateRev(gasKeys);

        // Scout factor is clamped to 0.3–1.5: TopSpeed 20 with ScoutSpeed 2 gives 30.
        float max = Plugin.TopSpeed.Value * (scout ? Mathf.Clamp(Plugin.ScoutSpeed.Value, 0.3f, 1.5f) : 1f);
        float steerIn = hasCtrl ? (kb.dKey.isPressed ? 1f : 0f) - (kb.aKey.isPressed ? 1f : 0f) : 0f;
        // Drift needs a non-scout bike, S without W, steering input and speed above 12% of max.
        // drift then rises at 4/s (full in 0.25 s) and falls at 2.2/s (about 0.45 s).
        bool drifting = !scout && brakes && !gasKeys && Mathf.Abs(steerIn) > 0.1f && speed > max * 0.12f;
        drift = Mathf.MoveTowards(drift, drifting ? 1f : 0f, Time.deltaTime * (drifting ? (scout ? 1.6f : 4f) : 2.2f));
        // Acceleration rate toward max: max 20 with SecondsToTopSpeed 4 gives 5 m/s²; the 0.1
        // floor avoids dividing by zero.
        float accel = max / Mathf.Max(0.1f, Plugin.SecondsToTopSpeed.Value);
        float gaugeRF = GaugeT(Mathf.Max(0f, speed) / max);

        // Hysteresis: boost needs the gauge at 2/3 or more to engage but stays on down to 0.6, so
        // it doesn't flicker at the threshold.
        boostOn = !scout && hasCtrl && engineOn && kb[Plugin.BoostKey.Value].isPressed && !brakes && !gasKeys && gaugeRF >= (boostOn ? 0.6f : 2f / 3f);
        bool boosting = boostOn;
        boostVis = Mathf.MoveTowards(boostVis, boosting ? 1f : 0f, Time.deltaTime * (boosting ? 2.2f : 1.6f));
        if (boosting) { gas = true; brakeHold = 0f; }     // boost IS gas
        UpdateSkull(boosting);

        if (rider == null) { return; }

        // Priority chain, and the first match wins. Boost drives toward max*BoostSpeed at 1.8x
        // rate. Pushing drives toward walk speed. Forward gas accelerates, easing down at 0.6x
        // when above max after a boost. Gas while reversing brakes. S while moving forward brakes,
        // scaled by DriftBrake while drifting. S held over 0.35 s at rest reverses toward
        // -WalkBackSpeed. Otherwise the bike coasts.
        if (boosting) speed = Mathf.MoveTowards(speed, max * Plugin.BoostSpeed.Value, (accel * 1.8f) * Time.deltaTime);
        else if (neutral && speed >= -0.05f) { speed = Mathf.MoveTowards(speed, Plugin.WalkFwdSpeed.Value, 0.8f * Time.deltaTime); brakeHold = 0f; }
        else if (gas && speed >= -0.01f) { speed = Mathf.MoveTowards(speed, max, (speed > max ? accel * 0.6f : accel) * Time.deltaTime); brakeHold = 0f; }
        else if (gas) speed = Mathf.MoveTowards(speed, 0f, Plugin.BrakeDecel.Value * Time.deltaTime);    // gas over reverse = brake
        else if (brakes && speed > 0.05f) { speed = Mathf.MoveTowards(speed, 0f, Plugin.BrakeDecel.Value * (drifting ? Plugin.DriftBrake.Value : 1f) * Time.deltaTime); brakeHold = 0f; }
        else if (brakes && !gasKeys) { brakeHold += Time.deltaTime; if (brakeHold > 0.35f) speed = Mathf.MoveTowards(speed, -Plugin.WalkBackSpeed.Value, 0.8f * Time.deltaTime); }
        else { speed = Mathf.MoveTowards(speed, 0f, (speed < 0f ? 1.6f : 1.5f) * Time.deltaTime); brakeHold = 0f; }
        if (display) speed = 0f;   // in the shop it stands still
        // Misfire or fuel cut: gas above 1 m/s loses speed at 5 m/s² instead of holding it.
        if (misfireT > 0f || fuelCut > 0f) { if (gas && speed > 1f) speed = Mathf.MoveTowards(speed, 0f, 5f * Time.deltaTime); }
        // Leg paddle sign: forward while pushing slowly, backward once reverse is engaged and
        // moving.
        paddleDir = 0;
        if (neutral && speed > 0.02f && speed < Plugin.WalkFwdSpeed.Value + 0.4f) paddleDir = 1;
        else if (brakes && !gasKeys && brakeHold > 0.35f && speed < -0.02f) paddleDir = -1;

        if (grounded) {
            // Roll = 9.81·sin(pitch)·SlopeForce, e.g. 10° at factor 1 takes 1.70 m/s² off. It is
            // skipped while braking at 0–0.3 m/s so the bike can rest on a hill. The clamp is
            // -0.6·max to max·max(1.3, BoostSpeed+0.1); max 20 with boost 1.5 gives -12 to 32.
            if (!(brakes && speed >= 0f && speed < 0.3f)) {          // holding brake to rest doesn't roll you back down
                float rollAcc = 9.81f * Mathf.Sin(pitchNow * Mathf.Deg2Rad) * Plugin.SlopeForce.Value;
                speed -= rollAcc * Time.deltaTime;
                speed = Mathf.Clamp(speed, -max * 0.6f, max * Mathf.Max(1.3f, Plugin.BoostSpeed.Value + 0.1f));
            }

        }
        // Too steep: the bike is forced back toward -2.5 m/s at 14 m/s², and the tip appears at
        // most once every 4 s.
        if (tooSteep && speed > -2.5f) {
            speed = Mathf.MoveTowards(speed, -2.5f, 14f * Time.deltaTime);
            if (Time.time > steepTipNext) {
                steepTipNext = Time.time + 4f;
                HogController.Tip("Zu steil", "Da kommt das Motorrad nicht hoch.");
            }
        }

        float steerKeys = hasCtrl ? (kb.dKey.isPressed ? 1f : 0f) - (kb.aKey.isPressed ? 1f : 0f) : 0f;
        float target = Mathf.Clamp(steerKeys * Plugin.KeySteer.Value, -1f, 1f);
        // Drift speeds up steering response on normal bikes (up to 2.2x) and damps it on scouts
        // (down to 0.55x).
        steerNow = Mathf.MoveTowards(steerNow, target, Plugin.SteerResponse.Value * (scout ? 1f - 0.45f * drift : 1f + 1.2f * drift) * Time.deltaTime);

        float frac = Mathf.Min(1f, Mathf.Max(0f, speed) / max);
        float rpm = Mathf.Max(frac, revRpm);

        // Forward turn rate ramps with speed to full at half top speed. In reverse the steering is
        // mirrored at 25°/s, scaled by reverse speed over WalkBackSpeed, so full lock at full
        // reverse gives 25°/s the other way.
        float turnK = speed >= 0f ? steerNow * Plugin.TurnRate.Value * Mathf.Clamp01(frac * 2f) : -steerNow * 25f * (-speed / Mathf.Max(0.1f, Plugin.WalkBackSpeed.Value));
        if (speed > 0f) turnK += steerNow * Plugin.DriftTurn.Value * (scout ? Plugin.ScoutDriftTraeg.Value : 1f)
                                          * drift * Mathf.Clamp01(frac * 3f);
        if (scout && speed > 0f) turnK *= 1f - 0.35f * drift;
        // The same yaw goes into pendingYaw and straight onto the rider's transform, so the view
        // turns with the bike.
        pendingYaw += turnK * Time.deltaTime;
        rider.transform.Rotate(0, turnK * Time.deltaTime, 0, Space.World);
        // Sidecar bikes never lean. Otherwise full steer at 2/3 top speed or more aims for -29°
        // (-37.7° at full drift), eased at 6/s.
        lean = Mathf.Lerp(lean, sidecarSeat != null ? 0f : -steerNow * 29f * (1f + 0.3f * drift) * Mathf.Clamp01(frac * 1.5f), 6f * Time.deltaTime);
        if (scout && engineOn && frac > 0.72f && !wrecked) {
            // Chance per frame is deltaTime·0.45, or ·0.99 off gas: about 0.45 pops per second on
            // gas and about 1 off gas above 72% speed.
            if (Random.value < Time.deltaTime * 0.45f * (gas ? 1f : 2.2f)) ScoutPop();
        }

        Vibrate(rpm, lean);
        ApplyWheelie();
        UpdateFire();
        bool burnout = tooSteep && gas && engineOn;     // stuck on a too-steep slope: rear wheel still burns rubber
        // Hard braking above 45% of max skids from 0.2 up to 1.0 at max: at 72.5% it gives 0.6.
        bool hardBrake = brakes && speed > max * 0.45f;
        float skid = burnout ? 1f : hardBrake ? Mathf.InverseLerp(max * 0.45f, max, speed) * 0.8f + 0.2f : 0f;
        float skidYawChange = Mathf.Abs(Mathf.DeltaAngle(slideYaw, yawDeg));
        // A heading gap of 4°–25° between slideYaw and yawDeg maps to 0–1, and drift counts if
        // higher. It is scaled to reach full only at 20% of max, so a bike standing still never
        // skids or smokes.
        float cornering = Mathf.Max(drift, Mathf.InverseLerp(4f, 25f, skidYawChange)) * Mathf.Clamp01(speed / (max * 0.2f));   // only while moving
        skid = Mathf.Max(skid, cornering * (0.7f + 0.3f * frac));
        Skid(skid);
        TireSmoke(cornering * Mathf.Clamp01(frac * 1.5f));

        if (burnout && wheelR != null) {
            // Spins the rear wheel at top-speed rate while stuck: max 20 over radius 0.34 is about
            // 58.8 rad/s, about 3370°/s.
            wheelR.Rotate(axleR, (max / wheelRadius) * Mathf.Rad2Deg * Time.deltaTime, Space.Self);
        }

        AnimateParts(speed, gas || gasKeys);

        lastGas = gas || gasKeys; lastBrake = brakes;

        // Uses absolute speed, so the gauge also rises in reverse, and an in-place rev can push it
        // above the road speed.
        UpdateGauge(engineOn, Mathf.Max(Mathf.Abs(speed) / max, revRpm));
        UpdateTaillight(engineOn, brakes);

        EngineSound(rpm);
    }

    /// <summary>
    /// Wheelie tilt as a rotation of -wheelieNow degrees about the bike's local X axis.
    /// </summary>
    private Quaternion WheelieQ { get { return Quaternion.AngleAxis(-wheelieNow, Vector3.right); } }

    private Vector3 WheelieP(Vector3 local) {
        // Below 0.01° or with no pivot recorded, points come back unchanged. Otherwise they rotate
        // about the pivot: pivot (0,0,-0.6), point (0,0,0.6) at 10° gives about (0,0.21,0.58),
        // lifting the front.
        return wheelieNow < 0.01f || !hasPivot ? local : wheeliePivot + WheelieQ * (local - wheeliePivot);
    }
}
