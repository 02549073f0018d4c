// Stand-in for the game's own classes: HUD, quick menu, round manager, out-of-bounds trigger, teleporter, settings.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    void Awake() { Instance = this; }

    public void ShakeCamera(ScreenShakeType shakeType) => Debug.Log("[HUD] Screen shake: " + shakeType);
}

// Escape opens the pause menu, and closes it again.
public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    void Update()
    {
        if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame) return;
        if (isMenuOpen) isMenuOpen = false;
        else OpenQuickMenu();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu()
    {
        isMenuOpen = true;
        Debug.Log("[Menu] Quick menu opened");
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;

    void Awake() { Instance = this; }

    // At the end of a round the items left outside the ship are removed (all items when everyone died);
    // items in the ship persist.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
        {
            if (item.isHeld && !despawnAllItems) continue;
            if (despawnAllItems || !item.isInShipRoom) StartOfRound.Despawn(item.gameObject);
            else item.scrapPersistedThroughRounds = true;
        }
    }
}

// A player who falls out of the map is put back on the ship.
public class OutOfBoundsTrigger : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
        StartOfRound round = StartOfRound.Instance;
        if (player == null || player.isPlayerDead || round == null || round.playerSpawnPositions.Length == 0) return;
        if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController != player) return;
        player.TeleportPlayer(round.playerSpawnPositions[0].position, false, 0f, false, true);
    }
}

public class ShipTeleporter : MonoBehaviour
{
    public AudioClip teleporterBeamUpSFX;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;

    // Left null unless the host sets it; the plug-in then reads the keyboard directly.
    public PlayerInput playerInput { get; set; }

    void Awake() { Instance = this; }
}
