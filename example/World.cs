// The game's part, kept small: a ground, the ship, the local player, the terminal, the company desk and
// the item dropship, the plug-in started as the loader does, and the host actions that the script names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using ZaldaFen.CompanyHog;
using Object = UnityEngine.Object;

namespace CompanyHog.Example
{
    public class World
    {
        public const float Dt = 0.02f;
        public readonly Plugin Plugin;
        public PlayerControllerB Player;
        public readonly PlayerControllerB Mate;
        public readonly StartOfRound Round;
        public readonly Terminal Terminal;
        public readonly NetworkManager Net;
        public readonly SelectableLevel Moon, Company;
        public readonly Transform Ship;
        public readonly GameObject Container;

        public readonly List<string> Log = new List<string>();
        static World current;
        static World() { ManualLogSource.LineWritten += line => current?.Log.Add(line); }

        // A fresh world stands for a fresh game process: the patches of an earlier start are taken off first.
        public World()
        {
            current = this;
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Frame.Reset();
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "companyhog-" + Path.GetRandomFileName());
            // The loader starts the plug-in before the game loads its scene.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // A solo game runs as its own host.
            Net.IsServer = Net.IsListening = true;
            Net.ConnectedClientsIds.Add(0);
            Net.CustomMessagingManager.Transport = (name, client, bytes, _) => Console.WriteLine("Netz -> " + client + ": " + Convert.ToHexString(bytes) + (bytes.Length > 2 ? " (Nachricht " + bytes[2] + ")" : ""));
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            // The main menu comes first; the ship's scene loads after it.
            Step(Dt);
            Box("Ground", null, new Vector3(0f, -0.5f, 0f), new Vector3(2000f, 1f, 2000f));

            var ship = new GameObject("HangarShip");
            Ship = ship.transform;
            // The hull's floor reaches the stern at x 13, as the add-on's magnet measures it.
            Box("ShipFloor", ship.transform, new Vector3(4f, -0.12f, -9f), new Vector3(18f, 0.1f, 12f));
            Box("CatwalkShip", ship.transform, new Vector3(4f, 0.3f, -15.5f), new Vector3(18f, 0.1f, 1f));
            var elevator = new GameObject("ElevatorTransform").transform;
            elevator.SetParent(ship.transform, false);

            var roundGo = new GameObject("StartOfRound");
            roundGo.SetActive(false);
            Round = roundGo.AddComponent<StartOfRound>();
            Round.elevatorTransform = elevator;
            Moon = Level("Experimentation");
            Company = Level("CompanyBuilding");
            Round.levels = new[] { Moon, Company };
            Round.currentLevel = Moon;
            new GameObject("RoundManager").AddComponent<RoundManager>();
            new GameObject("HUDManager").AddComponent<HUDManager>();

            Player = NewPlayer("Player", Vector3.zero);
            // A second player, out of the way until an action calls him.
            Mate = NewPlayer("Mate", new Vector3(-60f, 0f, -60f));
            Mate.playerUsername = "Mitspieler";
            Mate.playerClientId = 1;
            Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            Round.allItemsList.itemsList.Add(Flashlight());
            Round.allItemsList.itemsList.Add(Scrap("V-type engine"));
            Round.localPlayerController = Player;
            Round.allPlayerScripts = new[] { Player, Mate };
            Player.gameObject.SetActive(true);
            Mate.gameObject.SetActive(true);
            roundGo.SetActive(true);

            var termGo = new GameObject("Terminal");
            termGo.SetActive(false);
            Terminal = termGo.AddComponent<Terminal>();
            Terminal.screenText = termGo.AddComponent<TMP_InputField>();
            Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            var store = ScriptableObject.CreateInstance<TerminalKeyword>();
            store.word = "store";
            store.specialKeywordResult = ScriptableObject.CreateInstance<TerminalNode>();
            store.specialKeywordResult.displayText = "Guthaben: [playerCredits]\n\nFahrzeuge:\n* Company Cruiser  //  Preis: $370\n\n";
            store.specialKeywordResult.clearPreviousText = true;
            Terminal.terminalNodes.allKeywords = new[] { store, Word("buy", true), Word("info", true), Word("confirm", false), Word("deny", false) };
            Terminal.groupCredits = 1000;
            Terminal.buyableVehicles = new[] { new BuyableVehicle { vehiclePrefab = Cruiser() } };
            termGo.SetActive(true);

            Box("CompanyDesk", null, new Vector3(30f, 0.5f, 30f), new Vector3(2f, 1f, 1f)).AddComponent<DepositItemsDesk>();
            // A cargo container 6 m behind the desk, as the company's yard has them.
            Container = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Container.name = "ShippingContainer";
            Container.transform.position = new Vector3(30f, 1.3f, 36f);
            Container.transform.localScale = new Vector3(6.06f, 2.59f, 2.44f);
            var drop = new GameObject("ItemShip").AddComponent<ItemDropship>();
            drop.transform.position = new Vector3(-20f, 0f, 10f);
            Step(Dt);
        }

        // A player with his camera at eye height and a body that bikes and rays meet; he wakes when the round has him.
        static PlayerControllerB NewPlayer(string name, Vector3 pos)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = pos;
            var p = go.AddComponent<PlayerControllerB>();
            p.quickMenuManager = go.AddComponent<QuickMenuManager>();
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            p.gameplayCamera = cam;
            var body = go.AddComponent<BoxCollider>();
            body.size = new Vector3(0.5f, 1.8f, 0.5f);
            body.center = new Vector3(0f, 0.9f, 0f);
            return p;
        }

        static GameObject Box(string name, Transform parent, Vector3 pos, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        // The game's car, as a prefab: its driver seat is the trigger that the add-on copies for its seats.
        static GameObject Cruiser()
        {
            var car = new GameObject("Cruiser");
            car.SetActive(false);
            var seat = new GameObject("DriverSeat").AddComponent<InteractTrigger>();
            seat.transform.SetParent(car.transform, false);
            seat.hoverTip = "Einsteigen : [E]";
            seat.holdInteraction = true;
            seat.timeToHold = 0.5f;
            seat.animationString = "SA_Sitzen";
            car.AddComponent<VehicleController>().driverSeatTrigger = seat;
            return car;
        }

        static Item Flashlight()
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = "Pro-flashlight";
            var go = new GameObject("FlashlightItem");
            go.SetActive(false);
            var bulb = new GameObject("Bulb").AddComponent<Light>();
            bulb.transform.SetParent(go.transform, false);
            var fl = go.AddComponent<FlashlightItem>();
            fl.flashlightBulb = bulb;
            fl.itemProperties = item;
            item.spawnPrefab = go;
            return item;
        }

        static TerminalKeyword Word(string word, bool verb)
        {
            var k = ScriptableObject.CreateInstance<TerminalKeyword>();
            k.word = word;
            k.isVerb = verb;
            return k;
        }

        static Item Scrap(string name)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            item.isScrap = true;
            // The prefab is active, as the game's are, under a holder that is not: its copies come out live.
            var holder = new GameObject("Prefab");
            holder.SetActive(false);
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.4f, 0.5f);
            go.AddComponent<NetworkObject>();
            go.AddComponent<PhysicsProp>().itemProperties = item;
            item.spawnPrefab = go;
            return item;
        }

        static SelectableLevel Level(string scene)
        {
            var l = ScriptableObject.CreateInstance<SelectableLevel>();
            l.sceneName = scene;
            return l;
        }

        public void Step(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += Dt) Frame.Step(Dt);
            foreach (var e in Frame.Exceptions) Console.WriteLine("! " + e);
            Frame.Exceptions.Clear();
        }

        public void Do(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "wait": Step(F(1)); break;
                case "press": Hold(w[1], Dt); break;
                case "hold": Hold(w[1], F(2)); break;
                case "look": Player.transform.rotation = Quaternion.Euler(0f, F(1), 0f); Player.gameplayCamera.transform.localRotation = Quaternion.Euler(w.Length > 2 ? F(2) : 0f, 0f, 0f); Step(Dt); break;
                case "mate" when char.IsLetter(w[1][0]): AsMate(string.Join(" ", w.Skip(1))); break;
                case "mate": Mate.TeleportPlayer(new Vector3(F(1), F(2), F(3))); Step(Dt); break;
                case "goto": Player.TeleportPlayer(w.Length == 4 ? new Vector3(F(1), F(2), F(3)) : Beside(string.Join(" ", w.Skip(1)))); Step(Dt); break;
                case "interact": Interact(w[1]); break;
                case "grab": Grab(string.Join(" ", w.Skip(1))); break;
                case "give": Give(string.Join(" ", w.Skip(1))); break;
                case "use": Player.currentlyHeldObjectServer.ItemActivate(true); Step(Dt); break;
                case "credits": Terminal.groupCredits = (int)F(1); break;
                case "jump": Player.Jump_performed(default); Step(Dt); break;
                case "scroll": Player.ScrollMouse_performed(default); Step(Dt); break;
                case "enemy": new GameObject("Monster").AddComponent<EnemyAI>().transform.position = new Vector3(F(1), F(2), F(3)); Step(Dt); break;
                case "hit": ((IHittable)(InReach<MonoBehaviour>(c => c is IHittable) ?? throw new ArgumentException("nichts zum Schlagen"))).Hit((int)F(1), Player.transform.forward, Player, true); Step(Dt); break;
                case "wall": Wall(F(1), F(2)); break;
                case "ramp": Ramp(F(1), F(2)); break;
                case "drop": (InReach<HogBike>(b => true) ?? throw new ArgumentException("kein Motorrad")).transform.position += Vector3.up * F(1); Step(Dt); break;
                case "mine": Landmine.SpawnExplosion(new Vector3(F(1), F(2), F(3)), true, 5.7f, 6f); Step(Dt); break;
                case "chat": Player.isTypingChat = !Player.isTypingChat; Step(Dt); break;
                case "config": Configure(w[1], w[2], string.Join(" ", w.Skip(3))); break;
                case "type": Type(string.Join(" ", w.Skip(1))); break;
                case "land": Land(Moon); break;
                case "company": Land(Company); break;
                case "host": Net.ConnectedClientsIds.AddRange(new ulong[] { 2, 3 }); Step(Dt); break;
                case "peer": Net.CustomMessagingManager.Receive("ZaldaFen.CompanyHog.Net", ulong.Parse(w[1]), Convert.FromHexString(w[2])); Step(Dt); break;
                case "leave": Round.shipIsLeaving = true; Step(Dt); Ship.position += Vector3.up * 100f; Round.shipHasLanded = Round.shipIsLeaving = false; Round.inShipPhase = true; Step(Dt); break;
                default: throw new ArgumentException("unbekannte Aktion: " + w[0]);
            }
        }

        // The second player acts on his own machine, where he is the local player: a frame there first, then the action.
        void AsMate(string action)
        {
            var me = Player;
            Round.localPlayerController = Player = Mate;
            try { Step(Dt); Do(action); }
            finally { Round.localPlayerController = Player = me; }
        }

        // The player, within reach, looks at the trigger and presses E (holding it for the trigger's time when it asks for that).
        void Interact(string name)
        {
            var trigger = InReach<InteractTrigger>(t => t.name == name && t.interactable) ?? throw new ArgumentException("kein Feld " + name);
            Keyboard.current.Press(Key.E);
            if (trigger.holdInteraction) Step(trigger.timeToHold / trigger.timeToHoldSpeedMultiplier);
            trigger.Interact(Player.transform);
            Keyboard.current.Release(Key.E);
            Step(Dt);
        }

        // The nearest live object of the kind that matches, within the player's reach of 3 m, or null.
        T InReach<T>(Func<T, bool> match) where T : Component =>
            Object.FindObjectsOfType<T>().Where(c => match(c) && Vector3.Distance(c.transform.position, Player.transform.position) < 3f)
                .OrderBy(c => Vector3.Distance(c.transform.position, Player.transform.position)).FirstOrDefault();

        // A spot on the ground 1.5 m to the left of the named object.
        static Vector3 Beside(string name)
        {
            var t = (GameObject.Find(name) ?? throw new ArgumentException("nicht da: " + name)).transform;
            var p = t.position - t.right * 1.5f;
            return new Vector3(p.x, 0f, p.z);
        }

        // The player, within reach, picks up the item into the current slot and holds it.
        void Grab(string name)
        {
            var g = InReach<GrabbableObject>(o => !o.isHeld && o.grabbable && o.itemProperties != null && o.itemProperties.itemName == name)
                ?? throw new ArgumentException("nichts zum Aufheben: " + name);
            Take(g);
        }

        // A fresh item of the game's list, spawned as the server does, into the player's hand.
        void Give(string name)
        {
            var item = Round.allItemsList.itemsList.FirstOrDefault(i => i.itemName == name) ?? throw new ArgumentException("kein Item " + name);
            var go = Object.Instantiate(item.spawnPrefab);
            go.SetActive(true);
            go.GetComponent<NetworkObject>()?.Spawn();
            Take(go.GetComponent<GrabbableObject>());
        }

        // The item goes into the current slot, in the player's hand.
        void Take(GrabbableObject g)
        {
            Player.ItemSlots[Player.currentItemSlot] = Player.currentlyHeldObjectServer = g;
            g.playerHeldBy = Player;
            g.isHeld = true;
            g.parentObject = Player.transform;
            g.transform.SetParent(Player.transform, false);
            g.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
            Step(Dt);
        }

        // A wall, 10 m wide and 1 m thick, stands the given metres ahead of the player and across his way.
        void Wall(float ahead, float height)
        {
            var fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
            var p = Player.transform.position + fwd * ahead;
            Box("Wall", null, new Vector3(p.x, height / 2f, p.z), new Vector3(10f, height, 1f)).transform.rotation = Quaternion.LookRotation(fwd);
            Step(Dt);
        }

        // A ramp 10 m wide and 10 m long that rises at the given angle, starting on the ground D m ahead of the player.
        void Ramp(float ahead, float degrees)
        {
            var fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
            var rot = Quaternion.LookRotation(fwd) * Quaternion.Euler(-degrees, 0f, 0f);
            var p = Player.transform.position + fwd * ahead + rot * new Vector3(0f, -0.5f, 5f);
            Box("Ramp", null, p, new Vector3(10f, 1f, 10f)).transform.rotation = rot;
            Step(Dt);
        }

        // One key or several joined by '+', held together.
        void Hold(string keys, float seconds)
        {
            var all = keys.Split('+').Select(k => Enum.Parse<Key>(k, true)).ToArray();
            foreach (var k in all) Keyboard.current.Press(k);
            Step(seconds);
            foreach (var k in all) Keyboard.current.Release(k);
            Step(Dt);
        }

        // As the game's config manager would: the changed line is written to the file and the file reread.
        void Configure(string section, string key, string value)
        {
            File.AppendAllLines(Plugin.Config.ConfigFilePath, new[] { "[" + section + "]", key + " = " + value });
            Plugin.Config.Reload();
        }

        // The player types at the terminal and presses Enter.
        void Type(string words)
        {
            string before = Terminal.screenText.text += "\n\n" + words;
            Terminal.textAdded = words.Length;
            Terminal.OnSubmit();
            string after = Terminal.screenText.text;
            Console.WriteLine((after.StartsWith(before) ? after.Substring(before.Length) : after).Trim());
        }

        void Land(SelectableLevel level)
        {
            Round.currentLevel = level;
            Ship.position = Vector3.zero;
            Round.inShipPhase = false;
            Round.shipHasLanded = true;
            Step(Dt);
        }

        static string P(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", Math.Round(v.x, 1) + 0.0, Math.Round(v.y, 1) + 0.0, Math.Round(v.z, 1) + 0.0);

        public string State()
        {
            string s = "Spieler " + P(Player.transform.position) + " Leben " + Player.health + (Player.isPlayerDead ? " tot" : "");
            var held = Player.currentlyHeldObjectServer;
            if (held != null) s += " Hand " + held.itemProperties.itemName + (HogFuelItem.IsPetrol(held) ? " " + HogFuelItem.Content(held).ToString("P0", CultureInfo.InvariantCulture) : "");
            if (Player.isJumping) s += " springt";
            s += " Slot " + Player.currentItemSlot;
            s += " | Mitspieler " + P(Mate.transform.position) + " Leben " + Mate.health + (Mate.isPlayerDead ? " tot" : "") + (Mate.disableMoveInput ? " sitzt" : "");
            foreach (var e in Object.FindObjectsOfType<EnemyAI>()) s += " | Monster " + P(e.transform.position) + " hoert " + e.lastNoiseLoudness.ToString("F2", CultureInfo.InvariantCulture);
            foreach (var b in Object.FindObjectsOfType<HogBike>())
            {
                var rb = b.GetComponent<Rigidbody>();
                s += string.Format(CultureInfo.InvariantCulture, " | {0} {1} {2:F1} m/s Leben {3:F0} Tank {4:P0} Motor {5}{6}",
                    b.name, P(b.transform.position), rb != null ? Vector3.ProjectOnPlane(rb.velocity, Vector3.up).magnitude : 0f, b.health, b.fuel, b.engineOn ? "an" : "aus", b.rider != null ? " Fahrer " + b.rider.playerUsername : "");
                if (b.passenger != null) s += " Sozius " + b.passenger.playerUsername;
                if (b.Trailer != null) s += " Anhaenger " + P(b.Trailer.transform.position) + " Achse " + P(b.Trailer.transform.Find("Axle").position);
            }
            foreach (var g in Object.FindObjectsOfType<GrabbableObject>()) if (g.itemProperties != null && g.itemProperties.isScrap) s += " | " + g.itemProperties.itemName + " " + P(g.transform.position) + " Wert " + g.scrapValue;
            s += " | Credits " + Terminal.groupCredits + (Container.GetComponent<Renderer>().enabled ? "" : " Container versteckt");
            return s;
        }
    }
}
