/*
 * Shows one timed hint panel with Unity's immediate-mode GUI. Show writes text into the single
 * registered instance, which Awake registers and OnDestroy clears. OnGUI then draws the panel
 * centred near the bottom of the screen until 5.5 seconds have passed. Styles and an OS font are
 * built lazily on the first draw and are shared statically.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace CozyRoom
{
    public sealed class CozyHudTip : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake; while it is null, Show does nothing.
        /// </summary>
        private static CozyHudTip instance;
        /// <summary>
        /// Built on the first OnGUI call, because GUI.skin can only be used inside OnGUI.
        /// </summary>
        private static GUIStyle titleStyle, bodyStyle, panelStyle;
        private static Font hangulFont;
        private string heading = "", body = "";
        private float expires;
        private bool warning;

        public static void Show(string title, string message, bool isWarning = false,
            bool useSave = false, string tipId = "LC_Tip1")
        {
            if (instance == null) return;
            instance.heading = StripEmoji(title ?? "");
            instance.body = StripEmoji(message ?? "");
            instance.warning = isWarning;
            // A new call replaces any tip already showing and restarts its 5.5 s timer.
            instance.expires = Time.unscaledTime + 5.5f;
        }

        /// <summary>
        /// Removes complete surrogate pairs and three specific symbols. Example: "Hi ❤!" becomes
        /// "Hi !". A high surrogate that is not followed by a low surrogate is kept.
        /// </summary>
        private static string StripEmoji(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Drop surrogate pairs (four-byte emoji).
                if (char.IsHighSurrogate(c) && i + 1 < text.Length &&
                    char.IsLowSurrogate(text[i + 1]))
                {
                    // Also skips the low half of the pair.
                    i++;
                    continue;
                }
                // Stray variation selectors, decorative symbols.
                if (c == '\uFE0F' || c == '❤' || c == '✨') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        private void Awake() { instance = this; }
        /// <summary>
        /// Clears the instance only if this object is still the registered one, so a newer instance
        /// stays registered.
        /// </summary>
        private void OnDestroy() { if (instance == this) instance = null; }

        private void OnGUI()
        {
            // An empty body hides the panel even when a heading is set.
            if (Time.unscaledTime >= expires || string.IsNullOrEmpty(body)) return;
            if (titleStyle == null)
            {
                try
                {
                    // If font creation throws, the font stays null and the skin's default font is
                    // used.
                    hangulFont = Font.CreateDynamicFontFromOSFont(
                        "Malgun Gothic", 20);
                }
                catch { hangulFont = null; }
                titleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 20,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true
                };
                titleStyle.normal.textColor = new Color(
                    0.13f, 0.13f, 0.13f);
                bodyStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 17,
                    wordWrap = true
                };
                bodyStyle.normal.textColor = new Color(
                    0.33f, 0.33f, 0.33f);
                if (hangulFont != null)
                {
                    titleStyle.font = hangulFont;
                    bodyStyle.font = hangulFont;
                }
                panelStyle = new GUIStyle(GUI.skin.box)
                {
                    normal = { background = Texture2D.whiteTexture }
                };
            }

            // A lower depth draws this panel on top of other OnGUI content.
            GUI.depth = -1300;
            // Example: on a 1920 px screen the width is 650; on a 600 px screen it is 576.
            float width = Mathf.Min(Screen.width - 24f, 650f);
            // Height follows the wrapped body text and is at least 108; a body measuring 40 px
            // gives 123.
            float height = Mathf.Max(108f,
                83f + bodyStyle.CalcHeight(
                    new GUIContent(body), width - 35f));
            // Centred horizontally, with the bottom edge 90 px above the screen bottom.
            Rect rect = new Rect((Screen.width - width) / 2f,
                Screen.height - height - 90f, width, height);
            Color old = GUI.color;
            // Tints the white panel texture, using a warmer tone for warnings.
            GUI.color = warning
                ? new Color(1f, 0.94f, 0.88f, 0.97f)
                : new Color(1f, 1f, 1f, 0.96f);
            GUI.Box(rect, GUIContent.none, panelStyle);
            // Restores the colour so the labels and any later GUI are not tinted.
            GUI.color = old;
            GUI.Label(new Rect(rect.x + 17f, rect.y + 9f,
                width - 35f, 36f), heading, titleStyle);
            GUI.Label(new Rect(rect.x + 17f, rect.y + 48f,
                width - 35f, height - 53f), body, bodyStyle);
        }
    }

}
