/*
 * Runs the mod's per-frame logic. Update first pumps the network tick. Then, on one of two
 * configured hotkeys, it replaces this client's previous bike or scout with a fresh one ahead of
 * the player. LateUpdate builds or tears down the shop stand, depending on whether the round is at
 * the company building outside ship phase. It also counts down pending shop deliveries before
 * handing a drop ship to HogDelivery. SpawnBike is static and takes a netId, so other code can
 * spawn copies of bikes received from other players.
 */
using UnityEngine;
namespace ZaldaFen.CompanyHog
{
    public class HogController : MonoBehaviour
    {
        /// <summary>
        /// current and currentScout hold only this client's latest spawn of each kind, so a new
        /// press replaces the old one rather than adding another. standCheck throttles the desk
        /// search in TickStand.
        /// </summary>
        HogBike current, currentScout; GameObject stand; float standCheck;
        void Update()
        {
            // Network errors are logged and swallowed, so a failing tick never stops hotkey
            // handling this frame.
            try { HogNet.Tick(); } catch (System.Exception ex) { Plugin.Log.LogWarning("[Netz] " + ex.Message); }
            var kb = UnityEngine.InputSystem.Keyboard.current;
            var player = LocalPlayer();
            if (kb == null || player == null || Blocked(player)) return;
            if (Plugin.ScoutSpawnKey.Value != UnityEngine.InputSystem.Key.None && kb[Plugin.ScoutSpawnKey.Value].wasPressedThisFrame && Plugin.ScoutPrefab != null)
            {
                // The rider is dismounted before Destroy, and peers get a message carrying the old
                // bike's netId.
                if (currentScout != null) { currentScout.ForceDismount(); HogNet.SendSimple(HogNet.MDestroy, currentScout.netId); Destroy(currentScout.gameObject); }
                // Projecting onto the ground plane keeps the spawn level when the player looks up
                // or down. The bike appears 3 units ahead and 0.3 up, facing the same way.
                var fwd = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
                currentScout = SpawnBike(player.transform.position + fwd * 3f + Vector3.up * 0.3f, Quaternion.LookRotation(fwd, Vector3.up), scout: true);
            }
            if (Plugin.SpawnKey.Value != UnityEngine.InputSystem.Key.None && kb[Plugin.SpawnKey.Value].wasPressedThisFrame && Plugin.BikePrefab != null)
            {
                if (current != null) { current.ForceDismount(); HogNet.SendSimple(HogNet.MDestroy, current.netId); Destroy(current.gameObject); }
                var fwd = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
                current = SpawnBike(player.transform.position + fwd * 3f + Vector3.up * 0.3f, Quaternion.LookRotation(fwd, Vector3.up));
            }
        }
        void TickStand()
        {
            var r = StartOfRound.Instance;
            bool playing = r != null && r.currentLevel != null && r.currentLevel.sceneName == "CompanyBuilding" && !r.inShipPhase && Plugin.StandPrefab != null;
            // Outside a company-building round, or without a stand prefab, the stand is destroyed
            // and the container it hid is shown again.
            if (!playing) { if (stand != null) Destroy(stand); stand = null; HogStand.RestoreHidden(); return; }
            if (stand != null) return;
            // Searches for the desk at most every 0.25 s until the stand exists. A failed build
            // waits 5 s before retrying.
            standCheck -= Time.deltaTime; if (standCheck > 0f) return; standCheck = 0.25f;
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            if (desk == null) return;
            try { stand = HogStand.Place(desk); Plugin.Log.LogInfo("[Shop] aufgebaut (Schiff gelandet: " + r.shipHasLanded + ")"); }
            catch (System.Exception ex) { Plugin.Log.LogError("[Shop] Aufbau fehlgeschlagen: " + ex); standCheck = 5f; }
        }
        void LateUpdate()
        {
            HogMagnet.Ensure();
            TickStand();
            var round = StartOfRound.Instance;
            if (HogShop.PendingDeliveries > 0 && !HogDelivery.Busy && round != null && Plugin.BikePrefab != null)
            {
                bool ok = round.shipHasLanded && !round.shipIsLeaving && !round.inShipPhase;
                // Any state other than landed and not leaving resets the countdown, so the next
                // landing starts it again with a new tip.
                if (!ok) { deliveryWait = -1f; }
                else
                {
                    var ship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
                    if (ship == null) { return; }
                    // The first qualifying frame starts a 20 s countdown, or 1 s in test mode, and
                    // shows the tip once.
                    if (deliveryWait < 0f) { deliveryWait = HogShop.FreeForTesting ? 1f : 20f; Tip("Lieferung", HogShop.FreeForTesting ? "TEST: Das Lieferschiff kommt sofort zum Liefer-Landeplatz." : "Das Lieferschiff mit deinem Motorrad kommt in ca. 20 Sekunden zum Liefer-Landeplatz."); }
                    deliveryWait -= Time.deltaTime;
                    // Consumes one pending delivery per countdown. Further ones wait until
                    // HogDelivery.Busy clears.
                    if (deliveryWait <= 0f) { deliveryWait = -1f; HogShop.PendingDeliveries--; HogDelivery.Begin(ship); }
                }
            }
            else deliveryWait = -1f;
        }
        float deliveryWait = -1f;
        internal static HogBike SpawnBike(Vector3 pos, Quaternion rot, bool scout = false, int netId = 0)
        {
            // Falls back to the regular bike when no scout prefab is loaded.
            if (scout && Plugin.ScoutPrefab == null) scout = false;
            var go = Instantiate(scout ? Plugin.ScoutPrefab : Plugin.BikePrefab, pos, rot);
            go.name = scout ? "CompanyScout" : "CompanyHog";
            // The configured scale is floored at 0.2.
            go.transform.localScale = Vector3.one * Mathf.Max(0.2f, Plugin.BikeScale.Value);
            // Set before AddComponent, whose Awake runs inside that call, so the value is already
            // in place then.
            HogBike.NextIsScout = scout;
            var hog = go.AddComponent<HogBike>();
            // A nonzero netId means a copy of another player's bike. It is registered as remote
            // and returned without rebroadcasting or a tip. Offline local spawns get no net id.
            if (netId != 0) { hog.SetNet(netId, true); Plugin.Log.LogInfo("[Netz] Motorrad von Mitspieler: " + go.name + " #" + netId); return hog; }
            else if (HogNet.Online) { hog.SetNet(HogNet.NewId(), false); HogNet.SendSpawn(hog); }
            if (scout)
            {
                Tip("Company Scout", "Oldtimer mit Anhaenger  |  E am Sitz: aufsteigen  |  " + Plugin.KickKey.Value + ": Kickstart  |  Items mit G in den Anhaenger");
                return hog;
            }
            Tip("Company Hog", "Auf den Sitz schauen + E halten: aufsteigen  |  " + Plugin.KickKey.Value + ": Kickstart  |  nach links schauen + E halten: absteigen");
            return hog;
        }
        internal static GameNetcodeStuff.PlayerControllerB LocalPlayer()
        {
            return StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        }
        /// <summary>
        /// Spawning is refused while the player is dead, typing, in the terminal or in the quick
        /// menu.
        /// </summary>
        internal static bool Blocked(GameNetcodeStuff.PlayerControllerB p)
        {
            return p.isPlayerDead || p.isTypingChat || p.inTerminalMenu ||
                   (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen);
        }
        internal static void Tip(string head, string body)
        {
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip(head, body, false, false, "LC_Tip1");
        }
    }
}
