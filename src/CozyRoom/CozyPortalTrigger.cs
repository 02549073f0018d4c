/*
 * Teleports the local player through a portal collider: an entrance sends them to the hideout and
 * an exit sends them back to the ship. Both trigger callbacks share one check path, and a cooldown
 * shared by all portals stops repeated jumps.
 */
using UnityEngine;
using GameNetcodeStuff;

namespace CozyRoom;

public class CozyPortalTrigger : MonoBehaviour
{
    public bool isEntrance = true;
    private const float CooldownSeconds = 1.5f;
    /// <summary>
    /// Static, so entrance and exit portals share one cooldown. An arrival inside another portal
    /// cannot send the player straight back within 1.5 s. The initial −10 lets the first
    /// walk-through pass at startup, since Time.time − (−10) ≥ 1.5.
    /// </summary>
    public static float LastTeleportTime = -10f;

    private void OnTriggerEnter(Collider other)
    {
        TryWalkThroughTeleport(other);
    }

    private void OnTriggerStay(Collider other)
    {
        // Re-checking while the player stays inside lets them go through later. This covers a
        // player who entered during the cooldown or while the entrance was closed, without having
        // to step out and back in.
        TryWalkThroughTeleport(other);
    }

    private void TryWalkThroughTeleport(Collider other)
    {
        if (isEntrance && !CozyRoomRuntime.CzState.CzEntryPortalOpen(this)) return;
        if (other == null) return;
        if (Time.time - LastTeleportTime < CooldownSeconds) return;

        PlayerControllerB? player = other.GetComponent<PlayerControllerB>();
        if (player == null)
        {
            // The hit collider may sit on a child of the player object, so the search falls back
            // to the parents.
            player = other.GetComponentInParent<PlayerControllerB>();
        }

        // Each client moves only its own player; other players' colliders are ignored here.
        if (player == null || player != GameNetworkManager.Instance?.localPlayerController) return;
        if (player.isPlayerDead) return;

        LastTeleportTime = Time.time;

        if (isEntrance)
        {
            TeleportPatches.TeleportPlayerToHideout(player);
        }
        else
        {
            TeleportPatches.TeleportPlayerBackToShip(player);
        }
    }
}
