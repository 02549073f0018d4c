/*
 * Lets the local player leave a seat by pressing W. Start collects every InteractTrigger under the
 * object and hooks its interact events, so TrackSeat remembers which trigger the local player sat
 * on and when. While the local player is in a special interact animation, Update turns a W press
 * into a stop request on the trigger found by FindActiveSeat. It then starts EnsureStanding, which
 * over the next two frames escalates to an external cancel and then to clearing the player's
 * animation flags directly. The static LocalSeat points at the instance the local player is using
 * and is cleared on disable, destroy, a finished exit or once the player stops animating.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CozyNativeFurnitureBridge
{
    /// <summary>
    /// Tracks the native seat InteractTriggers of an imported placeable seat and
    /// lets the local player stand up by pressing W. If the native stop does not
    /// release the player, the local special-animation state is cleared.
    /// </summary>
    public sealed class NativeMiSideSeatExitOnW : MonoBehaviour
    {
        /// <summary>
        /// Filled once in Start, including triggers on inactive children because
        /// GetComponentsInChildren is called with true.
        /// </summary>
        private readonly List<InteractTrigger> seatTriggers = new List<InteractTrigger>();
        /// <summary>
        /// Shared by every seat instance; only the instance it currently points at ever clears it.
        /// </summary>
        internal static NativeMiSideSeatExitOnW LocalSeat;
        private InteractTrigger lastLocalTrigger;
        private PlayerControllerB lastLocalPlayer;
        /// <summary>
        /// Starts far in the past so the 0.32 s grace check in Update cannot block a W press before
        /// any sit has been tracked.
        /// </summary>
        private float lastSitTime = -100f;
        /// <summary>
        /// Stops repeated W presses from re-issuing the stop while EnsureStanding is still running;
        /// reset when it finishes, when the stop throws, or on a new sit.
        /// </summary>
        private bool exitInProgress;

        private void OnDisable()
        {
            // Clears the static only when it still points here, so disabling another seat cannot
            // drop this seat's claim.
            if (LocalSeat == this) LocalSeat = null;
        }

        private void OnDestroy()
        {
            if (LocalSeat == this) LocalSeat = null;
        }

        private void Start()
        {
            foreach (InteractTrigger trigger in GetComponentsInChildren<InteractTrigger>(true))
            {
                if (trigger == null) continue;
                seatTriggers.Add(trigger);
                // The lambdas bind this local, so each listener reports its own trigger to
                // TrackSeat.
                InteractTrigger captured = trigger;
                // Both events may fire for one interaction; TrackSeat only overwrites the same
                // fields, so the second call just refreshes lastSitTime.
                if (captured.onInteract != null)
                {
                    captured.onInteract.AddListener((PlayerControllerB player) => TrackSeat(captured, player));
                }
                if (captured.onInteractEarly != null)
                {
                    captured.onInteractEarly.AddListener((PlayerControllerB player) => TrackSeat(captured, player));
                }
            }
        }

        private void TrackSeat(InteractTrigger trigger, PlayerControllerB player)
        {
            if (trigger == null || player == null || GameNetworkManager.Instance == null) return;
            // Interactions by remote players are ignored; only the local player's seat is
            // remembered.
            if (player != GameNetworkManager.Instance.localPlayerController) return;
            LocalSeat = this;
            lastLocalTrigger = trigger;
            lastLocalPlayer = player;
            // Unscaled time keeps the grace period and the 600 s fallback window independent of
            // Time.timeScale.
            lastSitTime = Time.unscaledTime;
            exitInProgress = false;
        }

        private void Update()
        {
            NetworkObject networkObject = GetComponent<NetworkObject>();
            // Objects without a NetworkObject still run; networked ones wait until spawned.
            if (networkObject != null && !networkObject.IsSpawned) return;
            if (GameNetworkManager.Instance == null) return;

            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player == null || player.isPlayerDead) return;

            // Leaving the animation by any route drops this seat's claim and remembered trigger,
            // so the fallback in FindActiveSeat cannot match a stale trigger later.
            if (!player.inSpecialInteractAnimation)
            {
                if (LocalSeat == this) LocalSeat = null;
                lastLocalPlayer = null;
                lastLocalTrigger = null;
                return;
            }

            if (!NativeMiSideSeats.WPressedThisFrame() || exitInProgress) return;
            // Grace period after sitting: sat at t=10.0, a W at 10.2 gives 0.2 < 0.32 and is
            // ignored, while a W at 10.4 proceeds.
            if (Time.unscaledTime - lastSitTime < 0.32f) return;

            InteractTrigger activeTrigger = FindActiveSeat(player);
            if (activeTrigger == null) return;

            // Set before the stop call so an exception can reset it and allow another try.
            exitInProgress = true;
            lastLocalTrigger = activeTrigger;
            lastLocalPlayer = player;
            try
            {
                activeTrigger.StopSpecialAnimation();
                StartCoroutine(EnsureStanding(player, activeTrigger));
            }
            catch (System.Exception ex)
            {
                exitInProgress = false;
                NativeMiSideSeats.Log?.LogWarning("[SeatExit] Native stand-up failed: " + ex);
            }
        }

        /// <summary>
        /// Polled each frame by NativeToiletSeatSfx to detect sit and stand transitions.
        /// </summary>
        internal bool IsLocalPlayerSittingOnThisSeat(PlayerControllerB player)
        {
            return player != null && FindActiveSeat(player) != null;
        }

        private InteractTrigger FindActiveSeat(PlayerControllerB player)
        {
            if (seatTriggers.Count == 0) return null;
            // A player in the terminal or on a ladder never counts as seated here.
            if (!player.inSpecialInteractAnimation || player.inTerminalMenu ||
                player.isClimbingLadder)
            {
                return null;
            }

            // When the game reports the trigger the player is animating with, it alone decides: a
            // trigger from another object returns null instead of falling through to the
            // fallbacks.
            InteractTrigger authoritativeTrigger = player.currentTriggerInAnimationWith;
            if (authoritativeTrigger != null)
            {
                // Use only the player's native animation target when it is set.
                if (!authoritativeTrigger.transform.IsChildOf(transform) ||
                    !seatTriggers.Contains(authoritativeTrigger))
                {
                    return null;
                }
                return authoritativeTrigger;
            }

            // Fallback when no native target is exposed: the remembered seat,
            // then any nearby seat trigger still playing its special animation.
            if (player == lastLocalPlayer && lastLocalTrigger != null &&
                seatTriggers.Contains(lastLocalTrigger) &&
                Time.unscaledTime - lastSitTime < 600f &&
                Vector3.Distance(player.transform.position,
                    lastLocalTrigger.transform.position) < 3.5f)
            {
                return lastLocalTrigger;
            }

            // First match in Start's order wins.
            foreach (InteractTrigger trigger in seatTriggers)
            {
                if (trigger != null && trigger.isPlayingSpecialAnimation &&
                    Vector3.Distance(player.transform.position, trigger.transform.position) < 3.5f)
                {
                    return trigger;
                }
            }
            return null;
        }

        private IEnumerator EnsureStanding(PlayerControllerB player, InteractTrigger trigger)
        {
            // One frame lets StopSpecialAnimation take effect before checking whether the player
            // is still bound to this trigger.
            yield return null;
            if (player != null && !player.isPlayerDead &&
                player.currentTriggerInAnimationWith == trigger &&
                player.inSpecialInteractAnimation)
            {
                // Only reached when the native stop left the player animating with this same
                // trigger; the exception is logged so the next step still runs.
                try { trigger.CancelAnimationExternally(); }
                catch (System.Exception ex)
                {
                    NativeMiSideSeats.Log?.LogWarning("[SeatExit] Cancel fallback: " + ex.Message);
                }
            }

            // A second frame gives the external cancel its chance before the state is cleared by
            // hand.
            yield return null;
            if (player != null && !player.isPlayerDead &&
                player.currentTriggerInAnimationWith == trigger &&
                player.inSpecialInteractAnimation)
            {
                // Last resort: clear the local special-animation state so the
                // player can move again.
                player.inSpecialInteractAnimation = false;
                player.enteringSpecialAnimation = false;
                player.clampLooking = false;
                player.inVehicleAnimation = false;
                player.currentTriggerInAnimationWith = null;
                // Pushes the cleared animation state through the game's own update call; a failure
                // is only logged so the animator reset below still happens.
                try { player.UpdateSpecialAnimationValue(false, 0, 0f, false); }
                catch (System.Exception ex)
                {
                    NativeMiSideSeats.Log?.LogWarning("[SeatExit] Sync fallback: " + ex.Message);
                }
                if (player.playerBodyAnimator != null)
                    player.playerBodyAnimator.SetTrigger("SA_stopAnimation");
                NativeMiSideSeats.Log?.LogWarning(
                    "[SeatExit] Restored local movement after imported chair failed to release it.");
            }

            // Runs whether or not any fallback was needed, releasing the claim and re-enabling W
            // exits.
            if (LocalSeat == this) LocalSeat = null;
            lastLocalPlayer = null;
            lastLocalTrigger = null;
            exitInProgress = false;
        }
    }
}
