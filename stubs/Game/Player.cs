// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB): the fields the add-on touches, plain health, jump, slot and item handling.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public TextMeshProUGUI cursorTip;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Transform lowerSpine;
        public Transform localVisor;
        public Transform localVisorTargetPoint;
        public bool localArmsMatchCamera;
        public ChainIKConstraint leftArmRig;
        public ChainIKConstraint rightArmRig;
        public ChainIKConstraint leftArmRigSecondaryLocal;
        public ChainIKConstraint rightArmRigSecondaryLocal;
        public ChainIKConstraint rightArmNormalRig;
        public ChainIKConstraint rightArmProceduralRig;
        public bool disableMoveInput;
        public bool inVehicleAnimation;
        public bool inSpecialInteractAnimation;
        public bool clampLooking;
        public float minVerticalClamp;
        public float maxVerticalClamp;
        public float horizontalClamp;
        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage;
        public Vector3 externalForces;
        public bool isJumping;
        public float jumpForce = 13f;
        private float jumpStartY;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isGrabbingObjectAnimation;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0) KillPlayer(force, true, causeOfDeath);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            // Only the held item is dropped in this stub, while the game drops every item in the
            // player's slots and can spawn a body.
            if (currentlyHeldObjectServer != null) DiscardHeldObject();
            health = 0;
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            externalForces = Vector3.zero;
        }

        public void UpdateSpecialAnimationValue(bool specialAnimation, short yVal = 0, float timed = 0f, bool climbingLadder = false)
        {
            inSpecialInteractAnimation = specialAnimation;
        }

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject g = currentlyHeldObjectServer;
            if (g == null) return;
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == g) ItemSlots[i] = null;
            currentlyHeldObjectServer = null;
            g.parentObject = null;
            g.transform.SetParent(parentObjectTo != null ? parentObjectTo.transform : null, true);
            g.DiscardItem();
            if (placeObject) g.transform.position = placePosition;
            else g.FallToGround(false, false, transform.position);
        }

        public void DespawnHeldObject()
        {
            GrabbableObject g = currentlyHeldObjectServer;
            if (g == null) return;
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == g) ItemSlots[i] = null;
            currentlyHeldObjectServer = null;
            Object.Destroy(g.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed(InputAction.CallbackContext context)
        {
            if (isPlayerDead || isJumping || disableMoveInput || inTerminalMenu || isTypingChat) return;
            isJumping = true;
            jumpStartY = transform.position.y;
            fallValue = jumpForce;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            if (isPlayerDead || ItemSlots.Length == 0) return;
            // The slot always moves forward by one, while the game reads the scroll direction from
            // the context and can step backwards.
            currentItemSlot = (currentItemSlot + 1) % ItemSlots.Length;
            currentlyHeldObjectServer = ItemSlots[currentItemSlot];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (!isJumping) return;
            // The jump is a simple arc on the transform with a fixed gravity of 26, in place of
            // the game's character-controller movement.
            fallValue -= 26f * Time.deltaTime;
            Vector3 pos = transform.position;
            pos.y += fallValue * Time.deltaTime;
            if (pos.y <= jumpStartY) { pos.y = jumpStartY; isJumping = false; fallValue = 0f; }
            transform.position = pos;
        }
    }
}
