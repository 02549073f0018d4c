// Stand-in for the game's own classes: the "press E" interaction trigger and its event.
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : MonoBehaviour
{
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public string hoverTip;
    public bool interactable = true;
    public bool holdInteraction;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool triggerOnce;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public bool specialCharacterAnimation;
    public bool lockPlayerPosition;
    public bool clampLooking;
    public bool setVehicleAnimation;
    public bool isPlayingSpecialAnimation;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();

    float usableAfter;

    // The player at playerTransform presses E on this trigger: the game checks the trigger's rules
    // and then raises onInteractEarly and onInteract with that player.
    public void Interact(Transform playerTransform)
    {
        PlayerControllerB player = playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null;
        // holdInteraction is not read, so every trigger fires on a single press. In the game a
        // hold trigger fires only after the interact key has been held.
        if (player == null || !interactable || !isActiveAndEnabled || Time.time < usableAfter) return;
        GrabbableObject held = player.currentlyHeldObjectServer;
        if (held != null)
        {
            bool twoHanded = held.itemProperties != null && held.itemProperties.twoHanded;
            if (twoHanded ? !twoHandedItemAllowed : !oneHandedItemAllowed) return;
        }
        if (interactCooldown) usableAfter = Time.time + cooldownTime;
        if (triggerOnce) interactable = false;
        if (specialCharacterAnimation)
        {
            isPlayingSpecialAnimation = true;
            player.inSpecialInteractAnimation = true;
            player.currentTriggerInAnimationWith = this;
        }
        onInteractEarly?.Invoke(player);
        onInteract?.Invoke(player);
    }

    public void StopSpecialAnimation()
    {
        isPlayingSpecialAnimation = false;
        foreach (PlayerControllerB p in FindObjectsOfType<PlayerControllerB>())
        {
            if (p.currentTriggerInAnimationWith != this) continue;
            p.inSpecialInteractAnimation = false;
            p.currentTriggerInAnimationWith = null;
        }
    }

    public void CancelAnimationExternally() => StopSpecialAnimation();
}
