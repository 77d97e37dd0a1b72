// Stand-in for the game's item and terminal types (GrabbableObject, Item, InteractTrigger, Terminal and its nodes/keywords): fields the add-on uses, plain behaviour.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class ItemGroup : ScriptableObject
{
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public GameObject spawnPrefab;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool isScrap;
    public int creditsWorth;
    public int minValue;
    public int maxValue;
    public bool canBeGrabbedBeforeGameStart;
    public bool itemSpawnsOnGround;
    public bool holdButtonUse;
    public bool syncUseFunction;
    public bool syncGrabFunction;
    public bool syncDiscardFunction;
    public bool isConductiveMetal;
    public float verticalOffset;
    public Vector3 restingRotation;
    public Vector3 rotationOffset;
    public Vector3 positionOffset;
    public string[] toolTips = new string[0];
    public int highestSalePercentage;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public string grabAnim, useAnim, pocketAnim, throwAnim;
    public float grabAnimationTime;
    public bool canBeInspected;
    public AudioClip grabSFX, dropSFX, pocketSFX, throwSFX;
    public AudioClip[] clinkAudios = new AudioClip[0];
    public Sprite itemIcon;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public MeshRenderer mainObjectRenderer;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public Transform parentObject;
    public int scrapValue;
    public float fallTime = 1f;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        startFallingPosition = targetFloorPosition = transform.localPosition;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    /// <summary>
    /// This sets only the number; the game's version also writes the value into the item's scan
    /// node, so the scanner shows it.
    /// </summary>
    public void SetScrapValue(int setValueTo) { scrapValue = setValueTo; }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = enable;
    }

    public void DiscardItem()
    {
        playerHeldBy = null;
        isHeld = isPocketed = false;
    }

    public void FallToGround(bool randomizePosition = false, bool hasHitGround = false, Vector3 fallPosition = default)
    {
        // The item is placed on the ground at once and marked as landed, whereas the game only
        // sets the target here and lets the item fall over later frames.
        fallTime = 0f;
        startFallingPosition = transform.localPosition;
        Vector3 pos = fallPosition == default ? transform.position : fallPosition;
        // The game's ray leaves the items' own layer out, so an item does not land on itself.
        foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up * 0.5f, Vector3.down, 80f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            pos = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
            break;
        }
        transform.position = pos;
        targetFloorPosition = transform.localPosition;
        fallTime = 1f;
        this.hasHitGround = reachedFloorTarget = true;
    }
}

public class PhysicsProp : GrabbableObject
{
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "", subText = "";
    public int maxRange, minRange, nodeType;
    public bool requiresLineOfSight;
}

[System.Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

[System.Serializable]
public class InteractEventFloat : UnityEvent<float>
{
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "";
    public string disabledHoverTip = "";
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public bool specialCharacterAnimation, lockPlayerPosition, setVehicleAnimation, isLadder, triggerOnce, hidePlayerItem, stopAnimationManually;
    public string animationString = "";
    public bool clampLooking;
    public float minVerticalClamp, maxVerticalClamp, horizontalClamp;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public Transform playerPositionNode;
    public Transform overridePlayerParent;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();
    private float cooldownUntil = -1f;

    // What the game does when the player finishes the interaction (after holding timeToHold if holdInteraction).
    public void Interact(Transform playerTransform)
    {
        PlayerControllerB p = playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null;
        // The trigger's animation, position lock and player-position node are ignored here; the
        // game uses them to move and animate the player during the interaction.
        if (!interactable || p == null || (interactCooldown && Time.time < cooldownUntil)) return;
        if (interactCooldown) cooldownUntil = Time.time + cooldownTime;
        onInteractEarly.Invoke(p);
        onInteract.Invoke(p);
        if (triggerOnce) interactable = false;
    }
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun() { }
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public int buyItemIndex = -1;
    public int buyRerouteToMoon = -1;
    public int buyVehicleIndex = -1;
    public int shipUnlockableID = -1;
    public int displayPlanetInfo = -1;
    public int itemCost;
    public bool isConfirmationNode;
    public int playSyncedClip = -1;
    public bool overrideOptions;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public TerminalKeyword defaultVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    public int textAdded;
    public int groupCredits;
    public int numberOfItemsInDropship;
    public List<int> orderedItemsFromTerminal = new List<int>();
    public Item[] buyableItemsList = new Item[0];
    public int[] itemSalesPercentages = new int[0];
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    public TerminalNodesList terminalNodes;
    public AudioClip[] syncedAudios = new AudioClip[0];
    public TerminalNode currentNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    // What the game does when the player presses Enter: parse the typed words and show the resulting node.
    public void OnSubmit()
    {
        TerminalNode node = ParsePlayerSentence();
        textAdded = 0;
        if (node != null) LoadNewNode(node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string all = screenText != null ? screenText.text : "";
        string typed = all.Substring(all.Length - Mathf.Clamp(textAdded, 0, all.Length));
        // Words must match a keyword exactly, and every non-letter, digits included, is stripped,
        // whereas the game also accepts shortened words and reads a quantity such as buy 3.
        string[] words = Regex.Replace(typed.ToLowerInvariant(), "[^a-z ]", "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        if (currentNode != null && currentNode.overrideOptions)
        {
            foreach (CompatibleNoun o in currentNode.terminalOptions)
                if (o?.noun != null && o.noun.word == words[0]) return o.result;
            return null;
        }
        TerminalKeyword kw = Keyword(words[0]);
        if (kw == null) return null;
        if (kw.isVerb && words.Length > 1) return Noun(kw, Keyword(words[1])) ?? kw.specialKeywordResult;
        if (!kw.isVerb && kw.defaultVerb != null) return Noun(kw.defaultVerb, kw) ?? kw.specialKeywordResult;
        return kw.specialKeywordResult;
    }

    private TerminalKeyword Keyword(string w)
    {
        if (terminalNodes == null) return null;
        foreach (TerminalKeyword k in terminalNodes.allKeywords) if (k != null && k.word == w) return k;
        return null;
    }

    private static TerminalNode Noun(TerminalKeyword verb, TerminalKeyword noun)
    {
        if (noun == null || verb.compatibleNouns == null) return null;
        foreach (CompatibleNoun c in verb.compatibleNouns) if (c != null && c.noun == noun) return c.result;
        return null;
    }

    public void LoadNewNode(TerminalNode node)
    {
        if (node.buyItemIndex >= 0 && !node.isConfirmationNode) { LoadNewNodeIfAffordable(node); return; }
        Show(node);
    }

    private void Show(TerminalNode node)
    {
        currentNode = node;
        string text = TextPostProcess(node.displayText, node);
        if (screenText != null) screenText.text = node.clearPreviousText ? text : screenText.text + "\n" + text;
    }

    private int Cost(TerminalNode node)
    {
        int i = node.buyItemIndex;
        int sale = i >= 0 && i < itemSalesPercentages.Length ? itemSalesPercentages[i] : 100;
        return node.itemCost * sale / 100;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        int cost = Cost(node);
        // Only credits and the item index are checked; the game also caps the dropship at 12 items
        // and handles vehicle orders through buyVehicleIndex, which this stub never reads.
        if (groupCredits < cost || node.buyItemIndex >= buyableItemsList.Length)
        {
            TerminalNode no = ScriptableObject.CreateInstance<TerminalNode>();
            no.displayText = "You could not afford these items!\n\n";
            no.clearPreviousText = true;
            Show(no);
            return;
        }
        groupCredits -= cost;
        orderedItemsFromTerminal.Add(node.buyItemIndex);
        numberOfItemsInDropship++;
        Show(node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        // Only these three placeholders are filled, and the amount is always 1, whereas the game
        // replaces many more tags in node text.
        return modifiedDisplayText.Replace("[playerCredits]", "$" + groupCredits)
            .Replace("[variableAmount]", "1").Replace("[totalCost]", "$" + Cost(node));
    }

    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip)
    {
        // The values are applied locally at once; in the game this is a network call to the
        // server, which then updates every client.
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    public void PlayTerminalAudioServerRpc(int clipIndex) { }
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
}

public class ShotgunItem : GrabbableObject
{
    public AudioClip[] gunShootSFX;
    public Transform shotgunRayPoint;
}
