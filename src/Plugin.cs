/*
 * Registers the add-on with BepInEx and binds the player-adjustable settings to the plugin's
 * config file. It then loads the bike, stand, can, scout and trailer prefabs and the engine clips
 * from an asset bundle next to the plugin, and decodes three extra WAV files. Last, it applies the
 * Harmony patches and creates a persistent controller object. All results live in static fields,
 * so the rest of the assembly reads them through the class without a plugin instance. Order
 * matters: settings are bound before any asset loading, `Log` is set before `LoadWav` can warn,
 * and patching and the controller happen only after the bundle and bike prefab are found.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZaldaFen.CompanyHog
{
    /// <summary>
    /// BepInEx identifies the plugin by these three constants, and `Guid` is reused as the Harmony
    /// instance id in `Awake`.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "zaldafen.companyhog";
        public const string Name = "CompanyHog";
        public const string Version = "1.1.5";

        /// <summary>
        /// Assigned at the start of `Awake` and null before then. `LoadWav` reports its failures
        /// through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Each prefab stays null if the bundle fails to load or its asset path is absent. Of
        /// these, only a null `BikePrefab` stops setup; `ScoutPrefab` and `CanPrefab` only log a
        /// warning, and `StandPrefab` and `TrailerPrefab` are not checked.
        /// </summary>
        internal static GameObject BikePrefab;
        internal static GameObject StandPrefab;
        internal static GameObject CanPrefab;
        internal static GameObject ScoutPrefab;
        internal static GameObject TrailerPrefab;
        /// <summary>
        /// Hog engine clips read from the asset bundle; each is null if its path is not in the
        /// bundle.
        /// </summary>
        internal static AudioClip IdleClip;
        internal static AudioClip HighClip;
        internal static AudioClip RaspClip;
        /// <summary>
        /// Decoded from loose WAV files by `LoadWav`, so each is null on its own when its file is
        /// missing, is not 16-bit, or fails to parse.
        /// </summary>
        internal static AudioClip ScoutIdle;
        internal static AudioClip ScoutDrive;
        internal static AudioClip ScoutHigh;

        /// <summary>
        /// Config handles assigned in `Awake`; they are null until it runs, so other code must not
        /// read them earlier. Current settings come from each entry's `Value`.
        /// </summary>
        internal static ConfigEntry<Key> SpawnKey, MountKey;
        internal static ConfigEntry<float> TopSpeed, SecondsToTopSpeed, BrakeDecel, TurnRate, SteerResponse, KeySteer;
        internal static ConfigEntry<float> WalkBackSpeed, WalkFwdSpeed;
        internal static ConfigEntry<float> IdlePitch, TopPitch, EngineVolume, EngineVolumeTop;
        internal static ConfigEntry<float> BikeScale, SeatOffset, HeadlightFactor, ScreamVolume;
        internal static ConfigEntry<float> SlopeForce, MaxPitch, MaxClimb;
        internal static ConfigEntry<float> TailDim, TailBrake, TailLightLumen, KickChance, GaugeGlow, HeadlightWidth, RaspVolume, EyeAboveBars, EyeBehindBars;
        internal static ConfigEntry<float> BoostSpeed, WheelieDeg, BoostFire, BoostLimit;
        internal static ConfigEntry<float> WristBack, WristUp, FingerCurl;
        internal static ConfigEntry<float> CameraLean;
        internal static ConfigEntry<float> CrashMin, CrashFactor, FallMin, FallFactor, HitDamage, BlastPlayerDamage,BlastKillRange, BlastDamageRange, DriftBrake, DriftTurn, DriftSlide, FrontalKill, HeadGlowOn;
        internal static ConfigEntry<float> FuelMinutes, FuelIdle, FuelBoost, FillSeconds;
        internal static ConfigEntry<int> CanPrice;
        internal static ConfigEntry<float> OverheatDamage;
        internal static ConfigEntry<int> ScrapEngineMin, ScrapEngineMax;
        internal static ConfigEntry<float> DisplayKickChance;
        internal static ConfigEntry<float> ScoutSpeed, ScoutTopPitch, ScoutFuel, ScoutDriftTraeg;
        internal static ConfigEntry<float> KantenHoehe, HogSchaden, BodyHip;
        internal static ConfigEntry<float> FuelSave, EngineNoise;
        internal static ConfigEntry<int> ScoutPrice;
        internal static ConfigEntry<Key> ScoutSpawnKey;
        /// <summary>
        /// Default `Vector3.zero` means no extra offset or rotation for the held can.
        /// </summary>
        internal static ConfigEntry<Vector3> CanHoldPos;
        internal static ConfigEntry<Vector3> CanHoldRot;
        internal static ConfigEntry<bool> HandsOnBars;
        internal static ConfigEntry<Key> StoreKey, KickKey, BoostKey, DamageTestKey;
        internal static ConfigEntry<int> BikePrice;
        internal static ConfigEntry<string> ShopContainer;

        /// <summary>
        /// Decodes a 16-bit PCM WAV file held fully in memory into an uncompressed `AudioClip`. It
        /// returns null for a missing file, for a missing data chunk, for a bit depth other than
        /// 16, and for any exception. An exception is logged as a warning first; the other cases
        /// return quietly.
        /// </summary>
        internal static AudioClip LoadWav(string path, string name)
        {
            try
            {
                // A missing file returns null without a log line, so callers must handle absent
                // clips.
                if (!File.Exists(path)) return null;
                byte[] b = File.ReadAllBytes(path);
                // Offsets 22, 24 and 34 are the channel count, sample rate and bits-per-sample of
                // a canonical WAV header whose fmt chunk directly follows the 12-byte RIFF header.
                // A file shorter than 36 bytes throws here and ends in the catch.
                int ch = BitConverter.ToInt16(b, 22);
                int rate = BitConverter.ToInt32(b, 24);
                int bits = BitConverter.ToInt16(b, 34);
                // Teilstuecke durchsuchen bis "data"
                int pos = 12, dataPos = -1, dataLen = 0;
                // Chunks start after the 12-byte RIFF header. Each chunk has a 4-byte id and a
                // 4-byte size, so a full chunk header needs 8 bytes left.
                while (pos + 8 <= b.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                    int size = BitConverter.ToInt32(b, pos + 4);
                    // The length is clamped to the bytes actually present, so a truncated file
                    // still decodes. Example: a declared size of 10000 with only 6000 bytes after
                    // `dataPos` gives `dataLen` 6000.
                    if (id == "data") { dataPos = pos + 8; dataLen = Math.Min(size, b.Length - dataPos); break; }
                    // RIFF pads chunks to even length, so an odd size skips one extra byte.
                    // Example: a chunk of size 25 at pos 36 moves the scan to 36 + 8 + 25 + 1 =
                    // 70.
                    pos += 8 + size + (size & 1);
                }
                // The bit depth is read earlier but only checked here, after the scan.
                if (dataPos < 0 || bits != 16) return null;
                // `n` counts samples across all channels at two bytes each; an odd trailing byte
                // is dropped.
                int n = dataLen / 2;
                float[] f = new float[n];
                // Dividing by 32768 maps the 16-bit range −32768..32767 to −1..just under 1.
                // Example: 16384 becomes 0.5. The samples stay interleaved, which is the layout
                // `SetData` expects.
                for (int i = 0; i < n; i++) f[i] = BitConverter.ToInt16(b, dataPos + i * 2) / 32768f;
                // The clip length is in frames per channel. Example: 1000 interleaved stereo
                // samples make 500 frames. A channel count of 0 throws here and is caught. Passing
                // `false` for streaming keeps the data in memory.
                AudioClip c = AudioClip.Create(name, n / ch, ch, rate, false);
                // Writing at offset 0 fills the clip from its first frame.
                c.SetData(f, 0);
                return c;
            }
            catch (System.Exception ex) { Log.LogWarning("WAV " + path + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// Unity calls this once when BepInEx creates the plugin component. Config binding comes
        /// before asset loading, so the settings exist in the file even when later steps abort.
        /// </summary>
        private void Awake()
        {
            // Must run first, since `LoadWav` and the error paths below log through `Log`.
            Log = Logger;
            // `Bind` takes section, key, default and description. When the key already exists in
            // the file, the stored value replaces the default. Renaming a section or key makes a
            // fresh entry, and the value stored under the old name is no longer read.
            SpawnKey = Config.Bind("Tasten", "MotorradAbstellen", Key.None, "Nur zum Testen (Cheat): stellt einen Company Hog vor dir ab. None = aus.");
            MountKey = Config.Bind("Tasten", "AufAbsteigen", Key.B, "Auf- und Absteigen, wenn du nah am Motorrad bist.");

            // Speeds here are in metres per second. Example: 20 m/s × 3.6 = 72 km/h.
            TopSpeed = Config.Bind("Fahren", "Hoechstgeschwindigkeit", 20f, "Meter pro Sekunde (20 = ca. 72 km/h).");
            SecondsToTopSpeed = Config.Bind("Fahren", "SekundenBisVollgas", 7f, "Von 0 auf Hoechstgeschwindigkeit.");
            BrakeDecel = Config.Bind("Fahren", "Bremskraft", 12f, "m/s² beim Bremsen mit S.");

            TurnRate = Config.Bind("Lenken", "MaxDrehrate", 70f, "Grad pro Sekunde bei voller Fahrt.");
            SteerResponse = Config.Bind("Lenken", "Traegheit", 0.9f, "Wie schnell der Lenker umschlagen kann. Kleiner = traeger.");
            KeySteer = Config.Bind("Lenken", "Lenkstaerke", 1f, "Wie stark A/D lenken (0..1). Die Maus lenkt nicht mehr – du kannst dich frei umschauen.");

            BikeScale = Config.Bind("Motorrad", "Groesse", 1.44f, "Groessenfaktor des Motorrads (1 = Originalgroesse, 2 = doppelt so gross).");
            SeatOffset = Config.Bind("Motorrad", "Sitzhoehe", -0.7f, "Meter relativ zum Sattel. Im Spiel beim Fahren mit Bild-hoch / Bild-runter in 5-cm-Schritten aendern (wird gespeichert).");
            HandsOnBars = Config.Bind("Motorrad", "HaendeAmLenker", true, "Haende per IK an die Lenkergriffe setzen.");
            WalkFwdSpeed = Config.Bind("Fahren", "Vorschieben2", 1.56f, "m/s beim Vorschieben mit den Fuessen, wenn der Motor aus ist (W).");
            WalkBackSpeed = Config.Bind("Fahren", "Rueckwaertsschieben2", 1.30f, "m/s beim Zurueckschieben mit den Fuessen.");

            IdlePitch = Config.Bind("Sound", "TonhoeheLeerlauf", 1.00f, "");
            TopPitch = Config.Bind("Sound", "TonhoeheVollgas", 3.4f, "Hoeher = der Motor schreit oben mehr.");
            EngineVolume = Config.Bind("Sound", "Lautstaerke", 0.6f, "Lautstaerke im Leerlauf 0..1");
            EngineVolumeTop = Config.Bind("Sound", "LautstaerkeVollgas", 1f, "Lautstaerke bei Hoechstgeschwindigkeit 0..1");
            ScreamVolume = Config.Bind("Sound", "SchreiSchicht", 1f, "Zweite, hohe Motorspur, die ab halber Geschwindigkeit dazukommt (0 = aus, 1 = voll). Macht den Motor oben deutlich lauter.");
            EyeAboveBars = Config.Bind("Sitz", "AugenUeberLenker", 0.38f, "Wie hoch deine Augen ueber den Lenkergriffen sind (Meter). Kleiner = tiefer sitzen. Im Spiel mit Bild hoch / Bild runter aenderbar.");
            EyeBehindBars = Config.Bind("Sitz", "AbstandZumLenker", 0.55f, "Wie weit deine Augen hinter den Lenkergriffen sind (Meter). Kleiner = Arme mehr angewinkelt.");

            SlopeForce = Config.Bind("Physik", "Hangkraft", 0.5f, "Wie stark Steigung bremst und Gefaelle beschleunigt (0 = aus, 1 = volle Schwerkraft).");
            MaxClimb = Config.Bind("Physik", "MaxSteigungGrad", 39f, "Steilster Hang in Grad, den das Motorrad hochkommt. Steiler = es bleibt stehen und rollt zurueck.");
            MaxPitch = Config.Bind("Physik", "MaxNeigungGrad", 50f, "Maximale Neigung nach vorne/hinten in Grad.");

            ShopContainer = Config.Bind("Shop", "ContainerName", "ShippingContainer", "Name des Containers auf Gordion, der zum Shop wird (Standard: 'ShippingContainer' gegenueber vom Verkaufsterminal). Leer = automatisch den naechsten.");
            // Integer credits for the terminal shop; the scout and can prices below use the same
            // unit.
            BikePrice = Config.Bind("Shop", "Preis3", 370, "Preis des Motorrads im Terminal-Shop (Befehl: hog / motorrad / bike).");
            RaspVolume = Config.Bind("Sound", "SchreiKratzen", 1.1f, "Lautstaerke der kratzigen Schrei-Spur ganz oben (Vollgas und Reffen mit W+S).");
            KickChance = Config.Bind("Motor", "KickstartErfolgProzent", 24.5f, "Wahrscheinlichkeit in Prozent, dass der Motor bei einem Tritt anspringt.");
            GaugeGlow = Config.Bind("Licht", "AnzeigeLeuchten", 6f, "Wie stark Striche, Zeiger und MIN/MAX der Lenker-Anzeige leuchten.");
            HeadlightWidth = Config.Bind("Licht", "ScheinwerferBreite", 1.25f, "Faktor fuer die Breite des Lichtkegels (1 = wie Taschenlampe).");
            TailDim = Config.Bind("Licht", "RuecklichtNormal", 4f, "Leuchtstaerke der roten Ruecklichter beim Fahren (ohne Bremse).");
            TailBrake = Config.Bind("Licht", "RuecklichtBremse", 40f, "Leuchtstaerke der roten Ruecklichter beim Bremsen.");
            TailLightLumen = Config.Bind("Licht", "BremslichtSchein", 25f, "Ganz schwacher roter Lichtschein nach hinten beim Bremsen (Lumen). 0 = aus.");
            HeadlightFactor = Config.Bind("Licht", "ScheinwerferFaktor", 2.0f, "Helligkeit im Vergleich zur Pro-Flashlight (2 = doppelt so hell).");
            CameraLean = Config.Bind("Sitz", "KameraNeigung", 0.8f, "Wie stark sich die Kamera in Kurven mit dem Motorrad neigt (0 = gar nicht, 1 = genauso stark).");
            WristBack = Config.Bind("Sitz", "HandgelenkHinterGriff", 0.07f, "Wie weit das Handgelenk hinter dem Griff liegt (m) – die Hand umfasst dann den Griff.");
            WristUp = Config.Bind("Sitz", "HandgelenkUeberGriff", 0.03f, "Wie weit das Handgelenk ueber dem Griff liegt (m).");
            FingerCurl = Config.Bind("Sitz", "FingerKruemmung", 35f, "Wie stark sich die Finger um den Griff legen (Grad pro Glied).");

            BoostKey = Config.Bind("Tasten", "Boost", Key.Space, "Boost halten: Feuer aus dem Auspuff, mehr Tempo, Wheelie.");
            BoostSpeed = Config.Bind("Boost", "TempoFaktor", 1.22f, "Hoechstgeschwindigkeit im Boost (1.22 = 22 % schneller).");
            WheelieDeg = Config.Bind("Boost", "WheelieGrad", 25f, "Wie weit das Vorderrad im Boost hochgeht (Grad).");
            BoostLimit = Config.Bind("Boost", "SekundenBisUeberhitzt", 6f, "So viele Sekunden Boost am Stueck, bis der Totenkopf voll leuchtet und blinkt.");
            BoostFire = Config.Bind("Boost", "FeuerGroesse", 1f, "Groesse der Flammen aus dem Auspuff.");
            KickKey = Config.Bind("Tasten", "Kickstart", Key.K, "Kickstarter treten (Motor an) bzw. Motor aus.");
            StoreKey = Config.Bind("Tasten", "InsFachLegen", Key.X, "Gehaltenes Item hinten ins Fach legen (nah am Heck).");
            // This threshold is in km/h, while `FallMin` and `FrontalKill` are in m/s. Comparing
            // them needs a conversion. Example: 18 km/h ÷ 3.6 = 5 m/s.
            CrashMin = Config.Bind("Schaden", "AufprallAbKmh", 18f, "Erst ab diesem Tempo (km/h) kostet ein Aufprall Lebenspunkte. Langsam gegen Kanten fahren ist kostenlos.");
            CrashFactor = Config.Bind("Schaden", "AufprallHaerte", 0.33f, "Schaden steigt mit dem Tempo immer staerker an: 30 km/h ca. 4 %, 40 km/h ca. 12 %, 55 km/h ca. 35 %.");
            FallMin = Config.Bind("Schaden", "SturzAbTempo", 9f, "Ab dieser Fallgeschwindigkeit (m/s, ca. 4 m Hoehe) gibt es Schaden bei der Landung.");
            FallFactor = Config.Bind("Schaden", "SturzFaktor", 6f, "Schaden pro m/s ueber der Grenze.");
            HeadGlowOn = Config.Bind("Licht", "ScheinwerferGluehenAn", 14f, "Motor an: so hell leuchtet das Scheinwerferglas selbst (zusaetzlich zum Lichtkegel).");
            FrontalKill = Config.Bind("Schaden", "FrontalcrashTotalschadenAb", 16f, "Frontal gegen ein Hindernis ab dieser Geschwindigkeit (m/s, 16 = ca. 58 km/h) -> Motorrad explodiert sofort. 0 = aus.");
            HitDamage = Config.Bind("Schaden", "SchlagSchaden", 10f, "Schaden pro Schlag (Schaufel, Monster ...), mal Schlagstaerke.");
            BlastPlayerDamage = Config.Bind("Schaden", "ExplosionSpielerSchaden", 50f, "Schaden fuer Spieler etwas weiter weg (ausserhalb des Todesradius).");
            DriftBrake = Config.Bind("Drift", "TempoVerlust", 0.06f, "S + A/D = Drift, bremst (fast) nicht – nur leichter Tempoverlust durchs Rutschen (1 = volle Bremse). Nur S = normal bremsen.");
            DriftTurn = Config.Bind("Drift", "DrehungGradProSekunde", 55f, "Zusaetzliche Drehung in Grad pro Sekunde beim Driften. Kleiner = traeger, groesserer Kreis.");
            DriftSlide = Config.Bind("Drift", "Rutschen", 2.2f, "Wie schnell die Fahrtrichtung der Nase folgt. Kleiner = rutscht laenger seitlich weg.");
            BlastKillRange = Config.Bind("Schaden", "ExplosionTodesradius", 4f, "Wer naeher als so viele Meter dran ist (auch der Fahrer), stirbt sofort.");
            BlastDamageRange = Config.Bind("Schaden", "ExplosionSchadensradius", 8f, "Bis zu dieser Entfernung (m) gibt es noch Schaden.");
            OverheatDamage = Config.Bind("Boost", "UeberhitztSchadenProSekunde", 20f, "Boost im Totenkopf-Bereich gehalten: so viele Lebenspunkte verliert das Motorrad pro Sekunde.");
            // The scrap value range is two separate integer entries, bound independently of each
            // other.
            ScrapEngineMin = Config.Bind("Schaden", "SchrottMotorWertMin", 40, "Nach der Explosion liegt der kaputte Motor (V-type engine) daneben: kleinster Verkaufswert.");
            ScrapEngineMax = Config.Bind("Schaden", "SchrottMotorWertMax", 70, "Groesster Verkaufswert des Schrott-Motors.");
            ScoutSpeed = Config.Bind("Scout", "TempoFaktor2", 0.874f, "Company Scout: Hoechsttempo im Vergleich zum Hog (0.874 = ca. 13 % langsamer).");
            ScoutFuel = Config.Bind("Scout", "VerbrauchFaktor", 1.30f, "Company Scout verbraucht so viel mehr Sprit als der Hog (1.3 = 30 % mehr).");
            ScoutDriftTraeg = Config.Bind("Scout", "DriftTraegheit", 0.30f, "Company Scout: Wie stark er beim Driften einlenkt (0.3 = sehr traege, grosser Kreis).");
            HogSchaden = Config.Bind("Schaden", "HogSchadenFaktor", 0.5f, "Company Hog bekommt nur diesen Anteil an Schaden (0.5 = halb so viel). Frontalcrash bei Vollgas zerstoert ihn trotzdem.");
            FuelSave = Config.Bind("Benzin", "VerbrauchFaktorAlle", 0.85f, "Spritverbrauch beider Motorraeder (0.85 = 15 % weniger).");
            EngineNoise = Config.Bind("Motorrad", "MonsterHoerenMotor", 1.0f, "Wie laut der Motor fuer Monster ist (0 = Monster hoeren ihn nicht, 1 = normal).");
            BodyHip = Config.Bind("Mehrspieler", "KoerperHoeheAufSattel", 0.08f, "Wie hoch die Huefte von Mitspielern ueber dem Sattel sitzt (m). Sitzen sie zu tief/hoch, hier anpassen.");
            KantenHoehe = Config.Bind("Schaden", "KantenHoeheIgnorieren", 0.6f, "Hindernisse bis zu dieser Hoehe (m) ueber dem Boden (Kanten, Steine, Bodenwellen) machen nie Schaden.");
            ScoutTopPitch = Config.Bind("Scout", "TonhoeheVollgas", 2.8f, "Company Scout: wie hoch der alte Motor bei Vollgas dreht (Ton).");
            ScoutPrice = Config.Bind("Scout", "Preis3", 270, "Preis des Company Scout (mit Anhaenger) im Shop.");
            ScoutSpawnKey = Config.Bind("Tasten", "ScoutAbstellen", Key.None, "Nur zum Testen (Cheat): Company Scout mit Anhaenger vor dir abstellen. None = aus.");
            DisplayKickChance = Config.Bind("Shop", "AusstellungsstueckStartChance", 5f, "Chance in Prozent, dass das Ausstellungs-Motorrad beim Kickstart anspringt.");
            FuelMinutes = Config.Bind("Benzin", "VollerTankMinuten", 8f, "So viele Minuten Vollgas reicht ein voller Tank.");
            FuelIdle = Config.Bind("Benzin", "LeerlaufVerbrauch", 0.2f, "Verbrauch im Leerlauf im Vergleich zu Vollgas (0.2 = 20 %).");
            FuelBoost = Config.Bind("Benzin", "BoostVerbrauchFaktor", 3f, "Im Boost verbraucht das Motorrad so viel mal mehr Benzin (3 = dreifach).");
            FillSeconds = Config.Bind("Benzin", "TankSekunden", 4f, "So lange dauert es, einen leeren Tank ganz zu fuellen.");
            CanPrice = Config.Bind("Benzin", "GallonePreis", 60, "Preis der Petroleum Gallone im Terminal-Shop.");
            CanHoldPos = Config.Bind("Benzin", "GalloneHaltenVersatz", Vector3.zero, "Zusaetzlicher Versatz der Gallone in den Haenden (falls sie komisch sitzt).");
            CanHoldRot = Config.Bind("Benzin", "GalloneHaltenDrehung", Vector3.zero, "Zusaetzliche Drehung der Gallone in den Haenden (Grad).");
            DamageTestKey = Config.Bind("Tasten", "SchadenTest", Key.None, "Nur zum Testen (Cheat): zieht dem Motorrad, auf dem du sitzt, 25 Lebenspunkte ab. None = aus.");

            // `Info.Location` is the plugin DLL's path, so the bundle is expected as a file named
            // `companyhog`, with no extension, in the same folder.
            string p = Path.Combine(Path.GetDirectoryName(Info.Location), "companyhog");
            // Unity's `LoadFromFile` returns null when the file cannot be loaded instead of
            // throwing.
            AssetBundle ab = AssetBundle.LoadFromFile(p);
            // The early return leaves every prefab and clip null and skips patching and the
            // controller. The add-on does nothing further, but its config stays bound.
            if (ab == null) { Log.LogError("AssetBundle nicht gefunden: " + p); return; }
            // `LoadAsset` returns null for a path that is not in the bundle, so each load below
            // can fail on its own.
            BikePrefab = ab.LoadAsset<GameObject>("Assets/CompanyHog/Prefabs/CompanyHogBike.prefab");
            StandPrefab = ab.LoadAsset<GameObject>("Assets/CompanyHog/Prefabs/HogContainer.prefab");
            IdleClip = ab.LoadAsset<AudioClip>("Assets/CompanyHog/Sounds/Motor_Leerlauf.ogg");
            HighClip = ab.LoadAsset<AudioClip>("Assets/CompanyHog/Sounds/Motor_Fahrt.ogg");
            RaspClip = ab.LoadAsset<AudioClip>("Assets/CompanyHog/Sounds/Motor_Schrei.ogg");
            CanPrefab = ab.LoadAsset<GameObject>("Assets/CompanyHog/Prefabs/PetrolCan.prefab");

            // Company-Scout-Sounds liegen als WAV neben der companyhog-Datei
            string dir = Path.GetDirectoryName(Info.Location);
            // Each clip is loaded separately, so one bad file does not stop the others.
            ScoutIdle = LoadWav(Path.Combine(dir, "scout_idle.wav"), "ScoutLeerlauf");
            ScoutDrive = LoadWav(Path.Combine(dir, "scout_drive.wav"), "ScoutFahrt");
            ScoutHigh = LoadWav(Path.Combine(dir, "scout_high.wav"), "ScoutHoch");
            // Only reports whether all three scout clips are present; nothing here acts on the
            // result.
            Log.LogInfo("Scout-Sound: " + (ScoutIdle != null && ScoutDrive != null && ScoutHigh != null ? "geladen" : "fehlt (nimmt Hog-Sound)"));
            ScoutPrefab = ab.LoadAsset<GameObject>("Assets/CompanyHog/Prefabs/CompanyScoutBike.prefab");
            TrailerPrefab = ab.LoadAsset<GameObject>("Assets/CompanyHog/Prefabs/ScoutTrailer.prefab");
            // Both checks are warnings only, and setup continues without the missing item.
            if (ScoutPrefab == null) Log.LogWarning("CompanyScoutBike fehlt im Bundle – kein Company Scout.");
            if (CanPrefab == null) Log.LogWarning("PetrolCan fehlt im Bundle – keine Petroleum Gallone.");
            // The bike prefab is the one hard requirement. It is checked after every other load,
            // so the other fields are already assigned when setup aborts.
            if (BikePrefab == null) { Log.LogError("Prefab CompanyHogBike fehlt im Bundle."); return; }

            // `PatchAll` applies every Harmony patch class found in this assembly. Because it
            // comes after the bike prefab check, the game hooks are installed only once that
            // prefab exists.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // Controller als DontDestroyOnLoad-Objekt, damit er Szenenwechsel ueberlebt
            GameObject go = new GameObject("CompanyHogController");
            DontDestroyOnLoad(go);
            // `HideAndDontSave` hides the object from the hierarchy and keeps it out of saving and
            // unused-asset unloading.
            go.hideFlags = HideFlags.HideAndDontSave;
            // Added last, after the statics are filled and the patches applied, so the
            // controller's own startup can rely on them.
            go.AddComponent<HogController>();

            // Reached only when every step above has succeeded.
            Log.LogInfo(string.Format("CompanyHog {0} geladen.", Version));
        }
    }
}
