/*
 * Builds the decorative windows of a room at runtime: a living-room window, a study window and two
 * kitchen windows, each assembled from mesh parts read from binary files beside the plugin
 * assembly. Call ConfigureKitchenSunTest first; it reads config values into static fields that
 * Install and every builder below read. Install makes one parent object under the room, takes each
 * window's centre and into-room direction, and passes them to AddOriginalGLB or AddStudyGLB. Those
 * two place the mesh parts, then add glazing, an exterior sky card and spot lights, or a collider
 * and mover, depending on the two feature flags. Mesh parts and their materials are loaded once
 * into static caches and shared by every window built afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace CozyRoom
{
    /// <summary>
    /// Rebuilds the original living-room panorama window, the study window and the two
    /// kitchen windows, each with glazing, an exterior sky card and angled daylight.
    /// While openings are enabled, the living and study windows are fixed in place.
    /// </summary>
    public static class CozySunlitWindows
    {
        /// <summary>
        /// Set from config by ConfigureKitchenSunTest. When false, the kitchen openings get the
        /// opaque pane from AddOutdoorView instead of clear glass, the sky card and the spot
        /// lights.
        /// </summary>
        internal static bool KitchenSunTestEnabled = true;
        /// <summary>
        /// Set from config. When true, the living and study windows get fixed coordinates, a
        /// recess, clear glazing, a sky card and a sun, and no CozyWallWindowMover. When false,
        /// they keep their computed placement and can be moved. LoadStudyMaterial also reads this
        /// flag, so it must be set before the study mesh is first loaded.
        /// </summary>
        internal static bool OtherWindowOpeningsEnabled = true;
        /// <summary>
        /// Global light multiplier. The light builders divide it by 75, so the default gives a
        /// factor of 1. It is clamped to 0..300 in config, which gives a factor from 0 to 4.
        /// </summary>
        private static float kitchenSunStrength = 75f;
        private static float kitchenGlassAlpha = 0.12f;
        private static float kitchenLeftIntensity = 42f;
        private static float kitchenRightIntensity = 67f;
        private static float kitchenRightRange = 5f;
        /// <summary>
        /// Distance in metres that kitchen window roots are moved outward, against the into-room
        /// direction, before any child is added.
        /// </summary>
        private static float kitchenWindowRecess = 0.5f;
        /// <summary>
        /// Full width and height of the kitchen sky card. AddKitchenSkyBackdrop halves these to get
        /// the card's corner offsets.
        /// </summary>
        private static float kitchenBackdropWidth = 18f;
        private static float kitchenBackdropHeight = 13f;

        /// <summary>
        /// Must run before Install, because Install and the light builders only read these statics.
        /// Each value is clamped, so a config file edited out of range still yields usable
        /// geometry. A SunIntensity of 500, for example, is stored as 300.
        /// </summary>
        internal static void ConfigureKitchenSunTest(ConfigFile config)
        {
            // Bind creates the entry with its default the first time and returns the user's saved
            // value afterwards. Only .Value is kept, so changes made to the config while the game
            // runs are not picked up until the next start.
            KitchenSunTestEnabled = config.Bind("Kitchen Window Test", "Enabled",
                true,
                "Disable to restore the original solid kitchen wall on the next game start.").Value;
            OtherWindowOpeningsEnabled = config.Bind("Daylight Windows v2.4.14", "OpenLivingAndStudyWindows",
                true,
                "Create real openings and calm daylight at the original living/study windows. Windows are fixed while openings are enabled.").Value;
            // The clamp bounds apply to the number read from the config, not to the default; a
            // config value of -10 becomes 0, which later disables every sun through the intensity
            // > 0.01 checks.
            kitchenSunStrength = Mathf.Clamp(config.Bind("Kitchen Window Test", "SunIntensity",
                75f, "Global sunlight intensity multiplier; 75 = recommended. Existing v2.4.12 settings are retained.").Value, 0f, 300f);
            kitchenGlassAlpha = Mathf.Clamp(config.Bind("Kitchen Window Test", "GlassOpacity",
                0.12f, "Kitchen glass alpha (0 clear, 1 opaque); this is only for kitchen windows.").Value, 0.02f, 0.8f);
            kitchenLeftIntensity = Mathf.Clamp(config.Bind("Kitchen Window Test", "LeftSoftIntensity",
                42f, "Soft diffuse lighting of the first kitchen window (Z=15). No hard shadow pattern.").Value, 0f, 200f);
            kitchenRightIntensity = Mathf.Clamp(config.Bind("Kitchen Window Test", "RightAngledIntensity",
                67f, "Short angled warm sunlight of the second kitchen window (Z=21.4).").Value, 0f, 200f);
            kitchenRightRange = Mathf.Clamp(config.Bind("Kitchen Window Test", "RightSunRange",
                5f, "Reach of the diagonal light from the second window, in metres. Previously 8.5.").Value, 2.5f, 10f);
            kitchenWindowRecess = Mathf.Clamp(config.Bind("Kitchen Window Test", "WindowRecess",
                0.5f, "Move kitchen window frames TOWARDS the wall centre, in metres (0.50 recommended).").Value, 0.4f, 0.7f);
            kitchenBackdropWidth = Mathf.Clamp(config.Bind("Kitchen Window Test", "BackdropWidth",
                18f, "Total width of exterior sky cards; increase if any black edge is visible.").Value, 4f, 24f);
            kitchenBackdropHeight = Mathf.Clamp(config.Bind("Kitchen Window Test", "BackdropHeight",
                13f, "Total height of exterior sky cards; increase if terrain / floor edge is visible.").Value, 4f, 22f);
        }

        /// <summary>
        /// Resolves to an Assets/Windows folder next to the plugin's own DLL, so the mesh and PNG
        /// files must ship in that relative location.
        /// </summary>
        private static string AssetDir
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(CozyRoomPlugin).Assembly.Location), "Assets", "Windows"); }
        }

        /// <summary>Recreates the original living window, the study window and the two kitchen windows.</summary>
        public static void Install(GameObject room)
        {
            // Checks for the child by name, so calling Install twice on the same room adds nothing
            // the second time. The name must match the GameObject created below.
            if (room == null || room.transform.Find("CozyDaylightWindows") != null)
                return;

            // Without the shared window mesh nothing is built at all, not even the study window,
            // and no parent object is created, so a later Install call on this room can try again.
            if (!EnsureLoaded())
            {
                CozyRoomPlugin.Log?.LogWarning("[CozyWindow] Original window.glb mesh missing. No procedural cube window will be created.");
                return;
            }

            // SetParent with worldPositionStays false makes every centre below a local position
            // inside the room's transform, not a world position.
            var parent = new GameObject("CozyDaylightWindows");
            parent.transform.SetParent(room.transform, false);

            Vector3 livingCenter, livingNormal;
            // v2.4.13: strict fixed placement for the living-room panorama window.
            CozyComputerManager.TryGetLivingWindowPlacement(out livingCenter, out livingNormal);
            // Replaces whatever the placement query returned with fixed coordinates while openings
            // are enabled. The into-room direction is world -X here and +X for the study, so the
            // two windows face opposite ways.
            if (OtherWindowOpeningsEnabled) { livingCenter = new Vector3(13.84f, 2.05f, 8.31f); livingNormal = Vector3.left; }
            AddOriginalGLB(parent.transform, "LivingRoom_OriginalGLB_MainWindow",
                livingCenter, livingNormal, 1f, 0.22f);

            Vector3 studyCenter, studyNormal;
            CozyComputerManager.TryGetStudyWindowPlacement(out studyCenter, out studyNormal);
            // Same override for the study; its file is loaded separately and only the study window
            // depends on it, so a missing study file still leaves the living and kitchen windows
            // built.
            if (OtherWindowOpeningsEnabled) { studyCenter = new Vector3(-9.8f, 2.34f, -3.6f); studyNormal = Vector3.right; }
            if (EnsureStudyLoaded())
                AddStudyGLB(parent.transform, "Study_OriginalGLB_Window", studyCenter, studyNormal);
            else
                CozyRoomPlugin.Log?.LogWarning("[CozyWindow] Missing separate study window GLB mesh; study window not created.");

            // Kitchen opening v2.4.13.
            AddOriginalGLB(parent.transform, "KitchenLeft_OriginalGLB_Window1",
                new Vector3(-2.08f, 2.08f, 15.0f), Vector3.right, 0.88f, 2.30f);
            // Both kitchen windows share X, height, direction and scale; only Z differs, 15.0
            // versus 21.4, so they sit 6.4 m apart along the same wall. Their names must start
            // with the prefix that AddOriginalGLB matches.
            AddOriginalGLB(parent.transform, "KitchenLeft_OriginalGLB_Window2",
                new Vector3(-2.08f, 2.08f, 21.4f), Vector3.right, 0.88f, 2.30f);
        }

        /// <summary>
        /// Builds one window from the shared mesh parts. It uses the name string to decide
        /// placement, scale and extras, so renaming a caller's window changes its behaviour.
        /// </summary>
        private static void AddOriginalGLB(Transform parent, string name, Vector3 center,
            Vector3 intoRoom, float scale, float lightIntensity)
        {
            var window = new GameObject(name);
            window.transform.SetParent(parent, false);
            // Ordinal prefix matching is used for the recess, while the exact-name test further
            // down decides glazing, so any other name with this prefix would be recessed but get
            // no glass.
            bool isKitchenWindow = name.StartsWith("KitchenLeft_OriginalGLB_Window", StringComparison.Ordinal);
            bool isLivingWindow = name == "LivingRoom_OriginalGLB_MainWindow";
            // Moves the root outward along the into-room axis. Worked example: a kitchen centre
            // (-2.08, 2.08, 15.0) with direction +X and recess 0.5 lands at (-2.58, 2.08, 15.0).
            // The living centre (13.84, 2.05, 8.31) with direction -X moves 0.36 to (14.20, 2.05,
            // 8.31).
            window.transform.localPosition = (isKitchenWindow && KitchenSunTestEnabled)
                ? center - intoRoom.normalized * kitchenWindowRecess
                : (isLivingWindow && OtherWindowOpeningsEnabled)
                    ? center - intoRoom.normalized * 0.36f
                    : center;
            window.transform.localRotation = Quaternion.LookRotation(intoRoom, Vector3.up);
            // The living window is stretched only on local X. With scale 1 it gets (1.12, 1, 1),
            // while kitchen windows get a uniform 0.88. This scale also multiplies every child
            // offset and light position below.
            window.transform.localScale = (name == "LivingRoom_OriginalGLB_MainWindow")
                ? new Vector3(1.12f * scale, scale, scale)  // +12% lower-window width only; unchanged height/depth
                : Vector3.one * scale;

            // Every piece shares the cached mesh and material objects, so changing one material at
            // runtime changes it on every window built from this file.
            foreach (var mp in sourceParts)
            {
                var piece = new GameObject(mp.name);
                piece.transform.SetParent(window.transform, false);
                piece.AddComponent<MeshFilter>().sharedMesh = mp.mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterial = materials[mp.material];
            }

            // Each cut opening receives transparent glazing, an exterior card and daylight.
            bool isKitchenCutWindow = name == "KitchenLeft_OriginalGLB_Window1"
                || name == "KitchenLeft_OriginalGLB_Window2";
            bool isLivingCutWindow = isLivingWindow;
            // Within this if, the three branches below depend on the two flags. A kitchen window
            // with the kitchen test off, or the living window with openings off, falls through to
            // AddOutdoorView's opaque pane.
            if (isKitchenCutWindow || isLivingCutWindow)
            {
                if (isKitchenCutWindow && KitchenSunTestEnabled)
                {
                    AddTransparentKitchenGlass(window.transform);
                    // Only Window1 carries the sky card; one wide card behind it also sits behind
                    // Window2 (see AddKitchenSkyBackdrop). The flag also picks which of the two
                    // spot setups AddKitchenWindowSunlight builds.
                    bool first = name.EndsWith("Window1", StringComparison.Ordinal);
                    if (first) AddKitchenSkyBackdrop(window.transform);
                    // v2.4.14: each kitchen window gets a warm, angled, SOFT-shadow sun.
                    AddKitchenWindowSunlight(window.transform, first);
                }
                else if (isLivingWindow && OtherWindowOpeningsEnabled)
                {
                    // The living window reuses the kitchen glass mesh and material, so
                    // GlassOpacity also sets the living glass alpha.
                    AddTransparentKitchenGlass(window.transform);
                    AddPastelExterior(window.transform, "LivingExteriorSky", 14f, 10f);
                    AddAngledWindowDaylight(window.transform, "LivingSunAngled", 48f, 4.6f, 72f, 0.30f);
                }
                else
                    AddOutdoorView(window.transform);

                // The trigger collider gives CozyWallWindowMover something to hit; it is only
                // added when the living window is not fixed.
                if (name == "LivingRoom_OriginalGLB_MainWindow" && !OtherWindowOpeningsEnabled)
                {
                    var box = window.AddComponent<BoxCollider>();
                    box.center = Vector3.zero;
                    box.size = new Vector3(1.78f, 2.12f, 0.16f);
                    box.isTrigger = true;
                    window.AddComponent<CozyWallWindowMover>();
                }
            }
        }

        /// <summary>
        /// v2.4.12: transparent glazing for each original cut opening.
        /// Eight natural panes keep the original union and leave the original mullions.
        /// Uses an explicit transparent HDRP material (full RGB + low real alpha).
        /// </summary>
        private static void AddTransparentKitchenGlass(Transform window)
        {
            // One child holds all eight panes as a single mesh, drawn with one material.
            var glass = new GameObject("Kitchen_TransparentGlass_8Panes");
            glass.transform.SetParent(window, false);
            // Keep every pane inside the actual original bay, 2.5 cm in.
            glass.transform.localPosition = new Vector3(0f, 0f, 0.025f);

            // Eight quads built in two columns and four rows. Each quad adds 4 vertices and 6
            // indices, which gives 32 vertices and 48 indices, matching the list capacities.
            var mesh = new Mesh();
            mesh.name = "KitchenClearGlassPaneQuads";
            // Four long panes per sash, leaving the original carryover bars.
            float[] left = { -0.755f, 0.055f };
            // Column intervals are -0.755..-0.025 and 0.055..0.76 in window-local units, so an 8
            // cm gap stays open between the sashes for the mesh's own bars.
            float[] right = { -0.025f, 0.76f };
            float[] bottoms = { -1.055f, -0.455f, 0.065f, 0.565f };
            float[] tops = { -0.545f, -0.095f, 0.495f, 1.015f };
            // The UVs below are 0..1 per pane, so a texture would repeat once in each pane rather
            // than span the whole window.
            var v = new List<Vector3>(32); var u = new List<Vector2>(32); var t = new List<int>(48);
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 2; col++)
                {
                    float l = left[col], r = right[col], b = bottoms[row], tp = tops[row];
                    int start = v.Count;
                    v.Add(new Vector3(l, b, 0f)); v.Add(new Vector3(r, b, 0f));
                    v.Add(new Vector3(l, tp, 0f)); v.Add(new Vector3(r, tp, 0f));
                    u.Add(Vector2.zero); u.Add(Vector2.right); u.Add(Vector2.up); u.Add(Vector2.one);
                    // Both triangles share the diagonal from vertex start+1 to start+2. The
                    // winding order sets the face normal; culling is switched off below, so both
                    // sides render anyway.
                    t.Add(start); t.Add(start + 1); t.Add(start + 2);
                    t.Add(start + 1); t.Add(start + 3); t.Add(start + 2);
                }
            }
            // RecalculateNormals needs the triangles set first; every vertex lies in z = 0, so all
            // normals share one axis.
            mesh.SetVertices(v); mesh.SetUVs(0, u); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            glass.AddComponent<MeshFilter>().sharedMesh = mesh;
            var box = glass.AddComponent<BoxCollider>();
            // A 2.20 × 2.45 × 0.08 non-trigger box over the panes keeps the player from walking
            // through the opening.
            box.center = Vector3.zero; box.size = new Vector3(2.20f, 2.45f, 0.08f);

            // Shader.Find returns null when the shader is not in the build, so the Standard
            // fallback keeps the material from being built with a null shader.
            var shader = Shader.Find("HDRP/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            var material = new Material(shader);
            material.name = "KitchenGlass_Transparent_Test";
            // The alpha is the clamped GlassOpacity, 0.02..0.8; the pale blue-white RGB is the
            // same for every pane.
            var tintColor = new Color(0.93f, 0.97f, 1f, kitchenGlassAlpha);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tintColor);
            if (material.HasProperty("_Color")) material.SetColor("_Color", tintColor);
            material.color = tintColor;
            if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", 1f);
            if (material.HasProperty("_BlendMode")) material.SetFloat("_BlendMode", 0f);
            if (material.HasProperty("_AlphaCutoffEnable")) material.SetFloat("_AlphaCutoffEnable", 0f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", 5f);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", 10f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.55f);
            if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", 0f);
            // Each property write is guarded by HasProperty, so the same code works on either
            // shader. The tag, keywords and render queue 3000 are set without a guard so that the
            // material renders in the transparent pass.
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.EnableKeyword("_BLENDMODE_ALPHA");
            material.renderQueue = 3000;
            // The helper's behaviour is not shown here; it runs after every property is set so
            // that it sees the final state.
            CozyWindowMaterialUtility.ValidateHDRP(material);

            // Shadows are off in both directions so the glass does not block the spot lights
            // placed behind it.
            var renderer = glass.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// One flat card behind the kitchen wall, coloured by a vertical gradient texture. No
        /// collider is added, so it never blocks movement.
        /// </summary>
        private static void AddKitchenSkyBackdrop(Transform window)
        {
            var sky = new GameObject("Kitchen_ExteriorSoftSky_Backdrop_NoCollider");
            sky.transform.SetParent(window, false);
            // Slightly farther behind the original opening. Configurable size covers
            // survey edges; no new GLB or side wall is created.
            sky.transform.localPosition = new Vector3(-3.2f, -0.65f, -1.4f);
            var mesh = new Mesh();
            mesh.name = "KitchenExteriorSkyCard";
            // With the defaults 18 × 13, the corners sit at ±9 and ±6.5. Because the parent window
            // has scale 0.88, the world size is about 15.8 × 11.4.
            float hw = kitchenBackdropWidth * 0.5f, hh = kitchenBackdropHeight * 0.5f;
            mesh.vertices = new[] { new Vector3(-hw, -hh, 0f), new Vector3(hw, -hh, 0f), new Vector3(-hw, hh, 0f), new Vector3(hw, hh, 0f) };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            mesh.triangles = new[] { 0, 1, 2, 1, 3, 2 };
            mesh.RecalculateNormals();
            sky.AddComponent<MeshFilter>().sharedMesh = mesh;

            // No multiplied white haze. Pixel colours are the meadow greens and sky blues;
            // the same texture is used for the unlit, base-colour and main texture slots
            // with white tints so the visible tone is stable.
            var tex = new Texture2D(8, 128, TextureFormat.RGBA32, false);
            tex.name = "KitchenExteriorWarmPastelSky";
            // Each of the 128 rows gets one colour; the 8 identical columns only give the texture
            // some width.
            for (int y = 0; y < 128; y++)
            {
                // y / 127 maps row 0 to 0 and row 127 exactly to 1, so both ends of the gradient
                // are hit.
                Color c = EvaluatePastelSky(y / 127f);
                for (int x = 0; x < 8; x++) tex.SetPixel(x, y, c);
            }
            // Clamp keeps the bottom and top rows from bleeding into each other when sampling at
            // the card's edges.
            tex.Apply(); tex.wrapMode = TextureWrapMode.Clamp;
            // Unlit, so lights in the room do not brighten or darken the view. The texture is
            // written into every slot the found shader has.
            var shader = Shader.Find("HDRP/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Texture");
            var mat = new Material(shader);
            mat.name = "KitchenExteriorSky_OnlyVisibleThroughOpening";
            if (mat.HasProperty("_UnlitColorMap")) mat.SetTexture("_UnlitColorMap", tex);
            if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
            if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", Color.white);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
            if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 0f); // double-sided safety
            var rend = sky.AddComponent<MeshRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }

        /// <summary>
        /// Builds one spot light per kitchen window. Both read RightAngledIntensity and
        /// RightSunRange; the flag only selects the half-strength variant.
        /// </summary>
        private static void AddKitchenWindowSunlight(Transform window, bool isFirstWindow)
        {
            // Example: a SunIntensity of 150 gives a scale of 2, so window 2 gets 67 × 2 = 134 and
            // window 1 gets 67 × 2 × 0.5 = 67.
            float strengthScale = kitchenSunStrength / 75f;
            // The first window gets the same position and aim as the second, but half the
            // intensity, 80 % of the range (5 × 0.8 = 4 m) and a 65° cone instead of 70°.
            if (isFirstWindow)
            {
                // Requested correction: the first kitchen window carries half of the
                // second window's angled daylight. Shadows are soft on both lights.
                var left = new GameObject("KitchenWindow1_HalfStrengthAngledSun_Spot");
                left.transform.SetParent(window, false);
                left.transform.localPosition = new Vector3(-0.42f, 0.29f, -0.72f);
                // Aim is mostly local forward (into the room), tilted down by -0.43 and sideways
                // by +0.36, so the beam lands diagonally on the floor and wall.
                left.transform.localRotation = Quaternion.LookRotation((new Vector3(0.36f, -0.43f, 1f)).normalized, Vector3.up);
                var leftLight = left.AddComponent<Light>();
                leftLight.type = LightType.Spot;
                leftLight.color = new Color(1.00f, 0.955f, 0.870f);
                leftLight.intensity = kitchenRightIntensity * strengthScale * 0.5f;
                leftLight.range = kitchenRightRange * 0.80f;
                leftLight.spotAngle = 65f;
                leftLight.shadows = LightShadows.Soft;
                // A zero SunIntensity or a zero RightAngledIntensity gives intensity 0, which
                // disables the light rather than leaving an invisible shadow-casting light.
                leftLight.enabled = leftLight.intensity > 0.01f;
                if (CozyRoomPlugin.Log != null)
                    CozyRoomPlugin.Log.LogInfo($"[KitchenDaylight] Left window HALF sun: intensity={leftLight.intensity}, range={leftLight.range}, soft shadows enabled.");
                // Returns early so the first window never also receives the full-strength light.
                return;
            }

            // Second requested sun: warm, soft, obviously angled. Spotlight beam and
            // Soft PCSS shadows are produced on the plastered wall; emission remains off.
            var right = new GameObject("KitchenWindow2_ShortAngledSun_Spot");
            right.transform.SetParent(window, false);
            right.transform.localPosition = new Vector3(-0.42f, 0.29f, -0.72f);
            right.transform.localRotation = Quaternion.LookRotation((new Vector3(0.36f, -0.43f, 1f)).normalized, Vector3.up);
            var rightLight = right.AddComponent<Light>();
            rightLight.type = LightType.Spot;
            rightLight.color = new Color(1.00f, 0.955f, 0.870f);
            // Unlike the first window, there are no extra factors: 67 at the default scale of 1.
            rightLight.intensity = kitchenRightIntensity * strengthScale;
            rightLight.range = kitchenRightRange;
            rightLight.spotAngle = 70f;
            rightLight.shadows = LightShadows.Soft;
            rightLight.enabled = rightLight.intensity > 0.01f;
            if (CozyRoomPlugin.Log != null)
                CozyRoomPlugin.Log.LogInfo($"[KitchenSunTest] Second window: angled sun, intensity={rightLight.intensity}, range={rightLight.range}, horizontalBias=+0.36.");
        }

        // v2.4.12 pastel meadow / sky gradient used by the exterior cards.
        private static Color EvaluatePastelSky(float t)
        {
            // The parameter t runs 0 (bottom) to 1 (top). The lower 26 % blends green tones; the
            // rest blends toward sky blue. Example: t = 0.13 gives SmoothStep(0.5) = 0.5, halfway
            // between the two greens.
            if (t < 0.26f)
            {
                // Ground horizon: warm green ground to pale aquatic green.
                return Color.Lerp(new Color(0.68f, 0.80f, 0.68f), new Color(0.80f, 0.91f, 0.80f),
                    Mathf.SmoothStep(0f, 1f, t / 0.26f));
            }
            // The remaining span 0.26..1 is rescaled to 0..1 by dividing by 0.74, so t = 0.63 is
            // halfway to the top colour.
            return Color.Lerp(new Color(0.80f, 0.91f, 0.86f), new Color(0.75f, 0.87f, 0.97f),
                Mathf.SmoothStep(0f, 1f, (t - 0.26f) / 0.74f));
        }

        /// <summary>
        /// Same card-and-gradient build as the kitchen backdrop, but centred behind the window and
        /// sized by the caller. The callers use 14 × 10 for both living and study.
        /// </summary>
        private static void AddPastelExterior(Transform window, string name, float width, float height)
        {
            var panel = new GameObject(name + "_NoCollider");
            panel.transform.SetParent(window, false);
            // Centred on the window horizontally, 0.5 down and 1.65 behind it. These are local
            // units, so the window's own scale applies.
            panel.transform.localPosition = new Vector3(0f, -0.50f, -1.65f);
            var mesh = new Mesh(); mesh.name = name + "_SkyMesh";
            float hw = width * 0.5f, hh = height * 0.5f;
            mesh.vertices = new[] { new Vector3(-hw,-hh,0), new Vector3(hw,-hh,0), new Vector3(-hw,hh,0), new Vector3(hw,hh,0) };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            mesh.triangles = new[] { 0,1,2, 1,3,2 };
            mesh.RecalculateNormals();
            panel.AddComponent<MeshFilter>().sharedMesh = mesh;
            var tex = new Texture2D(8, 128, TextureFormat.RGBA32, false);
            tex.name = name + "_PastelGreenBlue";
            for (int y = 0; y < 128; y++) { Color c = EvaluatePastelSky(y/127f); for(int x=0;x<8;x++) tex.SetPixel(x,y,c); }
            tex.Apply(); tex.wrapMode = TextureWrapMode.Clamp;
            // Chained fallbacks pick the first shader that exists; every texture or colour
            // assignment below is guarded, so any of the three works.
            var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Standard");
            var mat = new Material(shader); mat.name = name + "_Material";
            if (mat.HasProperty("_UnlitColorMap")) mat.SetTexture("_UnlitColorMap", tex);
            if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
            if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", Color.white);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
            if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 0f);
            var rend = panel.AddComponent<MeshRenderer>(); rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rend.receiveShadows = false;
        }

        // Calm parameterised soft light for living/study openings.
        private static void AddSoftWindowDaylight(Transform window, string name,
            float intensity, float range, float angle)
        {
            // Builds a spot without shadows from the given intensity, range and cone angle, aimed
            // slightly down into the room and scaled by SunIntensity like the other lights.
            var sun = new GameObject(name + "_WarmSpot");
            sun.transform.SetParent(window, false);
            sun.transform.localPosition = new Vector3(-0.05f, 0.18f, -0.65f);
            sun.transform.localRotation = Quaternion.LookRotation(new Vector3(0.03f, -0.22f, 1f), Vector3.up);
            var light = sun.AddComponent<Light>();
            light.type = LightType.Spot;
            light.color = new Color(1.00f, 0.959f, 0.894f);
            // Same 75 baseline as every other light, so one setting scales all suns together.
            light.intensity = intensity * (kitchenSunStrength / 75f);
            light.range = range; light.spotAngle = angle; light.shadows = LightShadows.None;
        }

        // Short angled living/study sun, not an inward wall spotlight. Soft shadow.
        private static void AddAngledWindowDaylight(Transform window, string name,
            float intensity, float range, float angle, float horizontalBias)
        {
            // Builds a shadow-casting spot behind the glass. The caller picks intensity, range,
            // cone and sideways tilt.
            var sun = new GameObject(name + "_AngledSun");
            sun.transform.SetParent(window, false);
            // Start behind the glass and aim diagonally into the room.
            sun.transform.localPosition = new Vector3(-0.40f, 0.28f, -0.74f);
            // The horizontalBias becomes the sideways component of the aim; the living window
            // passes 0.30, so its beam angles across the room, while the downward part stays
            // -0.40.
            sun.transform.localRotation = Quaternion.LookRotation(new Vector3(horizontalBias, -0.40f, 1f).normalized, Vector3.up);
            var light = sun.AddComponent<Light>();
            light.type = LightType.Spot;
            light.color = new Color(1.00f, 0.955f, 0.880f);
            light.intensity = intensity * (kitchenSunStrength / 75f);
            light.range = range; light.spotAngle = angle;
            light.shadows = LightShadows.Soft;
            // Disabled rather than removed at zero strength, so the object remains in the
            // hierarchy.
            light.enabled = light.intensity > 0.01f;
        }

        /// <summary>
        /// Fixed study sun: intensity 64 × scale, range 5.7, cone 70°. Its downward tilt of -0.68
        /// is steeper than the kitchen's -0.43, so more of the beam reaches the floor and desk.
        /// </summary>
        private static void AddStudyFloorSunlight(Transform window)
        {
            var sun = new GameObject("StudyWindow_ShortAngledSun_Spot");
            sun.transform.SetParent(window, false);
            // Placed behind the study glass on the outside, like the kitchen lights, so the
            // frame's shadow-casting parts shade the beam.
            sun.transform.localPosition = new Vector3(-0.42f, 0.26f, -0.74f);
            // Real natural beam: bright on floor/desk, short range, diffuse falloff,
            // and angled shadows cast by the actual study frame.
            sun.transform.localRotation = Quaternion.LookRotation(new Vector3(0.36f, -0.68f, 1f).normalized, Vector3.up);
            var light = sun.AddComponent<Light>();
            light.type = LightType.Spot;
            light.color = new Color(1.00f, 0.955f, 0.870f);
            light.intensity = 64f * (kitchenSunStrength / 75f);
            light.range = 5.7f;
            light.spotAngle = 70f;
            light.shadows = LightShadows.Soft;
            light.enabled = light.intensity > 0.01f;
        }

        /// <summary>
        /// Builds an opaque, softly shaded pane instead of an opening, used when a cut window's
        /// flag is off. It uses the same eight pane rectangles as the clear glass, but no
        /// transparency settings.
        /// </summary>
        private static void AddOutdoorView(Transform window)
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Brightness peaks at the centre columns and falls to 0.88 at the sides. For x
                    // = 0, edge = 1 and shade = 0.88; for x = 31, edge ≈ 0.016 and shade ≈ 0.929.
                    float edge = Mathf.Abs(x - 31.5f) / 31.5f;
                    float shade = 0.88f + 0.05f * (1f - edge);
                    tex.SetPixel(x, y, new Color(shade, shade * 0.99f, shade * 0.96f, 1f));
                }
            }
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            var panel = new GameObject("OpaqueWhiteGlass_NoHole_NoScenery");
            panel.transform.SetParent(window, false);
            panel.transform.localPosition = new Vector3(0f, 0f, 0.025f);
            var mesh = new Mesh();
            mesh.name = "EightRecessedGlassPaneQuads";
            // Eight recessed quads: the bay cut remains while CarryoverBars are drawn in front.
            float[] left = { -0.755f, 0.055f };
            float[] right = { -0.025f, 0.76f };
            float[] bottoms = { -1.055f, -0.455f, 0.065f, 0.565f };
            float[] tops = { -0.545f, -0.095f, 0.495f, 1.015f };
            var v = new System.Collections.Generic.List<Vector3>(32);
            var u = new System.Collections.Generic.List<Vector2>(32);
            var t = new System.Collections.Generic.List<int>(48);
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 2; col++)
                {
                    float l = left[col], r = right[col], bot = bottoms[row], top = tops[row];
                    int start = v.Count;
                    v.Add(new Vector3(l, bot, 0)); v.Add(new Vector3(r, bot, 0));
                    v.Add(new Vector3(l, top, 0)); v.Add(new Vector3(r, top, 0));
                    // The UVs map window coordinates onto one texture across all panes, unlike the
                    // per-pane UVs of the glass. Example: the left edge -0.755 gives u = (−0.755 +
                    // 0.84) / 1.68 ≈ 0.051.
                    u.Add(new Vector2((l+0.84f)/1.68f,(bot+1.075f)/2.14f));
                    u.Add(new Vector2((r+0.84f)/1.68f,(bot+1.075f)/2.14f));
                    u.Add(new Vector2((l+0.84f)/1.68f,(top+1.075f)/2.14f));
                    u.Add(new Vector2((r+0.84f)/1.68f,(top+1.075f)/2.14f));
                    t.Add(start); t.Add(start+1); t.Add(start+2); t.Add(start+1); t.Add(start+3); t.Add(start+2);
                }
            }
            mesh.SetVertices(v); mesh.SetUVs(0,u); mesh.SetTriangles(t,0);
            mesh.RecalculateNormals();
            panel.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Unlit with no light settings, so the pane keeps a constant tone regardless of the
            // room's lighting.
            var shader = Shader.Find("HDRP/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Texture");
            if (shader == null) shader = Shader.Find("Standard");
            var mat = new Material(shader);
            if (mat.HasProperty("_UnlitColorMap")) mat.SetTexture("_UnlitColorMap", tex);
            var pastelGlass = new Color(0.90f, 0.92f, 0.94f);
            if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", pastelGlass);
            if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", pastelGlass);
            // The grey-blue tint multiplies the texture, so the final colour is slightly darker
            // than the 0.88..0.93 shades.
            mat.color = pastelGlass;
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
            mat.mainTexture = tex;
            if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 0f);
            panel.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Builds the study window from its own parts and materials. Unlike AddOriginalGLB it
        /// applies no scale, and it decides every extra from the openings flag rather than from the
        /// name.
        /// </summary>
        private static void AddStudyGLB(Transform parent, string name, Vector3 center, Vector3 intoRoom)
        {
            var window = new GameObject(name);
            window.transform.SetParent(parent, false);
            // The recess is 0.38 outward. Example: centre (-9.8, 2.34, -3.6) with direction +X
            // lands at (-10.18, 2.34, -3.6).
            window.transform.localPosition = OtherWindowOpeningsEnabled
                ? center - intoRoom.normalized * 0.38f : center;
            window.transform.localRotation = Quaternion.LookRotation(intoRoom, Vector3.up);
            foreach (var mp in studyParts)
            {
                var piece = new GameObject(mp.name);
                piece.transform.SetParent(window.transform, false);
                piece.AddComponent<MeshFilter>().sharedMesh = mp.mesh;
                var renderer = piece.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = studyMaterials[mp.material];
                // Glass pieces stop casting and receiving shadows only when openings are enabled,
                // so the outside sun can pass through them.
                if (OtherWindowOpeningsEnabled && mp.material == "Glass_Crystal")
                {
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
                // Every non-glass piece stops receiving shadows and ignores light and reflection
                // probes; among them, only pieces with this one material cast shadows.
                if (mp.material != "Glass_Crystal")
                {
                    // Only the white metal frame casts shadows; frame parts receive none.
                    renderer.receiveShadows = false;
                    renderer.shadowCastingMode = mp.material == "metal_blanco"
                        ? UnityEngine.Rendering.ShadowCastingMode.On
                        : UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                }
            }
            // The sky card and the sun are only added for the open window; the closed study window
            // just shows its glass material.
            if (OtherWindowOpeningsEnabled)
            {
                AddPastelExterior(window.transform, "StudyExteriorSky", 14f, 10f);
                AddStudyFloorSunlight(window.transform);
            }
            // The collider is always added. When open it is a solid blocker slightly larger than
            // the frame; when closed it is a trigger sized to match CozyWallWindowMover's
            // dimensions.
            var collider = window.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 0f, 0.02f);
            collider.size = OtherWindowOpeningsEnabled ? new Vector3(2.34f, 2.52f, 0.14f) : new Vector3(2.12f, 2.10f, 0.12f);
            collider.isTrigger = !OtherWindowOpeningsEnabled;
            // The PlacementId and size values are read by the mover, whose logic is not part of
            // this class.
            if (!OtherWindowOpeningsEnabled)
            {
                var mover = window.AddComponent<CozyWallWindowMover>();
                mover.PlacementId = "study"; mover.WindowWidth = 2.18f; mover.WindowHeight = 2.15f;
            }
        }

        /// <summary>
        /// One loaded mesh piece, with its part name and the material key used to look up the
        /// shared material.
        /// </summary>
        private sealed class WindowPart { public string name; public string material; public Mesh mesh; }
        /// <summary>
        /// These caches stay null until a load succeeds. A failed load leaves them null, so the
        /// next Ensure call tries the file again.
        /// </summary>
        private static List<WindowPart> sourceParts;
        private static List<WindowPart> studyParts;
        /// <summary>
        /// Keyed by material name from the file; each distinct name is built once, however many
        /// parts use it.
        /// </summary>
        private static Dictionary<string, Material> materials;
        private static Dictionary<string, Material> studyMaterials;

        /// <summary>
        /// Reads the study mesh file with the same binary layout and limits as EnsureLoaded, but
        /// stores the result in the study caches and builds materials with LoadStudyMaterial.
        /// </summary>
        private static bool EnsureStudyLoaded()
        {
            // Once loaded, returns at once without touching the file again; the materials keep
            // whatever flag values were in effect at that first load.
            if (studyParts != null && studyParts.Count > 0) return true;
            string path = Path.Combine(AssetDir, "CozyStudyWindow.cwm1");
            // A missing file is a quiet false; Install logs it as a warning.
            if (!File.Exists(path)) return false;
            try
            {
                var parts = new List<WindowPart>(); var mats = new Dictionary<string, Material>();
                using (var fs = File.OpenRead(path)) using (var br = new BinaryReader(fs))
                {
                    // Layout: a 4-byte signature, an int32 version, an int32 part count, then for
                    // each part two length-prefixed names, the vertices (5 floats each: position
                    // xyz and uv), and the triangle indices.
                    var sig = br.ReadBytes(4);
                    if (sig.Length != 4 || sig[0] != (byte)'C' || sig[1] != (byte)'W' || sig[2] != (byte)'N' || sig[3] != (byte)'1')
                        throw new InvalidDataException("Bad study window mesh signature");
                    // BinaryReader reads little-endian int32 values; a truncated file throws
                    // EndOfStreamException, which the catch below turns into a logged false.
                    int version = br.ReadInt32(); int count = br.ReadInt32();
                    if (version != 1 || count < 1 || count > 70) throw new InvalidDataException("Bad study window mesh count");
                    for (int i = 0; i < count; i++)
                    {
                        string name = ReadName(br), material = ReadName(br);
                        // Limits reject corrupt counts before allocating arrays: 3..100000
                        // vertices per part.
                        int vc = br.ReadInt32(); if (vc < 3 || vc > 100000) throw new InvalidDataException("Bad study mesh vertex count");
                        var verts = new Vector3[vc]; var uvs = new Vector2[vc];
                        for (int v = 0; v < vc; v++) { verts[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()); uvs[v] = new Vector2(br.ReadSingle(), br.ReadSingle()); }
                        // The index count must be a whole number of triangles, 3..500000, and each
                        // index below must point at an existing vertex, so Unity never gets an
                        // out-of-range triangle.
                        int tc = br.ReadInt32(); if (tc < 3 || tc % 3 != 0 || tc > 500000) throw new InvalidDataException("Bad study index count");
                        var tris = new int[tc]; for (int t = 0; t < tc; t++) { int k = br.ReadInt32(); if (k<0||k>=vc) throw new InvalidDataException("Bad study index"); tris[t]=k; }
                        // The 32-bit index format lets a part go past 65535 vertices, which the
                        // 100000 limit allows.
                        var mesh = new Mesh(); mesh.name=name; mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
                        mesh.vertices=verts; mesh.uv=uvs; mesh.triangles=tris; mesh.RecalculateNormals(); mesh.RecalculateBounds();
                        parts.Add(new WindowPart{name=name, material=material, mesh=mesh});
                        if(!mats.ContainsKey(material)) mats.Add(material, LoadStudyMaterial(material));
                    }
                }
                // The caches are assigned only after every part has been read, so an exception
                // halfway leaves them unchanged.
                studyParts = parts; studyMaterials = mats; return true;
            }
            catch(Exception ex) { CozyRoomPlugin.Log?.LogError("[CozyWindow] Cannot read study GLB mesh: "+ex); return false; }
        }

        /// <summary>
        /// Picks the study material by name and by the openings flag. Because the result is cached,
        /// the flag's value at first load wins.
        /// </summary>
        private static Material LoadStudyMaterial(string name)
        {
            // With openings on, study glass becomes a transparent lit material with alpha 0.14,
            // built the same way as the kitchen glass but with a fixed alpha.
            if (name == "Glass_Crystal" && OtherWindowOpeningsEnabled)
            {
                // Actual transparent glazing: the exterior and daylight show through.
                var clear = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard"));
                clear.name = "StudyGlass_ClearNaturalLight";
                var glassColor = new Color(0.91f, 0.96f, 1.00f, 0.14f);
                if (clear.HasProperty("_BaseColor")) clear.SetColor("_BaseColor", glassColor);
                if (clear.HasProperty("_Color")) clear.SetColor("_Color", glassColor);
                clear.color = glassColor;
                if (clear.HasProperty("_SurfaceType")) clear.SetFloat("_SurfaceType", 1f);
                if (clear.HasProperty("_BlendMode")) clear.SetFloat("_BlendMode", 0f);
                if (clear.HasProperty("_SrcBlend")) clear.SetFloat("_SrcBlend", 5f);
                if (clear.HasProperty("_DstBlend")) clear.SetFloat("_DstBlend", 10f);
                if (clear.HasProperty("_ZWrite")) clear.SetFloat("_ZWrite", 0f);
                if (clear.HasProperty("_CullMode")) clear.SetFloat("_CullMode", 0f);
                clear.SetOverrideTag("RenderType", "Transparent");
                clear.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                clear.EnableKeyword("_BLENDMODE_ALPHA");
                clear.renderQueue = 3000;
                CozyWindowMaterialUtility.ValidateHDRP(clear);
                return clear;
            }

            // With openings off, the glass is an opaque, unlit blue-grey, so the blocked window
            // still looks glazed without needing anything behind it.
            if (name == "Glass_Crystal")
            {
                var mat = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard"));
                var dim = new Color(0.78f, 0.85f, 0.92f);
                if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", dim);
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", dim);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", dim);
                if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 0f);
                if (mat.HasProperty("_DoubleSidedEnable")) mat.SetFloat("_DoubleSidedEnable", 1f);
                return mat;
            }
            // Pure white emissive; not a white albedo that can generate a blow-out.
            var white = new Color(0.985f, 0.985f, 0.985f);
            // Every other material name, such as the frame metal, gets this near-white HDRP
            // material plus emission.
            var material = CozyRoomManager.CreateHDRPMaterial(white, null, null, 0.85f);
            material.EnableKeyword("_EMISSION");
            if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", white * 0.85f);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", white * 0.85f);
            if (material.HasProperty("_EmissiveColorLDR")) material.SetColor("_EmissiveColorLDR", white * 0.85f);
            // These settings go through the helper instead of HasProperty checks, with exposure
            // weight, intensity mode, albedo influence and indirect lighting all zeroed.
            CozyWindowMaterialUtility.SetFloat(material, "_EmissiveExposureWeight", 0f);
            CozyWindowMaterialUtility.SetFloat(material, "_UseEmissiveIntensity", 0f);
            CozyWindowMaterialUtility.SetFloat(material, "_AlbedoAffectEmissive", 0f);
            CozyWindowMaterialUtility.SetFloat(material, "_IncludeIndirectLighting", 0f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.25f);
            CozyWindowMaterialUtility.ValidateHDRP(material);
            return material;
        }

        /// <summary>
        /// Loads the shared window mesh used by the living and both kitchen windows. The file
        /// checks match EnsureStudyLoaded; materials come from LoadMaterial.
        /// </summary>
        private static bool EnsureLoaded()
        {
            // The cached list is only non-empty after a full successful read, since the count
            // check rejects files with zero parts.
            if (sourceParts != null && sourceParts.Count > 0) return true;
            string path = Path.Combine(AssetDir, "CozyOriginalWindow.cwm1");
            if (!File.Exists(path)) return false;
            try
            {
                var parts = new List<WindowPart>();
                var mats = new Dictionary<string, Material>();
                using (var fs = File.OpenRead(path)) using (var br = new BinaryReader(fs))
                {
                    var sig = br.ReadBytes(4);
                    // The signature is compared byte by byte, so any other header, or a file
                    // shorter than 4 bytes, is rejected before more is read.
                    if (sig.Length != 4 || sig[0] != (byte)'C' || sig[1] != (byte)'W' || sig[2] != (byte)'N' || sig[3] != (byte)'1')
                        throw new InvalidDataException("Bad window mesh signature");
                    int version = br.ReadInt32();
                    int count = br.ReadInt32();
                    // Only version 1 is accepted, with 1..70 parts.
                    if (version != 1 || count < 1 || count > 70) throw new InvalidDataException("Bad mesh count");
                    for (int i = 0; i < count; i++)
                    {
                        string name = ReadName(br), material = ReadName(br);
                        int vc = br.ReadInt32(); if (vc < 3 || vc > 100000) throw new InvalidDataException("Bad vertex count");
                        var verts = new Vector3[vc]; var uvs = new Vector2[vc];
                        for (int v = 0; v < vc; v++) { verts[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()); uvs[v] = new Vector2(br.ReadSingle(), br.ReadSingle()); }
                        int tc = br.ReadInt32(); if (tc < 3 || tc % 3 != 0 || tc > 500000) throw new InvalidDataException("Bad triangle count");
                        var tris = new int[tc];
                        // Each index is checked against this part's own vertex count, not a global
                        // one.
                        for (int t = 0; t < tc; t++) { int k = br.ReadInt32(); if (k < 0 || k >= vc) throw new InvalidDataException("Bad triangle index"); tris[t] = k; }
                        var mesh = new Mesh(); mesh.name = name; mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        mesh.vertices = verts; mesh.uv = uvs; mesh.triangles = tris; mesh.RecalculateNormals(); mesh.RecalculateBounds();
                        parts.Add(new WindowPart { name = name, material = material, mesh = mesh });
                        if (!mats.ContainsKey(material)) mats.Add(material, LoadMaterial(material));
                    }
                }
                // Publishing both caches together keeps sourceParts and materials consistent for
                // AddOriginalGLB's lookups.
                sourceParts = parts; materials = mats; return true;
            }
            catch (Exception ex) { CozyRoomPlugin.Log?.LogError("[CozyWindow] Could not load original mesh: " + ex); return false; }
        }

        /// <summary>
        /// Names are an int32 byte length of 1..255 followed by UTF-8 bytes; a zero or oversized
        /// length throws, which aborts the whole mesh load.
        /// </summary>
        private static string ReadName(BinaryReader br)
        {
            // The length is checked before ReadBytes so a corrupt prefix cannot request a huge
            // buffer.
            int len = br.ReadInt32(); if (len < 1 || len > 255) throw new InvalidDataException("Invalid mesh name length");
            return System.Text.Encoding.UTF8.GetString(br.ReadBytes(len));
        }

        private static Material LoadMaterial(string name)
        {
            // A material gets the PNG named after it in the asset folder when one exists and
            // decodes; otherwise the texture stays null and the material below is plain white.
            Texture2D tex = null;
            try
            {
                string path = Path.Combine(AssetDir, name + ".png");
                if (File.Exists(path))
                {
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // LoadImage resizes the 2×2 placeholder to the PNG's size and returns false
                    // for data it cannot decode, in which case the texture is dropped.
                    if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) tex = null;
                    if (tex != null) tex.name = name + "_OriginalGLBTexture";
                }
            }
            catch (Exception ex) { CozyRoomPlugin.Log?.LogWarning($"[CozyWindow] Texture {name}: {ex.Message}"); }
            // Preserve the original material's untextured metallic as well; do not
            // replace it with a bright non-metallic Built-in material.
            return CozyRoomManager.CreateHDRPMaterial(Color.white, tex, null, 0f);
        }
    }
}
