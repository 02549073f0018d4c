/*
 * Turns off the room's renderers and lights, and those of nearby network objects whose names start
 * with CozyNative, while the listener is outside the room. They are turned back on when it
 * returns. Each component's enabled state is saved the first time it is hidden. Restore writes
 * those states back and forgets them; it runs on a room change, on disable and on destroy.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace CozyRoom
{
    internal sealed class CozyRoomRenderBudget : MonoBehaviour
    {
        private GameObject room;
        private readonly Dictionary<Renderer, bool> renderers = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Light, bool> lights = new Dictionary<Light, bool>();
        private bool hidden;
        private float nextRefresh;

        /// <summary>
        /// A new room restores the previous one and waits 1.2 s before hiding anything. Later
        /// passes repeat every 6 s and pick up new children. A network object counts when it is
        /// within 90 of the room origin.
        /// </summary>
        private void Update()
        {
            GameObject active = CozyRoomPlugin.ActiveRoomInstance;
            if (room != active) { Restore(); room = active; nextRefresh = Time.unscaledTime + 1.2f; }
            if (room == null || !room.activeInHierarchy) { Restore(); return; }
            if (CozyInteriorIsolation.IsListenerInsideRoom()) { if (hidden) Restore(); return; }
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 6f;
            foreach (Renderer r in room.GetComponentsInChildren<Renderer>(true)) Hide(r);
            foreach (Light light in room.GetComponentsInChildren<Light>(true)) Hide(light);
            foreach (NetworkObject obj in FindObjectsOfType<NetworkObject>())
            {
                if (obj == null || obj.gameObject == null || !obj.gameObject.name.StartsWith("CozyNative", System.StringComparison.OrdinalIgnoreCase)) continue;
                if (Vector3.Distance(obj.transform.position, room.transform.position) > 90f) continue;
                foreach (Renderer r in obj.GetComponentsInChildren<Renderer>(true)) Hide(r);
                foreach (Light light in obj.GetComponentsInChildren<Light>(true)) Hide(light);
            }
            hidden = true;
        }

        private void Hide(Renderer renderer)
        {
            // Saving only the first time stops a later pass from recording false as the original
            // state.
            if (renderer == null || renderers.ContainsKey(renderer)) return;
            renderers[renderer] = renderer.enabled;
            renderer.enabled = false;
        }

        private void Hide(Light light)
        {
            if (light == null || lights.ContainsKey(light)) return;
            lights[light] = light.enabled; light.enabled = false;
        }

        private void Restore()
        {
            foreach (KeyValuePair<Renderer, bool> pair in renderers)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            foreach (KeyValuePair<Light, bool> pair in lights)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            renderers.Clear(); lights.Clear(); hidden = false;
        }

        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
    }
}
