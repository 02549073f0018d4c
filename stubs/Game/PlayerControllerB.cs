// Stand-in for the game's own classes: the player controller (GameNetcodeStuff.PlayerControllerB).
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Transform localVisor;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Animator playerBodyAnimator;
        public AudioSource movementAudio;
        public AudioSource statusEffectAudio;
        public Light nightVisionRadar;
        // The beam-out effect played on teleport; the engine stand-in has no particle systems, so it is the effect's sound source.
        public AudioSource beamOutParticle;
        public StartOfRound playersManager;

        public ulong playerClientId;
        public ulong actualClientId;
        public int currentSuitID;
        public int health = 100;

        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialInteractAnimation;
        public bool isClimbingLadder;
        public bool isGrabbingObjectAnimation;
        public bool disableLookInput;
        public bool disableMoveInput;
        public bool clampLooking;
        public bool enteringSpecialAnimation;
        public bool inVehicleAnimation;
        public bool isInsideFactory;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool parentedToElevatorLastFrame;
        public bool takingFallDamage;
        public bool isPlayerSliding;
        public float playerSlidingTimer;

        public float fallValue;
        public float fallValueUncapped;
        public float averageVelocity;
        public float minVerticalClamp;
        public float maxVerticalClamp;
        public float horizontalClamp;

        public Vector3 serverPlayerPosition;
        public Vector3 velocityLastFrame;
        public Vector3 externalForces;

        public GrabbableObject currentlyHeldObjectServer;
        public InteractTrigger currentTriggerInAnimationWith;

        Vector3 lastPosition;

        void Awake()
        {
            if (playersManager == null) playersManager = StartOfRound.Instance;
            lastPosition = serverPlayerPosition = transform.position;
        }

        // Tracks the player's motion; the local player presses E on the interact trigger he looks at.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            float dt = Time.deltaTime;
            if (dt > 0f)
            {
                velocityLastFrame = (transform.position - lastPosition) / dt;
                averageVelocity = velocityLastFrame.magnitude;
            }
            lastPosition = transform.position;
            if (playersManager == null) playersManager = StartOfRound.Instance;
            if (isPlayerDead || GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController != this) return;
            serverPlayerPosition = transform.position;
            // Only the E key is polled here, while the game reads its rebindable Interact input
            // action.
            if (Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame && !isTypingChat && !inTerminalMenu && !inSpecialInteractAnimation)
            {
                InteractTrigger trigger = LookedAtTrigger();
                if (trigger != null) trigger.Interact(transform);
            }
        }

        // The nearest interact trigger within 3 units along the camera's view.
        InteractTrigger LookedAtTrigger()
        {
            Transform eye = gameplayCamera != null ? gameplayCamera.transform : transform;
            RaycastHit[] hits = Physics.RaycastAll(new Ray(eye.position, eye.forward), 3f, -1, QueryTriggerInteraction.Collide);
            InteractTrigger best = null;
            float bestDistance = float.MaxValue;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.distance >= bestDistance || hit.collider.transform.IsChildOf(transform)) continue;
                InteractTrigger t = hit.collider.GetComponentInParent<InteractTrigger>();
                if (t == null) continue;
                best = t;
                bestDistance = hit.distance;
            }
            return best;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            if (!allowInteractTrigger && currentTriggerInAnimationWith != null) currentTriggerInAnimationWith.CancelAnimationExternally();
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            serverPlayerPosition = pos;
            lastPosition = pos;
            fallValue = fallValueUncapped = 0f;
            if (enableController && thisController != null) thisController.enabled = true;
        }

        // Host-program entry: pick an item up into the player's hands.
        public bool GrabObject(GrabbableObject item)
        {
            if (item == null || isPlayerDead || currentlyHeldObjectServer != null || !item.grabbable || item.isHeld || item.deactivated) return false;
            currentlyHeldObjectServer = item;
            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = this;
            item.transform.SetParent(transform, true);
            item.transform.localPosition = new Vector3(0.3f, 1.2f, 0.5f);
            return true;
        }

        // Puts the held item down: at placePosition (in parentObjectTo's space) when placing it,
        // else at the player's feet, under the ship when the player is in it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            StartOfRound round = StartOfRound.Instance;
            Transform parent;
            Vector3 localPosition;
            if (placeObject && parentObjectTo != null)
            {
                parent = parentObjectTo.transform;
                localPosition = placePosition;
                item.transform.SetParent(parent, true);
                if (matchRotationOfParent) item.transform.localRotation = Quaternion.identity;
            }
            else
            {
                parent = round == null ? null : (isInElevator ? round.elevatorTransform : round.propsContainer);
                Vector3 world = placeObject ? placePosition : transform.position + transform.forward * 0.5f;
                item.transform.SetParent(parent, true);
                localPosition = parent != null ? parent.InverseTransformPoint(world) : world;
            }
            item.transform.localPosition = localPosition;
            // The item is set straight at its resting spot with no fall. In the game a dropped
            // item falls to the floor found below its drop point.
            item.startFallingPosition = item.targetFloorPosition = localPosition;
            item.fallTime = 1f;
            item.isInShipRoom = isInHangarShipRoom;
            item.isInElevator = isInElevator;
            item.isHeld = false;
            item.isPocketed = false;
            item.playerHeldBy = null;
            currentlyHeldObjectServer = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true)
        {
            // hasDamageSFX and callRPC are ignored, so no hurt sound plays and nothing is sent to
            // other clients, which the game does when they are true.
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(Vector3.zero);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true)
        {
            // bodyVelocity and spawnBody are ignored, so no dead body is spawned, unlike the game
            // when spawnBody is true.
            if (isPlayerDead || !isPlayerControlled) return;
            DiscardHeldObject();
            health = 0;
            isPlayerDead = true;
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
            {
                bool anyAlive = false;
                foreach (PlayerControllerB p in round.allPlayerScripts)
                    if (p != null && p.isPlayerControlled && !p.isPlayerDead) anyAlive = true;
                round.allPlayersDead = !anyAlive;
            }
            if (currentTriggerInAnimationWith != null) currentTriggerInAnimationWith.CancelAnimationExternally();
        }

        public void UpdateSpecialAnimationValue(bool specialAnimation, short yVal = 0, float timed = 0f, bool climbingLadder = false)
        {
            inSpecialInteractAnimation = specialAnimation;
            isClimbingLadder = climbingLadder;
            if (specialAnimation) transform.rotation = Quaternion.Euler(0f, yVal, 0f);
            else currentTriggerInAnimationWith = null;
        }
    }
}
