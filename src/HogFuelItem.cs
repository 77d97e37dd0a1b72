/*
 * Adds a buyable, two-handed fuel canister: it registers a network prefab and an Item, adds them
 * to the round's item list and to the terminal shop, and keeps each spawned canister's fill level
 * (a 0..1 fraction) in a shared table. Harmony patches drive the setup order: network manager
 * start builds the prefab, round awake registers the item, terminal awake wires the buy/info
 * words, and terminal text handling pads the sale-rate array. Using a held canister near a bike
 * starts refuelling, and a per-canister display component reads the same table every frame to show
 * the percentage as seven-segment digits on both side walls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ZaldaFen.CompanyHog
{
    /// <summary>
    /// Benzin: Kanister im Spiel (kaufbar, im Inventar tragbar, zum Tanken des Motorrads).
    /// </summary>
    internal static class HogFuelItem
    {
        internal static Item Petrol;

        /// <summary>
        /// Set only after the prefab is fully registered, so an exception midway lets a later call
        /// try again instead of leaving a half-built item marked done.
        /// </summary>
        private static bool prefabReady;
        /// <summary>
        /// Fill fraction per spawned canister; a canister with no entry counts as full (see
        /// Content), so fresh spawns need no initialisation.
        /// </summary>
        private static readonly Dictionary<GrabbableObject, float> content = new Dictionary<GrabbableObject, float>();
        internal const string Name = "Petroleum Gallone";

        /// <summary>Skalierung des Modells.</summary>
        private const float CanScale = 1.75f;

        /// <summary>
        /// Null yields 0 (empty), a missing entry yields 1 (full), otherwise the stored fraction.
        /// </summary>
        internal static float Content(GrabbableObject g)
        {
            if (g == null) { return 0f; }
            float v; return content.TryGetValue(g, out v) ? v : 1f;
        }
        internal static void Take(GrabbableObject g, float amount)
        {
            if (g == null) { return; }
            // Clamped at zero so overdrawing cannot go negative: content 0.3 minus 0.5 stores 0,
            // not -0.2.
            content[g] = Mathf.Max(0f, Content(g) - amount);
            // Every local withdrawal is broadcast with the new absolute value, so other players
            // copy the level instead of replaying amounts.
            HogNet.SendCan(g, content[g]);
        }
        /// <summary>
        /// Stores without broadcasting and clamps to 0..1, so a value of 1.4 is kept as 1.
        /// </summary>
        internal static void SetContent(GrabbableObject g, float v) { if (g != null) { content[g] = Mathf.Clamp01(v); } }
        /// <summary>
        /// Identifies a canister by reference to the Item asset built in CreatePrefab; before that
        /// runs, nothing counts as petrol.
        /// </summary>
        internal static bool IsPetrol(GrabbableObject g) { return g != null && Petrol != null && g.itemProperties == Petrol; }

        /// <summary>Sucht ein Kind-Transform nach seinem Namen.</summary>
        private static Transform Find(Transform t, string n)
        {
            // Depth-first search that also checks the starting transform itself and returns the
            // first match found.
            if (t.name == n) { return t; }
            foreach (Transform c in t) { Transform r = Find(c, n); if (r != null) { return r; } }
            return null;
        }
        /// <summary>Auslaufstelle des Kanisters (der "Spout" aus dem Modell) in Weltkoordinaten.</summary>
        internal static Vector3 Spout(GrabbableObject g)
        {
            Transform s = Find(g.transform, "Spout");
            // Without a child named "Spout", falls back to a point 0.22 units along the canister's
            // own up axis.
            return s != null ? s.position : g.transform.position + g.transform.up * 0.22f;
        }

        // --- Prefab und Liste -------------------------------------
        internal static void CreatePrefab()
        {
            // Runs once; without the asset bundle prefab or before Netcode exists there is nothing
            // to register and the call simply returns.
            if (prefabReady || Plugin.CanPrefab == null) { return; }
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null) { return; }
            GameObject go = Plugin.CanPrefab;
            try
            {
                // The loaded prefab itself is modified, so scaling and components below must
                // happen only once, which prefabReady ensures.
                NetworkObject nobj = go.GetComponent<NetworkObject>() ?? go.AddComponent<NetworkObject>();
                // FNV-Hash aus dem Namen
                uint hash = 2166136261u;
                // FNV-1a over a fixed string: xor each character, then multiply by the FNV prime,
                // giving the same value on every machine running this code.
                foreach (char c in "ZaldaFen.CompanyHog.PetrolCan") { hash ^= c; hash *= 16777619u; }
                // Netcode matches spawned objects across peers by this private hash; it is written
                // before AddNetworkPrefab so host and clients register the prefab under the same
                // id.
                FieldInfo f = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) { f.SetValue(nobj, hash); }

                go.layer = 6;
                // Modell und Collider auf die gewuenschte Groesse bringen
                Transform model = go.transform.Find("Model");
                // Model and box collider are scaled by the same factor so the grab and physics
                // volume match the enlarged mesh.
                if (model != null) { model.localScale *= CanScale; }
                BoxCollider col = go.GetComponent<BoxCollider>();
                if (col != null) { col.center *= CanScale; col.size *= CanScale; }
                // Assigning a tag that is not defined in the project throws in Unity; the catch
                // keeps the rest of the setup running in that case.
                try { go.tag = "PhysicsProp"; } catch { }
                if (go.GetComponent<AudioSource>() == null)
                {
                    AudioSource src = go.AddComponent<AudioSource>();
                    // Fully 3D with linear falloff to 25 units, so the sound fades out completely
                    // at that distance.
                    src.playOnAwake = false; src.spatialBlend = 1f;
                    src.rolloffMode = AudioRolloffMode.Linear; src.maxDistance = 25f;
                }

                Petrol = ScriptableObject.CreateInstance<Item>();
                Petrol.name = "PetroleumGallone";
                Petrol.itemName = Name;
                Petrol.spawnPrefab = go;
                Petrol.weight = 1.2f;
                Petrol.twoHanded = true;              // ein Kanister, zwei Haende
                Petrol.twoHandedAnimation = true;
                Petrol.isScrap = false;
                // A negative configured price is treated as free rather than producing a negative
                // cost.
                Petrol.creditsWorth = Mathf.Max(0, Plugin.CanPrice.Value);
                Petrol.canBeGrabbedBeforeGameStart = true;
                Petrol.itemSpawnsOnGround = true;
                Petrol.holdButtonUse = false;
                Petrol.syncUseFunction = false;
                Petrol.syncGrabFunction = false;
                Petrol.syncDiscardFunction = false;
                Petrol.isConductiveMetal = true;
                // Bodenlage
                Petrol.verticalOffset = 0.385f;
                Petrol.restingRotation = Vector3.zero;
                Petrol.toolTips = new string[] { "Tanken : am Tank [E]" };
                Petrol.highestSalePercentage = 80;
                // An empty list means the item has no spawn groups for level generation.
                Petrol.spawnPositionTypes = new List<ItemGroup>();
                Petrol.grabAnim = string.Empty; Petrol.useAnim = string.Empty;
                Petrol.pocketAnim = string.Empty; Petrol.throwAnim = string.Empty;
                Petrol.canBeInspected = false;

                // Reuses an existing PhysicsProp if the prefab has one, otherwise adds it, and
                // links it to the Item created above.
                PhysicsProp p = go.GetComponent<PhysicsProp>() ?? go.AddComponent<PhysicsProp>();
                p.itemProperties = Petrol;
                p.grabbable = true;
                p.grabbableToEnemies = true;
                p.mainObjectRenderer = go.GetComponentInChildren<MeshRenderer>();
                // Scanknoten, damit der Kanister im Scanner erscheint.
                if (go.transform.Find("ScanNode") == null)
                {
                    GameObject sn = new GameObject("ScanNode");
                    sn.transform.SetParent(go.transform, false);
                    int scanLayer = LayerMask.NameToLayer("ScanNode");
                    // If the project has no layer with that name, NameToLayer returns -1 and the
                    // node keeps the default layer.
                    if (scanLayer >= 0) { sn.layer = scanLayer; }
                    BoxCollider bc = sn.AddComponent<BoxCollider>();
                    bc.isTrigger = true;
                    bc.size = Vector3.one * 0.4f;
                    ScanNodeProperties sp = sn.AddComponent<ScanNodeProperties>();
                    sp.headerText = Name;
                    sp.subText = "Benzin fuer den Company Hog";
                    sp.maxRange = 13; sp.minRange = 1; sp.requiresLineOfSight = true;
                    sp.nodeType = 0;
                }

                // Must follow the hash assignment; registering first would fix the prefab under
                // whatever hash it carried before.
                nm.AddNetworkPrefab(go);
                prefabReady = true;
                Plugin.Log.LogInfo("[Benzin] Petroleum Gallone angelegt (Hash " + hash + ")");
            }
            catch (Exception ex) { Plugin.Log.LogError("[Benzin] Gallone anlegen: " + ex); }
        }

        internal static void AddToItemList(StartOfRound sor)
        {
            // Can run more than once across rounds; the Contains check prevents a duplicate entry.
            if (Petrol == null || sor == null || sor.allItemsList == null) { return; }
            List<Item> items = sor.allItemsList.itemsList;
            if (!items.Contains(Petrol)) { items.Add(Petrol); }
            // A grab sound already copied means the template copy below has been done; returning
            // here keeps later calls from stacking the configured offsets again.
            if (Petrol.grabSFX != null) { return; }

            // Toene, Symbol und Haltung von der ersten gefundenen Vorlage uebernehmen
            Item template = null;
            string[] order = { "V-type engine", "Large axle", "Cash register", "Bottles", "Weed killer" };
            // The outer loop runs over the preference list, so the earliest name present in the
            // item list wins regardless of where it sits in that list.
            foreach (string nm in order)
            {
                foreach (Item it in items)
                    if (it != null && it.itemName == nm) { template = it; break; }
                if (template != null) { break; }
            }
            // With none of the template items present the canister keeps its empty sounds, icon
            // and animation, and the next call tries again.
            if (template == null) { return; }
            Petrol.grabSFX = template.grabSFX; Petrol.dropSFX = template.dropSFX;
            Petrol.pocketSFX = template.pocketSFX; Petrol.throwSFX = template.throwSFX;
            Petrol.itemIcon = template.itemIcon; // Inventarsymbol der Vorlage
            Petrol.clinkAudios = template.clinkAudios;
            // Greifanimation der Vorlage, Halten immer beidhaendig
            Petrol.grabAnimationTime = template.grabAnimationTime;
            Petrol.grabAnim = template.grabAnim;
            Petrol.twoHandedAnimation = true;
            // Mittelpunkte beider Modelle fuers Log
            Vector3 templateCenter = LocalCenter(template.spawnPrefab);
            Vector3 canCenter = LocalCenter(Petrol.spawnPrefab);
            // Hold rotation is the template's plus the configured offset, so config values act as
            // adjustments relative to the template.
            Petrol.rotationOffset = template.rotationOffset + Plugin.CanHoldRot.Value;
            Vector3 pos = template.positionOffset;
            // Limits the template's hold offset to a length of 0.5: (0.6, 0, 0.8) has length 1 and
            // becomes (0.3, 0, 0.4) before the configured position offset is added.
            if (pos.magnitude > 0.5f) { pos = pos.normalized * 0.5f; }
            Petrol.positionOffset = pos + Plugin.CanHoldPos.Value;
            Plugin.Log.LogInfo("[Benzin] Haltung: pos " + Petrol.positionOffset + " rot " + Petrol.rotationOffset
                + " (Vorlage-Mitte " + templateCenter + ", Gallone-Mitte " + canCenter + ")");
            Plugin.Log.LogInfo("[Benzin] Vorlage fuer Ton/Icon: " + template.itemName);
        }

        /// <summary>Mittelpunkt der sichtbaren Meshes eines Prefabs in dessen Ursprungs-Koordinaten.</summary>
        private static Vector3 LocalCenter(GameObject go)
        {
            if (go == null) { return Vector3.zero; }
            // Starts with an inverted box so the first corner found sets both limits; any stays
            // false when no qualifying mesh exists.
            bool any = false; Vector3 lo = Vector3.one * 1e9f, hi = -Vector3.one * 1e9f;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes without a renderer are invisible and are skipped so they don't widen the
                // box.
                if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null) { continue; }
                // Die Ziffernanzeige (Anzeige/Segmente) zaehlt nicht mit.
                if (mf.gameObject.name == "Anzeige" || (mf.transform.parent != null && mf.transform.parent.name == "Segmente")) { continue; }
                // Maps mesh-local points into the prefab root's space, folding in every child
                // offset, rotation and scale along the way.
                Matrix4x4 l2l = go.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Bounds b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The low three bits of i pick the sign per axis, covering all eight box
                    // corners; i = 5 gives (+x, -y, +z).
                    Vector3 p = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 v = l2l.MultiplyPoint3x4(p);
                    lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); any = true;
                }
            }
            // Centre of the combined box; zero when no mesh counted.
            return any ? (lo + hi) * 0.5f : Vector3.zero;
        }

        internal static void AddToTerminal(Terminal t)
        {
            // Runs as a prefix to the terminal's Awake so the item and keywords exist before the
            // terminal sets itself up.
            if (Petrol == null || t == null || t.terminalNodes == null) { return; }
            List<Item> items = new List<Item>(t.buyableItemsList ?? new Item[0]);
            // Already added means the keywords are wired too; returning avoids a second set of buy
            // entries pointing at a different index.
            if (items.Contains(Petrol)) { return; }
            items.Add(Petrol);
            t.buyableItemsList = items.ToArray();
            // The order nodes refer to the item by its position in buyableItemsList, which is the
            // last slot because it was just appended.
            int idx = items.Count - 1;
            int price = Mathf.Max(0, Plugin.CanPrice.Value);

            // --- Bestellfluss ---
            // Reihenfolge: buy -> Gegenstand -> CONFIRM/DENY
            List<TerminalKeyword> keys = new List<TerminalKeyword>(t.terminalNodes.allKeywords);
            TerminalKeyword buyVerb = keys.Find(k => k != null && k.word == "buy");
            TerminalKeyword infoVerb = keys.Find(k => k != null && k.word == "info");
            TerminalKeyword confirmWord = keys.Find(k => k != null && k.word == "confirm");
            TerminalKeyword denyWord = keys.Find(k => k != null && k.word == "deny");
            // info is optional (the canister just gets no info page), but buying cannot work
            // without buy, confirm and deny.
            if (buyVerb == null || confirmWord == null || denyWord == null)
            { Plugin.Log.LogWarning("[Benzin] Terminal-Woerter nicht gefunden"); return; }

            // Rueckweg aus einer vorhandenen Bestellung des Spiels (Bestellung abgebrochen.)
            TerminalNode backNode = null;
            try
            {
                // Borrows the second option's target from the first existing buy entry that has
                // more than one option, so cancelling looks like the game's own orders; any
                // failure leaves backNode null.
                foreach (CompatibleNoun cn in buyVerb.compatibleNouns)
                    if (cn != null && cn.result?.terminalOptions != null && cn.result.terminalOptions.Length > 1)
                    { backNode = cn.result.terminalOptions[1].result; break; }
            }
            catch { }
            // Fallback when no existing order offers such an option.
            if (backNode == null) { backNode = HogShop.Node("Bestellung abgebrochen.\n\n"); }

            // Bestellung ausloesen
            TerminalNode orderNode = HogShop.Node("Bestellt: [variableAmount]x Petroleum Gallone. Dein Guthaben: [playerCredits].\n\nDas Lieferschiff bringt die Bestellung zu euch.\n\n");
            orderNode.buyItemIndex = idx; orderNode.itemCost = price;
            // Not a confirmation node: reaching it performs the purchase of variableAmount units
            // at itemCost each.
            orderNode.isConfirmationNode = false; orderNode.playSyncedClip = 0; orderNode.maxCharactersToType = 15;

            // Rueckfrage CONFIRM / DENY
            TerminalNode confirmNode = HogShop.Node("Du bestellst [variableAmount]x Petroleum Gallone.\nGesamtpreis: [totalCost].\n\nBitte CONFIRM oder DENY eingeben.\n\n");
            confirmNode.buyItemIndex = idx; confirmNode.itemCost = price; confirmNode.isConfirmationNode = true;
            // overrideOptions makes only the two options below valid replies, so any other word
            // does not complete the order.
            confirmNode.overrideOptions = true; confirmNode.maxCharactersToType = 35;
            confirmNode.terminalOptions = new CompatibleNoun[] { new CompatibleNoun(confirmWord, orderNode), new CompatibleNoun(denyWord, backNode) };

            // Info-Tafel
            TerminalNode infoText = HogShop.Node("Petroleum Gallone\n\nEin voller Kanister Benzin – reicht, um den Company Hog einmal ganz vollzutanken.\nNeben den Tank stellen, Gallone in der Hand halten und die linke Maustaste druecken.\n\n");

            // Einhaengen unter buy / info + eigene Woerter
            List<CompatibleNoun> buyList = new List<CompatibleNoun>(buyVerb.compatibleNouns ?? new CompatibleNoun[0]);
            List<CompatibleNoun> infoList = infoVerb != null ? new List<CompatibleNoun>(infoVerb.compatibleNouns ?? new CompatibleNoun[0]) : null;
            foreach (string w in new[] { "petroleum", "gallone", "benzin" })
            {
                // A word that already exists in the terminal is skipped entirely and gets neither
                // a buy nor an info entry, so it keeps its previous meaning.
                if (keys.Exists(k => k != null && k.word == w)) { continue; }
                TerminalKeyword kw = ScriptableObject.CreateInstance<TerminalKeyword>();
                // defaultVerb lets typing the word alone act as a buy command.
                kw.name = "Hog_" + w; kw.word = w; kw.isVerb = false; kw.defaultVerb = buyVerb;
                kw.compatibleNouns = new CompatibleNoun[0];
                keys.Add(kw);
                // Buying goes through the confirmation node first; only confirm reaches orderNode.
                buyList.Add(new CompatibleNoun(kw, confirmNode));                 // kaufen
                if (infoList != null) { infoList.Add(new CompatibleNoun(kw, infoText)); } // info
            }
            buyVerb.compatibleNouns = buyList.ToArray();
            if (infoList != null) { infoVerb.compatibleNouns = infoList.ToArray(); }
            // The new keywords only become recognised once written back into the terminal's
            // keyword array.
            t.terminalNodes.allKeywords = keys.ToArray();
            Plugin.Log.LogInfo("[Benzin] Im Terminal-Shop: Petroleum Gallone fuer $" + price + " (Index " + idx + ")");
        }

        /// <summary>Array der Verkaufsraten bleibt mindestens so lang wie die Itemliste.</summary>
        internal static void FixSales(Terminal t)
        {
            // The sale-rate array is indexed by buyable-item position; appending the canister can
            // make the item list longer than this array.
            if (t == null || t.buyableItemsList == null) { return; }
            if (t.itemSalesPercentages == null || t.itemSalesPercentages.Length < t.buyableItemsList.Length)
            {
                int[] rates = new int[t.buyableItemsList.Length];
                // Existing rates are kept and new slots get 100: with 3 rates and 4 items, the
                // fourth item is sold at 100.
                for (int i = 0; i < rates.Length; i++) { rates[i] = t.itemSalesPercentages != null && i < t.itemSalesPercentages.Length ? t.itemSalesPercentages[i] : 100; }
                t.itemSalesPercentages = rates;
            }
        }

        internal static void Use(GrabbableObject can)
        {
            // The canister is used by whoever is holding it; a dropped canister has no holder and
            // does nothing.
            PlayerControllerB holder = can.playerHeldBy;
            Plugin.Log.LogInfo("[Benzin] Gallone benutzt");
            // Only the holding player's own client proceeds; other clients skip, so each use
            // starts refuelling at most once.
            if (holder == null || holder != HogController.LocalPlayer()) { return; } // nur der Halter fuellt
            // Starts at the maximum reach; only a bike strictly closer than 2.7 units replaces it,
            // and each closer bike lowers the limit, leaving the nearest.
            HogBike near = null; float best = 2.7f; // Reichweite zum Tank
            foreach (HogBike b in HogBike.All)
            {
                if (b == null || b.wrecked) { continue; }
                // Measures from the player's camera, or from the player's position if no camera is
                // set, to the bike's filler point.
                float d = Vector3.Distance(holder.gameplayCamera != null ? holder.gameplayCamera.transform.position : holder.transform.position, b.FillerPos);
                if (d < best) { best = d; near = b; }
            }
            // No intact bike within reach: the player gets a hint and no fuel is used.
            if (near == null) { HogController.Tip("Kein Motorrad in der Naehe", "Stell dich neben den Tank des Company Hog."); return; }
            near.StartRefuel(can, holder);
        }
    }

    /// <summary>
    /// Ziffernanzeige auf beiden Seitenwaenden des Kanisters: zeigt den Inhalt in Prozent.
    /// Die Segmente sind einfache Quads; ein- und ausgeschaltet wird nur ueber das Material.
    /// </summary>
    public class PetrolDisplay : MonoBehaviour
    {
        // Ziffernbilder je Stelle (7 Segmente: oben, oben-rechts, unten-rechts, unten,
        // unten-links, oben-links, mitte)
        private static readonly int[] Pat =
        {
            0b0111111, 0b0000110, 0b1011011, 0b1001111, 0b1100110,
            0b1101101, 0b1111101, 0b0000111, 0b1111111, 0b1101111
        };

        /// <summary>
        /// The canister whose fill level this display reads through HogFuelItem.Content.
        /// </summary>
        private GrabbableObject g;
        /// <summary>
        /// Materials are static and shared by every display, so lighting a segment only swaps a
        /// reference and creates no new material.
        /// </summary>
        private static Material onMat;
        private static Material offMat;
        private static Material bgMat;
        /// <summary>
        /// One 21-entry array per side wall: three digits of seven segment renderers each, ordered
        /// digit by digit.
        /// </summary>
        private readonly List<Renderer[]> digits = new List<Renderer[]>();
        /// <summary>
        /// Last percentage drawn; -1 never matches a real value, so the first refresh always draws.
        /// </summary>
        private int shown = -1;

        internal static void Attach(GrabbableObject can)
        {
            // Returns early when the component already exists, so a second Start call cannot build
            // a second set of displays.
            if (can == null || can.GetComponent<PetrolDisplay>() != null) { return; }
            PetrolDisplay pd = can.gameObject.AddComponent<PetrolDisplay>();
            pd.g = can;
            pd.Build();
            // Lage, Groesse und Sichtbarkeit beim Erscheinen ins Log
            MeshRenderer mr = can.GetComponentInChildren<MeshRenderer>();
            Plugin.Log.LogInfo("[Benzin] Gallone im Spiel: pos " + can.transform.position + " Groesse " + can.transform.lossyScale
                + " Renderer " + (mr != null ? mr.enabled + " " + mr.bounds.size + " Ebene " + LayerMask.LayerToName(mr.gameObject.layer) : "fehlt"));
        }

        private static Material Mat(Color c)
        {
            // Without the HDRP unlit shader this returns null, and the segments get no material.
            Shader sh = Shader.Find("HDRP/Unlit");
            if (sh == null) { return null; }
            Material m = new Material(sh); m.SetColor("_UnlitColor", c); return m;
        }

        private void Build()
        {
            if (onMat == null)
            {
                // Components above 1 are HDR values, so lit segments look brighter than plain full
                // green.
                onMat = Mat(new Color(0.35f, 1.60f, 0.45f));   // aufgedreht, kontraststark
                offMat = Mat(new Color(0.03f, 0.09f, 0.04f));  // knapp sichtbar
                bgMat = Mat(new Color(0.012f, 0.016f, 0.012f));
            }
            // Ausmasse des Modells im eigenen Bezug
            Transform model = transform.Find("Model");
            // Size comes from the first mesh found under the Model child; without one no display
            // is built and the digit list stays empty.
            MeshFilter mf = model != null ? model.GetComponentInChildren<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null) { return; }
            Matrix4x4 l2l = transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            Bounds b = mf.sharedMesh.bounds;
            Vector3 lo = Vector3.one * 1e9f, hi = -Vector3.one * 1e9f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 v = l2l.MultiplyPoint3x4(p);
                lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v);
            }
            Vector3 size = hi - lo;
            Vector3 center = (lo + hi) * 0.5f;
            // The narrower horizontal axis is taken as the wall thickness: a box 0.2 wide in x and
            // 0.4 in z gives alongX true, walls facing +x and -x, half 0.1 and digit width 0.4 ×
            // 0.42 = 0.168.
            bool alongX = size.x < size.z;                 // die schmalere Achse trennt die Seitenwaende
            Vector3 normal = alongX ? Vector3.right : Vector3.forward;  // Normale der Seitenwaende
            Vector3 along = alongX ? Vector3.forward : Vector3.right;
            float half = (alongX ? size.x : size.z) * 0.5f;        // Wandabstand
            float width = (alongX ? size.z : size.x) * 0.42f;
            // eine Anzeige je Seitenwand
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                Vector3 side = normal * sgn;
                // Placed at 69 percent of the height, and 0.004 outside the wall surface so the
                // quads don't flicker against the mesh.
                Vector3 pos = new Vector3(center.x, lo.y + size.y * 0.69f, center.z)
                    + side * (half + 0.004f);
                Transform dspRoot = new GameObject("Anzeige").transform;
                dspRoot.SetParent(transform, false);
                dspRoot.localPosition = pos;
                // Unity's built-in quad is visible from its local -Z side, so pointing local
                // forward into the canister makes the digits face outward.
                dspRoot.localRotation = Quaternion.LookRotation(-side, Vector3.up);
                digits.Add(MakeDisplay(dspRoot, width, sgn > 0 ? along : -along));
            }
            // Forced so both walls show the current level immediately, even before any change.
            Refresh(true);
        }

        /// <summary>Ein Rechteck in der Flaeche der Anzeige.</summary>
        private Renderer Quad(Transform parent, Vector2 c, Vector2 sz, Material mat, float z)
        {
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's collider is removed so the display does not change how the canister
            // is grabbed or collides.
            UnityEngine.Object.Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(parent, false);
            o.transform.localPosition = new Vector3(c.x, c.y, z);
            o.transform.localScale = new Vector3(sz.x, sz.y, 1f);
            MeshRenderer mr = o.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Segments cast no shadows onto the canister body.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return mr;
        }

        private Renderer[] MakeDisplay(Transform root, float width, Vector3 alongLocal)
        {
            // Eine Einheit entspricht etwa einer Segmentlaenge; gleichmaessig skaliert.
            float s = width / 5.65f;
            Transform seg = new GameObject("Segmente").transform;
            seg.SetParent(root, false);
            seg.localScale = new Vector3(s, s, 1f);
            // The depth axis is not scaled by s, so the background sits 0.0005 units behind the
            // segments whatever the width.
            Quad(seg, Vector2.zero, new Vector2(6.25f, 2.9f), bgMat, 0.0005f);
            Renderer[] res = new Renderer[21];
            float firstDigitX = -2.325f;
            for (int d = 0; d < 3; d++)
            {
                // Digit centres step by 1.45 units: -2.325, -0.875 and 0.575.
                float digitX = firstDigitX + d * (0.75f + 0.7f);
                // Index order here is the bit order Refresh uses: bit i of a pattern switches the
                // quad at c[i].
                Vector2[] c = {
                    new Vector2(digitX, 1f), new Vector2(digitX + 0.5f, 0.5f), new Vector2(digitX + 0.5f, -0.5f),
                    new Vector2(digitX, -1f), new Vector2(digitX - 0.5f, -0.5f), new Vector2(digitX - 0.5f, 0.5f),
                    new Vector2(digitX, 0f) };
                for (int i = 0; i < 7; i++)
                {
                    bool horiz = i == 0 || i == 3 || i == 6;
                    // Horizontal segments are wide and short, vertical ones narrow and tall; all
                    // start dark.
                    res[d * 7 + i] = Quad(seg, c[i], horiz ? new Vector2(0.8f, 0.2f) : new Vector2(0.2f, 0.8f), offMat, 0f);
                }
            }
            // Places the percent sign at 1.925, one step past the third digit minus 0.1; its parts
            // use the lit material and never change.
            float percentX = firstDigitX + 3f * (0.75f + 0.7f) - 0.1f;  // rechts neben den Stellen: Prozentzeichen
            Quad(seg, new Vector2(percentX - 0.32f, 0.62f), new Vector2(0.28f, 0.28f), onMat, 0f);
            Quad(seg, new Vector2(percentX + 0.32f, -0.62f), new Vector2(0.28f, 0.28f), onMat, 0f);
            Renderer slash = Quad(seg, new Vector2(percentX, 0f), new Vector2(0.2f, 2.1f), onMat, 0f);
            slash.transform.localRotation = Quaternion.Euler(0f, 0f, -28f);
            // Only the 21 digit segments are returned; background and percent sign are never
            // touched again.
            return res;
        }

        private void Refresh(bool force)
        {
            // Converts the fraction to a whole percentage clamped to 0..100: 0.456 becomes 46.
            int v = Mathf.Clamp(Mathf.RoundToInt(HogFuelItem.Content(g) * 100f), 0, 100);
            // Unforced calls do nothing while the percentage is unchanged, which keeps the
            // per-frame call cheap.
            if (!force && v == shown) { return; }
            shown = v;
            // Right-aligned to three characters: 46 becomes " 46", and a blank position uses
            // pattern 0 so all its segments go dark.
            string s = v.ToString().PadLeft(3);
            foreach (Renderer[] wall in digits)
                for (int d = 0; d < 3; d++)
                {
                    // A character c indexes the pattern table by its numeric value, c - '0'.
                    int p = s[d] == ' ' ? 0 : Pat[s[d] - '0'];
                    for (int i = 0; i < 7; i++)
                    {
                        Renderer r = wall[d * 7 + i];
                        if (r == null) { continue; }
                        Material want = (p & (1 << i)) != 0 ? onMat : offMat;
                        // Assigns only on change to avoid touching renderers whose state is
                        // already correct.
                        if (r.sharedMaterial != want) { r.sharedMaterial = want; }
                    }
                }
        }

        /// <summary>
        /// Polls every frame, so level changes from either local use or the network show up without
        /// any notification.
        /// </summary>
        private void Update()
        {
            // aktualisiert die Anzeige nur, wenn sich der Inhalt aendert
            if (g != null) { Refresh(false); }
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "Start")]
    internal static class HogPetrolDisplayPatch
    {
        /// <summary>
        /// Runs after every grabbable object's Start and attaches a display only to canisters; any
        /// error is logged so other items still start normally.
        /// </summary>
        static void Postfix(GrabbableObject __instance)
        {
            try { if (HogFuelItem.IsPetrol(__instance)) { PetrolDisplay.Attach(__instance); } }
            catch (Exception ex) { Plugin.Log.LogWarning("[Benzin] Anzeige: " + ex.Message); }
        }
    }

    /// <summary>Kanister beim Start im Netzwerk anmelden.</summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    internal static class HogFuelNetPatch
    {
        /// <summary>
        /// Runs when the game's network manager starts; CreatePrefab itself returns early on later
        /// calls.
        /// </summary>
        static void Postfix() { HogFuelItem.CreatePrefab(); }
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    internal static class HogFuelItemListPatch
    {
        /// <summary>
        /// Each round-start object re-adds the item if missing; errors are logged without stopping
        /// StartOfRound's Awake.
        /// </summary>
        static void Postfix(StartOfRound __instance)
        {
            try { HogFuelItem.AddToItemList(__instance); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Benzin] Itemliste: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Terminal), "Awake")]
    internal static class HogFuelTerminalPatch
    {
        /// <summary>
        /// Prefix, so the shop entry and keywords exist before the terminal's own Awake runs.
        /// </summary>
        static void Prefix(Terminal __instance)
        {
            try { HogFuelItem.AddToTerminal(__instance); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Benzin] Terminal: " + ex); }
        }
    }

    // Verkaufsraten vor Nutzung an die Itemzahl anpassen
    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    internal static class HogFuelSalesTextPatch
    {
        /// <summary>
        /// Both terminal paths that handle purchases read the sale rates; each pads the array first
        /// so the canister's index is in range.
        /// </summary>
        static void Prefix(Terminal __instance) { HogFuelItem.FixSales(__instance); }
    }
    [HarmonyPatch(typeof(Terminal), "LoadNewNodeIfAffordable")]
    internal static class HogFuelSalesBuyPatch
    {
        static void Prefix(Terminal __instance) { HogFuelItem.FixSales(__instance); } // beide Wege
    }

    [HarmonyPatch(typeof(GrabbableObject), "ItemActivate")]
    internal static class HogFuelUsePatch
    {
        /// <summary>
        /// For canisters the original ItemActivate is skipped by returning false; the use runs only
        /// on button press, not release.
        /// </summary>
        static bool Prefix(GrabbableObject __instance, bool buttonDown)
        {
            if (!HogFuelItem.IsPetrol(__instance)) { return true; }
            if (buttonDown) { HogFuelItem.Use(__instance); }
            return false;
        }
    }
}
