/*
 * Plays sit and flush sounds for a toilet seat and sets the local player on solid ground after
 * standing up. On the first spawned frame, Update loads the audio and finds the sibling
 * NativeMiSideSeatExitOnW. From then on it polls IsLocalPlayerSittingOnThisSeat and reacts only to
 * changes: each transition plays the matching clip and notifies NativeBathToiletSync with action 1
 * for sit or 2 for stand. A stand also starts StabilizeToiletExit, which waits for the stop
 * animation to settle and teleports the player to the point FindSafeExitPosition picks by
 * raycasting down from where they last stood near the toilet or from a spot in front of it.
 * PlayNetworkSound plays the same clips for an action code without moving anyone. Every 2.5 s the
 * placement collider is set to ignore collisions with all players.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CozyRoom;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CozyNativeFurnitureBridge
{
    /// <summary>
    /// Synced toilet sit/flush SFX using Sounds/toilet_sit.wav and
    /// Sounds/toilet_flush.wav.
    ///
    /// Detection uses the seat's NativeMiSideSeatExitOnW: when the local player
    /// starts sitting, the sit sound plays; when they stand, the flush sound
    /// plays and the player is set down on safe ground.
    /// </summary>
    public sealed class NativeToiletSeatSfx : MonoBehaviour
    {
        /// <summary>
        /// Looked up once in Load; if the object has no such component, Update returns before any
        /// sit detection.
        /// </summary>
        private NativeMiSideSeatExitOnW seatController;
        private AudioSource audioSource;
        private AudioClip sitSound;
        private AudioClip exitSound;
        /// <summary>
        /// False until the first frame with a live local player; reset on death or a missing
        /// player, so the next live frame takes the initial path instead of reacting to a
        /// transition.
        /// </summary>
        private bool initialized;
        private bool wasSitting;
        private bool loaded;
        private float nextPlayerCollisionPass;
        /// <summary>
        /// Refreshed every frame the local player stands near the toilet, and preferred by
        /// FindSafeExitPosition over the fixed front anchor.
        /// </summary>
        private Vector3 lastStandingPosition;
        private bool hasLastStandingPosition;
        /// <summary>
        /// Keeps a second stand transition from starting an overlapping exit coroutine.
        /// </summary>
        private bool restoringExit;

        private void Update()
        {
            NetworkObject networkObject = GetComponent<NetworkObject>();
            if (networkObject == null || !networkObject.IsSpawned) return;
            // Loading waits until the object is spawned, so the AudioSource is only added to live
            // network objects.
            if (!loaded) Load();
            IgnoreToiletSelectionCollisionForPlayers();
            if (GameNetworkManager.Instance == null) return;

            PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            if (local == null || local.isPlayerDead)
            {
                // With initialized false, the next frame only records the current state and never
                // plays the flush sound.
                initialized = false;
                wasSitting = false;
                return;
            }

            if (seatController == null) return;
            bool sittingNow = seatController.IsLocalPlayerSittingOnThisSeat(local);

            // Only record a new standing location while not sitting. While
            // already sitting the original anchor remains the safe exit
            // destination.
            if (!sittingNow && !wasSitting && !local.inSpecialInteractAnimation &&
                Vector3.Distance(local.transform.position, transform.position) < 3.0f &&
                Mathf.Abs(local.transform.position.y - transform.position.y) < 1.8f)
            {
                // A player 2 m away and 0.5 m lower is recorded; one 1 m away but 2 m lower fails
                // the 1.8 m height check and is not.
                lastStandingPosition = local.transform.position;
                hasLastStandingPosition = true;
            }

            if (!initialized)
            {
                // The first frame only records state; if the player is already seated it plays the
                // sit sound and notifies, but never starts the exit coroutine.
                initialized = true;
                wasSitting = sittingNow;
                if (sittingNow)
                {
                    Play(sitSound);
                    NativeBathToiletSync.NotifyToilet(this, 1, local.transform.position);
                }
                return;
            }

            // Only edges act, so a held state never replays a sound or resends a notification.
            if (sittingNow == wasSitting) return;
            wasSitting = sittingNow;
            Play(sittingNow ? sitSound : exitSound);
            NativeBathToiletSync.NotifyToilet(this, sittingNow ? 1 : 2, local.transform.position);

            if (!sittingNow && !restoringExit)
                StartCoroutine(StabilizeToiletExit(local));
        }

        private IEnumerator StabilizeToiletExit(PlayerControllerB local)
        {
            restoringExit = true;
            // Give the native stop animation time to restore the player's
            // transform in world space before checking the exit position.
            yield return null;
            yield return null;
            // Two frames plus 0.03 s pass before the player's position is checked.
            yield return new WaitForSeconds(0.03f);

            // Skips grounding if the player died, is animating again or sat back down during the
            // wait.
            if (local != null && !local.isPlayerDead && !local.inSpecialInteractAnimation &&
                seatController != null && !seatController.IsLocalPlayerSittingOnThisSeat(local))
            {
                Vector3 safe = FindSafeExitPosition();
                float dist = Vector3.Distance(local.transform.position, safe);
                // Within 0.45 m counts as already placed: a stand-up ending 1.2 m from the safe
                // point teleports, one ending 0.3 m away is left alone.
                if (dist > 0.45f)
                {
                    try
                    {
                        local.TeleportPlayer(safe, false, 0f, false, true);
                        NativeMiSideSeats.Log?.LogInfo(
                            "[BasicToiletExit] Original MiSide stand complete; grounded toilet exit from " +
                            dist.ToString("F2") + "m to " + safe);
                    }
                    catch (Exception ex)
                    {
                        NativeMiSideSeats.Log?.LogWarning("[BasicToiletExit] Grounding failed: " + ex);
                    }
                }
            }
            restoringExit = false;
        }

        private Vector3 FindSafeExitPosition()
        {
            // Start from the captured original standing location (outside the
            // trigger) if it is plausible, otherwise from a front anchor; either
            // way trust only downward ground hits.
            Vector3 sample = transform.TransformPoint(new Vector3(0f, 0.10f, 1.48f));
            if (hasLastStandingPosition)
            {
                Vector3 delta = lastStandingPosition - transform.position;
                float radial = new Vector2(delta.x, delta.z).magnitude;
                // A recorded point 1.5 m away horizontally and 0.2 m higher is used; one 0.5 m
                // away or 3.2 m away falls back to the anchor.
                if (radial > 0.95f && radial < 3.0f && Mathf.Abs(delta.y) < 1.5f)
                    sample = lastStandingPosition;
            }
            // Casting from 1.8 m above over 5 m reaches 3.2 m below the sample point.
            Vector3 origin = sample + Vector3.up * 1.8f;
            RaycastHit[] hits = Physics.RaycastAll(
                origin, Vector3.down, 5f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                // The toilet's own colliders are skipped so the seat cannot count as ground.
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
                // A normal with y below 0.65 is steeper than about 49 degrees, so walls and steep
                // slopes are rejected.
                if (hit.normal.y < 0.65f) continue;
                float vertical = Mathf.Abs(hit.point.y - transform.position.y);
                // Keeps the hit closest in height to the toilet's base and within 2 m: hits 0.9 m
                // and 0.01 m above it pick the 0.01 m one, then lift it 0.08 m; with no qualifying
                // hit the sample height is returned unchanged.
                if (vertical >= best || vertical >= 2.0f) continue;
                best = vertical;
                sample.y = hit.point.y + 0.08f;
            }
            return sample;
        }

        private void IgnoreToiletSelectionCollisionForPlayers()
        {
            // Throttled to one pass every 2.5 s, which also covers players who joined since the
            // last pass.
            if (Time.unscaledTime < nextPlayerCollisionPass) return;
            nextPlayerCollisionPass = Time.unscaledTime + 2.5f;

            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;
            BoxCollider selectionCollider = null;
            BoxCollider[] colliders = GetComponentsInChildren<BoxCollider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                BoxCollider candidate = colliders[i];
                // Takes the first BoxCollider on layer 26 whose name contains "PlacementCollider",
                // ignoring case.
                if (candidate != null && candidate.gameObject.layer == 26 &&
                    candidate.name.IndexOf("PlacementCollider", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    selectionCollider = candidate;
                    break;
                }
            }
            if (selectionCollider == null) return;

            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                PlayerControllerB player = round.allPlayerScripts[i];
                if (player == null) continue;
                Collider[] playerColliders = player.GetComponentsInChildren<Collider>(true);
                for (int j = 0; j < playerColliders.Length; j++)
                {
                    Collider playerCollider = playerColliders[j];
                    // Skips the selection collider itself, since a collider cannot ignore
                    // collisions with itself.
                    if (playerCollider != null && playerCollider != selectionCollider)
                        Physics.IgnoreCollision(selectionCollider, playerCollider, true);
                }
            }
        }

        /// <summary>
        /// Action 1 plays the sit clip and 2 the flush clip; any other value does nothing.
        /// </summary>
        internal void PlayNetworkSound(int action)
        {
            // Loads lazily so it works even if called before this object's first Update has run.
            if (!loaded) Load();
            if (action == 1) Play(sitSound);
            else if (action == 2) Play(exitSound);
        }

        private void Load()
        {
            // Set first, so a second Load call cannot add another AudioSource.
            loaded = true;
            seatController = GetComponent<NativeMiSideSeatExitOnW>();
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.loop = false;
            // Fully 3D sound at full volume within 1.5 m, fading out toward 22 m.
            audioSource.spatialBlend = 1f;
            audioSource.minDistance = 1.5f;
            audioSource.maxDistance = 22f;
            audioSource.volume = 0.8f;

            // Two recordings from the mod folder; no generic fallback.
            sitSound = RuntimeAudio.LoadWavFromModFolder("Sounds/toilet_sit.wav");
            exitSound = RuntimeAudio.LoadWavFromModFolder("Sounds/toilet_flush.wav");

            // Only warn if files are genuinely missing (so install problems are caught)
            if (sitSound == null || exitSound == null)
            {
                NativeMiSideSeats.Log?.LogWarning("[BasicToiletSfx] One of the user-supplied " +
                    "recordings could not be loaded: Sounds/toilet_sit.wav / Sounds/toilet_flush.wav");
            }
        }

        private void Play(AudioClip clip)
        {
            // The 0.9 one-shot scale multiplies the source volume of 0.8, giving 0.72; a clip that
            // failed to load is silently skipped.
            if (audioSource != null && clip != null) audioSource.PlayOneShot(clip, 0.9f);
        }
    }
}
