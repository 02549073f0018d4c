/*
 * Builds one warm, soft-shadowed spotlight shaped to a wide rectangular opening, and removes it
 * when the component is destroyed. Start runs the whole build inside a catch, so a failure is
 * logged and does not propagate. CreateSunlight places and tunes a built-in spot and makes a
 * procedural cookie. It then passes both to ConfigureHDRP, which finds the HDRP per-light data
 * type by reflection and sets its shape, aspect, intensity and shadows through three helpers that
 * return false instead of throwing. The light object and cookie are kept in fields so OnDestroy
 * can free them.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace CozyRoom {
    // Rectangular spotlight shaped like the window opening.
    public sealed class CozyLoftPanoramaSunlight : MonoBehaviour {
        /// <summary>
        /// Parented beside this object rather than under it, so it is not destroyed with this
        /// object; OnDestroy removes it explicitly.
        /// </summary>
        private GameObject lightObject;
        /// <summary>
        /// Built at runtime and not owned by any GameObject, so OnDestroy destroys it explicitly.
        /// </summary>
        private Texture2D cookie;
        private void Start() { try { CreateSunlight(); } catch (Exception exception) { CozyRoomPlugin.Log?.LogError("[LoftSun] Real 2F sunlight failed: " + exception); } }

        private void CreateSunlight() {
            // Local to this object's parent. When Install adds the component, that parent is the
            // Loft, so the source sits 6.1 m outside the X=-2.5 wall and about 3 m above the
            // window centre.
            Vector3 pos = new Vector3(-8.6f, 9.75f, 3.88f);
            Vector3 target = new Vector3(5.5f, 4.50f, 5.18f);

            lightObject = new GameObject("LoftPanorama_RealHDRP_RectangularWarmSun");
            lightObject.transform.SetParent(transform.parent, false);
            lightObject.transform.localPosition = pos;
            // Aims the spot's forward axis along target - pos = (14.1, -5.25, 1.3): mostly into
            // the room and downward.
            lightObject.transform.localRotation = Quaternion.LookRotation(target - pos, Vector3.up);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Spot;
            light.color = new Color(1f, 0.92f, 0.78f);
            light.range = 29f;
            light.spotAngle = 67f;
            light.intensity = 140f;
            light.shadows = LightShadows.Soft;
            light.shadowStrength = 0.93f;
            light.shadowBias = 0.025f;
            light.shadowNormalBias = 0.12f;
            light.renderMode = LightRenderMode.ForcePixel;
            // Built-in spot cookie shaped like the rectangular window opening.
            cookie = CreateRectangularWindowCookie();
            // The cookie field must already be set here, because ConfigureHDRP passes that field
            // to SetCookie.
            ConfigureHDRP(lightObject, light);
            light.cookie = cookie;
        }

        private bool ConfigureHDRP(GameObject go, Light light) {
            // Tries the assembly-qualified name first, then scans every loaded assembly; if both
            // fail, it returns false and the plain built-in spot is kept.
            Type hdLightType = Type.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData, Unity.RenderPipelines.HighDefinition.Runtime");
            if (hdLightType == null) { foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) { hdLightType = assembly.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData", false); if (hdLightType != null) break; } }
            if (hdLightType == null) { CozyRoomPlugin.Log?.LogWarning("[LoftSun] HDRP light component not found; using built-in spot with cookie."); return false; }
            Component data = go.GetComponent(hdLightType);
            if (data == null) data = go.AddComponent(hdLightType);
            if (data == null) return false;
            SetEnum(data, "spotLightShape", "Pyramid");
            // 9.1 / 3.5 = 2.6, the opening's width-to-height ratio, so the pyramid spot casts a
            // matching rectangle.
            SetFloat(data, "aspectRatio", 9.1f / 3.5f);
            SetFloat(data, "intensity", 2600f);
            SetFloat(data, "shadowDimmer", 1f);
            // Each call stands alone; a member this type lacks is skipped without error.
            TryCall(data, "EnableShadows", true);
            TryCall(data, "SetIntensity", 2600f);
            TryCall(data, "SetShadowResolution", 512);
            TryCall(data, "SetShadowNearPlane", 0.15f);
            TryCall(data, "SetCookie", cookie);
            return true;
        }


        /// <summary>
        /// Tries a writable property first, then a field, public or not, and only when its type is
        /// exactly float. It returns false when neither matches, or logs and returns false if
        /// setting throws.
        /// </summary>
        private static bool SetFloat(object obj, string name, float value) { Type t = obj.GetType(); try { System.Reflection.PropertyInfo p = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); if (p != null && p.CanWrite && p.PropertyType == typeof(float)) { p.SetValue(obj, value, null); return true; } System.Reflection.FieldInfo f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); if (f != null && f.FieldType == typeof(float)) { f.SetValue(obj, value); return true; } } catch (Exception e) { CozyRoomPlugin.Log?.LogWarning("[LoftSun] " + name + ": " + e.Message); } return false; }
        /// <summary>
        /// Same lookup as SetFloat but for enum members; the value is parsed by member name, so an
        /// unknown name throws in Enum.Parse and is logged as false.
        /// </summary>
        private static bool SetEnum(object obj, string name, string value) { Type t = obj.GetType(); try { System.Reflection.PropertyInfo p = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); if (p != null && p.CanWrite && p.PropertyType.IsEnum) { p.SetValue(obj, Enum.Parse(p.PropertyType, value), null); return true; } System.Reflection.FieldInfo f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); if (f != null && f.FieldType.IsEnum) { f.SetValue(obj, Enum.Parse(f.FieldType, value)); return true; } } catch (Exception e) { CozyRoomPlugin.Log?.LogWarning("[LoftSun] " + name + ": " + e.Message); } return false; }
        /// <summary>
        /// Invokes the first method with this name whose single parameter type the argument is an
        /// instance of; a boxed int fits an int or object parameter but not a float one, and a null
        /// argument fits none.
        /// </summary>
        private static bool TryCall(object obj, string method, object argument) { try { foreach (System.Reflection.MethodInfo m in obj.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)) { if (m.Name != method) continue; System.Reflection.ParameterInfo[] ps = m.GetParameters(); if (ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(argument)) { m.Invoke(obj, new object[] { argument }); return true; } } } catch (Exception e) { CozyRoomPlugin.Log?.LogWarning("[LoftSun] " + method + ": " + e.Message); } return false; }

        /// <summary>
        /// Greyscale mask: white inside u 0.055–0.945 and v 0.10–0.90, fading to black over 0.025
        /// in u and 0.045 in v, with a dim vertical bar at the centre.
        /// </summary>
        private static Texture2D CreateRectangularWindowCookie() {
            const int size = 512;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "LoftPanorama_2F_RealLight_WindowFrameCookie";
            texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++) {
                float v = (y + .5f) / size;
                float vertical = Mathf.SmoothStep(0, 1, Mathf.Clamp01((v - .10f) / .045f)) * Mathf.SmoothStep(0, 1, Mathf.Clamp01((.90f - v) / .045f));
                for (int x = 0; x < size; x++) {
                    float u = (x + .5f) / size;
                    float horizontal = Mathf.SmoothStep(0, 1, Mathf.Clamp01((u - .055f) / .025f)) * Mathf.SmoothStep(0, 1, Mathf.Clamp01((.945f - u) / .025f));
                    // 0 where |u-0.5| ≤ 0.008 and 1 from 0.020; at u=0.5 the next line's factor is
                    // 0.10, so the centre bar still passes 10% light.
                    float mullion = Mathf.SmoothStep(0, 1, Mathf.Clamp01((Mathf.Abs(u - .5f) - .008f) / .012f));
                    // At u=0.3, v=0.5 every term is 1 and the pixel is white; at v=0.12 the
                    // vertical term is SmoothStep of 0.444, about 0.42.
                    float value = vertical * horizontal * (.10f + .90f * mullion);
                    pixels[y * size + x] = new Color(value, value, value, 1f);
                }
            }
            // Uploads without mipmaps and keeps the texture readable.
            texture.SetPixels(pixels); texture.Apply(false, false); return texture;
        }

        /// <summary>
        /// Unity's null check skips objects already destroyed elsewhere.
        /// </summary>
        private void OnDestroy() { if (lightObject != null) UnityEngine.Object.Destroy(lightObject); if (cookie != null) UnityEngine.Object.Destroy(cookie); }
    }
}
