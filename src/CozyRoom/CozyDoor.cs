/*
 * Drives a hinged door that swings open or shut with a 3D sound, and sends player presses through
 * CozyMultiplayer instead of moving the door directly. Awake sets up the audio source and loads
 * both clips. RegisterTrigger points the interact trigger at OnInteractDoor. Network updates
 * arrive through ApplyNetworkDoorState or ToggleFromHost, and both start the same ToggleDoor
 * coroutine. The moving flag stops a second animation from starting while one is still running.
 */
using System.Collections;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CozyRoom
{
    // ====== Door (hinge animation + SFX) ======
    public class CozyDoor : MonoBehaviour
    {
        public string doorName = "방문";
        public Transform hinge;
        public Transform doorLeaf;
        public float openAngle = 88f;
        public float animSeconds = 0.5f;
        public bool isOpen;
        /// <summary>
        /// Stays true for the whole ToggleDoor run, so both entry points ignore calls made
        /// mid-swing.
        /// </summary>
        bool moving;
        AudioSource audioSource;
        AudioClip openClip, closeClip;
        InteractTrigger trigger;
        Collider leafCollider;
        internal bool IsMovingNetwork => moving;

        void Awake()
        {
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 1.0f;
            audioSource.maxDistance = 16f;
            audioSource.minDistance = 1f;
            audioSource.volume = 0.95f;
            openClip = RuntimeAudio.LoadWavFromModFolder(Path.Combine("Sounds", "door_open.wav"));
            closeClip = RuntimeAudio.LoadWavFromModFolder(Path.Combine("Sounds", "door_close.wav"));

            if (doorLeaf != null)
            {
                // Can stay null if doorLeaf is assigned after Awake, so ToggleDoor looks it up
                // again.
                leafCollider = doorLeaf.GetComponent<Collider>();
            }
        }

        public void RegisterTrigger(InteractTrigger t)
        {
            trigger = t;
            if (trigger != null)
            {
                trigger.hoverTip = "[E] 문 열기";
                trigger.interactable = true;
                trigger.holdInteraction = false;
                trigger.oneHandedItemAllowed = true;
                trigger.twoHandedItemAllowed = true;
                if (trigger.onInteract == null) trigger.onInteract = new InteractEvent();
                // Clearing old listeners means calling RegisterTrigger twice still sends one
                // request per press.
                trigger.onInteract.RemoveAllListeners();
                trigger.onInteract.AddListener(OnInteractDoor);
            }
        }

        public void OnInteractDoor(PlayerControllerB player)
        {
            // Nothing moves here. The door animates only when the network state reaches
            // ApplyNetworkDoorState or ToggleFromHost.
            CozyMultiplayer.RequestDoor(this, player);
        }

        public void ApplyNetworkDoorState(bool open)
        {
            // A state change that arrives mid-animation is dropped, not queued.
            if (!moving && isOpen != open)
            {
                StartCoroutine(ToggleDoor());
            }
        }

        internal void ToggleFromHost()
        {
            if (moving) return;
            StartCoroutine(ToggleDoor());
        }

        IEnumerator ToggleDoor()
        {
            moving = true;
            bool targetOpen = !isOpen;
            audioSource.clip = targetOpen ? openClip : closeClip;
            if (audioSource.clip != null) audioSource.Play();

            if (leafCollider == null && doorLeaf != null)
            {
                leafCollider = doorLeaf.GetComponent<Collider>();
            }
            // The collider is turned off when opening starts and back on only after closing ends,
            // so the door can be walked through while open and while it swings shut.
            if (targetOpen && leafCollider != null) leafCollider.enabled = false;

            Quaternion start = hinge.localRotation;
            // The closed pose is taken as zero local rotation on the hinge.
            Quaternion end = targetOpen ? Quaternion.Euler(0f, openAngle, 0f) : Quaternion.identity;
            float t = 0f;
            while (t < 1f)
            {
                // With animSeconds 0.5 at 60 fps, t grows by about 0.033 per frame, so the swing
                // takes about 30 frames.
                t += Time.deltaTime / animSeconds;
                float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));
                hinge.localRotation = Quaternion.Slerp(start, end, a);
                yield return null;
            }
            hinge.localRotation = end;
            isOpen = targetOpen;
            if (!isOpen && leafCollider != null) leafCollider.enabled = true;
            moving = false;
            if (trigger != null) trigger.hoverTip = isOpen ? "[E] 문 닫기" : "[E] 문 열기";
        }
    }
}
