/*
 * Builds the turntable furniture piece and its play/stop control. CreateVisual returns the visual
 * supplied by the runtime state, or builds a tinted placeholder cube under the parent when there
 * is none. AttachPrefab puts a CozyMusicPlayer on the prefab root and adds a child trigger object
 * that carries an InteractTrigger and a CozyTurntableInteraction. At runtime that component routes
 * the trigger's interact event to the CozyMusicPlayer found in its parents. The music player must
 * therefore sit on an ancestor of the trigger, or pressing E does nothing.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CozyRoom
{
    /// <summary>
    /// Builds the turntable furniture visual and its play/stop interaction.
    /// </summary>
    public static class CozyTurntableFurniture
    {
        /// <summary>
        /// Uses the bundled visual when available; otherwise creates a pastel placeholder cube.
        /// </summary>
        public static GameObject CreateVisual(Transform parent)
        {
            GameObject custom = CozyRoomRuntime.CzState.CzTurntableVisual(parent);
            // ReferenceEquals skips Unity's overloaded null comparison, so only a true null
            // reference falls through to the placeholder cube.
            if (!ReferenceEquals(custom, null)) return custom;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Turntable_TemporaryPastelCube";
            go.transform.SetParent(parent, false);
            // Half of the 0.56 height is 0.28, so the cube's base rests on the parent's origin.
            go.transform.localPosition = new Vector3(0f, 0.28f, 0f);
            go.transform.localScale = new Vector3(0.86f, 0.56f, 0.73f);
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                // HDRP/Lit is tried first and Standard second; if neither is found, the cube keeps
                // its default primitive material.
                Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
                if (shader != null)
                {
                    Material material = new Material(shader);
                    // HDRP Lit reads its tint from _BaseColor; other shaders get the same colour
                    // through material.color.
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", new Color(0.89f, 0.70f, 0.84f));
                    else material.color = new Color(0.89f, 0.70f, 0.84f);
                    mr.material = material;
                }
            }
            return go;
        }

        public static void AttachPrefab(GameObject nativePrefab)
        {
            if (nativePrefab == null) return;
            nativePrefab.AddComponent<CozyMusicPlayer>();

            GameObject trigger = new GameObject("Turntable_E_PlayStop");
            trigger.transform.SetParent(nativePrefab.transform, false);
            trigger.transform.localPosition = new Vector3(0f, 1.512f, 0f);
            // NameToLayer returns -1 when the layer is not defined, and the code then falls back
            // to layer 0.
            int layer = LayerMask.NameToLayer("InteractableObject");
            trigger.layer = layer >= 0 ? layer : 0;
            trigger.tag = "InteractTrigger";
            BoxCollider collider = trigger.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            // The trigger is wider than it is deep and sits 1.512 above the prefab origin, so the
            // player aims at a box over the turntable's top.
            collider.size = new Vector3(1.692f, 0.54f, 0.9f);
            InteractTrigger interact = trigger.AddComponent<InteractTrigger>();
            interact.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.hoverTip = "[E] 턴테이블 재생 / 중지";
            interact.interactable = true;
            interact.holdInteraction = false;
            interact.oneHandedItemAllowed = true;
            interact.twoHandedItemAllowed = true;
            trigger.AddComponent<CozyTurntableInteraction>();
        }
    }

    public sealed class CozyTurntableInteraction : MonoBehaviour
    {
        private void Start()
        {
            InteractTrigger trigger = GetComponent<InteractTrigger>();
            if (trigger == null) return;
            if (trigger.onInteract == null) trigger.onInteract = new InteractEvent();
            // Clears any listeners already on the event, so that pressing E only toggles once per
            // press.
            trigger.onInteract.RemoveAllListeners();
            trigger.onInteract.AddListener(player =>
            {
                // The music player is looked up at interaction time rather than cached. If none is
                // found in the parents, the press is ignored.
                CozyMusicPlayer music = GetComponentInParent<CozyMusicPlayer>();
                if (music != null) music.TogglePower(player);
            });
        }
    }
}
