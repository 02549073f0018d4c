/*
 * Builds a furnished two-storey apartment at runtime from Unity primitive cubes and cylinders,
 * parented to the ship's elevator transform far from the play area. BuildProceduralHideout is
 * reached through EnsureHideoutSpawned. It first resets the shared wall and floor lists and fills
 * the cached procedural textures. It then lays floors, ceilings, walls, doors and switched lights,
 * adds the loft, publishes the room in CozyRoomPlugin.ActiveRoomInstance and hands it to the
 * theme, window, furniture and bounds helpers. AddWallSeg records each wall it makes, so
 * ApplyWallpaper and ApplyFlooring can re-skin them later, and SpawnFurnitureObject places shop
 * items into the live room.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using System.Linq;
using System;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using GameNetcodeStuff;
using Unity.Netcode;
using System.Reflection;

namespace CozyRoom
{
    /// <summary>
    /// Component attached to the scene-monitor object. Its only instance behaviour is the Awake
    /// that fills Instance. All building, texture and material work is static and shares the static
    /// fields below, so one apartment exists per process at a time.
    /// </summary>
    public class CozyRoomManager : MonoBehaviour
    {
        /// <summary>
        /// Holds the first CozyRoomManager that ran Awake. Later instances leave it untouched, and
        /// nothing in this class clears it when that object is destroyed.
        /// </summary>
        public static CozyRoomManager Instance;

        /// <summary>
        /// Every cube made by AddWallSeg, in build order. BuildProceduralHideout clears it before
        /// rebuilding, ApplyWallpaper re-skins its entries, and the list is passed to
        /// CozyRoomThemes. Entries can point at destroyed objects once a room is torn down, which
        /// is why readers test each one for null.
        /// </summary>
        private static List<GameObject> wallObjects = new List<GameObject>();
        /// <summary>
        /// Walkable slabs that ApplyFlooring re-skins: the main ground floor plus the three loft
        /// slab pieces. The tiled foyer, bath and kitchen floors are not added, so floor colour
        /// changes leave them as they are.
        /// </summary>
        private static List<GameObject> floorObjects = new List<GameObject>();

        /// <summary>
        /// Pairs a room's point light with the emissive diffuser under it, so a wall switch can
        /// turn off both the light and the glow that makes the fixture look lit.
        /// </summary>
        public struct RoomLightData
        {
            public Light lightComponent;
            public Renderer diffuserRenderer;
        }
        /// <summary>
        /// Generated textures cached for the process. InitTextures only fills a field that compares
        /// equal to null, and Unity's overloaded comparison also reports a destroyed texture that
        /// way. A lost texture is therefore regenerated on the next build, while a live one is
        /// shared by every room and material.
        /// </summary>
        private static Texture2D woodFloorTex;
        private static Texture2D wallpaperTex;
        private static Texture2D tileTex;
        private static Texture2D mitaDoorTex;
        private static Texture2D roomDoorTex;

        // Precise dimension and hierarchy constants
        // ==================================================
        // Glued to ship via elevatorTransform (Localposition 2000,120,2000), rotation forced identity.
        private const float ceilingH        = 4.5f;       // original ceiling y target

        // Loft perimeter wall top
        private const float LoftWallTop   = 9.05f;

        /// <summary>
        /// Depth used for the wall pieces here: a wall centred on a coordinate has faces 0.2 m
        /// either side of it, the figure that switches, casings and frames offset from.
        /// </summary>
        private const float wallThick       = 0.4f;
        /// <summary>
        /// Door opening height. Against ceilingH of 4.5 it leaves a 0.9 m lintel, which
        /// WallWithDoor fills above each opening.
        /// </summary>
        private const float doorH           = 3.6f;
        /// <summary>
        /// Door opening width. Some pieces also use this 1.8 value as a height, for example as the
        /// centre of a 3.6 m tall frame post, whose foot then sits at 0.
        /// </summary>
        private const float doorW           = 1.8f;

        /// <summary>
        /// Registers the singleton only when none is set, so a second manager added later cannot
        /// displace the first.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
        }

        /// <summary>
        /// Returns a world point inside the entrance foyer, building the apartment first if it is
        /// missing. The offset (0, 0.15, -3.8) is added to the room's world position; in room terms
        /// it lands between the front wall at z -6 and the foyer's inner wall at z -2, 15 cm above
        /// the floor top at 0.
        /// </summary>
        public static Vector3 GetHideoutFoyerWorldPos()
        {
            EnsureHideoutSpawned();
            // The explicit bool cast uses Unity's object test, which is false for a destroyed room
            // even though the C# reference is still non-null.
            if (CozyRoomPlugin.ActiveRoomInstance != null && (bool)CozyRoomPlugin.ActiveRoomInstance)
                return CozyRoomPlugin.ActiveRoomInstance.transform.position + new Vector3(0f, 0.15f, -3.8f);
            // Reached only when the build left no live room. The constant equals the unparented
            // room origin (2000, 120, 2000) plus the same foyer offset.
            return new Vector3(2000f, 120.15f, 1996.2f);
        }

        /// <summary>
        /// Each generator runs at most once per texture lifetime. Call this before making any
        /// material that samples these textures, because a null texture argument makes
        /// CreateHDRPMaterial skip texturing altogether.
        /// </summary>
        private static void InitTextures()
        {
            if (woodFloorTex == null) woodFloorTex = GenerateWoodTexture();
            if (wallpaperTex == null) wallpaperTex = GenerateWallpaperTexture();
            if (tileTex == null) tileTex = GenerateTileTexture();
            if (mitaDoorTex == null) mitaDoorTex = GenerateMitaDoorTexture();
            if (roomDoorTex == null) roomDoorTex = GenerateOakDoorTexture();
        }

        /// <summary>
        /// Builds a 256 × 256 plank floor: four horizontal planks 64 rows tall, each with one
        /// overall shade plus cross-grain noise, separated by dark seam lines. Mip maps are off,
        /// since the last constructor argument is false.
        /// </summary>
        private static Texture2D GenerateWoodTexture()
        {
            int w = 256, h = 256;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[w * h];

            Color grain = new Color(0.32f, 0.22f, 0.13f);
            for (int y = 0; y < h; y++)
            {
                // Plank index 0..3. The shade noise is sampled once per plank, not per pixel, so
                // each board keeps one overall tone.
                int plank = y / 64;
                float plankShade = Mathf.PerlinNoise(plank * 7.31f, 3.7f);
                for (int x = 0; x < w; x++)
                {
                    // Seam test: row 0 of each plank is a dark line, and butt joints fall where x
                    // % 128 equals 0 for even planks or 64 for odd ones, which staggers them.
                    // Plank 1 (rows 64..127) has joints at x 64 and 192; plank 2 has them at x 0
                    // and 128.
                    if (y % 64 == 0 || x % 128 == (plank % 2 == 0 ? 0 : 64))
                    {
                        pixels[y * w + x] = grain;
                    }
                    else
                    {
                        Color lightWood = new Color(0.80f, 0.63f, 0.42f);
                        Color darkWood = new Color(0.66f, 0.49f, 0.31f);
                        Color warmWood = new Color(0.86f, 0.71f, 0.51f);
                        float longNoise = plankShade;
                        // The noise is stretched along x (0.05 per pixel) and changes fast along y
                        // (0.6), giving streaks that run the plank's length. The plank * 13 term
                        // shifts the pattern so neighbouring boards differ.
                        float crossNoise = Mathf.PerlinNoise(x * 0.05f + plank * 13f, y * 0.6f);
                        // Blend limits: at most 45 % toward dark wood from the grain and 35 %
                        // toward warm wood from the plank shade. This keeps the boards within the
                        // light-wood range.
                        Color grained = Color.Lerp(lightWood, darkWood, crossNoise * 0.45f);
                        grained = Color.Lerp(grained, warmWood, longNoise * 0.35f);
                        pixels[y * w + x] = grained;
                    }
                }
            }
            tex.SetPixels(pixels);
            // Apply uploads the CPU pixel array to the GPU; until it runs, the texture renders
            // with its initial contents.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds a 256 × 256 ivory wallpaper with vertical stripes 32 pixels wide, Perlin paper
        /// grain and faint horizontal lines on every eighth row.
        /// </summary>
        private static Texture2D GenerateWallpaperTexture()
        {
            int size = 256;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];

            // Matte warm-white ivory wallpaper with subtle paper grain
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Stripe test: pixels with x % 64 below 32 blend 85 % toward ivory, and the
                    // rest keep the warmer line colour. The texture therefore holds four light and
                    // four warm stripes across.
                    bool inFrame = (x % 64) < 32;
                    Color ivory = new Color(0.95f, 0.90f, 0.79f);
                    Color warmLine = new Color(0.91f, 0.84f, 0.70f);

                    // Grain adds up to about 0.06 to each channel. Ivory plus full grain reaches
                    // 1.01 in red, which is clamped to 1 when stored in the RGBA32 texture.
                    float grain = Mathf.PerlinNoise(x * 0.35f, y * 0.35f) * 0.06f;
                    Color baseC = Color.Lerp(warmLine, ivory, inFrame ? 0.85f : 0.0f);
                    baseC = new Color(baseC.r + grain, baseC.g + grain, baseC.b + grain);

                    // Every eighth row is darkened by 3.5 % to draw a fine horizontal line.
                    if (y % 8 == 0) baseC *= 0.965f;
                    pixels[y * size + x] = baseC;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds a 256 × 256 checkerboard of 4 × 4 tiles in two near-white shades, with one-pixel
        /// grout lines on every 64th row and column.
        /// </summary>
        private static Texture2D GenerateTileTexture()
        {
            int size = 256;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            Color tileWhite = new Color(0.93f, 0.93f, 0.92f);
            Color tileGray = new Color(0.88f, 0.89f, 0.88f);
            Color grout = new Color(0.62f, 0.64f, 0.66f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Shades alternate per 64-pixel cell: cell (0,0) is white, (1,0) grey and
                    // (1,1) white again.
                    Color c = ((x / 64 + y / 64) % 2 == 0) ? tileWhite : tileGray;
                    bool onGrout = (x % 64 == 0) || (y % 64 == 0);
                    pixels[y * size + x] = onGrout ? grout : c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Paints a 256 × 512 mint door face: a border frame and two bevelled raised panels.
        /// SetPixels counts rows from the bottom, so the panel at rows 280..470 is the upper one
        /// and the panel at rows 40..240 the lower one.
        /// </summary>
        private static Texture2D GenerateMitaDoorTexture()
        {
            int texW = 256, texH = 512;
            Texture2D tex = new Texture2D(texW, texH, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[texW * texH];
            Color wallpaperGreen = new Color(0.58f, 0.78f, 0.70f);
            Color inset = new Color(0.64f, 0.84f, 0.76f);
            Color frameEdge = new Color(0.42f, 0.60f, 0.54f);
            Color highlight = new Color(0.76f, 0.94f, 0.86f);

            for (int y = 0; y < texH; y++)
            {
                for (int x = 0; x < texW; x++)
                {
                    Color c = wallpaperGreen;
                    // Border frame: x below 16 or above 240, y below 16 or above 496. Because of
                    // the else chain, border pixels skip the panel branches.
                    if (x < 16 || x > texW - 16 || y < 16 || y > texH - 16) c = frameEdge;
                    else if (y >= 280 && y <= 470 && x >= 32 && x <= 224)
                    {
                        // Bevel: the left and top edges of a panel get the highlight, and its
                        // right and bottom edges get the darker frame colour, which reads as light
                        // falling from the upper left.
                        if (x == 32 || y == 470) c = highlight;
                        else if (x == 224 || y == 280) c = frameEdge;
                        else c = inset;
                    }
                    else if (y >= 40 && y <= 240 && x >= 32 && x <= 224)
                    {
                        if (x == 32 || y == 240) c = highlight;
                        else if (x == 224 || y == 40) c = frameEdge;
                        else c = inset;
                    }
                    pixels[y * texW + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Paints a 256 × 512 oak door face: noise-shaded wood with lighter streaks, a 14-pixel
        /// dark edge and two bevelled panels with a flat mid-tone interior. Rows run bottom-up, as
        /// in the mint door.
        /// </summary>
        private static Texture2D GenerateOakDoorTexture()
        {
            int texW = 256, texH = 512;
            Texture2D tex = new Texture2D(texW, texH, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[texW * texH];
            Color baseOak = new Color(0.74f, 0.54f, 0.35f);
            Color darkGrain = new Color(0.56f, 0.38f, 0.22f);
            Color sheen = new Color(0.84f, 0.65f, 0.46f);
            Color edge = new Color(0.40f, 0.26f, 0.15f);
            Color inset = new Color(0.88f, 0.72f, 0.53f);

            for (int y = 0; y < texH; y++)
            {
                // The grain shade varies only by row. The y % 64 term makes the first noise
                // coordinate repeat every 64 rows, and the 0.5 factor caps the blend toward dark
                // grain at half way.
                float noise = Mathf.PerlinNoise(0.04f * (y % 64), y * 0.08f) * 0.5f;
                for (int x = 0; x < texW; x++)
                {
                    Color c = Color.Lerp(baseOak, darkGrain, noise);
                    // Where this noise exceeds 0.65 the pixel gets a 40 % sheen overlay. The noise
                    // is stretched 7.5 times more along y than along x, so the highlights come out
                    // as vertical streaks.
                    float streak = Mathf.PerlinNoise(x * 0.15f, y * 0.02f);
                    if (streak > 0.65f) c = Color.Lerp(c, sheen, 0.4f);

                    // Edges and panels overwrite the wood colour computed above. Inside a panel
                    // the fill is a fixed 25 % blend with no grain.
                    if (x < 14 || x > texW - 14 || y < 14 || y > texH - 14) c = edge;
                    else if (y >= 280 && y <= 485 && x >= 26 && x <= 230)
                    {
                        // The panel bevel is inverted relative to the mint door's: the light inset
                        // colour goes on the left and top edges, the dark edge colour on the right
                        // and bottom.
                        if (x == 26 || y == 485) c = inset;
                        else if (x == 230 || y == 280) c = edge;
                        else c = Color.Lerp(baseOak, darkGrain, 0.25f);
                    }
                    else if (y >= 35 && y <= 245 && x >= 26 && x <= 230)
                    {
                        if (x == 26 || y == 245) c = inset;
                        else if (x == 230 || y == 35) c = edge;
                        else c = Color.Lerp(baseOak, darkGrain, 0.25f);
                    }
                    pixels[y * texW + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Makes an opaque, double-sided lit material, optionally textured and tiled, with emission
        /// turned on only when emission exceeds 0.08. Writes whose property name differs between
        /// HDRP Lit and Standard are guarded with HasProperty, so the same call works with either
        /// shader. Each call creates a new Material; nothing here caches or destroys them.
        /// </summary>
        public static Material CreateHDRPMaterial(Color color, Texture2D tex = null, Vector2? tileScale = null, float emission = 0f)
        {
            // Shader fallback order: HDRP Lit, then the built-in Standard, then Unlit/Color,
            // taking the first one found in the running build.
            Shader shader = Shader.Find("HDRP/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            Material mat = new Material(shader);

            // Universal HDRP and Standard dual-sided setups (bypassing backface culling)
            mat.SetFloat("_CullMode", 0f);
            // Double-sided settings make faces render when seen from inside a cube, which the
            // walls and slabs need because players view them from both sides.
            mat.SetFloat("_DoubleSidedEnable", 1f);
            mat.EnableKeyword("_DOUBLESIDED_ON");
            mat.SetFloat("_SurfaceType", 0f); // Opaque
            mat.SetFloat("_AlphaCutoffEnable", 0f);
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            mat.SetInt("_ZWrite", 1);
            // Forced into the opaque geometry queue; CreateGlassMaterial uses 3000 instead for its
            // transparent panes.
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;

            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            // A smoothness of 0.15 and zero metallic give materials from this method a matte
            // finish, unless the caller overrides them afterwards, as the French door's brass
            // does.
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.15f);

            // The colour goes to both the HDRP and the Standard property names and to
            // Material.color, so whichever shader was found picks it up. With a texture the colour
            // acts as a tint, so Color.white shows the texture unchanged.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            mat.color = color;

            if (tex != null)
            {
                if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
                mat.mainTexture = tex;
                // Tiling is applied only when a texture is given. For example, AddWallSeg passes
                // (3.75, 2.25) for a 7.5 m × 4.5 m wall, so the pattern repeats about every 2 m.
                if (tileScale.HasValue)
                {
                    mat.mainTextureScale = tileScale.Value;
                    if (mat.HasProperty("_BaseColorMap")) mat.SetTextureScale("_BaseColorMap", tileScale.Value);
                }
            }
            // Zero and small values go to CozyRoomLighting.SetAmbient; larger ones emit. The
            // ceilings pass 0.14, giving an emissive colour of (0.97, 0.96, 0.94) × 0.14 ≈ (0.136,
            // 0.134, 0.132).
            if (emission <= 0.08f)
                CozyRoomLighting.SetAmbient(mat);
            else
            {
                // The emissive colour scales the base colour linearly, so a switch pip at 2.5
                // glows well above the 0–1 range.
                mat.EnableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", color * emission);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", color * emission);
            }
            return mat;
        }

        /// <summary>
        /// 2F main-floor finish. Zero emissive, soft ambient only.
        /// </summary>
        public static Material CreateLoftFloorMaterial(Color color, Texture2D tex = null, Vector2? tileScale = null)
        {
            // Emission 0 sends the loft floor through the ambient branch, so it matches the
            // ground-floor material except for its name.
            Material m = CreateHDRPMaterial(color, tex, tileScale, 0f);
            // Gives loft floor materials a recognisable name. ApplyFlooring picks this variant by
            // the object's name prefix LoftFloor_, not by this material name.
            m.name = "CozyLoftFloor_SoftAmbient";
            return m;
        }

        /// <summary>
        /// Builds only when no live room is registered, so repeated calls while a room exists do
        /// nothing. GetHideoutFoyerWorldPos and SpawnFurnitureObject call it before they use the
        /// room.
        /// </summary>
        public static void EnsureHideoutSpawned()
        {
            // Both null and the Unity bool test are checked, so a room that was destroyed while
            // its reference remains also triggers a rebuild.
            if (CozyRoomPlugin.ActiveRoomInstance == null || !(bool)CozyRoomPlugin.ActiveRoomInstance)
            {
                BuildProceduralHideout();
            }
        }

        /// <summary>
        /// Creates one wallpapered cube under parent, with localPos as its centre and scale as its
        /// size in metres, since the primitive cube is 1 m. Tiling is half the longer horizontal
        /// side by half the height, each at least 1: a 0.4 × 4.5 × 16.4 wall gets (8.2, 2.25). The
        /// wall is appended to wallObjects so later wallpaper changes reach it.
        /// </summary>
        private static GameObject AddWallSeg(GameObject parent, Vector3 localPos, Vector3 scale)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "ApartmentWall";
            go.transform.SetParent(parent.transform);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            go.layer = 0;
            go.GetComponent<Renderer>().material = CreateHDRPMaterial(Color.white, wallpaperTex, new Vector2(Mathf.Max(1f, Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)) * 0.5f), Mathf.Max(1f, scale.y * 0.5f)));
            wallObjects.Add(go);
            return go;
        }

        /// <summary>
        /// Builds the kitchen west wall between z 9.8 and 26.2 with two window openings. For each
        /// window it adds the solid run up to the opening, a 1.04 m sill and a header from 3.2 m to
        /// 4.5 m, leaving a clear opening 1.04..3.2 m high; a final run closes the wall up to z
        /// 26.2.
        /// </summary>
        private static void BuildKitchenWestWallWithWindows(GameObject parent)
        {
            // Kitchen west wall (x=-2.5) from z 9.8 to 26.2 with two 1.55 m window openings
            // centred at z 15 and 21.4; sill up to 1.04 m, header from 3.2 m to the ceiling.
            float[] centers = { 15.0f, 21.4f };
            // Running south edge of the next solid run; it moves to each opening's far side as the
            // loop advances.
            float prevEnd = 9.8f;
            for (int i = 0; i < centers.Length; i++)
            {
                float c = centers[i];
                float gapStart = c - 0.775f;
                float gapEnd = c + 0.775f;
                // segment from prevEnd to gapStart
                float segLen = gapStart - prevEnd;
                // Trace: window 1 spans z 14.225..15.775, so this run covers 9.8..14.225 and is
                // 4.425 m long. Window 2 spans 20.625..22.175, giving a 4.85 m run from 15.775.
                // Runs of 1 cm or less are skipped, so openings placed back to back leave no
                // sliver cube.
                if (segLen > 0.01f)
                    AddWallSeg(parent, new Vector3(-2.5f, ceilingH * 0.5f, (prevEnd + gapStart) * 0.5f),
                        new Vector3(wallThick, ceilingH, segLen));
                // sill under window
                AddWallSeg(parent, new Vector3(-2.5f, 0.52f, c),
                    new Vector3(wallThick, 1.04f, 1.55f));
                // header
                float headerH = 1.3f;
                // The header rises 1.3 m from 3.2 m and ends at ceilingH. Changing headerH without
                // moving the 3.2 base would push it past the ceiling or leave it short.
                AddWallSeg(parent, new Vector3(-2.5f, 3.2f + headerH * 0.5f, c),
                    new Vector3(wallThick, headerH, 1.55f));
                prevEnd = gapEnd;
            }
            // Closing run from the last opening: 26.2 − 22.175 = 4.025 m.
            float tail = 26.2f - prevEnd;
            if (tail > 0.01f)
                AddWallSeg(parent, new Vector3(-2.5f, ceilingH * 0.5f, (prevEnd + 26.2f) * 0.5f),
                    new Vector3(wallThick, ceilingH, tail));
        }

        /// <summary>
        /// Builds a wall along Z at x, from z0 to z1 and totalHeight tall, with one rectangular
        /// opening width wide, centred on centerZ and open between bottomY and topY. The four
        /// pieces are the two full-height piers beside the opening, the sill below it and the
        /// header above it.
        /// </summary>
        private static void BuildOutsideWallWithOneOpening(GameObject parent, float x,
            float z0, float z1, float totalHeight, float centerZ, float width,
            float bottomY, float topY, string label)
        {
            float gMin = centerZ - width * 0.5f;
            float gMax = centerZ + width * 0.5f;
            // Rejects geometry that leaves less than 0.1 m of pier on either side, or that puts
            // the opening top at or above the wall top. In that case the caller gets one solid
            // wall over the whole run and a logged warning, not an exception.
            if (gMin <= z0 + 0.1f || gMax >= z1 - 0.1f
                || topY >= totalHeight)
            {
                CozyRoomPlugin.Log?.LogWarning($"[DaylightWindow] Bad opening geometry for {label}; built solid wall instead.");
                AddWallSeg(parent, new Vector3(x, totalHeight * 0.5f, (z0 + z1) * 0.5f),
                    new Vector3(wallThick, totalHeight, z1 - z0));
                return;
            }
            // Full height: south piece, north piece, side panels around opening.
            AddWallSeg(parent, new Vector3(x, totalHeight * 0.5f, (z0 + gMin) * 0.5f),
                new Vector3(wallThick, totalHeight, gMin - z0));
            // Living-room trace: centre 8.31 and width 1.82 give an opening of 7.40..9.22. The
            // south pier then runs −1.2..7.40 (8.60 m) and this north pier 9.22..10.2 (0.98 m).
            AddWallSeg(parent, new Vector3(x, totalHeight * 0.5f, (gMax + z1) * 0.5f),
                new Vector3(wallThick, totalHeight, z1 - gMax));
            // The sill runs from the floor to bottomY, and the header above spans topY to
            // totalHeight; for the living wall these are 0..0.94 m and 3.22..9.05 m.
            AddWallSeg(parent, new Vector3(x, bottomY * 0.5f, centerZ),
                new Vector3(wallThick, bottomY, width));
            AddWallSeg(parent, new Vector3(x, topY + (totalHeight - topY) * 0.5f, centerZ),
                new Vector3(wallThick, totalHeight - topY, width));
            CozyRoomPlugin.Log?.LogInfo($"[DaylightWindow] {label} real wall opening at Z={centerZ}");
        }

        /// <summary>
        /// Builds the living room's east wall at x 14 for z −1.2..10.2, rising to LoftWallTop so
        /// one piece covers both the ground floor and the loft. The solid variant centres an 11.4 m
        /// wall at z 4.5, spanning the same −1.2..10.2 run as the windowed variant.
        /// </summary>
        private static void BuildEastLivingWallSolid(GameObject parent)
        {
            // East outer wall (x=14) up to the loft wall top; optional daylight opening.
            if (CozySunlitWindows.OtherWindowOpeningsEnabled) BuildOutsideWallWithOneOpening(parent, 14f, -1.2f, 10.2f, LoftWallTop,
                8.31f, 1.82f, 0.94f, 3.22f, "living");
            else AddWallSeg(parent, new Vector3(14f, LoftWallTop * 0.5f, ceilingH),
                new Vector3(wallThick, LoftWallTop, 11.4f));
        }

        /// <summary>
        /// West wall at x −10 for z −6.2..10.2, ground-floor height only. With openings on, the
        /// window spans z −4.53..−2.67 and is open from 1.29 m to 3.39 m. Otherwise a 16.4 m solid
        /// wall centred at z 2 covers the same run.
        /// </summary>
        private static void BuildWestStudyWall(GameObject parent)
        {
            // True west mid study wall (x=-10). Clerestory window only; no terrace door.
            if (CozySunlitWindows.OtherWindowOpeningsEnabled) BuildOutsideWallWithOneOpening(parent, -10f, -6.2f, 10.2f, ceilingH,
                -3.6f, 1.86f, 1.29f, 3.39f, "study");
            else AddWallSeg(parent, new Vector3(-10f, ceilingH * 0.5f, 2f),
                new Vector3(wallThick, ceilingH, 16.4f));
        }

        /// <summary>
        /// Builds a wall of the given length centred on center, running along X or Z, with a door
        /// opening doorWidth wide whose middle sits doorOffset from the wall centre. center.y is
        /// taken as floor level, and every piece reaches ceilingH. The door leaf is built
        /// separately, so callers pass center plus offset to BuildHingedDoor.
        /// </summary>
        private static void WallWithDoor(GameObject parent, string name, Vector3 center,
            float length, bool alongX, float doorOffset, float doorWidth, float doorHeight, float thickness = wallThick)
        {
            float half = length / 2f;
            // Opening edges as wall-local distances from the centre; the wall itself spans
            // −half..half.
            float a1 = doorOffset - doorWidth / 2f;
            float a2 = doorOffset + doorWidth / 2f;
            Vector3 dir = alongX ? Vector3.right : Vector3.forward;

            // Solid pier before and/or after opening — always connected (no structural gaps)
            if (a1 - (-half) > 0.02f)
            {
                // Pier before the opening. Study-wall trace: length 7.5 gives half 3.75, and
                // offset 2.5 with a 1.8 m door gives a1 1.6 and a2 3.4. This pier is then 5.35 m
                // long, centred 1.075 m before the wall centre, and the second pier is 0.35 m.
                // Piers of 2 cm or less are skipped.
                float segLen = a1 - (-half);
                float segCtr = (-half + a1) / 2f;
                // Raised by half of ceilingH because the cube is centred on its position; the pier
                // then stands on center.y.
                Vector3 p = center + dir * segCtr + Vector3.up * (ceilingH / 2f);
                AddWallSeg(parent, p, alongX ? new Vector3(segLen, ceilingH, thickness) : new Vector3(thickness, ceilingH, segLen));
            }
            if (half - a2 > 0.02f)
            {
                float segLen = half - a2;
                float segCtr = (a2 + half) / 2f;
                Vector3 p = center + dir * segCtr + Vector3.up * (ceilingH / 2f);
                AddWallSeg(parent, p, alongX ? new Vector3(segLen, ceilingH, thickness) : new Vector3(thickness, ceilingH, segLen));
            }

            // Header lintel above opening so opening width is exactly doorWidth
            float remH = ceilingH - doorHeight;
            // The lintel height is ceilingH − doorHeight, 0.9 m for the standard 3.6 m door. A
            // door as tall as the ceiling gets no lintel.
            if (remH > 0.02f)
            {
                // Centred at doorHeight + remH/2, which is 4.05 m for a standard door, so the
                // lintel sits directly on the opening top and ends at the ceiling.
                Vector3 t = center + dir * doorOffset + Vector3.up * (doorHeight + remH / 2f);
                AddWallSeg(parent, t, alongX ? new Vector3(doorWidth, remH, thickness) : new Vector3(thickness, remH, doorWidth));
            }
        }

        /// <summary>
        /// Builds a framed single door in an opening centred on openingCenter: two posts and a
        /// head, architrave casings on both wall faces, a textured leaf hung from a pivot at one
        /// jamb, and brass handles. A CozyDoor on the pivot swings it, and an interact trigger on
        /// the leaf is registered with CzState. alongX chooses whether the door lies in a wall
        /// running along X or along Z.
        /// </summary>
        private static void BuildHingedDoor(GameObject parent, string name, Vector3 openingCenter,
            bool alongX, float doorWidth, float doorHeight, float rotYDeg)
        {
            GameObject doorRoot = new GameObject(name + "_Frame");
            doorRoot.transform.SetParent(parent.transform);
            doorRoot.transform.localPosition = openingCenter;
            doorRoot.layer = 0;

            Material frameMat = CreateHDRPMaterial(new Color(0.48f, 0.32f, 0.18f));
            Material leafMat = CreateHDRPMaterial(Color.white, roomDoorTex);

            // Posts + top flush with wall inner faces
            float pt = 0.46f;
            // Posts sit 4 cm inside the opening edges, at ±0.86 m for a 1.8 m door. Their 0.46 m
            // depth exceeds the 0.4 m wall by 3 cm on each face, so the frame covers the wall's
            // cut ends.
            Vector3 edge = (alongX ? Vector3.right : Vector3.forward) * (doorWidth / 2f - 0.04f);
            Vector3 postScale = alongX
                ? new Vector3(0.10f, doorHeight + 0.02f, pt)
                : new Vector3(pt, doorHeight + 0.02f, 0.10f);

            GameObject postL = GameObject.CreatePrimitive(PrimitiveType.Cube);
            postL.name = "PostL";
            postL.transform.SetParent(doorRoot.transform);
            postL.transform.localPosition = -edge + Vector3.up * (doorHeight / 2f);
            postL.transform.localScale = postScale;
            postL.layer = 0;
            postL.GetComponent<Renderer>().material = frameMat;

            GameObject postR = GameObject.CreatePrimitive(PrimitiveType.Cube);
            postR.name = "PostR";
            postR.transform.SetParent(doorRoot.transform);
            postR.transform.localPosition = edge + Vector3.up * (doorHeight / 2f);
            postR.transform.localScale = postScale;
            postR.layer = 0;
            postR.GetComponent<Renderer>().material = frameMat;

            GameObject top = GameObject.CreatePrimitive(PrimitiveType.Cube);
            top.name = "FrameTop";
            top.transform.SetParent(doorRoot.transform);
            top.transform.localPosition = Vector3.up * doorHeight;
            top.transform.localScale = alongX
                ? new Vector3(doorWidth + 0.12f, 0.10f, pt)
                : new Vector3(pt, 0.10f, doorWidth + 0.12f);
            top.layer = 0;
            top.GetComponent<Renderer>().material = frameMat;

            // Architrave: vertical casings along post faces + horizontal cap above the opening.
            for (int h = -1; h <= 1; h += 2)
            {
                // Casings sit ±0.215 m from the wall centre, just past the 0.2 m wall faces, one
                // set per face as h takes −1 and 1.
                float posSide = h * 0.215f;
                Vector3 casingVLocal = alongX
                    ? new Vector3(-doorWidth / 2f - 0.02f, doorHeight / 2f, posSide)
                    : new Vector3(posSide, doorHeight / 2f, -doorWidth / 2f - 0.02f);
                Vector3 casingScale = alongX
                    ? new Vector3(0.08f, doorHeight + 0.06f, 0.03f)
                    : new Vector3(0.03f, doorHeight + 0.06f, 0.08f);
                GameObject casingL = GameObject.CreatePrimitive(PrimitiveType.Cube);
                casingL.name = "CasingL_" + h;
                casingL.transform.SetParent(doorRoot.transform);
                casingL.transform.localPosition = casingVLocal;
                casingL.transform.localScale = casingScale;
                casingL.layer = 0;
                casingL.GetComponent<Renderer>().material = frameMat;

                Vector3 casingRLocal = alongX
                    ? new Vector3(doorWidth / 2f + 0.02f, doorHeight / 2f, posSide)
                    : new Vector3(posSide, doorHeight / 2f, doorWidth / 2f + 0.02f);
                GameObject casingR = GameObject.CreatePrimitive(PrimitiveType.Cube);
                casingR.name = "CasingR_" + h;
                casingR.transform.SetParent(doorRoot.transform);
                casingR.transform.localPosition = casingRLocal;
                casingR.transform.localScale = casingScale;
                casingR.layer = 0;
                casingR.GetComponent<Renderer>().material = frameMat;

                // Top cap flush on the lintel (cap sits on top of the post heads)
                Vector3 capLocal = alongX
                    ? new Vector3(0f, doorHeight + 0.04f, posSide)
                    : new Vector3(posSide, doorHeight + 0.04f, 0f);
                // The cap is 0.18 m wider than the opening and sits 4 cm above the head, capping
                // the casings on each face.
                Vector3 capScale = alongX
                    ? new Vector3(doorWidth + 0.18f, 0.08f, 0.03f)
                    : new Vector3(0.03f, 0.08f, doorWidth + 0.18f);
                GameObject casingTop = GameObject.CreatePrimitive(PrimitiveType.Cube);
                casingTop.name = "CasingTop_" + h;
                casingTop.transform.SetParent(doorRoot.transform);
                casingTop.transform.localPosition = capLocal;
                casingTop.transform.localScale = capScale;
                casingTop.layer = 0;
                casingTop.GetComponent<Renderer>().material = frameMat;
            }

            // Hinge pivot at one jamb edge
            GameObject pivot = new GameObject(name + "_Pivot");
            // The pivot lands exactly on the opening edge: −edge moves to −(w/2 − 0.04), and the
            // 0.04 step brings it to −w/2, which is −0.9 m for a 1.8 m door. Rotating the pivot
            // swings everything parented to it.
            pivot.transform.SetParent(doorRoot.transform);
            Vector3 hingeLocal = -edge + (alongX ? Vector3.right : Vector3.forward) * 0.04f;
            pivot.transform.localPosition = hingeLocal;
            pivot.layer = 0;

            GameObject leaf = GameObject.CreatePrimitive(PrimitiveType.Cube);
            leaf.name = name + "_Leaf";
            leaf.transform.SetParent(pivot.transform);
            // The leaf is 8 cm narrower and shorter than the opening, 1.72 × 3.52 m for the
            // standard door. It is centred half its width from the pivot, so its hinge edge sits
            // on the pivot.
            float leafW = doorWidth - 0.08f;
            float leafH = doorHeight - 0.08f;
            leaf.transform.localPosition = (alongX ? Vector3.right : Vector3.forward) * (leafW / 2f) + Vector3.up * (leafH / 2f);
            leaf.transform.localScale = alongX
                ? new Vector3(leafW, leafH, 0.06f)
                : new Vector3(0.06f, leafH, leafW);
            leaf.layer = 0;
            leaf.GetComponent<Renderer>().material = leafMat;

            // Brass with emission 0.3, above the 0.08 threshold, so the handles glow slightly.
            Material brassMat = CreateHDRPMaterial(new Color(0.95f, 0.82f, 0.35f), null, null, 0.3f);
            // Handle height is 1.8 m above the floor, the doorW value.
            float hY = doorW;
            // Handles sit 0.12 m in from the leaf's free edge. They are parented to the pivot
            // rather than the leaf, so they swing with the door while keeping unscaled sizes.
            Vector3 hBase = (alongX ? Vector3.right : Vector3.forward) * (leafW - 0.12f);
            for (int h = -1; h <= 1; h += 2)
            {
                // Offsets of ±0.045 m put each handle outside one face of the 0.06 m leaf, whose
                // faces are at ±0.03. The escutcheon takes 75 % of that offset, about 0.034 m, so
                // it lies between face and handle.
                Vector3 side = alongX ? Vector3.forward * (h * 0.045f) : Vector3.right * (h * 0.045f);

                GameObject escutcheon = GameObject.CreatePrimitive(PrimitiveType.Cube);
                escutcheon.name = "Escutcheon_" + h;
                escutcheon.transform.SetParent(pivot.transform);
                escutcheon.transform.localPosition = hBase + Vector3.up * hY + side * 0.75f;
                escutcheon.transform.localScale = alongX
                    ? new Vector3(0.06f, 0.16f, 0.012f)
                    : new Vector3(0.012f, 0.16f, 0.06f);
                escutcheon.layer = 0;
                escutcheon.GetComponent<Renderer>().material = brassMat;

                GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                handle.name = "BrassHandle_" + h;
                handle.transform.SetParent(pivot.transform);
                handle.transform.localPosition = hBase + Vector3.up * hY + side;
                handle.transform.localScale = alongX
                    ? new Vector3(0.12f, 0.035f, 0.035f)
                    : new Vector3(0.035f, 0.035f, 0.12f);
                handle.layer = 0;
                handle.GetComponent<Renderer>().material = brassMat;
            }

            // Door Script on the hinge pivot
            CozyDoor cozyDoor = pivot.AddComponent<CozyDoor>();
            // The door script rotates this pivot; doorLeaf and doorName tell it which leaf belongs
            // to it and what to call the door.
            cozyDoor.hinge = pivot.transform;
            cozyDoor.doorLeaf = leaf.transform;
            cozyDoor.doorName = name;

            // Door interaction trigger on leaf
            int interactLayer = LayerMask.NameToLayer("InteractableObject");
            // NameToLayer returns −1 when the layer name is missing, in which case the trigger
            // falls back to layer 0.
            GameObject trigger = new GameObject(name + "_Trigger");
            trigger.transform.SetParent(leaf.transform);
            trigger.transform.localPosition = Vector3.zero;
            // With unit local scale under the scaled leaf, the 1.4 box below is multiplied by the
            // leaf's size. For a 1.8 m door along X it spans about 2.41 × 4.93 × 0.084 m, and it
            // turns with the leaf.
            trigger.transform.localScale = Vector3.one;
            trigger.layer = interactLayer != -1 ? interactLayer : 0;
            trigger.tag = "InteractTrigger";

            BoxCollider boxCol = trigger.AddComponent<BoxCollider>();
            boxCol.isTrigger = true;
            boxCol.size = new Vector3(1.4f, 1.4f, 1.4f);

            InteractTrigger interactTrigger = trigger.AddComponent<InteractTrigger>();
            interactTrigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();

            // Registration comes last, after the door script and the trigger are both configured.
            CozyRoomRuntime.CzState.CzRegisterDoor(cozyDoor, interactTrigger);
        }

        /// <summary>
        /// Builds only a frame for an opening without a leaf: two posts as deep as the wall, and an
        /// 8 cm head whose top lines up with doorHeight.
        /// </summary>
        private static void BuildOpenDoorFrame(GameObject parent, string name, Vector3 openingCenter,
            bool alongX, float doorWidth, float doorHeight, float rotYDeg)
        {
            GameObject doorRoot = new GameObject(name + "_Frame");
            doorRoot.transform.SetParent(parent.transform);
            doorRoot.transform.localPosition = openingCenter;
            doorRoot.layer = 0;

            Material frameMat = CreateHDRPMaterial(new Color(0.48f, 0.32f, 0.18f));

            Vector3 edge = (alongX ? Vector3.right : Vector3.forward) * (doorWidth / 2f - 0.04f);
            Vector3 postScale = alongX
                ? new Vector3(0.08f, doorHeight, wallThick)
                : new Vector3(wallThick, doorHeight, 0.08f);

            GameObject postL = GameObject.CreatePrimitive(PrimitiveType.Cube);
            postL.name = "PostL";
            postL.transform.SetParent(doorRoot.transform);
            postL.transform.localPosition = -edge + Vector3.up * (doorHeight / 2f);
            postL.transform.localScale = postScale;
            postL.layer = 0;
            postL.GetComponent<Renderer>().material = frameMat;

            GameObject postR = GameObject.CreatePrimitive(PrimitiveType.Cube);
            postR.name = "PostR";
            postR.transform.SetParent(doorRoot.transform);
            postR.transform.localPosition = edge + Vector3.up * (doorHeight / 2f);
            postR.transform.localScale = postScale;
            postR.layer = 0;
            postR.GetComponent<Renderer>().material = frameMat;

            GameObject top = GameObject.CreatePrimitive(PrimitiveType.Cube);
            top.name = "ArchwayTop";
            top.transform.SetParent(doorRoot.transform);
            // Lowered by 4 cm, half of its 8 cm height, so the head's top is flush with the
            // opening top.
            top.transform.localPosition = Vector3.up * (doorHeight - 0.04f);
            top.transform.localScale = alongX
                ? new Vector3(doorWidth, 0.08f, wallThick)
                : new Vector3(wallThick, 0.08f, doorWidth);
            top.layer = 0;
            top.GetComponent<Renderer>().material = frameMat;
        }
        // --- CLEAR GLASS MATERIAL APPLICATIONS (No frosted overlays on panes) ---
        public static Material CreateGlassMaterial()
        {
            // Same shader fallback as CreateHDRPMaterial, except that the last resort is
            // Unlit/Transparent.
            Shader shader = Shader.Find("HDRP/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            Material mat = new Material(shader);

            // With alpha 0.22 under SrcAlpha/OneMinusSrcAlpha blending, 78 % of the colour behind
            // the pane shows through the faintly blue tint.
            Color glassColor = new Color(0.92f, 0.96f, 1f, 0.22f);
            mat.color = glassColor;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", glassColor);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", glassColor);

            // HDRP transparency is requested through _SurfaceType 1. The Standard shader has no
            // such property and is handled by the _Mode block below.
            if (mat.HasProperty("_SurfaceType")) mat.SetFloat("_SurfaceType", 1f); // Transparent
            if (mat.HasProperty("_BlendMode")) mat.SetFloat("_BlendMode", 0f); // Alpha Blend
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.92f); // High clear gloss
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.05f);
            if (mat.HasProperty("_AlphaCutoffEnable")) mat.SetFloat("_AlphaCutoffEnable", 0f);

            // Standard pipeline transparent mapping
            if (mat.HasProperty("_Mode"))
            {
                // _Mode exists only on the Standard shader. Value 3, with
                // SrcAlpha/OneMinusSrcAlpha blending, depth writes off and the alpha-blend
                // keyword, is that shader's Transparent setup.
                mat.SetFloat("_Mode", 3f); // Transparent mode
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                mat.SetInt("_ZWrite", 0);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            // Queue 3000 is Unity's Transparent queue, drawn after opaque geometry, so the panes
            // blend over the walls behind them.
            mat.renderQueue = 3000;

            // CzState gets the finished material last, so the settings above do not overwrite
            // whatever it changes.
            CozyRoomRuntime.CzState.CzGlassFix(mat);
            return mat;
        }

        // --- FRENCH DOUBLE DOORS (WHITE WOOD + TRANSPARENT GLASS PANES) ---
        private static void BuildFrenchDoubleGlassDoor(GameObject parent, string name, Vector3 openingCenter,
            bool alongX, float doorWidth, float doorHeight)
        {
            // Builds the kitchen's double French door: a white frame, threshold and architrave,
            // two glazed leaves on pivots at the outer jambs, and one trigger that opens both
            // leaves through CozyFrenchDoor.
            GameObject doorRoot = new GameObject(name + "_Root");
            doorRoot.transform.SetParent(parent.transform);
            doorRoot.transform.localPosition = openingCenter;
            doorRoot.layer = 0;

            Material whiteWoodMat = CreateHDRPMaterial(new Color(0.96f, 0.96f, 0.96f));
            Material whiteTrimMat = CreateHDRPMaterial(new Color(0.92f, 0.92f, 0.92f));
            Material glassMat = CreateGlassMaterial();
            Material brassMat = CreateHDRPMaterial(new Color(0.88f, 0.72f, 0.32f), null, null, 0.25f);
            // CreateHDRPMaterial makes brass matte; these two calls then raise it to metallic 0.9
            // and smoothness 0.85.
            brassMat.SetFloat("_Metallic", 0.9f);
            brassMat.SetFloat("_Smoothness", 0.85f);

            // 1. Flush architrave frame: jambs + header
            float pt = 0.46f;
            // Unlike the single door's posts, these sit 4 cm outside the opening edges, at ±1.64 m
            // for the 3.2 m kitchen opening, leaving the full width clear for the leaves.
            Vector3 edge = (alongX ? Vector3.right : Vector3.forward) * (doorWidth / 2f + 0.04f);
            Vector3 postScale = alongX
                ? new Vector3(0.10f, doorHeight + 0.04f, pt)
                : new Vector3(pt, doorHeight + 0.04f, 0.10f);

            GameObject postL = GameObject.CreatePrimitive(PrimitiveType.Cube);
            postL.name = "FrenchPostL";
            postL.transform.SetParent(doorRoot.transform);
            postL.transform.localPosition = -edge + Vector3.up * (doorHeight / 2f);
            postL.transform.localScale = postScale;
            postL.layer = 0;
            postL.GetComponent<Renderer>().material = whiteWoodMat;

            GameObject postR = GameObject.CreatePrimitive(PrimitiveType.Cube);
            postR.name = "FrenchPostR";
            postR.transform.SetParent(doorRoot.transform);
            postR.transform.localPosition = edge + Vector3.up * (doorHeight / 2f);
            postR.transform.localScale = postScale;
            postR.layer = 0;
            postR.GetComponent<Renderer>().material = whiteWoodMat;

            GameObject lintel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            lintel.name = "FrenchLintel";
            lintel.transform.SetParent(doorRoot.transform);
            lintel.transform.localPosition = Vector3.up * (doorHeight + 0.04f);
            lintel.transform.localScale = alongX
                ? new Vector3(doorWidth + 0.24f, 0.10f, pt)
                : new Vector3(pt, 0.10f, doorWidth + 0.24f);
            lintel.layer = 0;
            lintel.GetComponent<Renderer>().material = whiteWoodMat;

            // Clear threshold
            GameObject threshold = GameObject.CreatePrimitive(PrimitiveType.Cube);
            threshold.name = "FrenchThreshold";
            threshold.transform.SetParent(doorRoot.transform);
            // A 4 cm threshold centred 2 cm up rests on the floor; the leaf pivots are raised by
            // the same 2 cm to clear it.
            threshold.transform.localPosition = Vector3.up * 0.02f;
            threshold.transform.localScale = alongX
                ? new Vector3(doorWidth + 0.20f, 0.04f, pt)
                : new Vector3(pt, 0.04f, doorWidth + 0.20f);
            threshold.layer = 0;
            threshold.GetComponent<Renderer>().material = whiteWoodMat;

            // White architrave around the opening (head + both jambs), wider than the slot
            for (int h = -1; h <= 1; h += 2)
            {
                // Architrave strips sit 0.22 m either side of the wall centre, just beyond its 0.2
                // m faces, one set per face.
                float side = h * 0.22f;
                GameObject trimV = GameObject.CreatePrimitive(PrimitiveType.Cube);
                trimV.name = "ArchitraveL_" + h;
                trimV.transform.SetParent(doorRoot.transform);
                trimV.transform.localPosition = new Vector3(-doorWidth / 2f - 0.09f, doorHeight / 2f + 0.03f, side);
                trimV.transform.localScale = new Vector3(0.10f, doorHeight + 0.06f, 0.03f);
                trimV.layer = 0;
                trimV.GetComponent<Renderer>().material = whiteTrimMat;

                GameObject trimVR = GameObject.CreatePrimitive(PrimitiveType.Cube);
                trimVR.name = "ArchitraveR_" + h;
                trimVR.transform.SetParent(doorRoot.transform);
                trimVR.transform.localPosition = new Vector3(doorWidth / 2f + 0.09f, doorHeight / 2f + 0.03f, side);
                trimVR.transform.localScale = new Vector3(0.10f, doorHeight + 0.06f, 0.03f);
                trimVR.layer = 0;
                trimVR.GetComponent<Renderer>().material = whiteTrimMat;

                GameObject trimH = GameObject.CreatePrimitive(PrimitiveType.Cube);
                trimH.name = "ArchitraveTop_" + h;
                trimH.transform.SetParent(doorRoot.transform);
                trimH.transform.localPosition = new Vector3(0f, doorHeight + 0.08f, side);
                trimH.transform.localScale = new Vector3(doorWidth + 0.28f, 0.10f, 0.03f);
                trimH.layer = 0;
                trimH.GetComponent<Renderer>().material = whiteTrimMat;
            }

            // 2. Double Leaf Pivots
            // Leaves stay slightly narrower than the clear opening so slabs, stiles, and glass sit flush on wall faces.
            float framedWidth = doorWidth;
            // For the 3.2 m kitchen opening each leaf is 1.597 m wide and 3.56 m tall; the 3 mm
            // taken from each leaf leaves a 6 mm gap where the two meet.
            float leafW = (framedWidth / 2f) - 0.003f;      // tighten to wall jamb reveal only
            float leafH = doorHeight - 0.04f;               // near full header (wood frame sits on top)
            float leafThick = 0.05f;

            // Left Leaf Pivot (hinged on left jamb)
            GameObject pivotL = new GameObject("HingePivotL");
            pivotL.transform.SetParent(doorRoot.transform);
            // Pivots sit at the opening edges, −1.6 m and +1.6 m, 2 cm up on the threshold; each
            // leaf extends from its pivot toward the centre.
            pivotL.transform.localPosition = -Vector3.right * (doorWidth / 2f) + Vector3.up * 0.02f;

            // Right Leaf Pivot (hinged on right jamb)
            GameObject pivotR = new GameObject("HingePivotR");
            pivotR.transform.SetParent(doorRoot.transform);
            pivotR.transform.localPosition = Vector3.right * (doorWidth / 2f) + Vector3.up * 0.02f;

            // Helper to build door leaf structure
            System.Func<GameObject, bool, GameObject> buildLeaf = (pivot, isLeft) =>
            {
                GameObject leaf = new GameObject(isLeft ? "FrenchLeafL" : "FrenchLeafR");
                leaf.transform.SetParent(pivot.transform);
                // The leaf root is an empty object centred half a leaf from its pivot: for the
                // left leaf, x 0.7985 and y 1.78 in pivot space. Its parts are unscaled children
                // laid out around that centre.
                leaf.transform.localPosition = (isLeft ? Vector3.right : -Vector3.right) * (leafW / 2f) + Vector3.up * (leafH / 2f);
                leaf.layer = 0;

                // This box collider on the unscaled root spans the whole leaf and is the collider
                // handed to CozyFrenchDoor. The part cubes also keep their own primitive
                // colliders.
                var col = leaf.AddComponent<BoxCollider>();
                col.size = new Vector3(leafW, leafH, leafThick);

                // A. White panel frame and mullions
                // Solid wooden kickplate (bottom 45cm solid wood)
                float kickH = 0.45f;
                GameObject kickplate = GameObject.CreatePrimitive(PrimitiveType.Cube);
                kickplate.name = "Kickplate";
                kickplate.transform.SetParent(leaf.transform);
                // The kickplate fills the bottom 0.45 m of the leaf; its centre is 1.78 − 0.225 =
                // 1.555 m below the leaf centre.
                kickplate.transform.localPosition = new Vector3(0f, -leafH / 2f + kickH / 2f, 0f);
                kickplate.transform.localScale = new Vector3(leafW, kickH, leafThick);
                kickplate.layer = 0;
                kickplate.GetComponent<Renderer>().material = whiteWoodMat;

                // Kickplate panel mouldings
                for (int p = -1; p <= 1; p += 2)
                {
                    GameObject moulding = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    moulding.name = "PanelMoulding";
                    moulding.transform.SetParent(kickplate.transform);
                    // Mouldings are children of the scaled kickplate, so these numbers are
                    // fractions of it: z ±0.52 of 0.05 m is ±0.026 m, just beyond the 0.025 m
                    // faces, and the size becomes about 1.36 × 0.32 × 0.004 m.
                    moulding.transform.localPosition = new Vector3(0f, 0f, p * 0.52f);
                    moulding.transform.localScale = new Vector3(0.85f, 0.72f, 0.08f);
                    moulding.layer = 0;
                    moulding.GetComponent<Renderer>().material = whiteTrimMat;
                }

                // Wooden Top Rail (12cm tall solid wood)
                float topH = 0.12f;
                GameObject topRail = GameObject.CreatePrimitive(PrimitiveType.Cube);
                topRail.name = "TopRail";
                topRail.transform.SetParent(leaf.transform);
                topRail.transform.localPosition = new Vector3(0f, leafH / 2f - topH / 2f, 0f);
                topRail.transform.localScale = new Vector3(leafW, topH, leafThick);
                topRail.layer = 0;
                topRail.GetComponent<Renderer>().material = whiteWoodMat;

                // Glazed section between kickplate and top rail
                float railMidH = leafH - kickH - topH;
                // Glazed-band trace: railMidH = 3.56 − 0.45 − 0.12 = 2.99 m, centred at −1.78 +
                // 0.45 + 1.495 = 0.165 m from the leaf centre. The band thus runs from the
                // kickplate top to the underside of the top rail.
                float railMidY = -leafH / 2f + kickH + railMidH / 2f;

                // Wooden Side Stiles (10cm wide vertical wood posts connecting both rails)
                float stileW = 0.10f;
                GameObject stileL = GameObject.CreatePrimitive(PrimitiveType.Cube);
                stileL.name = "StileOuter";
                stileL.transform.SetParent(leaf.transform);
                // The outer stile is on the hinge side: −x for the left leaf, because that leaf
                // extends in +x from its pivot, and +x for the right leaf.
                stileL.transform.localPosition = new Vector3((isLeft ? -1f : 1f) * (leafW / 2f - stileW / 2f), railMidY, 0f);
                stileL.transform.localScale = new Vector3(stileW, railMidH, leafThick);
                stileL.layer = 0;
                stileL.GetComponent<Renderer>().material = whiteWoodMat;

                GameObject stileR = GameObject.CreatePrimitive(PrimitiveType.Cube);
                stileR.name = "StileInner";
                stileR.transform.SetParent(leaf.transform);
                stileR.transform.localPosition = new Vector3((isLeft ? 1f : -1f) * (leafW / 2f - stileW / 2f), railMidY, 0f);
                stileR.transform.localScale = new Vector3(stileW, railMidH, leafThick);
                stileR.layer = 0;
                stileR.GetComponent<Renderer>().material = whiteWoodMat;

                // Glass width between the stiles: 1.597 − 0.2 = 1.397 m.
                float paneW = leafW - stileW * 2f;

                // B. Glazed pane (clear transparent glass)
                GameObject fullGlass = GameObject.CreatePrimitive(PrimitiveType.Cube);
                fullGlass.name = "GlassPane";
                fullGlass.transform.SetParent(leaf.transform);
                fullGlass.transform.localPosition = new Vector3(0f, railMidY, 0f);
                fullGlass.transform.localScale = new Vector3(paneW, railMidH, 0.012f);
                fullGlass.layer = 0;
                fullGlass.GetComponent<Renderer>().material = glassMat;

                // Vertical mullion wooden dividers (3 glass panes wide)
                float vSpacing = paneW / 3f;
                // Two vertical muntins divide the pane into three columns, at about −0.233 m and
                // +0.233 m from the leaf centre.
                for (int v = 1; v <= 2; v++)
                {
                    GameObject mullionV = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    mullionV.name = $"MuntinV_{v}";
                    mullionV.transform.SetParent(leaf.transform);
                    mullionV.transform.localPosition = new Vector3(-paneW / 2f + v * vSpacing, railMidY, 0f);
                    mullionV.transform.localScale = new Vector3(0.022f, railMidH, 0.024f);
                    mullionV.layer = 0;
                    mullionV.GetComponent<Renderer>().material = whiteWoodMat;
                }

                // Five rows of about 0.598 m each; the four horizontal muntins at h = 1..4 sit on
                // the boundaries between them.
                float hSpacing = railMidH / 5f;
                for (int h = 1; h <= 4; h++)
                {
                    GameObject mullionH = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    mullionH.name = $"MuntinH_{h}";
                    mullionH.transform.SetParent(leaf.transform);
                    mullionH.transform.localPosition = new Vector3(0f, railMidY - railMidH / 2f + h * hSpacing, 0f);
                    mullionH.transform.localScale = new Vector3(paneW, 0.022f, 0.024f);
                    mullionH.layer = 0;
                    mullionH.GetComponent<Renderer>().material = whiteWoodMat;
                }

                // C. Front/back brass door handles on the inner stiles.
                float handleSideX = (isLeft ? 1f : -1f) * (leafW / 2f - stileW / 2f);
                // Handles are centred on the inner (meeting) stile at the glazed band's
                // mid-height, 0.165 m above the leaf centre.
                float handleY = railMidY;
                for (int h = -1; h <= 1; h += 2)
                {
                    GameObject handleVertical = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    handleVertical.name = "HandleBar";
                    handleVertical.transform.SetParent(leaf.transform);
                    // Bars sit ±0.045 m from the leaf's centre plane, outside the 0.025 m faces.
                    // Standoffs centred on the faces, 0.15 m above and below the bar's middle,
                    // join them to the stile.
                    handleVertical.transform.localPosition = new Vector3(handleSideX, handleY, h * 0.045f);
                    handleVertical.transform.localScale = new Vector3(0.024f, 0.38f, 0.024f);
                    handleVertical.layer = 0;
                    handleVertical.GetComponent<Renderer>().material = brassMat;

                    for (int c = -1; c <= 1; c += 2)
                    {
                        GameObject handleStandoff = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        handleStandoff.name = "HandleStandoff";
                        handleStandoff.transform.SetParent(leaf.transform);
                        handleStandoff.transform.localPosition = new Vector3(handleSideX, handleY + c * 0.15f, h * 0.025f);
                        handleStandoff.transform.localScale = new Vector3(0.022f, 0.022f, 0.025f);
                        handleStandoff.layer = 0;
                        handleStandoff.GetComponent<Renderer>().material = brassMat;
                    }
                }

                return leaf;
            };

            // Each call builds one leaf under its own pivot; the returned roots carry the box
            // colliders collected below.
            GameObject leafL = buildLeaf(pivotL, true);
            GameObject leafR = buildLeaf(pivotR, false);

            // 3. Double Leaf Door Script
            CozyFrenchDoor frenchDoor = doorRoot.AddComponent<CozyFrenchDoor>();
            frenchDoor.hingeLeft = pivotL.transform;
            frenchDoor.hingeRight = pivotR.transform;
            // The door name and the hover tip are fixed strings; the name argument only labels the
            // root and trigger objects.
            frenchDoor.doorName = "주방 문";

            Collider collL = leafL.GetComponent<Collider>();
            Collider collR = leafR.GetComponent<Collider>();
            // Colliders are added only when found, and before RegisterTrigger, so the door script
            // holds both leaves by the time the trigger is wired.
            if (collL != null) frenchDoor.doorColliders.Add(collL);
            if (collR != null) frenchDoor.doorColliders.Add(collR);

            // 4. Interact Box Trigger
            int interactLayer = LayerMask.NameToLayer("InteractableObject");
            GameObject trigger = new GameObject(name + "_Trigger");
            trigger.transform.SetParent(doorRoot.transform);
            // The trigger is a child of the unscaled root at mid-height 1.8 m, so its size below
            // is in metres: 3.8 × 4.0 × 1.6 for the kitchen door, wider than both leaves together.
            trigger.transform.localPosition = Vector3.up * (doorHeight / 2f);
            trigger.layer = interactLayer != -1 ? interactLayer : 0;
            trigger.tag = "InteractTrigger";

            BoxCollider boxCol = trigger.AddComponent<BoxCollider>();
            boxCol.isTrigger = true;
            boxCol.size = new Vector3(doorWidth + 0.6f, doorHeight + wallThick, 1.6f);

            InteractTrigger interactTrigger = trigger.AddComponent<InteractTrigger>();
            interactTrigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.hoverTip = "[E] 주방 문 열기";
            interactTrigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();

            // Wires the trigger to the door script as the last step, once both leaves and their
            // colliders exist.
            frenchDoor.RegisterTrigger(interactTrigger);
        }

        /// <summary>
        /// Builds the whole apartment and registers it, in a fixed order. The shared lists are
        /// cleared and the textures prepared before any wall or material is made. The room is
        /// published in ActiveRoomInstance before the furniture, theme and window helpers run, and
        /// bounds are registered last. Room coordinates are metres in the room's local space, with
        /// the main floor top at y 0.
        /// </summary>
        private static void BuildProceduralHideout()
        {
            // Cleared first because AddWallSeg appends to them; without this, walls from a
            // previous room would stay in the lists.
            wallObjects.Clear();
            floorObjects.Clear();
            InitTextures();

            // Clean up any floating remnant architecture shells discovered in the native scene
            GameObject[] allObjs = Object.FindObjectsOfType<GameObject>();
            foreach (var obj in allObjs)
            {
                if (obj != null && (obj.name.StartsWith("Purchased_") || obj.name == "CozyRoom_Apartment"))
                {
                    Object.Destroy(obj);
                }
            }

            // 2. Create master room container
            GameObject room = new GameObject("CozyRoom_Apartment");
            // Glue the apartment to the ship elevator (native scene parent)
            Transform elevTx = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (elevTx != null)
            {
                room.transform.SetParent(elevTx, false);
                // Seat the home well above the sell zone so launch/landing is instant.
                room.transform.localPosition = new Vector3(2000f, 120f, 2000f);
                room.transform.localRotation = Quaternion.identity;
            }
            else
            {
                room.transform.position = new Vector3(2000f, 120f, 2000f);
                room.transform.rotation = Quaternion.identity;
            }

            // Dark base block, 28 × 4 × 36 m, with its top at −0.5 m below the floor. Its collider
            // is removed, so it is visual only.
            GameObject foundation = GameObject.CreatePrimitive(PrimitiveType.Cube);
            foundation.name = "CozyFoundation";
            foundation.transform.SetParent(room.transform);
            foundation.transform.localPosition = new Vector3(2f, -2.5f, 10f);
            foundation.transform.localScale = new Vector3(28f, 4f, 36f);
            foundation.layer = 0;
            foundation.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.20f, 0.20f, 0.20f));
            Collider fc = foundation.GetComponent<Collider>();
            if (fc != null) Object.Destroy(fc);

            // Main floor, 0.8 m thick with its top at y 0, spanning x −10.5..14.5 and z
            // −6.5..26.5. Its primitive collider is what players stand on.
            GameObject mainfloor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            mainfloor.name = "ApartmentFloor";
            mainfloor.transform.SetParent(room.transform);
            mainfloor.transform.localPosition = new Vector3(2f, -0.4f, 10f);
            mainfloor.transform.localScale = new Vector3(25f, 0.8f, 33f);
            mainfloor.layer = 0;
            mainfloor.GetComponent<Renderer>().material = CreateHDRPMaterial(Color.white, woodFloorTex, new Vector2(12f, 16f));
            floorObjects.Add(mainfloor);

            // Ceilings
            Material ceilMat = CreateHDRPMaterial(new Color(0.97f, 0.96f, 0.94f), wallpaperTex, new Vector2(10f, 14f), 0.14f);

            // Cutaway ceilings leave the living room open to the loft
            GameObject ceilMaster = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Ceiling slabs are 0.5 m thick and centred at 4.7 m, so their undersides are at 4.45
            // m, where the room lights hang. The master-suite slab covers x −10.2..−2.4 and z
            // −6.2..10.2.
            ceilMaster.name = "Ceiling_MasterSuite";
            ceilMaster.transform.SetParent(room.transform);
            ceilMaster.transform.localPosition = new Vector3(-6.3f, 4.7f, 2f);
            ceilMaster.transform.localScale = new Vector3(7.8f, 0.5f, 16.4f);
            ceilMaster.layer = 0;
            ceilMaster.GetComponent<Renderer>().material = ceilMat;

            GameObject ceilBath = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ceilBath.name = "Ceiling_FoyerBath";
            ceilBath.transform.SetParent(room.transform);
            // The foyer and bath slab covers x −2.7..10.2 and z −6.2..−0.9, and the kitchen-suite
            // slab covers x −2.7..14.2 and z 9.9..26.2. The band between z −0.9 and 9.9 east of x
            // −2.4 has no ground-floor ceiling; the loft slab covers it.
            ceilBath.transform.localPosition = new Vector3(3.75f, 4.7f, -3.55f);
            ceilBath.transform.localScale = new Vector3(12.9f, 0.5f, 5.3f);
            ceilBath.layer = 0;
            ceilBath.GetComponent<Renderer>().material = ceilMat;

            GameObject ceilKitchenSuite = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ceilKitchenSuite.name = "Ceiling_KitchenSuite";
            ceilKitchenSuite.transform.SetParent(room.transform);
            ceilKitchenSuite.transform.localPosition = new Vector3(5.75f, 4.7f, 18.05f);
            ceilKitchenSuite.transform.localScale = new Vector3(16.9f, 0.5f, 16.3f);
            ceilKitchenSuite.layer = 0;
            ceilKitchenSuite.GetComponent<Renderer>().material = ceilMat;

            // 6. Walls & Doors
            // 6.1 South outer wall (z=-6) with door
            AddWallSeg(room, new Vector3(-6.25f, ceilingH/2f, -6f), new Vector3(7.5f, ceilingH, wallThick));
            // South wall at z −6: two 7.5 m pieces at x −10..−2.5 and 2.5..10. The 5 m gap between
            // them is filled by the entrance door's own wall.
            BuildMitaEntranceDoor(room, new Vector3(0f, 0f, -6f));
            AddWallSeg(room, new Vector3(6.25f, ceilingH / 2f, -6f), new Vector3(7.5f, ceilingH, wallThick));

            // 6.2 West outer wall (Study Mid wall) — clerestory daylight opening
            BuildWestStudyWall(room);

            // 6.3 Kitchen west wall (x=-2.5) — optional sunlit windows
            AddWallSeg(room, new Vector3(-6.25f, ceilingH / 2f, 10f), new Vector3(7.5f, ceilingH, wallThick));
            // With the kitchen flag off, one 16.4 m wall at x −2.5 covers z 9.8..26.2, the same
            // run the windowed variant divides.
            if (CozySunlitWindows.KitchenSunTestEnabled)
                BuildKitchenWestWallWithWindows(room);
            else
                AddWallSeg(room, new Vector3(-2.5f, ceilingH / 2f, 18f),
                    new Vector3(wallThick, ceilingH, 16.4f));

            // 6.4 North wall
            AddWallSeg(room, new Vector3(5.75f, ceilingH/2f, 26f), new Vector3(16.9f, ceilingH, wallThick));

            // 6.5 East wall (Living Room East wall at x=14)
            AddWallSeg(room, new Vector3(14f, ceilingH / 2f, 18f), new Vector3(wallThick, ceilingH, 16.4f));
            BuildEastLivingWallSolid(room);

            // 6.6 Wall segment at z=-1 east of the bath
            AddWallSeg(room, new Vector3(12f, ceilingH / 2f, -1f), new Vector3(4.4f, ceilingH, wallThick));

            // 6.7 Bathroom east wall (x=10)
            AddWallSeg(room, new Vector3(10f, ceilingH / 2f, -3.5f), new Vector3(wallThick, ceilingH, 5.4f));

            // 6.8 Foyer Tile Floor
            GameObject foyerTile = GameObject.CreatePrimitive(PrimitiveType.Cube);
            foyerTile.name = "FoyerTileFloor";
            foyerTile.transform.SetParent(room.transform);
            // Centre −0.395 with height 0.8 puts the tile top at 0.005 m, 5 mm above the wood
            // floor, so the two top faces are not coplanar. The bath and kitchen tiles sit 3 cm
            // above the wood floor.
            foyerTile.transform.localPosition = new Vector3(0f, -0.395f, -4f);
            foyerTile.transform.localScale = new Vector3(5f, 0.8f, 4f);
            foyerTile.layer = 0;
            foyerTile.GetComponent<Renderer>().material = CreateHDRPMaterial(Color.white, tileTex, new Vector2(4f, 3f));

            // 6.9 Foyer closed enclosure walls (x=-2.5, x=2.5)
            AddWallSeg(room, new Vector3(-2.5f, ceilingH / 2f, -3.5f), new Vector3(wallThick, ceilingH, 5f));
            AddWallSeg(room, new Vector3(2.5f, ceilingH / 2f, -3.5f), new Vector3(wallThick, ceilingH, 5f));

            // 6.10 Foyer interior threshold doorway at z=-2: lintel above 3.6m opening
            WallWithDoor(room, "FoyerInnerWall", new Vector3(0f, 0f, -2f), 5f, true, 0f, doorW, doorH, wallThick);
            BuildHingedDoor(room, "FoyerInnerDoor", new Vector3(0f, 0f, -2f), true, doorW, doorH, 0f);

            // Lights hang at ceilingH − 0.05 = 4.45 m, the underside of the 4.7 m ceiling slabs.
            var foyerLightData = AddRoomLight(room, "FoyerLight", new Vector3(0f, ceilingH - 0.05f, -4f), 14f, 80f);
            // At z −2 − 0.2 − 0.02 the switch sits 2 cm off the wall's south face, and
            // forwardNormal (0, 0, −1) makes it face the foyer. The label string becomes the
            // switch's room name and part of its hover tip.
            AddWallSwitch(room, "현관", new Vector3(-1.25f, 1.6f, -2.22f), new Vector3(0, 0, -1), new List<Light> { foyerLightData.lightComponent }, new List<Renderer> { foyerLightData.diffuserRenderer });

            // 6.12 Study enclosure — wall returned to floor; only ~3.6m doorway through
            WallWithDoor(room, "StudyWall", new Vector3(-6.25f, 0f, -1f), 7.5f, true, 2.5f, doorW, doorH, wallThick);
            BuildHingedDoor(room, "StudyDoor", new Vector3(-3.75f, 0f, -1f), true, doorW, doorH, 0f);

            var studyLightData = AddRoomLight(room, "StudyLight", new Vector3(-6.25f, ceilingH - 0.05f, -3.5f), 16f, 95f);
            AddWallSwitch(room, "서재", new Vector3(-4.95f, 1.6f, -1.22f), new Vector3(0, 0, -1), new List<Light> { studyLightData.lightComponent }, new List<Renderer> { studyLightData.diffuserRenderer });

            // The desk model is added only when CozyComputerManager asks for it.
            if (CozyComputerManager.ShouldSpawnLegacyStudyDesk())
            {
                ObjLoader.LoadDeskModel(room.transform, new Vector3(-6.5f, 0f, -3.5f), 0f);
            }

            // 6.13 Bath enclosure
            GameObject bathTile = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bathTile.name = "BathTileFloor";
            bathTile.transform.SetParent(room.transform);
            // Bath tile covers x 2.5..10 and z −6..−1, with its top at 0.03 m.
            bathTile.transform.localPosition = new Vector3(6.25f, -0.38f, -3.5f);
            bathTile.transform.localScale = new Vector3(7.5f, 0.82f, 5f);
            bathTile.layer = 0;
            bathTile.GetComponent<Renderer>().material = CreateHDRPMaterial(Color.white, tileTex, new Vector2(5f, 4f));

            // Bath wall mirrors the study wall: an offset of −2.5 from x 6.25 puts the bath door
            // at x 3.75.
            WallWithDoor(room, "BathWall", new Vector3(6.25f, 0f, -1f), 7.5f, true, -2.5f, doorW, doorH, wallThick);
            BuildHingedDoor(room, "BathDoor", new Vector3(3.75f, 0f, -1f), true, doorW, doorH, 0f);

            var bathLightData = AddRoomLight(room, "BathLight", new Vector3(6.25f, ceilingH - 0.05f, -3.5f), 16f, 90f);
            AddWallSwitch(room, "욕실", new Vector3(4.95f, 1.6f, -1.22f), new Vector3(0, 0, -1), new List<Light> { bathLightData.lightComponent }, new List<Renderer> { bathLightData.diffuserRenderer });

            // 6.14 Master bedroom boundary (x wall at -2.5 with door at z=2)
            WallWithDoor(room, "BedroomWall", new Vector3(-2.5f, 0f, ceilingH), 11f, false, -2.5f, doorW, doorH, wallThick);
            // The door in a Z-running wall uses alongX false, so its frame and leaf lie along Z.
            BuildHingedDoor(room, "MasterBedroomDoor", new Vector3(-2.5f, 0f, 2f), false, doorW, doorH, 90f);

            var masterBedLightData = AddRoomLight(room, "MasterBedLight", new Vector3(-6.25f, ceilingH - 0.05f, ceilingH), 22f, 120f, large: true);
            // Normal (−1, 0, 0) turns the switch to face −x, into the master bedroom west of the
            // wall; at −2.5 − 0.2 − 0.025 it sits just off the wall's west face.
            AddWallSwitch(room, "안방", new Vector3(-2.725f, 1.6f, 3.25f), new Vector3(-1, 0, 0), new List<Light> { masterBedLightData.lightComponent }, new List<Renderer> { masterBedLightData.diffuserRenderer });

            // 6.14.5 Living Room Center Ceiling Lighting (under the loft slab)
            var livingCenterLightData = AddRoomLight(room, "LivingCenterLight", new Vector3(5.75f, 4.08f, ceilingH), 28f, 160f, large: true);
            // Mounted 2 cm off the north face of the z −2 foyer wall, facing +z.
            AddWallSwitch(room, "거실", new Vector3(1.25f, 1.6f, -1.78f), new Vector3(0, 0, 1), new List<Light> { livingCenterLightData.lightComponent }, new List<Renderer> { livingCenterLightData.diffuserRenderer });

            // 6.14.6 French double door with threshold header (Living Room ← Kitchen)
            {
                // slabH is the 0.9 m above the 3.6 m door. The 3.2 m opening at x 2 spans x
                // 0.4..3.6. The walls beside it cover −2.5..0.4 and 3.6..6.5, 2.9 m each, and the
                // header fills 3.6..4.5 m above the opening.
                float slabH = ceilingH - doorH;
                BuildFrenchDoubleGlassDoor(room, "KitchenFrenchDoor", new Vector3(2f, 0f, 10f), true, 3.2f, doorH);
                AddWallSeg(room, new Vector3(-1.05f, ceilingH / 2f, 10f), new Vector3(2.9f, ceilingH, wallThick));
                AddWallSeg(room, new Vector3(2f, doorH + slabH / 2f, 10f), new Vector3(3.2f, slabH, wallThick));
                AddWallSeg(room, new Vector3(5.05f, ceilingH / 2f, 10f), new Vector3(2.9f, ceilingH, wallThick));
            }

            // 6.15 Sub-Bedroom boundary (z=10 wall with door at x=10.25)
            WallWithDoor(room, "SubBedroomEntranceWall", new Vector3(10.25f, 0f, 10f), 7.5f, true, 0f, doorW, doorH, wallThick);
            BuildHingedDoor(room, "SubBedroomDoor", new Vector3(10.25f, 0f, 10f), true, doorW, doorH, 0f);

            // 6.16 Kitchen tile floor — spans x=-2.5..6.5 between the kitchen walls
            GameObject kitchenTile = GameObject.CreatePrimitive(PrimitiveType.Cube);
            kitchenTile.name = "KitchenTileFloor";
            kitchenTile.transform.SetParent(room.transform);
            // Kitchen tile covers x −2.5..6.5 and z 10..26, with its top at 0.03 m.
            kitchenTile.transform.localPosition = new Vector3(2f, -0.38f, 18f);
            kitchenTile.transform.localScale = new Vector3(9f, 0.82f, 16f);
            kitchenTile.layer = 0;
            kitchenTile.GetComponent<Renderer>().material = CreateHDRPMaterial(Color.white, tileTex, new Vector2(6f, 10f));

            // Kitchen east wall at x 6.5, z 10..26, separating the kitchen from the sub suite.
            AddWallSeg(room, new Vector3(6.5f, ceilingH / 2f, 18f), new Vector3(wallThick, ceilingH, 16f));

            var kitchenLightData = AddRoomLight(room, "KitchenLight", new Vector3(2f, ceilingH - 0.05f, 18f), 24f, 140f, large: true);
            AddWallSwitch(room, "주방", new Vector3(4.35f, 1.6f, 10.22f), new Vector3(0, 0, 1), new List<Light> { kitchenLightData.lightComponent }, new List<Renderer> { kitchenLightData.diffuserRenderer });

            // The wall at z 21 splits the sub suite into a bedroom (z 10..21) and a study (z
            // 21..26), with a centred door.
            WallWithDoor(room, "SubSuiteDividingWall", new Vector3(10.25f, 0f, 21f), 7.5f, true, 0f, doorW, doorH, wallThick);
            BuildHingedDoor(room, "SubStudyDoor", new Vector3(10.25f, 0f, 21f), true, doorW, doorH, 0f);

            var subBedLightData = AddRoomLight(room, "SubBedLight", new Vector3(10.25f, ceilingH - 0.05f, 15.5f), 22f, 120f, large: true);
            AddWallSwitch(room, "침실2", new Vector3(11.6f, 1.6f, 10.22f), new Vector3(0, 0, 1), new List<Light> { subBedLightData.lightComponent }, new List<Renderer> { subBedLightData.diffuserRenderer });

            var subStudyLightData = AddRoomLight(room, "SubStudyLight", new Vector3(10.25f, ceilingH - 0.05f, 23.5f), 18f, 100f);
            AddWallSwitch(room, "서브서재", new Vector3(11.6f, 1.6f, 21.22f), new Vector3(0, 0, 1), new List<Light> { subStudyLightData.lightComponent }, new List<Renderer> { subStudyLightData.diffuserRenderer });

            // The loft is built before the room is published, so its walls are in wallObjects and
            // its slabs in floorObjects when the lists are handed on below.
            BuildStairsAndSecondFloor(room);

            // Published before the calls below. SpawnFurnitureObject, for instance, calls
            // EnsureHideoutSpawned, which would start another build if no live room were
            // registered.
            CozyRoomPlugin.ActiveRoomInstance = room;

            // Receives the full wall list, including the loft walls added by
            // BuildStairsAndSecondFloor.
            CozyRoomThemes.InitializeRoomSurfaces(room, wallObjects, woodFloorTex, tileTex);
            CozySunlitWindows.Install(room);
            CozyRoomRuntime.CzState.CzBuildKitchenCabinet(room);

            CozyComputerManager.RegisterRoomFurniture(room);
            CozyComputerManager.RestorePurchasedFurniture();

            // Bounds are registered last, after all geometry and furniture are attached to the
            // room.
            CozyNativeBuildBounds.Register(room);
        }

        /// <summary>
        /// Builds the loft east of the living area: a 20-step straight stair along the east wall
        /// from z 1.0 to 7.4, the loft slab and its edge strips, guardrails around the stairwell,
        /// the loft perimeter walls with a panorama pocket, the loft ceiling and a switched light.
        /// Everything hangs under one root at the room origin, so its coordinates match the ground
        /// floor's.
        /// </summary>
        private static void BuildStairsAndSecondFloor(GameObject parent)
        {
            GameObject stairsRoot = new GameObject("SecondFloorLoft_Root");
            stairsRoot.transform.SetParent(parent.transform);
            stairsRoot.transform.localPosition = Vector3.zero;
            stairsRoot.layer = 0;

            // Loft / 2F main slab material — soft ambient, no emission
            Material loftFloorMat = CreateLoftFloorMaterial(Color.white, woodFloorTex, new Vector2(8f, 10f));

            Material stairMat = CreateHDRPMaterial(new Color(0.72f, 0.52f, 0.35f));
            Material boardWhiteMat = CreateHDRPMaterial(new Color(0.96f, 0.96f, 0.96f));
            Material railWoodMat = CreateHDRPMaterial(new Color(0.35f, 0.22f, 0.12f));
            Material loftCeilMat = CreateHDRPMaterial(new Color(0.97f, 0.96f, 0.94f), wallpaperTex, new Vector2(10f, 14f), 0.14f);

            // --- LivingRoomStairs: ground-floor approach ramp + vertical spindle grille ---
            GameObject livingStairs = new GameObject("LivingRoomStairs");
            livingStairs.transform.SetParent(stairsRoot.transform);
            livingStairs.transform.localPosition = Vector3.zero;
            livingStairs.layer = 0;

            // Stair width is 1.2 m against the east wall at x 14, giving a centreline at x 13.4
            // and a room-side edge at x 12.8.
            float sX = 1.2f;
            float newelX = 14.0f - sX / 2f;      // stair centre line
            float spindleX = 14.0f - sX;         // room-side edge of the stair
            float riserT = 0.03f;                 // front riser thin vertical board
            float endLz = 1.0f;                   // clears S inner wall at z≥0.95
            // The stair foot is at z 1.0 and its head at z 7.4: a 6.4 m run rising 4.5 m.
            float endHz = 7.4f;
            float dLz = endHz - endLz;            // horizontal span
            float depthH = ceilingH;            // vertical rise
            int steps = 20;
            // Each of the 20 steps advances 0.32 m and rises 0.225 m.
            float treadDz = dLz / steps;          // horizontal tread increment
            float treadDy = depthH / steps;       // vertical tread increment

            // Incline angle atan2(4.5, 6.4) ≈ 35.1°, used to tilt the stringer, the handrail and
            // the ramp collider.
            float stairAngleDeg = Mathf.Atan2(depthH, dLz) * Mathf.Rad2Deg;

            // Treads, risers and the open vertical spindle grille
            for (int s = 0; s < steps; s++)
            {
                // Tread s is centred at z 1.0 + (s + 0.5) × 0.32, with its top at (s + 1) × 0.225
                // m, so the last tread (s = 19) is flush with the 4.5 m loft floor. Treads are
                // 0.35 m deep, 3 cm more than a step, so neighbours overlap.
                float cz = endLz + (s + 0.5f) * treadDz;
                float ty = (s + 1) * treadDy;

                GameObject tread = GameObject.CreatePrimitive(PrimitiveType.Cube);
                tread.name = $"StairTread_{s}";
                tread.transform.SetParent(livingStairs.transform);
                tread.transform.localPosition = new Vector3(newelX, ty - 0.025f, cz);
                tread.transform.localScale = new Vector3(sX, 0.05f, treadDz + 0.03f);
                tread.layer = 0;
                tread.GetComponent<Renderer>().material = stairMat;

                GameObject riser = GameObject.CreatePrimitive(PrimitiveType.Cube);
                riser.name = $"StairRiser_{s}";
                riser.transform.SetParent(livingStairs.transform);
                // The riser is one step high and sits at the south (front) edge of tread s, its
                // top 2.5 cm below the tread top.
                riser.transform.localPosition = new Vector3(newelX, ty - treadDy / 2f - 0.025f, cz - treadDz / 2f + riserT / 2f);
                riser.transform.localScale = new Vector3(sX, treadDy, riserT);
                riser.layer = 0;
                riser.GetComponent<Renderer>().material = boardWhiteMat;

                GameObject spindle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                spindle.name = $"StairSpindle_{s}";
                spindle.transform.SetParent(livingStairs.transform);
                // Spindles are 0.85 m tall and stand on each tread at the room-side edge, x 12.82.
                spindle.transform.localPosition = new Vector3(spindleX + 0.02f, ty + 0.425f, cz);
                spindle.transform.localScale = new Vector3(0.035f, 0.85f, 0.035f);
                spindle.layer = 0;
                spindle.GetComponent<Renderer>().material = boardWhiteMat;
            }

            // Continuous stringer rail along inclined top edge (strong visible staircase)
            float runLen = Mathf.Sqrt(dLz * dLz + depthH * depthH);
            // Stringer length is the incline length, √(6.4² + 4.5²) ≈ 7.82 m. Centred at the run's
            // mid-point and mid-height and rotated by −35.1° about X, its north end rises to match
            // the treads.
            GameObject stringerR = GameObject.CreatePrimitive(PrimitiveType.Cube);
            stringerR.name = "StringerRoomSide";
            stringerR.transform.SetParent(livingStairs.transform);
            stringerR.transform.localPosition = new Vector3(spindleX, depthH / 2f, (endLz + endHz) / 2f);
            stringerR.transform.localRotation = Quaternion.Euler(-stairAngleDeg, 0f, 0f);
            stringerR.transform.localScale = new Vector3(0.05f, 0.28f, runLen + 0.05f);
            stringerR.layer = 0;
            stringerR.GetComponent<Renderer>().material = boardWhiteMat;

            GameObject railR = GameObject.CreatePrimitive(PrimitiveType.Cube);
            railR.name = "StairHandrail";
            railR.transform.SetParent(livingStairs.transform);
            // The handrail follows the stringer line, raised 0.9 m.
            railR.transform.localPosition = new Vector3(spindleX + 0.02f, depthH / 2f + 0.9f, (endLz + endHz) / 2f);
            railR.transform.localRotation = Quaternion.Euler(-stairAngleDeg, 0f, 0f);
            railR.transform.localScale = new Vector3(0.06f, 0.08f, runLen + 0.1f);
            railR.layer = 0;
            railR.GetComponent<Renderer>().material = railWoodMat;

            // Bottom newel post (approach to ground side)
            GameObject newelL = GameObject.CreatePrimitive(PrimitiveType.Cube);
            newelL.name = "NewelPostBottom";
            newelL.transform.SetParent(livingStairs.transform);
            newelL.transform.localPosition = new Vector3(spindleX + 0.02f, 0.6f, endLz - 0.05f);
            newelL.transform.localScale = new Vector3(0.12f, 1.2f, 0.12f);
            newelL.layer = 0;
            newelL.GetComponent<Renderer>().material = railWoodMat;

            // Top newel post
            GameObject newelR = GameObject.CreatePrimitive(PrimitiveType.Cube);
            newelR.name = "NewelPostTop";
            newelR.transform.SetParent(livingStairs.transform);
            newelR.transform.localPosition = new Vector3(spindleX + 0.02f, depthH + 0.6f, endHz + 0.05f);
            newelR.transform.localScale = new Vector3(0.12f, 1.2f, 0.12f);
            newelR.layer = 0;
            newelR.GetComponent<Renderer>().material = railWoodMat;

            // Invisible smooth ramp collider along the stair
            GameObject smoothRamp = new GameObject("StairSmoothRampCollider");
            // An empty object carrying only a thin tilted box collider along the stair centreline,
            // giving a continuous slope over the stepped treads.
            smoothRamp.transform.SetParent(livingStairs.transform);
            smoothRamp.transform.localPosition = new Vector3(newelX, depthH / 2f, (endLz + endHz) / 2f);
            smoothRamp.transform.localRotation = Quaternion.Euler(-stairAngleDeg, 0f, 0f);
            smoothRamp.layer = 0;
            BoxCollider rampCol = smoothRamp.AddComponent<BoxCollider>();
            rampCol.size = new Vector3(sX, 0.08f, runLen);

            // --- 2F MAIN LOFT — slab top at ceiling height 4.5, underside finish at 4.09 ---
            GameObject loftM = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Loft slab 0.4 m thick, centred at 4.3 m with its top at 4.5 m. It covers x
            // −2.5..12.7 and, with its centre z at the 4.5 value of ceilingH, z −1..10. It ends at
            // x 12.7, the stairwell's west side.
            loftM.name = "LoftFloor_Main";
            loftM.transform.SetParent(stairsRoot.transform);
            loftM.transform.localPosition = new Vector3(5.1f, ceilingH - 0.2f, ceilingH);
            loftM.transform.localScale = new Vector3(15.2f, wallThick, 11.0f);
            loftM.layer = 0;
            loftM.GetComponent<Renderer>().material = loftFloorMat;
            floorObjects.Add(loftM);

            GameObject loftCeilM = GameObject.CreatePrimitive(PrimitiveType.Cube);
            loftCeilM.name = "CeilLiving_UndersideMain";
            loftCeilM.transform.SetParent(stairsRoot.transform);
            // Thin 2 cm finish centred at 4.09 m under the slab, 6–7 cm larger each way so its
            // edges hide the slab's. The edge strips below get matching finishes.
            loftCeilM.transform.localPosition = new Vector3(5.1f, ceilingH - 0.41f, ceilingH);
            loftCeilM.transform.localScale = new Vector3(15.32f, 0.02f, 11.14f);
            loftCeilM.layer = 0;
            loftCeilM.GetComponent<Renderer>().material = loftCeilMat;

            // South-edge strip: x12.7–14.0, z-1 -> 0.0
            GameObject loftS = GameObject.CreatePrimitive(PrimitiveType.Cube);
            loftS.name = "LoftFloor_SouthEdge";
            loftS.transform.SetParent(stairsRoot.transform);
            // Strips east of x 12.7: this south strip covers z −1..0 and the north landing z
            // 7.4..10, so z 0..7.4 stays open as the stairwell.
            loftS.transform.localPosition = new Vector3(13.35f, ceilingH - 0.2f, -0.5f);
            loftS.transform.localScale = new Vector3(1.3f, wallThick, 1.0f);
            loftS.layer = 0;
            loftS.GetComponent<Renderer>().material = loftFloorMat;
            floorObjects.Add(loftS);
            GameObject loftCeilS = GameObject.CreatePrimitive(PrimitiveType.Cube);
            loftCeilS.name = "CeilLiving_UndersideSouth";
            loftCeilS.transform.SetParent(stairsRoot.transform);
            loftCeilS.transform.localPosition = new Vector3(13.35f, ceilingH - 0.41f, -0.5f);
            loftCeilS.transform.localScale = new Vector3(1.42f, 0.02f, 1.12f);
            loftCeilS.layer = 0;
            loftCeilS.GetComponent<Renderer>().material = loftCeilMat;

            // North-edge landing: x12.7–14.0, z7.4 -> 10.0
            GameObject loftN = GameObject.CreatePrimitive(PrimitiveType.Cube);
            loftN.name = "LoftFloor_NorthLanding";
            loftN.transform.SetParent(stairsRoot.transform);
            loftN.transform.localPosition = new Vector3(13.35f, ceilingH - 0.2f, 8.7f);
            loftN.transform.localScale = new Vector3(1.3f, wallThick, 2.6f);
            loftN.layer = 0;
            loftN.GetComponent<Renderer>().material = loftFloorMat;
            floorObjects.Add(loftN);
            GameObject loftCeilN = GameObject.CreatePrimitive(PrimitiveType.Cube);
            loftCeilN.name = "CeilLiving_UndersideNorth";
            loftCeilN.transform.SetParent(stairsRoot.transform);
            loftCeilN.transform.localPosition = new Vector3(13.35f, ceilingH - 0.41f, 8.7f);
            loftCeilN.transform.localScale = new Vector3(1.42f, 0.02f, 2.72f);
            loftCeilN.layer = 0;
            loftCeilN.GetComponent<Renderer>().material = loftCeilMat;

            // Perimeter railing along clear opening (open framework, no solid wall here)
            GameObject railWest = GameObject.CreatePrimitive(PrimitiveType.Cube);
            railWest.name = "LoftGuardrail_West";
            railWest.transform.SetParent(stairsRoot.transform);
            // The west guardrail runs along x 12.7 over the stairwell's full length, z 0..7.4,
            // with the rail at 5.4 m (0.9 m above the loft floor) and a base strip at 4.53 m.
            railWest.transform.localPosition = new Vector3(12.7f, ceilingH + 0.9f, 3.7f);
            railWest.transform.localScale = new Vector3(0.06f, 0.08f, 7.4f);
            railWest.layer = 0;
            railWest.GetComponent<Renderer>().material = railWoodMat;
            GameObject baseWest = GameObject.CreatePrimitive(PrimitiveType.Cube);
            baseWest.name = "LoftGuardrailBase_West";
            baseWest.transform.SetParent(stairsRoot.transform);
            baseWest.transform.localPosition = new Vector3(12.7f, ceilingH + 0.03f, 3.7f);
            baseWest.transform.localScale = new Vector3(0.06f, 0.06f, 7.4f);
            baseWest.layer = 0;
            baseWest.GetComponent<Renderer>().material = boardWhiteMat;

            // Spindles every 0.25 m from z 0.15; the last value within 7.25 is 7.15, which gives
            // 29 spindles.
            for (float z = 0.15f; z <= 7.25f; z += 0.25f)
            {
                GameObject spin = GameObject.CreatePrimitive(PrimitiveType.Cube);
                spin.name = "LoftSpindle_W";
                spin.transform.SetParent(stairsRoot.transform);
                spin.transform.localPosition = new Vector3(12.7f, ceilingH + 0.465f, z);
                spin.transform.localScale = new Vector3(0.035f, 0.81f, 0.035f);
                spin.layer = 0;
                spin.GetComponent<Renderer>().material = boardWhiteMat;
            }

            GameObject railSouth = GameObject.CreatePrimitive(PrimitiveType.Cube);
            railSouth.name = "LoftGuardrail_South";
            railSouth.transform.SetParent(stairsRoot.transform);
            // The south guardrail closes the stairwell's south side at z 0, from x 12.7 to 14.
            railSouth.transform.localPosition = new Vector3(13.35f, ceilingH + 0.9f, 0f);
            railSouth.transform.localScale = new Vector3(1.3f, 0.08f, 0.06f);
            railSouth.layer = 0;
            railSouth.GetComponent<Renderer>().material = railWoodMat;
            GameObject baseSouth = GameObject.CreatePrimitive(PrimitiveType.Cube);
            baseSouth.name = "LoftGuardrailBase_South";
            baseSouth.transform.SetParent(stairsRoot.transform);
            baseSouth.transform.localPosition = new Vector3(13.35f, ceilingH + 0.03f, 0f);
            baseSouth.transform.localScale = new Vector3(1.3f, 0.06f, 0.06f);
            baseSouth.layer = 0;
            baseSouth.GetComponent<Renderer>().material = boardWhiteMat;

            for (float x = 12.85f; x <= 13.85f; x += 0.25f)
            {
                GameObject spin = GameObject.CreatePrimitive(PrimitiveType.Cube);
                spin.name = "LoftSpindle_S";
                spin.transform.SetParent(stairsRoot.transform);
                spin.transform.localPosition = new Vector3(x, ceilingH + 0.465f, 0f);
                spin.transform.localScale = new Vector3(0.035f, 0.81f, 0.035f);
                spin.layer = 0;
                spin.GetComponent<Renderer>().material = boardWhiteMat;
            }

            GameObject newelB = GameObject.CreatePrimitive(PrimitiveType.Cube);
            newelB.name = "LoftNewelPostCorner";
            newelB.transform.SetParent(stairsRoot.transform);
            // Newels stand at the rail corners (12.7, 0) and (12.7, 7.4), 1.1 m tall from the loft
            // floor.
            newelB.transform.localPosition = new Vector3(12.7f, ceilingH + 0.55f, 0f);
            newelB.transform.localScale = new Vector3(0.12f, 1.1f, 0.12f);
            newelB.layer = 0;
            newelB.GetComponent<Renderer>().material = railWoodMat;
            GameObject newelT = GameObject.CreatePrimitive(PrimitiveType.Cube);
            newelT.name = "LoftNewelPostTop";
            newelT.transform.SetParent(stairsRoot.transform);
            newelT.transform.localPosition = new Vector3(12.7f, ceilingH + 0.55f, 7.4f);
            newelT.transform.localScale = new Vector3(0.12f, 1.1f, 0.12f);
            newelT.layer = 0;
            newelT.GetComponent<Renderer>().material = railWoodMat;

            // Loft perimeter walls, 4.55 m tall above the 1F ceiling.
            float wallH2 = 4.55f;
            // Loft walls are 4.55 m tall and centred at 6.775 m, spanning 4.5..9.05 m, the same
            // top as LoftWallTop.
            float wCenterY2 = ceilingH + wallH2 / 2f;
            float wBot = -0.05000019f;   // where loftCeilM inner edge meets
            float loftTop = LoftWallTop;
            float stepTopY = 5.03f;                  // down-step top
            float stepBotY = 8.530001f;              // = 4.5 + 4.03

            // West loft wall at x −2.5, where wBot and loftTop serve as z bounds. Solid pieces
            // cover z −1.2..−0.05 and 9.05..10.2. Across the 9.1 m pocket between them, two strips
            // cover 4.5..5.03 m and 8.53..9.05 m, leaving a 3.5 m tall opening for the panorama
            // window.
            AddWallSeg(stairsRoot, new Vector3(-2.5f, wCenterY2, (-1.2f + wBot) / 2f), new Vector3(wallThick, wallH2, wBot - -1.2f));
            AddWallSeg(stairsRoot, new Vector3(-2.5f, wCenterY2, (loftTop + 10.2f) / 2f), new Vector3(wallThick, wallH2, 10.2f - loftTop));
            // Finished wall strips below and above the panorama pocket.
            AddWallSeg(stairsRoot, new Vector3(-2.5f, (ceilingH + stepTopY) * 0.5f, ceilingH), new Vector3(wallThick, stepTopY - ceilingH, loftTop - wBot));
            AddWallSeg(stairsRoot, new Vector3(-2.5f, (stepBotY + LoftWallTop) * 0.5f, ceilingH), new Vector3(wallThick, LoftWallTop - stepBotY, loftTop - wBot));
            // Panorama strip in the pocket
            CozyLoftPanoramaWindow.Install(stairsRoot.transform);

            // South and north loft walls at z −1 and z 10, spanning x −2.7..14.2; the east side is
            // the two-storey wall from BuildEastLivingWallSolid.
            AddWallSeg(stairsRoot, new Vector3(5.75f, wCenterY2, -1f), new Vector3(16.9f, wallH2, wallThick));
            AddWallSeg(stairsRoot, new Vector3(5.75f, wCenterY2, 10f), new Vector3(16.9f, wallH2, wallThick));

            // Structural ceiling slab across 2F.
            GameObject loftCeilListed = GameObject.CreatePrimitive(PrimitiveType.Cube);
            loftCeilListed.name = "LoftCeiling";
            loftCeilListed.transform.SetParent(stairsRoot.transform);
            // Loft ceiling 0.44 m thick at 9.25 m, with its underside at 9.03 m and emission 0.3.
            loftCeilListed.transform.localPosition = new Vector3(5.75f, 9.25f, ceilingH);
            loftCeilListed.transform.localScale = new Vector3(17.12f, 0.44f, 11.62f);
            loftCeilListed.layer = 0;
            loftCeilListed.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.985f, 0.98f, 0.965f), wallpaperTex, new Vector2(10f, 8f), 0.3f);

            // 4.5 + 4.53 = 9.03 m, the underside of the loft ceiling.
            var livingLightData = AddRoomLight(stairsRoot, "LoftLivingLight", new Vector3(5.75f, ceilingH + 4.53f, ceilingH), 28f, 160f, large: true);
            // Switch on the east wall's inner face (14 − 0.2 − 0.02), over the north landing at
            // 6.1 m, which is 1.6 m above the loft floor, facing −x.
            AddWallSwitch(stairsRoot, "2층거실", new Vector3(13.78f, ceilingH + 1.6f, 8.5f), new Vector3(-1, 0, 0), new List<Light> { livingLightData.lightComponent }, new List<Renderer> { livingLightData.diffuserRenderer });
        }

        /// <summary>
        /// Builds a 1.7 × 0.8 × 0.78 m desk with three sliding drawers, each driven by a
        /// CozyInteractiveDrawer with its own interact trigger, and makes the whole desk movable.
        /// Returns the desk root, placed at localPos under parent and turned rotY degrees about Y.
        /// </summary>
        public static GameObject BuildInteractiveDesk(GameObject parent, Vector3 localPos, float rotY)
        {
            GameObject desk = new GameObject("Cozy_ComputerDesk");
            desk.transform.SetParent(parent.transform);
            desk.transform.localPosition = localPos;
            desk.transform.localRotation = Quaternion.Euler(0f, rotY, 0f);
            desk.layer = 0; // Default

            Material woodMat = CreateHDRPMaterial(new Color(0.82f, 0.66f, 0.48f), woodFloorTex, new Vector2(2f, 1f), 0f);
            Material darkWoodMat = CreateHDRPMaterial(new Color(0.48f, 0.36f, 0.24f), woodFloorTex, new Vector2(2f, 1f), 0f);
            Material drawerFrontMat = CreateHDRPMaterial(new Color(0.85f, 0.70f, 0.52f), woodFloorTex, new Vector2(1f, 0.5f), 0f);
            Material brassMat = CreateHDRPMaterial(new Color(0.25f, 0.18f, 0.12f));

            // Core dimensions scaled and integrated for compact 4.5m ceilings
            float deskW = 1.70f;
            float deskD = 0.80f;
            float deskH = 0.78f;
            float topT = 0.05f;

            // 1. Desktop Surface
            GameObject top = GameObject.CreatePrimitive(PrimitiveType.Cube);
            top.name = "DesktopSurface";
            top.transform.SetParent(desk.transform);
            // The top is 5 cm thick and ends at 0.78 m; the side panels fill the 0.73 m below it
            // at x ±0.825.
            top.transform.localPosition = new Vector3(0f, deskH - topT / 2f, 0f);
            top.transform.localScale = new Vector3(deskW, topT, deskD);
            top.layer = 0;
            top.GetComponent<Renderer>().material = woodMat;

            // 2. Pedestal Legs (Left and Right)
            GameObject legL = GameObject.CreatePrimitive(PrimitiveType.Cube);
            legL.name = "DeskLegL";
            legL.transform.SetParent(desk.transform);
            legL.transform.localPosition = new Vector3(-deskW / 2f + 0.025f, (deskH - topT) / 2f, 0f);
            legL.transform.localScale = new Vector3(0.05f, deskH - topT, deskD);
            legL.layer = 0;
            legL.GetComponent<Renderer>().material = woodMat;

            GameObject legR = GameObject.CreatePrimitive(PrimitiveType.Cube);
            legR.name = "DeskLegR";
            legR.transform.SetParent(desk.transform);
            legR.transform.localPosition = new Vector3(deskW / 2f - 0.025f, (deskH - topT) / 2f, 0f);
            legR.transform.localScale = new Vector3(0.05f, deskH - topT, deskD);
            legR.layer = 0;
            legR.GetComponent<Renderer>().material = woodMat;

            // 3. Visual Privacy Panel
            GameObject priv = GameObject.CreatePrimitive(PrimitiveType.Cube);
            priv.name = "ModestyPanel";
            priv.transform.SetParent(desk.transform);
            // Back panel centred 0.4 m up (the wallThick value), 3 cm inside the desk's back edge.
            priv.transform.localPosition = new Vector3(0f, wallThick, -deskD / 2f + 0.03f);
            priv.transform.localScale = new Vector3(deskW - 0.1f, 0.38f, 0.04f);
            priv.layer = 0;
            priv.GetComponent<Renderer>().material = darkWoodMat;

            // 4. Housing / Drawer compartments base
            GameObject housingBase = GameObject.CreatePrimitive(PrimitiveType.Cube);
            housingBase.name = "DrawerHousingBase";
            housingBase.transform.SetParent(desk.transform);
            housingBase.transform.localPosition = new Vector3(0f, 0.58f, 0f);
            housingBase.transform.localScale = new Vector3(deskW - 0.1f, 0.03f, deskD - 0.04f);
            housingBase.layer = 0;
            housingBase.GetComponent<Renderer>().material = woodMat;

            // 5. Three Interactive Drawers
            float drawerW = (deskW - 0.1f - 0.04f) / 3f;
            // drawerW = (1.7 − 0.1 − 0.04) / 3 = 0.52 m; dividers at ±0.27 m separate the three
            // bays.
            float drawerH = 0.14f;
            float drawerD = deskD - 0.10f;
            float drawerY = 0.66f;

            GameObject div1 = GameObject.CreatePrimitive(PrimitiveType.Cube);
            div1.name = "DrawerDivider1";
            div1.transform.SetParent(desk.transform);
            div1.transform.localPosition = new Vector3(-drawerW / 2f - 0.01f, drawerY, 0f);
            div1.transform.localScale = new Vector3(0.02f, drawerH, deskD - 0.04f);
            div1.layer = 0;
            div1.GetComponent<Renderer>().material = woodMat;

            GameObject div2 = GameObject.CreatePrimitive(PrimitiveType.Cube);
            div2.name = "DrawerDivider2";
            div2.transform.SetParent(desk.transform);
            div2.transform.localPosition = new Vector3(drawerW / 2f + 0.01f, drawerY, 0f);
            div2.transform.localScale = new Vector3(0.02f, drawerH, deskD - 0.04f);
            div2.layer = 0;
            div2.GetComponent<Renderer>().material = woodMat;

            // Drawer Configuration Setup Loop
            float[] openXPositions = { -drawerW - 0.015f, 0f, drawerW + 0.015f };
            string[] drawerNames = { "왼쪽 서랍", "가운데 서랍", "오른쪽 서랍" };

            int interactLayerIdx = LayerMask.NameToLayer("InteractableObject");
            if (interactLayerIdx == -1) interactLayerIdx = 0;

            // Drawer centres are at x −0.535, 0 and 0.535. Each drawer root starts at its closed
            // position, and CozyInteractiveDrawer moves it to openLocalPos, 0.4 m further along +z
            // (the wallThick value).
            for (int d = 0; d < 3; d++)
            {
                float openX = openXPositions[d];
                string labelName = drawerNames[d];

                // The name includes the index and the label, so the drawer objects are distinct in
                // the hierarchy.
                GameObject drawerRoot = new GameObject($"DeskDrawer_{d + 1}_{labelName}");
                drawerRoot.transform.SetParent(desk.transform);
                drawerRoot.transform.localPosition = new Vector3(openX, drawerY, 0f);
                drawerRoot.transform.localRotation = Quaternion.identity;

                // Tray body
                GameObject front = GameObject.CreatePrimitive(PrimitiveType.Cube);
                front.name = "DrawerFront";
                front.transform.SetParent(drawerRoot.transform);
                // The front panel sits at z 0.385 on the desk's +z edge, with the brass pull 5 mm
                // in front of it.
                front.transform.localPosition = new Vector3(0f, 0f, deskD / 2f - 0.015f);
                front.transform.localScale = new Vector3(drawerW - 0.02f, drawerH - 0.015f, 0.03f);
                front.layer = 0;
                front.GetComponent<Renderer>().material = drawerFrontMat;

                // Long brass pull groove
                GameObject handleGroove = GameObject.CreatePrimitive(PrimitiveType.Cube);
                handleGroove.name = "HandleGroove";
                handleGroove.transform.SetParent(drawerRoot.transform);
                handleGroove.transform.localPosition = new Vector3(0f, drawerH * 0.25f, deskD / 2f + 0.005f);
                handleGroove.transform.localScale = new Vector3(drawerW * 0.45f, 0.025f, 0.015f);
                handleGroove.layer = 0;
                handleGroove.GetComponent<Renderer>().material = brassMat;

                // Inner hollow drawer floor tray
                GameObject bottom = GameObject.CreatePrimitive(PrimitiveType.Cube);
                bottom.name = "DrawerTray";
                bottom.transform.SetParent(drawerRoot.transform);
                bottom.transform.localPosition = new Vector3(0f, -drawerH / 2f + 0.015f, 0f);
                bottom.transform.localScale = new Vector3(drawerW - 0.04f, 0.02f, drawerD - 0.04f);
                bottom.layer = 0;
                bottom.GetComponent<Renderer>().material = darkWoodMat;

                // Left and Right inner rail guides
                GameObject railL = GameObject.CreatePrimitive(PrimitiveType.Cube);
                railL.name = "RailL";
                railL.transform.SetParent(drawerRoot.transform);
                railL.transform.localPosition = new Vector3(-drawerW / 2f + 0.025f, 0f, 0f);
                railL.transform.localScale = new Vector3(0.02f, drawerH - 0.04f, drawerD - 0.04f);
                railL.layer = 0;
                railL.GetComponent<Renderer>().material = darkWoodMat;

                GameObject railR = GameObject.CreatePrimitive(PrimitiveType.Cube);
                railR.name = "RailR";
                railR.transform.SetParent(drawerRoot.transform);
                railR.transform.localPosition = new Vector3(drawerW / 2f - 0.025f, 0f, 0f);
                railR.transform.localScale = new Vector3(0.02f, drawerH - 0.04f, drawerD - 0.04f);
                railR.layer = 0;
                railR.GetComponent<Renderer>().material = darkWoodMat;

                // Sub-Component Control
                CozyInteractiveDrawer scriptDrawer = drawerRoot.AddComponent<CozyInteractiveDrawer>();
                scriptDrawer.drawerName = labelName;
                scriptDrawer.closedLocalPos = new Vector3(openX, drawerY, 0f);
                scriptDrawer.openLocalPos = new Vector3(openX, drawerY, wallThick);

                // Interact focus trigger matching smaller scale
                GameObject trig = new GameObject("DrawerTrigger");
                // The trigger sits under the scaled front panel, so its box size is multiplied by
                // the front's 0.50 × 0.125 × 0.03 m scale.
                trig.transform.SetParent(front.transform);
                trig.transform.localPosition = Vector3.zero;
                trig.layer = interactLayerIdx;
                trig.tag = "InteractTrigger";

                BoxCollider col = trig.AddComponent<BoxCollider>();
                col.isTrigger = true;
                col.size = new Vector3(drawerW, drawerH + 0.10f, 1.2f);

                InteractTrigger trac = trig.AddComponent<InteractTrigger>();
                trac.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
                trac.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
                trac.hoverTip = "[E] " + labelName + " 열기 (Open)";
                trac.interactable = true;
                trac.holdInteraction = false;
                trac.oneHandedItemAllowed = true;
                trac.twoHandedItemAllowed = true;

                // The trigger is registered after the drawer positions and hover settings are set.
                scriptDrawer.RegisterTrigger(trac);
            }

            // Movable with the Move Tool
            MovableCozyObject movable = desk.AddComponent<MovableCozyObject>();
            // Name shown for the desk by the move tool.
            movable.objectDisplayName = "3단 서랍 원목 컴퓨터 책상";

            return desk;
        }

        /// <summary>
        /// Builds a wall switch at pos: a plate, a rocker and an emissive status pip, a
        /// CozyLightSwitch that controls the given lights and diffusers, and an interact trigger.
        /// forwardNormal is the direction the switch faces and is expected to lie along X or Z.
        /// </summary>
        private static void AddWallSwitch(GameObject parent, string roomName, Vector3 pos, Vector3 forwardNormal, List<Light> lights, List<Renderer> diffusers)
        {
            GameObject switchRoot = new GameObject(roomName + "_LightSwitch");
            switchRoot.transform.SetParent(parent.transform);
            switchRoot.transform.localPosition = pos;
            switchRoot.transform.localRotation = Quaternion.identity;
            switchRoot.layer = 0;

            // Check if the wall normal is aligned on the Z axis or X axis
            bool isAlongZ = Mathf.Abs(forwardNormal.x) > 0.5f;
            // isAlongZ is true when the normal points along X, that is, when the wall runs along
            // Z. Mathf.Sign returns 1 for 0, so a zero normal counts as facing +z.
            float normalSign = isAlongZ ? Mathf.Sign(forwardNormal.x) : Mathf.Sign(forwardNormal.z);

            Vector3 plateScale = isAlongZ ? new Vector3(0.04f, 0.24f, 0.24f) : new Vector3(0.24f, 0.24f, 0.04f);
            Vector3 rockerScale = isAlongZ ? new Vector3(0.02f, 0.15f, 0.12f) : new Vector3(0.12f, 0.15f, 0.02f);
            // Parts stand out along the normal: for (0, 0, −1) the rocker sits at z −0.022 and the
            // pip at z −0.035, 5.5 cm above the centre.
            Vector3 rockerOffset = isAlongZ ? new Vector3(normalSign * 0.022f, 0f, 0f) : new Vector3(0f, 0f, normalSign * 0.022f);

            Vector3 pipScale = isAlongZ ? new Vector3(0.025f, 0.045f, 0.045f) : new Vector3(0.045f, 0.045f, 0.025f);
            Vector3 pipOffset = isAlongZ ? new Vector3(normalSign * 0.035f, 0.055f, 0f) : new Vector3(0f, 0.055f, normalSign * 0.035f);

            // Base plate on the wall panel
            GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plate.name = "SwitchPlate";
            plate.transform.SetParent(switchRoot.transform);
            plate.transform.localPosition = Vector3.zero;
            plate.transform.localScale = plateScale;
            plate.layer = 0;
            plate.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.96f, 0.96f, 0.94f));

            // Rocker toggle button
            GameObject rocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            rocker.name = "Rocker";
            rocker.transform.SetParent(switchRoot.transform);
            rocker.transform.localPosition = rockerOffset;
            rocker.transform.localScale = rockerScale;
            rocker.layer = 0;
            rocker.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.88f, 0.88f, 0.86f));

            // Indicator pip
            GameObject pip = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pip.name = "StatusPip";
            pip.transform.SetParent(switchRoot.transform);
            pip.transform.localPosition = pipOffset;
            pip.transform.localScale = pipScale;
            pip.layer = 0;
            Renderer pipRend = pip.GetComponent<Renderer>();
            // Pip emission 2.5 makes it glow green; the switch script receives this renderer so it
            // can restyle it.
            pipRend.material = CreateHDRPMaterial(new Color(0.1f, 1f, 0.3f), null, null, 2.5f);

            // --- ADD INTERACTIVE SWITCH LOGIC ---
            CozyLightSwitch switchScript = switchRoot.AddComponent<CozyLightSwitch>();
            switchScript.roomName = roomName;
            switchScript.isAlongZ = isAlongZ;
            switchScript.targetLights = lights;
            switchScript.targetDiffusers = diffusers;
            // SetupVisuals is handed the rocker and pip before the trigger exists; RegisterTrigger
            // comes last.
            switchScript.SetupVisuals(rocker.transform, pipRend);

            // Add world space trigger box (0.8m)
            int interactLayer = LayerMask.NameToLayer("InteractableObject");
            GameObject trigger = new GameObject("SwitchTrigger");
            trigger.transform.SetParent(switchRoot.transform);
            trigger.transform.localPosition = Vector3.zero;
            trigger.layer = interactLayer != -1 ? interactLayer : 0;
            trigger.tag = "InteractTrigger";

            BoxCollider boxCol = trigger.AddComponent<BoxCollider>();
            boxCol.isTrigger = true;
            // switchRoot has unit scale, so the trigger is 0.8 m on each side.
            boxCol.size = new Vector3(0.8f, 0.8f, 0.8f);

            InteractTrigger interactTrigger = trigger.AddComponent<InteractTrigger>();
            interactTrigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.hoverTip = "[E] " + roomName + " 조명 켜기/끄기";
            interactTrigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();

            switchScript.RegisterTrigger(interactTrigger);
        }

        /// <summary>
        /// Builds a desk workstation with monitor, keyboard, mouse, tower and chair. Its trigger
        /// shows a HUD tip when used, and the whole set is made movable.
        /// </summary>
        private static void SpawnModernPCWorkstation(GameObject parent, Vector3 localPos)
        {
            GameObject workstation = new GameObject("ModernPCWorkstation");
            workstation.transform.SetParent(parent.transform);
            workstation.transform.localPosition = localPos;
            workstation.layer = 0;

            Material woodMat = CreateHDRPMaterial(new Color(0.78f, 0.60f, 0.42f), woodFloorTex);
            Material blackMetalMat = CreateHDRPMaterial(new Color(0.18f, 0.18f, 0.18f));

            // Desk height
            float deskH = 0.73f;

            // 1. Clean Tabletop
            GameObject top = GameObject.CreatePrimitive(PrimitiveType.Cube);
            top.name = "Tabletop";
            top.transform.SetParent(workstation.transform);
            top.transform.localPosition = new Vector3(0f, deskH, 0f);
            // The tabletop is 1.8 m wide (the doorW value) and 6 cm thick, centred at 0.73 m; the
            // 0.7 m legs below end at its underside, 0.70 m.
            top.transform.localScale = new Vector3(doorW, 0.06f, 0.9f);
            top.layer = 0;
            top.GetComponent<Renderer>().material = woodMat;

            // 2. Four slim metal legs
            float legDX = 0.82f; float legDZ = 0.38f;
            for (int i = 0; i < 4; i++)
            {
                // Legs 0 and 2 stand at x −0.82 and legs 1 and 3 at +0.82; legs 0 and 1 stand at z
                // −0.38 and legs 2 and 3 at +0.38.
                float dx = (i % 2 == 0) ? -legDX : legDX;
                float dz = (i < 2) ? -legDZ : legDZ;

                GameObject leg = GameObject.CreatePrimitive(PrimitiveType.Cube);
                leg.name = "DeskLeg_" + i;
                leg.transform.SetParent(workstation.transform);
                leg.transform.localPosition = new Vector3(dx, 0.35f, dz);
                leg.transform.localScale = new Vector3(0.06f, 0.70f, 0.06f);
                leg.layer = 0;
                leg.GetComponent<Renderer>().material = blackMetalMat;
            }

            // 3. Keyboard desk mat
            GameObject mat = GameObject.CreatePrimitive(PrimitiveType.Cube);
            mat.name = "DeskMat";
            mat.transform.SetParent(workstation.transform);
            mat.transform.localPosition = new Vector3(0f, 0.765f, -0.05f);
            mat.transform.localScale = new Vector3(0.90f, 0.01f, 0.45f);
            mat.layer = 0;
            mat.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.24f, 0.25f, 0.26f));

            // 4. Wide monitor
            GameObject monBase = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            monBase.name = "MonBase";
            monBase.transform.SetParent(workstation.transform);
            monBase.transform.localPosition = new Vector3(0f, 0.77f, 0.22f);
            monBase.transform.localScale = new Vector3(0.30f, 0.015f, 0.30f);
            monBase.layer = 0;
            monBase.GetComponent<Renderer>().material = blackMetalMat;

            GameObject monNeck = GameObject.CreatePrimitive(PrimitiveType.Cube);
            monNeck.name = "MonNeck";
            monNeck.transform.SetParent(workstation.transform);
            monNeck.transform.localPosition = new Vector3(0f, 0.98f, 0.22f);
            monNeck.transform.localScale = new Vector3(0.06f, 0.42f, 0.06f);
            monNeck.layer = 0;
            monNeck.GetComponent<Renderer>().material = blackMetalMat;

            GameObject monFrame = GameObject.CreatePrimitive(PrimitiveType.Cube);
            monFrame.name = "ScreenFrame";
            monFrame.transform.SetParent(workstation.transform);
            monFrame.transform.localPosition = new Vector3(0f, 1.15f, 0.18f);
            monFrame.transform.localScale = new Vector3(1.15f, 0.48f, 0.04f);
            monFrame.layer = 0;
            monFrame.GetComponent<Renderer>().material = blackMetalMat;

            GameObject monScreen = GameObject.CreatePrimitive(PrimitiveType.Cube);
            monScreen.name = "IPSScreen";
            monScreen.transform.SetParent(monFrame.transform);
            // The screen is a child of the scaled frame: z −0.55 of 0.04 m is −0.022 m, just past
            // the frame's face, and its size becomes about 1.10 × 0.44 × 0.004 m.
            monScreen.transform.localPosition = new Vector3(0f, 0f, -0.55f);
            monScreen.transform.localScale = new Vector3(0.96f, 0.92f, 0.1f);
            monScreen.layer = 0;
            monScreen.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.45f, 0.85f, 0.98f), null, null, 1.2f); // Bright cyan screen glow

            // 5. Sleek Keyboard & Mouse
            GameObject keyb = GameObject.CreatePrimitive(PrimitiveType.Cube);
            keyb.name = "Keyboard";
            keyb.transform.SetParent(workstation.transform);
            keyb.transform.localPosition = new Vector3(-0.05f, 0.775f, -0.08f);
            keyb.transform.localScale = new Vector3(0.38f, 0.02f, 0.14f);
            keyb.layer = 0;
            keyb.GetComponent<Renderer>().material = blackMetalMat;

            GameObject mouse = GameObject.CreatePrimitive(PrimitiveType.Cube);
            mouse.name = "Mouse";
            mouse.transform.SetParent(workstation.transform);
            mouse.transform.localPosition = new Vector3(0.24f, 0.775f, -0.08f);
            mouse.transform.localScale = new Vector3(0.07f, 0.025f, 0.11f);
            mouse.layer = 0;
            mouse.GetComponent<Renderer>().material = blackMetalMat;

            GameObject pcTower = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pcTower.name = "PCTower";
            pcTower.transform.SetParent(workstation.transform);
            pcTower.transform.localPosition = new Vector3(0.68f, 1.0f, 0.12f);
            pcTower.transform.localScale = new Vector3(0.24f, 0.48f, 0.42f);
            pcTower.layer = 0;
            pcTower.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.92f, 0.92f, 0.92f));

            GameObject fanGlow = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            fanGlow.name = "FanGlow";
            fanGlow.transform.SetParent(pcTower.transform);
            // Child of the scaled tower: x −0.52 of 0.24 m is −0.125 m, just past the tower's −x
            // face. The 90° turn about Z points the cylinder's axis along X.
            fanGlow.transform.localPosition = new Vector3(-0.52f, 0.1f, 0f);
            fanGlow.transform.localScale = new Vector3(0.45f, 0.05f, 0.45f);
            fanGlow.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            fanGlow.layer = 0;
            fanGlow.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.7f, 0.4f, 1f), null, null, 2.0f);

            // 6. Ergonomic Modern Mesh Chair
            GameObject chair = GameObject.CreatePrimitive(PrimitiveType.Cube);
            chair.name = "ChairSeat";
            chair.transform.SetParent(workstation.transform);
            chair.transform.localPosition = new Vector3(0f, 0.46f, -0.6f);
            chair.transform.localScale = new Vector3(0.52f, 0.08f, 0.48f);
            chair.layer = 0;
            chair.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.30f, 0.30f, 0.32f));

            GameObject chairBack = GameObject.CreatePrimitive(PrimitiveType.Cube);
            chairBack.name = "ChairBack";
            chairBack.transform.SetParent(chair.transform);
            // Child of the scaled seat: the offset becomes (0, 0.256, −0.216) m and the size about
            // 0.48 × 0.44 × 0.058 m.
            chairBack.transform.localPosition = new Vector3(0f, 3.2f, -0.45f);
            chairBack.transform.localScale = new Vector3(0.92f, 5.5f, 0.12f);
            chairBack.layer = 0;
            chairBack.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.25f, 0.25f, 0.27f));

            // 7. Add Interaction Trigger wrapper for shop
            int interactLayer = LayerMask.NameToLayer("InteractableObject");
            GameObject trigger = new GameObject("PCTrigger");
            trigger.transform.SetParent(monFrame.transform);
            trigger.transform.localPosition = Vector3.zero;
            trigger.layer = interactLayer != -1 ? interactLayer : 0;
            trigger.tag = "InteractTrigger";

            BoxCollider box = trigger.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // The trigger sits under the scaled monitor frame, so this 2.5 box is multiplied by
            // 1.15 × 0.48 × 0.04.
            box.size = new Vector3(2.5f, 2.5f, 2.5f);

            InteractTrigger interactTrigger = trigger.AddComponent<InteractTrigger>();
            interactTrigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.hoverTip = "[E] 코지룸 쇼핑몰 PC 켜기  |  [B] 책상 이동 (Move)";
            interactTrigger.interactable = true;
            interactTrigger.holdInteraction = false;
            interactTrigger.oneHandedItemAllowed = true;
            interactTrigger.twoHandedItemAllowed = true;

            if (interactTrigger.onInteract == null)
                interactTrigger.onInteract = new InteractEvent();
            // Runtime listeners are cleared before adding one, so this trigger has a single
            // runtime handler.
            interactTrigger.onInteract.RemoveAllListeners();

            interactTrigger.onInteract.AddListener((GameNetcodeStuff.PlayerControllerB player) =>
            {
                CozyHudTip.Show(
                    "컴퓨터 쇼핑몰",
                    "함선 터미널에 COMPUTER를 입력하고 500크레딧으로 쇼핑몰 PC를 구매하세요.",
                    isWarning: false, useSave: false, tipId: "LC_Tip1");
            });

            // Movable using Move Tool code
            MovableCozyObject movable = workstation.AddComponent<MovableCozyObject>();
            movable.objectDisplayName = "컴퓨터 책상 세트";
        }

        /// <summary>
        /// Builds a sideboard with a turntable on top, two triggers that control CozyMusicPlayer
        /// (power and next track) and a movable component.
        /// </summary>
        private static void SpawnMidCenturyTurntable(GameObject parent, Vector3 localPos)
        {
            GameObject tableRoot = new GameObject("CozyTurntableCabinet");
            tableRoot.transform.SetParent(parent.transform);
            tableRoot.transform.localPosition = localPos;
            tableRoot.layer = 0;

            Material woodMat = CreateHDRPMaterial(new Color(0.72f, 0.52f, 0.35f), woodFloorTex);
            Material darkWoodMat = CreateHDRPMaterial(new Color(0.42f, 0.28f, 0.16f));

            // 1. Compact Mid-Century Credenza Sideboard
            float cabW = 1.4f, cabH = 0.55f, cabD = 0.7f;
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "CredenzaBody";
            body.transform.SetParent(tableRoot.transform);
            // The body spans 0.145..0.695 m above 0.14 m legs.
            body.transform.localPosition = new Vector3(0f, 0.42f, 0f);
            body.transform.localScale = new Vector3(cabW, cabH, cabD);
            body.layer = 0;
            body.GetComponent<Renderer>().material = woodMat;

            // Short legs
            float legH = 0.14f;
            for (int i = 0; i < 4; i++)
            {
                float dx = (i % 2 == 0) ? -0.58f : 0.58f;
                float dz = (i < 2) ? -0.26f : 0.26f;

                GameObject leg = GameObject.CreatePrimitive(PrimitiveType.Cube);
                leg.name = "CredenzaLeg_" + i;
                leg.transform.SetParent(tableRoot.transform);
                leg.transform.localPosition = new Vector3(dx, legH / 2f, dz);
                leg.transform.localScale = new Vector3(0.06f, legH, 0.06f);
                leg.layer = 0;
                leg.GetComponent<Renderer>().material = darkWoodMat;
            }

            // 2. Turntable Mechanism
            float plinthH = 0.08f;
            GameObject plinth = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plinth.name = "TurntablePlinth";
            plinth.transform.SetParent(tableRoot.transform);
            // The plinth spans 0.70..0.78 m. The platter, record and label below are nested under
            // it, so each local position and scale multiplies through every parent's scale.
            plinth.transform.localPosition = new Vector3(0f, 0.74f, 0f);
            plinth.transform.localScale = new Vector3(0.65f, plinthH, 0.52f);
            plinth.layer = 0;
            plinth.GetComponent<Renderer>().material = darkWoodMat;

            // Metal Platter Disc
            GameObject platter = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            platter.name = "Platter";
            platter.transform.SetParent(plinth.transform);
            // In plinth space, y 0.6 of 0.08 m puts the platter centre 4.8 cm above the plinth
            // centre, and x −0.12 of 0.65 m is 7.8 cm to the left.
            platter.transform.localPosition = new Vector3(-0.12f, 0.6f, 0f); // positioned left
            platter.transform.localScale = new Vector3(0.62f, 0.04f, 0.62f); // flat thick disc
            platter.layer = 0;
            platter.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.85f, 0.85f, 0.85f));

            // Black Vinyl Record Disc ON PLATTER
            float vinylScale = 0.95f;
            GameObject vinyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            vinyl.name = "VinylRecord";
            vinyl.transform.SetParent(platter.transform);
            vinyl.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            vinyl.transform.localScale = new Vector3(vinylScale, 0.04f, vinylScale);
            vinyl.layer = 0;
            vinyl.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.06f, 0.06f, 0.06f));

            // Pink Label on Vinyl center
            GameObject vinylLabel = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            vinylLabel.name = "Label";
            vinylLabel.transform.SetParent(vinyl.transform);
            vinylLabel.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            vinylLabel.transform.localScale = new Vector3(0.35f, 0.05f, 0.35f);
            vinylLabel.layer = 0;
            vinylLabel.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.95f, 0.60f, 0.72f));

            // 3. Brass Tonearm Assembly
            GameObject arm = GameObject.CreatePrimitive(PrimitiveType.Cube);
            arm.name = "Tonearm";
            arm.transform.SetParent(plinth.transform);
            arm.transform.localPosition = new Vector3(0.24f, 0.7f, 0.02f);
            arm.transform.localScale = new Vector3(0.035f, 0.035f, 0.42f);
            arm.transform.localRotation = Quaternion.Euler(0f, 22f, 0f);
            arm.layer = 0;
            arm.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.95f, 0.82f, 0.35f), null, null, 0.3f);

            // 4. Glowing Vacuum Tubes on top of panel
            for (int i = 0; i < 2; i++)
            {
                GameObject tube = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                tube.name = "VacuumTube_" + i;
                tube.transform.SetParent(plinth.transform);
                tube.transform.localPosition = new Vector3(0.24f, 0.75f, -0.16f + i * 0.12f);
                tube.transform.localScale = new Vector3(0.06f, 0.12f, 0.06f);
                tube.layer = 0;
                tube.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(1f, 0.65f, 0.20f), null, null, 2.5f);
            }

            // 5. Add Interact Power Switch and Next Track button
            int interactLayer = LayerMask.NameToLayer("InteractableObject");

            // Brass power knob on plinth
            GameObject powerKnob = GameObject.CreatePrimitive(PrimitiveType.Cube);
            powerKnob.name = "PowerSwitch";
            powerKnob.transform.SetParent(plinth.transform);
            powerKnob.transform.localPosition = new Vector3(-0.25f, 0.55f, -0.2f);
            powerKnob.transform.localScale = new Vector3(0.06f, 0.06f, 0.06f);
            powerKnob.layer = 0;
            powerKnob.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.95f, 0.82f, 0.35f));

            GameObject pwrTrigger = new GameObject("PwrTrigger");
            pwrTrigger.transform.SetParent(powerKnob.transform);
            pwrTrigger.transform.localPosition = Vector3.zero;
            pwrTrigger.layer = interactLayer != -1 ? interactLayer : 0;
            pwrTrigger.tag = "InteractTrigger";

            BoxCollider pwrBox = pwrTrigger.AddComponent<BoxCollider>();
            pwrBox.isTrigger = true;
            pwrBox.size = new Vector3(2.5f, 2.5f, 2.5f);

            InteractTrigger pwrInteract = pwrTrigger.AddComponent<InteractTrigger>();
            pwrInteract.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            pwrInteract.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            pwrInteract.hoverTip = "[E] 턴테이블 전원 켜기 / 끄기 (Power ON/OFF)";
            pwrInteract.interactable = true;
            pwrInteract.holdInteraction = false;
            pwrInteract.oneHandedItemAllowed = true;
            pwrInteract.twoHandedItemAllowed = true;

            if (pwrInteract.onInteract == null) pwrInteract.onInteract = new InteractEvent();
            pwrInteract.onInteract.RemoveAllListeners();
            // Power is toggled only when the music player instance exists; the player who
            // interacted is passed along.
            pwrInteract.onInteract.AddListener((PlayerControllerB player) =>
            {
                if (CozyMusicPlayer.Instance != null)
                {
                    CozyMusicPlayer.Instance.TogglePower(player);
                }
            });

            // Next track button on the vinyl record
            GameObject vinylTrigger = new GameObject("VinylTrigger");
            vinylTrigger.transform.SetParent(vinyl.transform);
            vinylTrigger.transform.localPosition = Vector3.zero;
            vinylTrigger.layer = interactLayer != -1 ? interactLayer : 0;
            vinylTrigger.tag = "InteractTrigger";

            BoxCollider vnlBox = vinylTrigger.AddComponent<BoxCollider>();
            vnlBox.isTrigger = true;
            vnlBox.size = new Vector3(2.5f, 2.5f, 2.5f);

            InteractTrigger vnlInteract = vinylTrigger.AddComponent<InteractTrigger>();
            vnlInteract.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            vnlInteract.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            vnlInteract.hoverTip = "[E] 다음 LP 곡으로 변경 (Next Track)";
            vnlInteract.interactable = true;
            vnlInteract.holdInteraction = false;
            vnlInteract.oneHandedItemAllowed = true;
            vnlInteract.twoHandedItemAllowed = true;

            if (vnlInteract.onInteract == null) vnlInteract.onInteract = new InteractEvent();
            vnlInteract.onInteract.RemoveAllListeners();
            // Skips to the next track, again only when the music player instance exists.
            vnlInteract.onInteract.AddListener((PlayerControllerB player) =>
            {
                if (CozyMusicPlayer.Instance != null)
                {
                    CozyMusicPlayer.Instance.NextTrack();
                }
            });

            MovableCozyObject move = tableRoot.AddComponent<MovableCozyObject>();
            move.objectDisplayName = "턴테이블 수납장";
        }

        /// <summary>
        /// Builds a ceiling fixture at localPos: a housing, an emissive diffuser and a shadowless
        /// point light below them, and returns the light and diffuser for a switch. large selects a
        /// 2.2 × 0.9 m diffuser instead of 1.3 × 0.45 m.
        /// </summary>
        private static RoomLightData AddRoomLight(GameObject parent, string name, Vector3 localPos, float range, float intensity, bool large = false)
        {
            GameObject fixture = new GameObject(name + "_Fixture");
            fixture.transform.SetParent(parent.transform);
            fixture.transform.localPosition = localPos;
            fixture.layer = 0;

            float w = large ? 2.2f : 1.3f;
            float d = large ? 0.9f : 0.45f;

            // Fixture housing box — warm ivory, low gloss
            GameObject housing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            housing.name = "LampHousing";
            housing.transform.SetParent(fixture.transform);
            // The housing spans +0.02..−0.10 m from the fixture point, tucking 2 cm into the
            // ceiling above it; the diffuser below spans −0.09..−0.17 m.
            housing.transform.localPosition = new Vector3(0f, -0.04f, 0f);
            housing.transform.localScale = new Vector3(w + 0.12f, 0.12f, d + 0.12f);
            housing.layer = 0;
            housing.GetComponent<Renderer>().material = CreateHDRPMaterial(new Color(0.88f, 0.88f, 0.88f));
            // Fixture renderers get CozyRoomLighting's setup after their material is assigned.
            CozyRoomLighting.ConfigureFixtureRenderer(housing.GetComponent<Renderer>());

            // Glowing milky diffuser
            GameObject diffuser = GameObject.CreatePrimitive(PrimitiveType.Cube);
            diffuser.name = "Diffuser";
            diffuser.transform.SetParent(fixture.transform);
            diffuser.transform.localPosition = new Vector3(0f, -0.13f, 0f);
            diffuser.transform.localScale = new Vector3(w, 0.08f, d);
            diffuser.layer = 0;
            Renderer diffRend = diffuser.GetComponent<Renderer>();
            diffRend.material = CreateHDRPMaterial(new Color(1f, 0.98f, 0.92f), null, null, 2.5f);
            CozyRoomLighting.ConfigureFixtureRenderer(diffRend);

            // Real point light
            GameObject lsrc = new GameObject("LightSource");
            lsrc.transform.SetParent(fixture.transform);
            // The light sits 0.24 m below the mount point, under the diffuser.
            lsrc.transform.localPosition = new Vector3(0f, -0.24f, 0f);
            lsrc.layer = 0;
            Light l = lsrc.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.color = new Color(1.0f, 0.94f, 0.84f);
            l.intensity = intensity;
            // With shadows off, a point light lights the surfaces within its range regardless of
            // what stands between them and the light.
            l.shadows = LightShadows.None;

            return new RoomLightData
            {
                lightComponent = l,
                diffuserRenderer = diffRend
            };
        }

        // Mid-Century entrance door (MiSide Mita cameo style inside your home)
        private static void BuildMitaEntranceDoor(GameObject parent, Vector3 localPos)
        {
            // Solid wall around the one door (1.6 m opening only)
            WallWithDoor(parent, "FoyerFrontWall", localPos, 5f, true, 0f, 1.6f, doorH, wallThick);

            // Wall frame of door
            Material frameMat = CreateHDRPMaterial(new Color(0.48f, 0.7f, 0.62f));

            // Pale mint return door (Mita entrance).
            Material doorMat = CreateHDRPMaterial(Color.white, mitaDoorTex);
            // The entrance consists of a 5 m wall with a 1.6 m opening (made above), a mint frame
            // and casing, a fixed leaf that does not swing, knobs, an interact trigger that
            // returns the player to the ship, and a walk-through portal zone. Brass emission 0.25
            // is above the 0.08 threshold, so the knobs glow slightly.
            Material brassMat = CreateHDRPMaterial(new Color(0.95f, 0.82f, 0.35f), null, null, 0.25f);

            float pt = 0.46f; // wall (0.4) + 3cm each side so it never hits the wall
            GameObject tFrameL = GameObject.CreatePrimitive(PrimitiveType.Cube);
            tFrameL.name = "MitaDoorFrameL";
            tFrameL.transform.SetParent(parent.transform);
            // Posts at x ±0.86, centred 1.8 m up (the doorW value), stand 0..3.6 m tall and cover
            // x 0.80..0.92, just over the opening edges at ±0.8.
            tFrameL.transform.localPosition = localPos + new Vector3(-0.86f, doorW, 0f);
            tFrameL.transform.localScale = new Vector3(0.12f, doorH, pt);
            tFrameL.layer = 0;
            tFrameL.GetComponent<Renderer>().material = frameMat;

            GameObject tFrameR = GameObject.CreatePrimitive(PrimitiveType.Cube);
            tFrameR.name = "MitaDoorFrameR";
            tFrameR.transform.SetParent(parent.transform);
            tFrameR.transform.localPosition = localPos + new Vector3(0.86f, doorW, 0f);
            tFrameR.transform.localScale = new Vector3(0.12f, doorH, pt);
            tFrameR.layer = 0;
            tFrameR.GetComponent<Renderer>().material = frameMat;

            GameObject tFrameTop = GameObject.CreatePrimitive(PrimitiveType.Cube);
            tFrameTop.name = "MitaDoorFrameTop";
            tFrameTop.transform.SetParent(parent.transform);
            // The head spans 3.52..3.60 m, sitting on top of the posts.
            tFrameTop.transform.localPosition = localPos + new Vector3(0f, 3.56f, 0f);
            tFrameTop.transform.localScale = new Vector3(1.84f, 0.08f, pt);
            tFrameTop.layer = 0;
            tFrameTop.GetComponent<Renderer>().material = frameMat;

            // Casings on the inner face of the wall.
            float trimZ = (localPos.z + 0.2f) + 0.015f;
            // trimZ = −6 + 0.2 + 0.015 = −5.785, which puts the casings on the wall's inner face
            // at −5.8.
            GameObject vTrimL = GameObject.CreatePrimitive(PrimitiveType.Cube);
            vTrimL.name = "MitaCasingL";
            vTrimL.transform.SetParent(parent.transform);
            vTrimL.transform.localPosition = new Vector3(-0.86f, doorW, trimZ);
            vTrimL.transform.localScale = new Vector3(0.14f, doorH + 0.06f, 0.03f);
            vTrimL.layer = 0;
            vTrimL.GetComponent<Renderer>().material = frameMat;

            GameObject vTrimR = GameObject.CreatePrimitive(PrimitiveType.Cube);
            vTrimR.name = "MitaCasingR";
            vTrimR.transform.SetParent(parent.transform);
            vTrimR.transform.localPosition = new Vector3(0.86f, doorW, trimZ);
            vTrimR.transform.localScale = new Vector3(0.14f, doorH + 0.06f, 0.03f);
            vTrimR.layer = 0;
            vTrimR.GetComponent<Renderer>().material = frameMat;

            GameObject hTrimTop = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hTrimTop.name = "MitaCasingTop";
            hTrimTop.transform.SetParent(parent.transform);
            hTrimTop.transform.localPosition = new Vector3(0f, 3.63f, trimZ);
            hTrimTop.transform.localScale = new Vector3(1.86f, 0.08f, 0.03f);
            hTrimTop.layer = 0;
            hTrimTop.GetComponent<Renderer>().material = frameMat;

            GameObject mitaDoorLeaf = GameObject.CreatePrimitive(PrimitiveType.Cube);
            mitaDoorLeaf.name = "MitaShipReturnDoor";
            mitaDoorLeaf.transform.SetParent(parent.transform);
            mitaDoorLeaf.transform.localPosition = localPos + new Vector3(0f, doorW, 0f);
            // The leaf is 1.56 × 3.58 × 0.12 m and centred 1.8 m up, so it spans 0.01..3.59 m
            // inside the 1.6 m opening.
            mitaDoorLeaf.transform.localScale = new Vector3(1.56f, 3.58f, 0.12f);
            mitaDoorLeaf.layer = 0;
            mitaDoorLeaf.GetComponent<Renderer>().material = doorMat;

            // Door handle (brass) on both faces
            for (int h = -1; h <= 1; h += 2)
            {
                GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                handle.name = "DoorKnob_" + h;
                handle.transform.SetParent(parent.transform);
                // Knobs sit at x 0.6 and 1.85 m up, ±0.08 m from the wall centre, just outside the
                // leaf's ±0.06 m faces.
                handle.transform.localPosition = localPos + new Vector3(0.6f, 1.85f, (h * 0.08f));
                handle.transform.localScale = new Vector3(0.14f, 0.14f, 0.14f);
                handle.layer = 0;
                handle.GetComponent<Renderer>().material = brassMat;
            }

            // [E] return prompt
            int interactLayer = LayerMask.NameToLayer("InteractableObject");
            GameObject trigger = new GameObject("ReturnTrigger");
            // Under the scaled leaf, so the box below is multiplied by 1.56, 3.58 and 0.12 on its
            // three axes.
            trigger.transform.SetParent(mitaDoorLeaf.transform);
            trigger.transform.localPosition = Vector3.zero;
            trigger.layer = interactLayer != -1 ? interactLayer : 0;
            trigger.tag = "InteractTrigger";

            BoxCollider boxCol = trigger.AddComponent<BoxCollider>();
            boxCol.isTrigger = true;
            boxCol.size = new Vector3(1.6f, 2.5f, 2.5f);

            InteractTrigger interactTrigger = trigger.AddComponent<InteractTrigger>();
            interactTrigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.hoverTip = "[E] 나가기";
            interactTrigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactTrigger.interactable = true;
            interactTrigger.holdInteraction = false;
            interactTrigger.oneHandedItemAllowed = true;
            interactTrigger.twoHandedItemAllowed = true;
            if (interactTrigger.onInteract == null)
            {
                interactTrigger.onInteract = new InteractEvent();
            }

            // Cleared first, so the trigger's only runtime handler is the return-to-ship one.
            interactTrigger.onInteract.RemoveAllListeners();
            interactTrigger.onInteract.AddListener((GameNetcodeStuff.PlayerControllerB player) => {
                TeleportPatches.TeleportPlayerBackToShip(player);
            });

            // Portal collider in the door slot (CozyPortalTrigger — not the [E] prompt box)
            // Parented to the room, not the scaled solid leaf, so the zone reaches past the leaf's faces.
            GameObject portalZone = new GameObject("Return_WalkThroughPortal");
            // Parented to the unscaled room, so the 1.6 × 3.6 × 0.8 m box is in metres and reaches
            // 0.4 m either side of the wall centre, well past the leaf's faces.
            portalZone.transform.SetParent(parent.transform);
            portalZone.transform.localPosition = mitaDoorLeaf.transform.localPosition;
            portalZone.layer = 0;
            BoxCollider portHole = portalZone.AddComponent<BoxCollider>();
            portHole.isTrigger = true;
            portHole.size = new Vector3(1.6f, doorH, 0.8f);
            CozyPortalTrigger returnPort = portalZone.AddComponent<CozyPortalTrigger>();
            // isEntrance false marks this zone as the return portal.
            returnPort.isEntrance = false;
        }

        /// <summary>
        /// Delivers one shop item into the live room. The builder is chosen by id: the two desk ids
        /// and the imported-furniture ids have dedicated loaders, and all other ids go to the
        /// prefab loader. Returns null for a null item, when no room exists after the build
        /// attempt, or when a desk or imported item's loader fails; other failed items get a
        /// fallback object instead.
        /// </summary>
        public static GameObject SpawnFurnitureObject(ShopItem item, bool registerPurchase = true)
        {
            if (item == null) return null;
            EnsureHideoutSpawned();
            if (CozyRoomPlugin.ActiveRoomInstance == null) return null;

            GameObject go = item.id == "cozy_pink_desk" ? ObjLoader.LoadDeskModel(CozyRoomPlugin.ActiveRoomInstance.transform, Vector3.zero, 0f)
                : item.id == "cozy_wood_desk" ? CozyGLBDeskModels.SpawnWoodDesk(CozyRoomPlugin.ActiveRoomInstance.transform)
                : CozyImportedFurniture.IsSupported(item.id) ? CozyImportedFurniture.Spawn(item.id, CozyRoomPlugin.ActiveRoomInstance.transform)
                : MisideAssetLoader.SpawnFurniturePrefab(item.id);
            if (go == null)
            {
                // These ids have no fallback model, so an error is logged and nothing is
                // delivered.
                if (item.id == "cozy_pink_desk" || item.id == "cozy_wood_desk" || CozyImportedFurniture.IsSupported(item.id))
                {
                    CozyRoomPlugin.Log?.LogError($"[CozyDesk] Cannot deliver original desk asset: {item.id}");
                    return null;
                }
                go = CozyFurnitureFallback.Create(item);
            }

            go.transform.SetParent(CozyRoomPlugin.ActiveRoomInstance.transform);
            // Items land at (5, y, 4.25) in the living area with no rotation; ids containing _rug
            // sit 2.5 cm up and all others 10 cm up.
            go.transform.localPosition = new Vector3(5f, item.id.IndexOf("_rug", StringComparison.Ordinal) >= 0 ? 0.025f : 0.1f, 4.25f);
            go.transform.localRotation = Quaternion.identity;

            // Any NetworkObject on the spawned object is removed; Object.Destroy takes effect at
            // the end of the frame.
            var netObj = go.GetComponent<Unity.Netcode.NetworkObject>();
            if (netObj != null)
            {
                Object.Destroy(netObj);
            }

            if (item.isStorage)
            {
                StorageFurniture sf = go.GetComponent<StorageFurniture>();
                if (sf == null) sf = go.AddComponent<StorageFurniture>();
                sf.furnitureName = item.name;
                // A capacity of 0 or less falls back to 6 slots.
                sf.maxStorageCapacity = item.storageCapacity > 0 ? item.storageCapacity : 6;
            }

            CozyRoomLighting.PrepareImportedFurniture(go);

            MovableCozyObject move = go.GetComponent<MovableCozyObject>();
            // Added only when the object lacks one, so an existing component keeps its settings
            // apart from the display name.
            if (move == null) move = go.AddComponent<MovableCozyObject>();
            move.objectDisplayName = item.name;
            CozySofaSeats.AddTo(go, item.id, item.name);

            // Callers pass false to place an item without recording a purchase or showing the
            // delivery tip.
            if (registerPurchase)
            {
                CozyComputerManager.RegisterPurchasedFurniture(item, move);
                CozyHudTip.Show(
                    "🎉 미사이드 가구 배송 완료!",
                    item.name + "이(가) 배송되었습니다! [B]키를 눌러 원하는 방으로 옮길 수 있습니다.",
                    isWarning: false, useSave: false, tipId: "LC_Tip1");
            }

            return go;
        }

        /// <summary>
        /// Replaces the material of every recorded wall with a new one in wallColor. It passes no
        /// tile scale, so the texture keeps its default 1 × 1 tiling on each wall.
        /// </summary>
        public static void ApplyWallpaper(Color wallColor)
        {
            foreach (var wall in wallObjects)
            {
                // Walls destroyed with an old room compare equal to null and are skipped.
                if (wall != null)
                {
                    wall.GetComponent<Renderer>().material = CreateHDRPMaterial(wallColor, wallpaperTex);
                }
            }
        }

        /// <summary>
        /// Recolours every recorded floor slab, keeping the loft variant for the loft pieces.
        /// </summary>
        public static void ApplyFlooring(Color floorColor)
        {
            foreach (var floor in floorObjects)
            {
                if (floor != null)
                {
                    // Objects named LoftFloor_ (the main slab, the south strip and the north
                    // landing) get the loft material, and the main floor gets the standard one.
                    // Neither call passes a tile scale.
                    floor.GetComponent<Renderer>().material = floor.name.StartsWith("LoftFloor_", StringComparison.Ordinal)
                        ? CreateLoftFloorMaterial(floorColor, woodFloorTex)
                        : CreateHDRPMaterial(floorColor, woodFloorTex);
                }
            }
        }
    }
}
