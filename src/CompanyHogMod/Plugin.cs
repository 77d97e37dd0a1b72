/*
 * Runs once at plugin start. It binds the config entries, loads prefabs and engine clips from an
 * asset bundle next to the plugin DLL, decodes three optional Scout engine clips from loose WAV
 * files with LoadWav, and then starts the rest of the mod. Results go into internal static fields
 * so Harmony patches and the controller can read them without a reference to the plugin instance.
 * Order matters in Awake: the logger is stored first, config binding comes before any asset check,
 * and patching and controller creation happen only after the bundle and the Hog prefab are found.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CompanyHogMod
{
    /// <summary>
    /// BepInEx reads this attribute to identify and load the plugin; the same Guid constant is also
    /// the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Doubles as the Harmony id, so the patches applied in Awake are grouped under this
        /// string.
        /// </summary>
        public const string Guid = "companyhog.bikes";
        public const string Name = "CompanyHog";
        /// <summary>
        /// Also printed in the final load message, which only appears when startup got all the way
        /// through.
        /// </summary>
        public const string Version = "1.2.0";

        /// <summary>
        /// Assigned at the very start of Awake and null before that; LoadWav's catch block logs
        /// through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Each prefab stays null when the bundle lacks its asset path. Only a missing BikePrefab
        /// stops startup. StandPrefab, ScoutPrefab and TrailerPrefab are not checked here, and
        /// CanPrefab only triggers a warning, so code using them must handle null.
        /// </summary>
        internal static GameObject BikePrefab;
        internal static GameObject StandPrefab;
        internal static GameObject CanPrefab;
        internal static GameObject ScoutPrefab;
        internal static GameObject TrailerPrefab;
        /// <summary>
        /// These three clips come from the asset bundle; the Scout clips below are decoded from WAV
        /// files instead.
        /// </summary>
        internal static AudioClip IdleClip;
        internal static AudioClip HighClip;
        internal static AudioClip RaspClip;
        /// <summary>
        /// Null when the WAV file is absent, is not 16-bit, has no data chunk, or fails to parse;
        /// the load log reports whether all three were found.
        /// </summary>
        internal static AudioClip ScoutIdle;
        internal static AudioClip ScoutDrive;
        internal static AudioClip ScoutHigh;

        /// <summary>
        /// Static so patches and the controller can read settings directly. A ConfigEntry's Value
        /// holds the current setting, not a copy taken at bind time.
        /// </summary>
        internal static ConfigEntry<Key> SpawnKey;
        internal static ConfigEntry<Key> MountKey;
        internal static ConfigEntry<float> TopSpeed;
        internal static ConfigEntry<float> SecondsToTopSpeed;
        internal static ConfigEntry<float> BrakeDecel;
        internal static ConfigEntry<float> TurnRate;
        internal static ConfigEntry<float> SteerResponse;
        internal static ConfigEntry<float> KeySteer;
        internal static ConfigEntry<float> WalkBackSpeed;
        internal static ConfigEntry<float> WalkFwdSpeed;
        internal static ConfigEntry<float> IdlePitch;
        internal static ConfigEntry<float> TopPitch;
        internal static ConfigEntry<float> EngineVolume;
        internal static ConfigEntry<float> EngineVolumeTop;
        internal static ConfigEntry<float> BikeScale;
        internal static ConfigEntry<float> SeatOffset;
        internal static ConfigEntry<float> HeadlightFactor;
        internal static ConfigEntry<float> ScreamVolume;
        internal static ConfigEntry<float> SlopeForce;
        internal static ConfigEntry<float> MaxPitch;
        internal static ConfigEntry<float> MaxClimb;
        internal static ConfigEntry<float> TailDim;
        internal static ConfigEntry<float> TailBrake;
        internal static ConfigEntry<float> TailLightLumen;
        internal static ConfigEntry<float> KickChance;
        internal static ConfigEntry<float> GaugeGlow;
        internal static ConfigEntry<float> HeadlightWidth;
        internal static ConfigEntry<float> RaspVolume;
        internal static ConfigEntry<float> EyeAboveBars;
        internal static ConfigEntry<float> EyeBehindBars;
        internal static ConfigEntry<float> BoostSpeed;
        internal static ConfigEntry<float> WheelieDeg;
        internal static ConfigEntry<float> BoostFire;
        internal static ConfigEntry<float> BoostLimit;
        internal static ConfigEntry<float> WristBack;
        internal static ConfigEntry<float> WristUp;
        internal static ConfigEntry<float> FingerCurl;
        internal static ConfigEntry<float> CameraLean;
        internal static ConfigEntry<float> CrashMin;
        internal static ConfigEntry<float> CrashFactor;
        internal static ConfigEntry<float> FallMin;
        internal static ConfigEntry<float> FallFactor;
        internal static ConfigEntry<float> HitDamage;
        internal static ConfigEntry<float> BlastPlayerDamage;
        internal static ConfigEntry<float> BlastKillRange;
        internal static ConfigEntry<float> BlastDamageRange;
        internal static ConfigEntry<float> DriftBrake;
        internal static ConfigEntry<float> DriftTurn;
        internal static ConfigEntry<float> DriftSlide;
        internal static ConfigEntry<float> FrontalKill;
        internal static ConfigEntry<float> HeadGlowOn;
        internal static ConfigEntry<float> FuelMinutes;
        internal static ConfigEntry<float> FuelIdle;
        internal static ConfigEntry<float> FuelBoost;
        internal static ConfigEntry<float> FillSeconds;
        internal static ConfigEntry<int> CanPrice;
        internal static ConfigEntry<float> OverheatDamage;
        internal static ConfigEntry<int> ScrapEngineMin;
        internal static ConfigEntry<int> ScrapEngineMax;
        internal static ConfigEntry<float> DisplayKickChance;
        internal static ConfigEntry<float> ScoutSpeed;
        internal static ConfigEntry<float> ScoutTopPitch;
        internal static ConfigEntry<float> ScoutFuel;
        internal static ConfigEntry<float> ScoutDriftTraeg;
        internal static ConfigEntry<float> KantenHoehe;
        internal static ConfigEntry<float> HogSchaden;
        internal static ConfigEntry<float> BodyHip;
        internal static ConfigEntry<float> FuelSave;
        internal static ConfigEntry<float> EngineNoise;
        internal static ConfigEntry<int> ScoutPrice;
        internal static ConfigEntry<Key> ScoutSpawnKey;
        /// <summary>
        /// BepInEx stores Vector3 entries as text in the config file; the default zero vector means
        /// no extra offset or rotation.
        /// </summary>
        internal static ConfigEntry<Vector3> CanHoldPos;
        internal static ConfigEntry<Vector3> CanHoldRot;
        internal static ConfigEntry<bool> HandsOnBars;
        internal static ConfigEntry<Key> StoreKey;
        internal static ConfigEntry<Key> KickKey;
        internal static ConfigEntry<Key> BoostKey;
        internal static ConfigEntry<Key> DamageTestKey;
        internal static ConfigEntry<int> BikePrice;
        internal static ConfigEntry<string> ShopContainer;

        /// <summary>
        /// Decodes an uncompressed 16-bit PCM WAV file into an AudioClip without Unity's asset
        /// importer. The channel count, sample rate and bit depth are read from fixed offsets 22,
        /// 24 and 34, which assumes the fmt chunk sits directly after the 12-byte RIFF header.
        /// Failures return null instead of throwing, so callers must check the result.
        /// </summary>
        internal static AudioClip LoadWav(string path, string name)
        {
            try
            {
                // A missing file returns null silently; only exceptions below are logged.
                if (!File.Exists(path)) return null;
                byte[] b = File.ReadAllBytes(path);
                // For a file shorter than 36 bytes, these fixed-offset reads throw, and the catch
                // turns that into a warning and null.
                int ch = BitConverter.ToInt16(b, 22);
                int rate = BitConverter.ToInt32(b, 24);
                int bits = BitConverter.ToInt16(b, 34);
                // The chunk walk starts at 12, past the RIFF id, the RIFF size and the WAVE id.
                // dataPos stays -1 until a data chunk is found.
                int pos = 12, dataPos = -1, dataLen = 0;
                // Stops when fewer than 8 bytes remain, since each chunk header is a 4-byte id
                // plus a 4-byte size.
                while (pos + 8 <= b.Length)
                {
                    string id = Encoding.ASCII.GetString(b, pos, 4);
                    int size = BitConverter.ToInt32(b, pos + 4);
                    // Clamps the declared size to the bytes actually present, so a truncated file
                    // still decodes. Example: a header claiming 10000 bytes with only 6000 left
                    // after dataPos gives dataLen 6000.
                    if (id == "data") { dataPos = pos + 8; dataLen = Math.Min(size, b.Length - dataPos); break; }
                    // Skips the chunk header, its body, and one pad byte when the size is odd,
                    // because RIFF chunks are word aligned. Example: at pos 12, a "fmt " chunk of
                    // size 16 moves pos to 36, and a data chunk there gives dataPos 44. A chunk of
                    // size 17 would skip 26 bytes.
                    pos += 8 + size + (size & 1);
                }
                // The bit depth is checked only after the walk, so 8-bit, 24-bit or 32-bit files
                // are rejected here with null and no log message.
                if (dataPos < 0 || bits != 16) return null;
                // Counts interleaved samples across all channels; integer division drops a
                // trailing odd byte.
                int n = dataLen / 2;
                float[] f = new float[n];
                // Divides each signed 16-bit sample by 32768, mapping -32768..32767 onto -1..about
                // 0.99997, the float range AudioClip expects.
                for (int i = 0; i < n; i++) f[i] = BitConverter.ToInt16(b, dataPos + i * 2) / 32768f;
                // The clip length is in frames per channel, so the interleaved count is divided by
                // the channel count. Example: 4000 samples of stereo data give a 2000-frame clip.
                // Passing false creates a fully loaded clip rather than a streamed one.
                AudioClip clip = AudioClip.Create(name, n / ch, ch, rate, false);
                // Writes the interleaved float buffer from the clip's first frame.
                clip.SetData(f, 0);
                return clip;
            }
            catch (Exception ex) { Log.LogWarning("WAV " + path + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// Unity calls this once when the plugin component wakes. The steps must stay in order:
        /// logger, config, bundle, prefab checks, then patches and controller. An early return
        /// leaves the config bound but the mod inactive.
        /// </summary>
        private void Awake()
        {
            // Must come first, because every later failure path, including LoadWav's catch, logs
            // through Log.
            Log = Logger;
            // Each Bind returns the value already in the config file, or writes the default and
            // description when the key is new. Binding everything before touching the bundle means
            // the config file is complete even when the assets are missing and Awake returns
            // early.
            SpawnKey = Config.Bind("Keys", "SpawnHog", Key.None, "Testing only (cheat): places a Company Hog in front of you. None = off.");
            MountKey = Config.Bind("Keys", "MountDismount", Key.B, "Get on/off when you are close to the motorcycle.");
            // The defaults below are only used until the config file holds a value; editing a
            // default does not change existing player files.
            TopSpeed = Config.Bind("Driving", "TopSpeed", 20f, "Meters per second (20 = about 72 km/h).");
            SecondsToTopSpeed = Config.Bind("Driving", "SecondsToTopSpeed", 7f, "From 0 to top speed.");
            BrakeDecel = Config.Bind("Driving", "BrakeForce", 12f, "m/s² when braking with S.");
            TurnRate = Config.Bind("Steering", "MaxTurnRate", 70f, "Degrees per second at full speed.");
            SteerResponse = Config.Bind("Steering", "Inertia", 0.9f, "How fast the handlebars can turn. Lower = slower.");
            KeySteer = Config.Bind("Steering", "SteerStrength", 1.0f, "How strongly A/D steer (0..1). The mouse does not steer - you can look around freely.");
            BikeScale = Config.Bind("Motorcycle", "Size", 1.44f, "Size factor of the motorcycle (1 = original size, 2 = twice as big).");
            SeatOffset = Config.Bind("Motorcycle", "SeatHeight", -0.7f, "Meters relative to the saddle. Change in game while riding with Page Up / Page Down in 5 cm steps (saved).");
            HandsOnBars = Config.Bind("Motorcycle", "HandsOnBars", true, "Put the hands on the handlebar grips via IK.");
            WalkFwdSpeed = Config.Bind("Driving", "PushForward", 1.56f, "m/s when pushing forward with your feet while the engine is off (W).");
            WalkBackSpeed = Config.Bind("Driving", "PushBackward", 1.30f, "m/s when pushing backward with your feet.");
            IdlePitch = Config.Bind("Sound", "IdlePitch", 1.0f, "");
            TopPitch = Config.Bind("Sound", "TopPitch", 3.4f, "Higher = the engine screams more at the top.");
            EngineVolume = Config.Bind("Sound", "Volume", 0.6f, "Volume at idle 0..1");
            EngineVolumeTop = Config.Bind("Sound", "VolumeTopSpeed", 1.0f, "Volume at top speed 0..1");
            ScreamVolume = Config.Bind("Sound", "ScreamLayer", 1.0f, "Second, high engine layer that joins from half speed (0 = off, 1 = full). Makes the engine much louder at the top.");
            EyeAboveBars = Config.Bind("Seat", "EyesAboveBars", 0.38f, "How high your eyes are above the handlebar grips (meters). Lower = sit lower. Change in game with Page Up / Page Down.");
            EyeBehindBars = Config.Bind("Seat", "DistanceToBars", 0.55f, "How far your eyes are behind the handlebar grips (meters). Lower = arms more bent.");
            SlopeForce = Config.Bind("Physics", "SlopeForce", 0.5f, "How much uphill slows and downhill speeds up (0 = off, 1 = full gravity).");
            MaxClimb = Config.Bind("Physics", "MaxClimbDegrees", 39f, "Steepest slope in degrees the motorcycle can climb. Steeper = it stops and rolls back.");
            MaxPitch = Config.Bind("Physics", "MaxPitchDegrees", 50f, "Maximum forward/backward tilt in degrees.");
            // An empty string is a legal value here; the description says that case means picking
            // the nearest container automatically.
            ShopContainer = Config.Bind("Shop", "ContainerName", "ShippingContainer", "Name of the container on Gordion that becomes the shop (default: 'ShippingContainer' across from the sell terminal). Empty = nearest one automatically.");
            BikePrice = Config.Bind("Shop", "HogPrice", 370, "Price of the Company Hog in the terminal shop (command: hog / bike).");
            RaspVolume = Config.Bind("Sound", "ScreamRasp", 1.1f, "Volume of the raspy scream layer at the very top (full throttle and revving with W+S).");
            KickChance = Config.Bind("Engine", "KickstartSuccessPercent", 24.5f, "Chance in percent that the engine starts on a kick.");
            GaugeGlow = Config.Bind("Lights", "GaugeGlow", 6f, "How brightly the marks, needle and MIN/MAX of the handlebar gauge glow.");
            HeadlightWidth = Config.Bind("Lights", "HeadlightWidth", 1.25f, "Factor for the width of the light cone (1 = like a flashlight).");
            TailDim = Config.Bind("Lights", "TaillightNormal", 4f, "Brightness of the red taillights while riding (no brake).");
            TailBrake = Config.Bind("Lights", "TaillightBrake", 40f, "Brightness of the red taillights when braking.");
            TailLightLumen = Config.Bind("Lights", "BrakeLightGlow", 25f, "Very faint red glow to the rear when braking (lumen). 0 = off.");
            HeadlightFactor = Config.Bind("Lights", "HeadlightFactor", 2.0f, "Brightness compared to the Pro-flashlight (2 = twice as bright).");
            CameraLean = Config.Bind("Seat", "CameraLean", 0.8f, "How much the camera leans with the motorcycle in turns (0 = not at all, 1 = fully).");
            WristBack = Config.Bind("Seat", "WristBehindGrip", 0.07f, "How far the wrist is behind the grip (m) - the hand then wraps around the grip.");
            WristUp = Config.Bind("Seat", "WristAboveGrip", 0.03f, "How far the wrist is above the grip (m).");
            FingerCurl = Config.Bind("Seat", "FingerCurl", 35f, "How much the fingers curl around the grip (degrees per joint).");
            BoostKey = Config.Bind("Keys", "Boost", Key.Space, "Hold boost: fire from the exhaust, more speed, wheelie.");
            BoostSpeed = Config.Bind("Boost", "SpeedFactor", 1.22f, "Top speed while boosting (1.22 = 22 % faster).");
            WheelieDeg = Config.Bind("Boost", "WheelieDegrees", 25f, "How far the front wheel lifts while boosting (degrees).");
            BoostLimit = Config.Bind("Boost", "SecondsUntilOverheat", 6f, "Seconds of continuous boost until the skull fully lights up and flashes.");
            BoostFire = Config.Bind("Boost", "FireSize", 1f, "Size of the flames from the exhaust.");
            KickKey = Config.Bind("Keys", "Kickstart", Key.K, "Kick the kickstarter (engine on) or turn the engine off.");
            StoreKey = Config.Bind("Keys", "StoreItem", Key.X, "Put the held item into the rear bag (close to the back).");
            CrashMin = Config.Bind("Damage", "CrashFromKmh", 18f, "Crashes only cost health above this speed (km/h). Slowly bumping into edges is free.");
            CrashFactor = Config.Bind("Damage", "CrashHardness", 0.33f, "Damage rises faster with speed: 30 km/h about 4 %, 40 km/h about 12 %, 55 km/h about 35 %.");
            FallMin = Config.Bind("Damage", "FallFromSpeed", 9f, "Landing damage starts at this fall speed (m/s, about 4 m height).");
            FallFactor = Config.Bind("Damage", "FallFactor", 6f, "Damage per m/s above the limit.");
            HeadGlowOn = Config.Bind("Lights", "HeadlightGlowOn", 14f, "Engine on: how brightly the headlight glass itself glows (in addition to the light cone).");
            FrontalKill = Config.Bind("Damage", "HeadOnWreckFrom", 16f, "Head-on into an obstacle above this speed (m/s, 16 = about 58 km/h) -> the motorcycle explodes instantly. 0 = off.");
            HitDamage = Config.Bind("Damage", "HitDamage", 10f, "Damage per hit (shovel, monsters ...), times hit strength.");
            BlastPlayerDamage = Config.Bind("Damage", "ExplosionPlayerDamage", 50f, "Damage to players a bit further away (outside the kill radius).");
            DriftBrake = Config.Bind("Drift", "SpeedLoss", 0.06f, "S + A/D = drift, (almost) no braking - only slight speed loss from sliding (1 = full brake). S alone = normal braking.");
            DriftTurn = Config.Bind("Drift", "TurnDegreesPerSecond", 55f, "Extra rotation in degrees per second while drifting. Lower = slower, wider circle.");
            DriftSlide = Config.Bind("Drift", "Slide", 2.2f, "How fast the direction of travel follows the nose. Lower = slides sideways longer.");
            BlastKillRange = Config.Bind("Damage", "ExplosionKillRadius", 4f, "Anyone closer than this many meters (including the rider) dies instantly.");
            BlastDamageRange = Config.Bind("Damage", "ExplosionDamageRadius", 8f, "Damage is still dealt up to this distance (m).");
            OverheatDamage = Config.Bind("Boost", "OverheatDamagePerSecond", 20f, "Boost held in the skull zone: health the motorcycle loses per second.");
            ScrapEngineMin = Config.Bind("Damage", "ScrapEngineValueMin", 40, "After the explosion the broken engine (V-type engine) lies next to it: lowest sell value.");
            ScrapEngineMax = Config.Bind("Damage", "ScrapEngineValueMax", 70, "Highest sell value of the scrap engine.");
            ScoutSpeed = Config.Bind("Scout", "SpeedFactor", 0.874f, "Company Scout: top speed compared to the Hog (0.874 = about 13 % slower).");
            ScoutFuel = Config.Bind("Scout", "FuelFactor", 1.3f, "Company Scout uses this much more fuel than the Hog (1.3 = 30 % more).");
            ScoutDriftTraeg = Config.Bind("Scout", "DriftInertia", 0.3f, "Company Scout: how strongly it turns in while drifting (0.3 = very sluggish, wide circle).");
            HogSchaden = Config.Bind("Damage", "HogDamageFactor", 0.5f, "Company Hog only takes this share of damage (0.5 = half). A head-on crash at full speed still destroys it.");
            FuelSave = Config.Bind("Fuel", "ConsumptionFactorAll", 0.85f, "Fuel consumption of both motorcycles (0.85 = 15 % less).");
            EngineNoise = Config.Bind("Motorcycle", "MonstersHearEngine", 1.0f, "How loud the engine is for monsters (0 = monsters can't hear it, 1 = normal).");
            BodyHip = Config.Bind("Multiplayer", "BodyHeightOnSaddle", 0.08f, "How high other players' hips sit above the saddle (m). Adjust if they sit too low/high.");
            KantenHoehe = Config.Bind("Damage", "IgnoreEdgeHeight", 0.6f, "Obstacles up to this height (m) above the ground (edges, rocks, bumps) never cause damage.");
            ScoutTopPitch = Config.Bind("Scout", "TopPitch", 2.8f, "Company Scout: how high the old engine revs at full throttle (sound).");
            ScoutPrice = Config.Bind("Scout", "ScoutPrice", 270, "Price of the Company Scout (with trailer) in the shop.");
            ScoutSpawnKey = Config.Bind("Keys", "SpawnScout", Key.None, "Testing only (cheat): places a Company Scout with trailer in front of you. None = off.");
            DisplayKickChance = Config.Bind("Shop", "DisplayBikeStartChance", 5f, "Chance in percent that the display motorcycle starts on a kick.");
            FuelMinutes = Config.Bind("Fuel", "FullTankMinutes", 8f, "Minutes of full throttle on a full tank.");
            FuelIdle = Config.Bind("Fuel", "IdleConsumption", 0.2f, "Consumption at idle compared to full throttle (0.2 = 20 %).");
            FuelBoost = Config.Bind("Fuel", "BoostConsumptionFactor", 3.0f, "While boosting the motorcycle uses this many times more fuel (3 = triple).");
            FillSeconds = Config.Bind("Fuel", "RefuelSeconds", 4f, "How long it takes to fill an empty tank completely.");
            CanPrice = Config.Bind("Fuel", "GallonPrice", 60, "Price of the petroleum gallon in the terminal shop.");
            CanHoldPos = Config.Bind("Fuel", "GallonHoldOffset", Vector3.zero, "Extra offset of the gallon in the hands (if it looks wrong).");
            CanHoldRot = Config.Bind("Fuel", "GallonHoldRotation", Vector3.zero, "Extra rotation of the gallon in the hands (degrees).");
            // Last binding; nothing below reads a config value, so the assets load the same way
            // whatever the settings are.
            DamageTestKey = Config.Bind("Keys", "DamageTest", Key.None, "Testing only (cheat): removes 25 health from the motorcycle you are riding. None = off.");

            // The bundle is a file named companyhog with no extension, in the same folder as the
            // plugin DLL.
            string p = Path.Combine(Path.GetDirectoryName(Info.Location), "companyhog");
            // LoadFromFile returns null when the file is missing or not a valid bundle, which the
            // next check catches.
            AssetBundle bundle = AssetBundle.LoadFromFile(p);
            // Returning here skips Harmony patching and the controller, so the mod does nothing in
            // game while its config still exists.
            if (bundle == null) { Log.LogError("AssetBundle nicht gefunden: " + p); return; }
            // Assets are looked up by their full project path inside the bundle. LoadAsset returns
            // null for a path that is not there, which is why each prefab is checked only after
            // all loads.
            BikePrefab = bundle.LoadAsset<GameObject>("Assets/CompanyHog/Prefabs/CompanyHogBike.prefab");
            StandPrefab = bundle.LoadAsset<GameObject>("Assets/CompanyHog/Prefabs/HogContainer.prefab");
            IdleClip = bundle.LoadAsset<AudioClip>("Assets/CompanyHog/Sounds/Motor_Leerlauf.ogg");
            HighClip = bundle.LoadAsset<AudioClip>("Assets/CompanyHog/Sounds/Motor_Fahrt.ogg");
            RaspClip = bundle.LoadAsset<AudioClip>("Assets/CompanyHog/Sounds/Motor_Schrei.ogg");
            CanPrefab = bundle.LoadAsset<GameObject>("Assets/CompanyHog/Prefabs/PetrolCan.prefab");
            // The same folder as the bundle; the Scout WAV files are expected to sit loose beside
            // the DLL.
            string dir = Path.GetDirectoryName(Info.Location);
            // The second argument only names the created clip; decoding depends on the file alone.
            ScoutIdle = LoadWav(Path.Combine(dir, "scout_idle.wav"), "ScoutLeerlauf");
            ScoutDrive = LoadWav(Path.Combine(dir, "scout_drive.wav"), "ScoutFahrt");
            ScoutHigh = LoadWav(Path.Combine(dir, "scout_high.wav"), "ScoutHoch");
            // Reports loaded only when all three clips decoded; a single missing clip makes the
            // whole set count as missing.
            Log.LogInfo("Scout-Sound: " + (ScoutIdle != null && ScoutDrive != null && ScoutHigh != null ? "geladen" : "fehlt (nimmt Hog-Sound)"));
            ScoutPrefab = bundle.LoadAsset<GameObject>("Assets/CompanyHog/Prefabs/CompanyScoutBike.prefab");
            TrailerPrefab = bundle.LoadAsset<GameObject>("Assets/CompanyHog/Prefabs/ScoutTrailer.prefab");
            // Only a warning: loading continues without the Scout. TrailerPrefab is not checked at
            // all.
            if (ScoutPrefab == null) Log.LogWarning("CompanyScoutBike fehlt im Bundle – kein Company Scout.");
            // Also a warning only, so the Hog still loads without the fuel can prefab.
            if (CanPrefab == null) Log.LogWarning("PetrolCan fehlt im Bundle – keine Petroleum Gallone.");
            // The one asset whose absence stops startup. Because this check comes first, patches
            // and the controller never run with a null BikePrefab.
            if (BikePrefab == null) { Log.LogError("Prefab CompanyHogBike fehlt im Bundle."); return; }

            // Applies every Harmony patch class in this assembly under the Guid id. Patching only
            // happens after the asset checks pass, so no patch runs without the required prefab.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            // A dedicated host object for the controller, independent of the plugin's own
            // GameObject.
            var go = new GameObject("CompanyHogController");
            // Keeps the controller alive across scene loads so it survives moving between levels.
            DontDestroyOnLoad(go);
            // Hides the object from the hierarchy and keeps Unity from saving it or unloading it
            // as an unused asset.
            go.hideFlags = HideFlags.HideAndDontSave;
            // Adding the component is what starts the controller's Unity lifecycle, so it must
            // come after the assets above are assigned.
            go.AddComponent<HogController>();
            // Reached only when every step succeeded, so this message confirms a complete startup.
            Log.LogInfo($"CompanyHog {Version} geladen.");
        }
    }
}
