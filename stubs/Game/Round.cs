// Stand-in for the game's round and world types (StartOfRound, RoundManager, HUDManager, dropship, desk, mines, enemies, vehicles): fields the add-on uses, plain behaviour.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution }

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
}

public class SelectableLevel : ScriptableObject
{
    public string sceneName = "";
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public AllItemsList allItemsList;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public Transform elevatorTransform;
    public int collidersAndRoomMaskAndDefault = ~0;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed;
    public AudioSource magnetAudio;
    public AudioClip magnetOnAudio;
    public AudioClip magnetOffAudio;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        if (allItemsList == null) allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public Transform spawnedScrapContainer;

    private void Awake() { Instance = this; }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        foreach (EnemyAI e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            if (Vector3.Distance(e.transform.position, noisePosition) <= noiseRange)
                e.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }

    /// <summary>
    /// This has no ClientRpc attribute, so a call runs only on the calling instance, unlike a
    /// Netcode for GameObjects client RPC, which the server sends to run on each client.
    /// </summary>
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            if (spawnedScrap[i].TryGet(out NetworkObject no) && no.GetComponent<GrabbableObject>() is GrabbableObject g)
                g.SetScrapValue(allScrapValue[i]);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public CanvasGroup holdInteractionCanvasGroup;
    public Image holdInteractionFillAmount;

    private void Awake() { Instance = this; }

    /// <summary>
    /// This only writes the header and body to the console and ignores the warning, save and key
    /// arguments, unlike the game's HUD, which shows the tip on screen.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Console.WriteLine("Tip: " + headerText + " - " + bodyText);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class EnemyAI : NetworkBehaviour
{
    public Vector3 lastNoisePosition;
    public float lastNoiseLoudness;

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        lastNoisePosition = noisePosition;
        lastNoiseLoudness = noiseLoudness;
    }
}

public class Landmine : NetworkBehaviour
{
    public AudioClip mineDetonate;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        foreach (PlayerControllerB p in UnityEngine.Object.FindObjectsOfType<PlayerControllerB>())
        {
            if (p.isPlayerDead) continue;
            float d = Vector3.Distance(p.transform.position, explosionPosition);
            Vector3 push = (p.transform.position - explosionPosition).normalized * physicsForce;
            if (d < killRange) p.KillPlayer(push, true, CauseOfDeath.Blast);
            else if (d < damageRange) p.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast, 0, false, push);
        }
    }
}

public class ItemDropship : NetworkBehaviour
{
    public Animator shipAnimator;
    public Transform deliverVehiclePoint;
    public Transform[] itemSpawnPositions = new Transform[0];
    public LineRenderer[] ropes = new LineRenderer[0];
    private float shipTimer;
    // The game's plain delivery: some seconds after landing, the server drops the terminal's orders as spawned items.
    private void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (!IsServer || round == null || terminal == null || !round.shipHasLanded || round.inShipPhase || terminal.orderedItemsFromTerminal.Count == 0) { shipTimer = 0f; return; }
        shipTimer += Time.deltaTime;
        if (shipTimer < 10f) return;
        shipTimer = 0f;
        for (int i = 0; i < terminal.orderedItemsFromTerminal.Count; i++)
        {
            Transform at = itemSpawnPositions.Length > 0 ? itemSpawnPositions[i % itemSpawnPositions.Length] : transform;
            GameObject go = UnityEngine.Object.Instantiate(terminal.buyableItemsList[terminal.orderedItemsFromTerminal[i]].spawnPrefab, at.position + Vector3.up * 0.5f, Quaternion.identity);
            go.GetComponent<NetworkObject>()?.Spawn();
            go.GetComponent<GrabbableObject>()?.FallToGround();
        }
        terminal.orderedItemsFromTerminal.Clear();
        terminal.numberOfItemsInDropship = 0;
    }
}

public class DepositItemsDesk : NetworkBehaviour
{
}

public class BuyableVehicle
{
    public GameObject vehiclePrefab;
}

public class VehicleController : NetworkBehaviour
{
    public ParticleSystem carExhaustParticle;
    public AudioSource skiddingAudio;
    public AudioClip[] maxCollisions = new AudioClip[0];
    public AudioSource collisionAudio1;
    public InteractTrigger driverSeatTrigger;
}
