/*
 * Runs an in-game shop window drawn with Unity's immediate-mode GUI for furniture, music,
 * wallpaper, flooring and doors. OnInteractPC or Open records the component as the single active
 * shop, frees the cursor and sets the local player's disableLookInput. Update closes the shop on
 * Escape or E, read by reflection from the new Input System keyboard, and OnGUI hands all drawing
 * to CzMall_draw. EnsureStyles loads preview PNGs found beside the assembly and builds cached
 * panel textures, and OnDestroy releases them. The Buy methods charge credits through
 * CozyComputerManager unless the item is already unlocked or free, then apply the item and put a
 * message in status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Reflection;
using GameNetcodeStuff;

namespace CozyRoom {
    public class CozyComputerUI : MonoBehaviour {
        /// <summary>
        /// Cache for the Sfx getter. It stays null when the GameObject has no CozyShopUISound, so
        /// GetComponent runs again on every later access.
        /// </summary>
        CozyShopUISound soundEffects;
        /// <summary>
        /// Callers use Sfx?. because the lookup can return null.
        /// </summary>
        internal CozyShopUISound Sfx {
            get {
                if (soundEffects == null) {
                    soundEffects = GetComponent<CozyShopUISound>();
                }
                return soundEffects;
            }
        }
        internal enum Category { Furniture, Music, Wallpaper, Flooring, Doors }
        internal Category category;
        internal string status = "";
        /// <summary>
        /// Compared against FurnitureGroupFor(item.id) in ct to filter the furniture list.
        /// </summary>
        internal int furnitureGroup;
        /// <summary>
        /// Room index. The value 1 switches cu and cv to the "bath_" stock, and BuyStyle uses it to
        /// index CozyRoomThemes.RoomNames for its message.
        /// </summary>
        internal int chosenRoom;
        internal Vector2 scroll;
        /// <summary>
        /// Rounded panel textures keyed by the style key passed to PanelTexture. This dictionary
        /// and the two below are destroyed and cleared in OnDestroy.
        /// </summary>
        readonly Dictionary<string, Texture2D> uiTextures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by room id from CozyRoomThemes.RoomIds.
        /// </summary>
        readonly Dictionary<string, Texture2D> roomPictures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by the full catalog item id, so "_m" and "_l" rug sizes get their own entries even
        /// when they share one PNG.
        /// </summary>
        internal readonly Dictionary<string, Texture2D> furniturePictures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Eight localized tab labels, each built once when the class is first initialized.
        /// </summary>
        static readonly string[] furnitureGroupNames = { CozyRoomRuntime.CzState.CzT("침대", "Bed", 27), CozyRoomRuntime.CzState.CzT("소파", "Sofa", 28), CozyRoomRuntime.CzState.CzT("러그", "Rug", 29), CozyRoomRuntime.CzState.CzT("선반", "Shelf", 30), CozyRoomRuntime.CzState.CzT("주방", "Kitchen", 31), CozyRoomRuntime.CzState.CzT("욕실", "Bath", 32), CozyRoomRuntime.CzState.CzT("테이블", "Table", 33), CozyRoomRuntime.CzState.CzT("기타", "Etc.", 34) };
        /// <summary>
        /// Ordinal comparison makes these sets exact, case-sensitive matches against catalog ids.
        /// </summary>
        static readonly HashSet<string> CozyBathroomIds = new HashSet<string>(StringComparer.Ordinal) {
            "cozy_bath", "cozy_toilet_paper_holder", "cozy_toilet", "cozy_washing_machine",
            "cozy_sink_with_cabinet", "cozy_sink_with_faucet"
        };
        static readonly HashSet<string> CozyShelfIds = new HashSet<string>(StringComparer.Ordinal) {
            "cozy_book_shelf_b", "cozy_room_shelves", "cozy_table_furniture", "cozy_wall_shelf",
            "cozy_white_shelf", "cozy_wooden_display_shelves"
        };
        static readonly HashSet<string> CozySofaIds = new HashSet<string>(StringComparer.Ordinal) {
            "cozy_sofa_3230", "cozy_sofa_couch", "cozy_basic_sofa_new", "cozy_sofa_chair",
            "cozy_bean_bag"
        };
        static readonly HashSet<string> CozyKitchenIds = new HashSet<string>(StringComparer.Ordinal) {
            "cozy_retro_fridge"
        };
        /// <summary>
        /// Tests run in a fixed order and the first match wins. "lc_" prefixes come first, then
        /// extra-furniture ids, then null or empty ids, then bathroom, table, kitchen, shelf, rug,
        /// sofa and bed. For example, "cozy_sofa_chair" reaches the sofa test only if the table and
        /// earlier tests do not claim it. Each raw number goes through CzGroupMap together with the
        /// id, and that call's result is what gets returned.
        /// </summary>
        internal static int FurnitureGroupFor(string id) {
            if (id != null) {
                if (id.StartsWith("lc_bed_", StringComparison.Ordinal)) return CozyRoomRuntime.CzState.CzGroupMap(1, id);
                if (id.StartsWith("lc_fridge_", StringComparison.Ordinal)) return CozyRoomRuntime.CzState.CzGroupMap(5, id);
                if (id.StartsWith("lc_bath_", StringComparison.Ordinal)) return CozyRoomRuntime.CzState.CzGroupMap(6, id);
                if (id.StartsWith("lc_sofa2_", StringComparison.Ordinal) || id.StartsWith("lc_chair_", StringComparison.Ordinal)) return CozyRoomRuntime.CzState.CzGroupMap(2, id);
            }
            // A null id also reaches this call before the IsNullOrEmpty test below. An id equal to
            // its canonical form passes 8 to CzGroupMap, and any other form passes 7.
            if (CozyRoomRuntime.CzState.CzExtraFurnitureStem(id) != null) return CozyRoomRuntime.CzState.CzExtraCanonicalId(id) == id ? CozyRoomRuntime.CzState.CzGroupMap(8, id) : CozyRoomRuntime.CzState.CzGroupMap(7, id);
            if (string.IsNullOrEmpty(id)) return CozyRoomRuntime.CzState.CzGroupMap(0, id);
            if (CozyBathroomIds.Contains(id)) return CozyRoomRuntime.CzState.CzGroupMap(6, id);
            if (CozyTableSurfaceSetup.IsTable(id)) return CozyRoomRuntime.CzState.CzGroupMap(7, id);
            if (CozyKitchenIds.Contains(id)) return CozyRoomRuntime.CzState.CzGroupMap(5, id);
            if (CozyShelfIds.Contains(id)) return CozyRoomRuntime.CzState.CzGroupMap(4, id);
            // Matches "_rug" anywhere in the id, so sized variants such as "cozy_white_rug_m" land
            // here as well.
            if (id.IndexOf("_rug", StringComparison.Ordinal) >= 0) return CozyRoomRuntime.CzState.CzGroupMap(3, id);
            if (CozySofaIds.Contains(id) || id.EndsWith("_sofa", StringComparison.Ordinal)) return CozyRoomRuntime.CzState.CzGroupMap(2, id);
            if (id.EndsWith("_bed", StringComparison.Ordinal)) return CozyRoomRuntime.CzState.CzGroupMap(1, id);
            return CozyRoomRuntime.CzState.CzGroupMap(0, id);
        }
        /// <summary>
        /// Sizes occupy three slots (0 to 2), so family*3+size never overlaps between families. For
        /// example, "cozy_blue_check_rug_l" gives 1*3+2 = 5 and "cozy_white_rug" gives 0. Any
        /// unlisted family gets 99, so it sorts after all listed ones.
        /// </summary>
        static int RugShopSortKey(string id) {
            int family = id.StartsWith("cozy_white_rug", StringComparison.Ordinal) ? 0
                : id.StartsWith("cozy_blue_check_rug", StringComparison.Ordinal) ? 1
                : id.StartsWith("cozy_wrinkled_rug", StringComparison.Ordinal) ? 2 : 99;
            int size = id.EndsWith("_rug_m", StringComparison.Ordinal) ? 1
                : id.EndsWith("_rug_l", StringComparison.Ordinal) ? 2 : 0;
            return family * 3 + size;
        }

        bool furniturePicturesLoaded;
        /// <summary>
        /// The flag is set before the loop, so items that fail to load are not retried later. A
        /// missing PNG is skipped without a log, unlike room images. Each item is wrapped in its
        /// own try, so one bad file doesn't stop the others. The filled dictionary is then handed
        /// to CzLoadDoorPics.
        /// </summary>
        void LoadFurniturePictures() {
            if (furniturePicturesLoaded) return;
            furniturePicturesLoaded = true;
            string dir = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(CozyRoomUIAssetMarker).Assembly.Location),
                "Assets", "UI", "Furniture");
            foreach (ShopItem item in CozyCatalog.AllItems) {
                if (!CozyCatalog.IsFurnitureAvailableInShop(item)) continue;
                try {
                    string stem = item.id;
                    // Rug "_m"/"_l" sizes share the base model's preview (same geometry).
                    if (stem.EndsWith("_rug_m", StringComparison.Ordinal)
                        || stem.EndsWith("_rug_l", StringComparison.Ordinal)) {
                        // Strips the two-character size suffix. For example, "cozy_white_rug_m"
                        // reads "cozy_white_rug.png" but is still stored under "cozy_white_rug_m".
                        stem = stem.Substring(0, stem.Length - 2);
                    }
                    string path = System.IO.Path.Combine(dir, stem + ".png");
                    if (!System.IO.File.Exists(path)) continue;
                    // The 2x2 size is only a placeholder, because LoadImage replaces the texture's
                    // size with the PNG's own dimensions.
                    Texture2D pic = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    pic.name = "CozyMall_Furniture_" + item.id;
                    pic.wrapMode = TextureWrapMode.Clamp;
                    // A texture that fails to decode is destroyed, not cached, so lookups simply
                    // find no picture for that id.
                    if (!ImageConversion.LoadImage(pic, System.IO.File.ReadAllBytes(path))) {
                        UnityEngine.Object.Destroy(pic);
                        continue;
                    }
                    furniturePictures[item.id] = pic;
                } catch (Exception e) {
                    CozyRoomPlugin.Log?.LogWarning("[CozyMall] Furniture preview " + item.id + ": " + e.Message);
                }
            }
            CozyRoomRuntime.CzState.CzLoadDoorPics(furniturePictures);
        }
        bool roomPicturesLoaded;
        /// <summary>
        /// Works like LoadFurniturePictures, once-only and per-id try/catch, but it logs a warning
        /// for each missing room PNG.
        /// </summary>
        void LoadRoomPictures() {
            if (roomPicturesLoaded) return;
            roomPicturesLoaded = true;
            string dir = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(CozyRoomUIAssetMarker).Assembly.Location),
                "Assets", "UI", "Rooms");
            foreach (string id in CozyRoomThemes.RoomIds) {
                try {
                    string path = System.IO.Path.Combine(dir, id + ".png");
                    if (!System.IO.File.Exists(path)) {
                        CozyRoomPlugin.Log?.LogWarning("[CozyMall] Missing room image: " + path);
                        continue;
                    }
                    Texture2D pic = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    pic.name = "CozyMall_Room_" + id;
                    pic.wrapMode = TextureWrapMode.Clamp;
                    if (!ImageConversion.LoadImage(pic, System.IO.File.ReadAllBytes(path))) {
                        UnityEngine.Object.Destroy(pic);
                        continue;
                    }
                    roomPictures[id] = pic;
                } catch (Exception e) {
                    CozyRoomPlugin.Log?.LogWarning("[CozyMall] Room image load failed: " + id + " " + e.Message);
                }
            }
        }

        /// <summary>
        /// Nine captions. Kitchen passes the same CzT arguments as the Kitchen furniture group.
        /// </summary>
        internal static readonly string[] roomCaptionLines = { CozyRoomRuntime.CzState.CzT("거실", "Living Room", 35), CozyRoomRuntime.CzState.CzT("화장실", "Bathroom", 36), CozyRoomRuntime.CzState.CzT("서재", "Study", 37),
                                                     CozyRoomRuntime.CzState.CzT("안방", "Bedroom", 38), CozyRoomRuntime.CzState.CzT("작은방", "Small Room", 39), CozyRoomRuntime.CzState.CzT("드레스룸", "Dressing Room", 40),
                                                     CozyRoomRuntime.CzState.CzT("2층 거실", "Upstairs Lounge", 41), CozyRoomRuntime.CzState.CzT("주방", "Kitchen", 31), CozyRoomRuntime.CzState.CzT("현관", "Entrance", 42) };

        /// <summary>
        /// Converts 0–255 channels to Unity's 0–1 floats with alpha 1. For example, 255 becomes 1.0
        /// and 128 becomes about 0.502. The name hides UnityEngine.Color32 inside this class.
        /// </summary>
        static Color Color32(int r, int g, int b) { return new Color(r / 255f, g / 255f, b / 255f); }
        /// <summary>
        /// The cache is keyed only by key, so a second call with the same key returns the first
        /// texture even if bg or radius differ. Per pixel, dx and dy measure how far the pixel lies
        /// outside the square inset by radius, and alpha fades from 1 at distance 0.5 to 0 at 1.5.
        /// With radius 12, column 11 gives dx 0.5 and alpha 1, while column 10 gives dx 1.5 and
        /// alpha 0.
        /// </summary>
        Texture2D PanelTexture(string key, Color bg, int radius) {
            Texture2D existing;
            if (uiTextures.TryGetValue(key, out existing) && existing != null) return existing;
            int size = 48;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    float dx = Mathf.Max(radius - x - 0.5f, x - (size - radius) + 0.5f);
                    float dy = Mathf.Max(radius - y - 0.5f, y - (size - radius) + 0.5f);
                    float d = Mathf.Sqrt(Mathf.Max(0, dx) * Mathf.Max(0, dx) + Mathf.Max(0, dy) * Mathf.Max(0, dy));
                    float a = Mathf.Clamp01(1.5f - d);
                    tex.SetPixel(x, y, new Color(bg.r, bg.g, bg.b, bg.a * a));
                }
            }
            // Apply uploads the SetPixel changes. Without it the texture would keep its initial
            // contents.
            tex.Apply();
            uiTextures[key] = tex;
            return tex;
        }
        /// <summary>
        /// Starts from GUI.skin.button, so it may only be called during OnGUI. All four states
        /// share one background and text color, so hover and press look the same. koreanFont must
        /// already be assigned when this runs.
        /// </summary>
        GUIStyle MakeStyle(string key, Color bg, int font, Color fg, TextAnchor align, int radius = 12) {
            GUIStyle s = new GUIStyle(GUI.skin.button);
            Texture2D tex = PanelTexture(key, bg, radius);
            s.normal.background = tex; s.hover.background = tex; s.active.background = tex; s.focused.background = tex;
            // The border equals the radius, so when the style is stretched the corners keep their
            // size and only the middle scales.
            s.border = new RectOffset(radius, radius, radius, radius);
            s.normal.textColor = fg; s.hover.textColor = fg; s.active.textColor = fg; s.focused.textColor = fg;
            s.fontSize = font;
            if (koreanFont != null) s.font = koreanFont;
            s.fontStyle = FontStyle.Bold;
            s.alignment = align;
            s.padding = new RectOffset(12, 12, 5, 11);
            s.wordWrap = true;
            return s;
        }

        internal Font koreanFont;
        GUIStyle panel, shadow, label, headline, subhead, normalButton, selectedButton, itemCard;
        GUIStyle statusStyle, boldText, mutedText, primaryButton, disabledButton;
        GUIStyle roomTileNormal, roomTileSelected, roomCaptionNormal, roomCaptionSelected;
        /// <summary>
        /// panel doubles as the "already built" flag. Because it reads GUI.skin, this must run
        /// inside OnGUI before any drawing uses the styles. The font is created before the
        /// MakeStyle calls because MakeStyle copies koreanFont into each button style.
        /// </summary>
        internal void EnsureStyles() {
            if (panel != null) return;
            LoadRoomPictures();
            LoadFurniturePictures();
            // Asks the OS for the listed font names at size 20. If creation throws, the field
            // stays null and the styles keep the skin's font.
            try { koreanFont = Font.CreateDynamicFontFromOSFont(new[] { "Malgun Gothic", "Yu Gothic UI", "Meiryo", "Microsoft YaHei", "SimSun", "Segoe UI", "Arial" }, 20); }
            catch { koreanFont = null; }
            panel = MakeStyle("panel", Color32(255, 251, 240), 16, Color32(57, 70, 61), TextAnchor.UpperLeft, 18);
            shadow = MakeStyle("shadow", new Color(0f, 0f, 0f, 0.42f), 14, Color.white, TextAnchor.MiddleCenter, 18);
            normalButton = MakeStyle("normal", Color32(239, 240, 228), 18, Color32(80, 89, 75), TextAnchor.MiddleCenter, 12);
            selectedButton = MakeStyle("selected", Color32(118, 190, 148), 19, Color32(20, 64, 43), TextAnchor.MiddleCenter, 12);
            primaryButton = MakeStyle("primary", Color32(242, 180, 102), 16, Color32(86, 47, 18), TextAnchor.MiddleCenter, 12);
            disabledButton = MakeStyle("disabled", Color32(222, 224, 216), 16, Color32(124, 127, 118), TextAnchor.MiddleCenter, 12);
            itemCard = MakeStyle("card", Color32(255, 255, 252), 16, Color32(58, 68, 61), TextAnchor.UpperLeft, 14);
            roomTileNormal = MakeStyle("roomTileNormal", Color32(250, 243, 230), 15, Color32(71, 84, 73), TextAnchor.MiddleCenter, 3);
            roomTileSelected = MakeStyle("roomTileSelected", Color32(108, 177, 134), 15, Color32(39, 77, 53), TextAnchor.MiddleCenter, 3);
            // The caption and label styles below don't go through MakeStyle, so the font block at
            // the end assigns their font separately.
            roomCaptionNormal = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = Color32(77, 87, 77) } };
            roomCaptionSelected = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = Color32(34, 91, 57) } };
            statusStyle = MakeStyle("status", Color32(231, 242, 226), 17, Color32(45, 91, 57), TextAnchor.MiddleLeft, 11);
            label = new GUIStyle(GUI.skin.label) { fontSize = 16, normal = { textColor = Color32(70, 77, 72) }, wordWrap = true };
            headline = new GUIStyle(GUI.skin.label) { fontSize = 29, fontStyle = FontStyle.Bold, normal = { textColor = Color32(61, 86, 70) } };
            subhead = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, normal = { textColor = Color32(66, 89, 70) } };
            boldText = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, normal = { textColor = Color32(63, 75, 64) } };
            mutedText = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, normal = { textColor = Color32(100, 111, 101) } };
            if (koreanFont != null) {
                label.font = koreanFont; headline.font = koreanFont; subhead.font = koreanFont;
                boldText.font = koreanFont; mutedText.font = koreanFont; roomCaptionNormal.font = koreanFont; roomCaptionSelected.font = koreanFont;
            }
        }

        void L(Rect rect, string text, GUIStyle style) { GUI.Label(rect, text, style); }

        /// <summary>
        /// Frame on which Escape closed the shop. Starting at -100 keeps ShouldBlockVanillaPause
        /// false until the first such close.
        /// </summary>
        static internal int escapeConsumedFrame = -100;

        /// <summary>
        /// Lays out a 132-pixel-high card relative to x, top and w. The player may be missing, so
        /// availability and track presence are computed first and gate the buttons.
        /// </summary>
        void DrawMusicControls(float x, float top, float w) {
            GUI.Box(new Rect(x + 28f, top, w - 56f, 132f), "", itemCard);
            var player = CozyMusicPlayer.Instance;
            bool available = player != null && player.audioSource != null;
            bool hasTracks = CozyMusicPlayer.TrackIDs.Count > 0;
            bool playing = available && player.isPowerOn && player.audioSource.isPlaying;
            string track = available && player.audioSource.clip != null
                ? player.GetCurrentTrackName() : CozyRoomRuntime.CzState.CzT("재생 중인 곡 없음", "Nothing playing", 0);
            string state = playing ? CozyRoomRuntime.CzState.CzT("현재 재생 중", "Now playing", 2)
                                   : CozyRoomRuntime.CzState.CzT("현재 상태 · 멈춤", "Status · Stopped", 1);
            CozyRoomRuntime.CzState.CzMusicHeader(this, new Rect(x + 44f, top + 10f, 182f, 30f), state, subhead);
            var trackStyle = new GUIStyle(mutedText) { fontSize = 15, wordWrap = true, alignment = TextAnchor.MiddleLeft };
            L(new Rect(x + 230f, top + 10f, w - 274f, 30f), track, trackStyle);

            bool wasEnabled = GUI.enabled;
            // GUI.Button returns false while GUI.enabled is false, so the handlers below only run
            // when player and its audioSource exist and tracks are present. The previous enabled
            // state is restored afterwards.
            GUI.enabled = wasEnabled & available & hasTracks;
            if (GUI.Button(new Rect(x + 44f, top + 52f, 104f, 40f), CozyRoomRuntime.CzState.CzT("멈춤", "Stopped", 3), normalButton)) {
                Sfx?.PlayClick();
                player.StopPlayback(false);
                status = CozyRoomRuntime.CzState.CzT("음악을 정지했습니다.", "Music stopped.", 4);
            }
            if (GUI.Button(new Rect(x + 160f, top + 52f, 104f, 40f), CozyRoomRuntime.CzState.CzT("재생", "Play", 5), primaryButton)) {
                Sfx?.PlayClick();
                // ResumePlayback's result chooses the message. A false result tells the user to
                // buy a song.
                status = player.ResumePlayback() ? CozyRoomRuntime.CzState.CzT("재생 중 (반복): ", "Playing (repeat): ", 7) + player.GetCurrentTrackName()
                                               : CozyRoomRuntime.CzState.CzT("재생할 노래를 구매해 주세요.", "Buy a song to play.", 6);
            }
            if (GUI.Button(new Rect(x + 276f, top + 52f, 104f, 40f), CozyRoomRuntime.CzState.CzT("다음 곡", "Next", 8), normalButton)) {
                Sfx?.PlayClick();
                player.NextTrack(false);
                status = CozyRoomRuntime.CzState.CzT("다음 곡 (반복): ", "Next song (repeat): ", 9) + player.GetCurrentTrackName();
            }
            GUI.enabled = wasEnabled;

            L(new Rect(x + 404f, top + 59f, 61f, 26f), CozyRoomRuntime.CzState.CzT("볼륨", "Volume", 10), boldText);
            float sliderX = x + 462f;
            // The slider keeps at least 80 pixels. For example, w = 800 gives 800 - 572 = 228.
            float sliderWidth = Mathf.Max(80f, w - 572f);
            float oldVol = CozyMusicPlayer.Volume;
            float newVol = GUI.HorizontalSlider(new Rect(sliderX, top + 63f, sliderWidth, 20f), oldVol, 0f, 1f);
            // Only changes above 0.002 call SetVolume, so a slider left untouched doesn't push the
            // volume on every GUI pass.
            if (Mathf.Abs(newVol - oldVol) > 0.002f) {
                CozyMusicPlayer.SetVolume(newVol);
            }
            // For example, a volume of 0.457 shows "46%".
            L(new Rect(x + w - 99f, top + 58f, 67f, 27f), Mathf.RoundToInt(CozyMusicPlayer.Volume * 100f).ToString() + "%", boldText);

            // The missing-turntable message takes priority. The no-songs hint appears only when a
            // player exists.
            L(new Rect(x + 44f, top + 100f, w - 87f, 20f),
              available ? (hasTracks ? CozyRoomRuntime.CzState.CzT("구매한 음악만 재생 · 곡이 끝나면 자동 반복", "Plays songs you bought · repeats automatically", 13)
                                     : CozyRoomRuntime.CzState.CzT("노래를 구매하면 재생할 수 있어요", "Buy songs to play them", 12))
                        : CozyRoomRuntime.CzState.CzT("턴테이블을 먼저 구매해서 배치해 주세요", "Buy and place a turntable first", 11),
              mutedText);
        }

        public static bool IsShopOpen { get { return activeShop != null && activeShop.opened; } }
        /// <summary>
        /// Stays true while the shop is open, on the frame Escape closed it, and on the frame
        /// after. For example, Escape on frame 500 blocks through frame 501.
        /// </summary>
        public static bool ShouldBlockVanillaPause { get { return IsShopOpen || Time.frameCount <= escapeConsumedFrame + 1; } }
        /// <summary>
        /// Dropped silently when no shop is open.
        /// </summary>
        internal static void SetMultiplayerNotice(string notice) { if (activeShop != null) activeShop.status = notice; }
        /// <summary>
        /// Ignores any player other than the local one, so remote interactions never open this
        /// client's window.
        /// </summary>
        public void OnInteractPC(PlayerControllerB player) {
            if (player == null || GameNetworkManager.Instance == null || player != GameNetworkManager.Instance.localPlayerController) return;
            CozyMultiplayer.MarkGuestInteraction();
            Open(true);
        }
        internal bool opened;
        static CozyComputerUI activeShop;
        int openedFrame;
        /// <summary>
        /// A repeated call with the current state returns early, so the sound, cursor change and
        /// multiplayer notice don't repeat. activeShop is cleared only if it still points at this
        /// instance. openedFrame lets Update skip the toggle frame, so a key press in the same
        /// frame cannot immediately close the shop again.
        /// </summary>
        internal void Open(bool state) {
            if (opened == state) return;
            opened = state;
            if (state) Sfx?.PlayOpen();
            if (state) activeShop = this;
            else if (activeShop == this) activeShop = null;
            openedFrame = Time.frameCount;
            Cursor.visible = state;
            // Closing re-locks the cursor to the center.
            Cursor.lockState = state ? CursorLockMode.None : CursorLockMode.Locked;
            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer != null) localPlayer.disableLookInput = state;
            CozyMultiplayer.NotifyShopSession(state, localPlayer);
        }
        /// <summary>
        /// Closing on disable restores the cursor and look input, which would otherwise stay
        /// changed.
        /// </summary>
        void OnDisable() { if (opened) Open(false); }
        /// <summary>
        /// Closes first so the shared static state and input are restored, then destroys every
        /// generated texture and the OS font.
        /// </summary>
        void OnDestroy() {
            if (opened) Open(false);
            foreach (Texture2D tex in uiTextures.Values) {
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
            uiTextures.Clear();
            foreach (Texture2D tex in roomPictures.Values) {
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
            roomPictures.Clear();
            foreach (Texture2D tex in furniturePictures.Values) {
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
            furniturePictures.Clear();
            if (koreanFont != null) UnityEngine.Object.Destroy(koreanFont);
        }

        static bool _inputReadWarning;
        /// <summary>
        /// Finds the Input System Keyboard type by reflection. The first assembly that defines it
        /// decides the result, and the loop never moves on. A missing keyboard, key property or
        /// wasPressedThisFrame gives false. Only the first exception is logged, so a persistent
        /// failure doesn't flood the log.
        /// </summary>
        internal static bool NewKeyPressed(string propertyName) {
            try {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    var keyboardType = asm.GetType("UnityEngine.InputSystem.Keyboard", false);
                    if (keyboardType == null) continue;
                    var currentProp = keyboardType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                    var keyboard = currentProp != null ? currentProp.GetValue(null, null) : null;
                    if (keyboard == null) return false;
                    var keyProp = keyboardType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                    var key = keyProp != null ? keyProp.GetValue(keyboard, null) : null;
                    if (key == null) return false;
                    var pressedProp = key.GetType().GetProperty("wasPressedThisFrame", BindingFlags.Public | BindingFlags.Instance);
                    return pressedProp != null && (bool)pressedProp.GetValue(key, null);
                }
            } catch (Exception e) {
                if (!_inputReadWarning) {
                    _inputReadWarning = true;
                    CozyRoomPlugin.Log?.LogWarning("[CozyMall] New Input keyboard check unavailable: " + e.Message);
                }
            }
            return false;
        }
        void Update() {
            // Skips the frame Open ran on, matching openedFrame.
            if (!opened || Time.frameCount == openedFrame) return;
            if (NewKeyPressed("escapeKey")) {
                // Recorded before closing so ShouldBlockVanillaPause also covers this frame and
                // the next.
                escapeConsumedFrame = Time.frameCount;
                Open(false);
            } else if (NewKeyPressed("eKey")) {
                Open(false);
            }
        }
        void OnGUI() { CozyRoomRuntime.CzState.CzMall_draw(this); }

        /// <summary>
        /// Already-unlocked or free ids pass without charging. Only the paid path calls
        /// MarkUnlocked, so a free id is never recorded as unlocked.
        /// </summary>
        bool ChargeIfNecessary(string id, int price) {
            if (CozyComputerManager.HasUnlocked(id) || price == 0) return true;
            if (!CozyComputerManager.TryCharge(price)) {
                status = CozyRoomRuntime.CzState.CzT("구매 실패: 크레딧 부족 또는 호스트가 아님", "Purchase failed: not enough credits or not the host", 14);
                return false;
            }
            CozyComputerManager.MarkUnlocked(id);
            return true;
        }
        /// <summary>
        /// The unlock key combines room, kind and item id. Any kind other than "wall" applies
        /// flooring. The message names the room from chosenRoom, not from the room argument.
        /// </summary>
        internal void BuyStyle(string room, string kind, ShopItem item) {
            string unlockKey = CozyComputerManager.GetStyleUnlockKey(room, kind, item.id);
            if (!ChargeIfNecessary(unlockKey, item.priceCredits)) return;
            CozyRoomManager.EnsureHideoutSpawned();
            if (kind == "wall") CozyRoomThemes.ApplyWallpaper(room, item.id);
            else CozyRoomThemes.ApplyFloor(room, item.id);
            status = CozyRoomThemes.RoomNames[chosenRoom] + CozyRoomRuntime.CzState.CzT("에 ", ": ", 15) + item.name + CozyRoomRuntime.CzState.CzT(" 적용 완료.", " applied.", 16);
        }
        /// <summary>
        /// Lists furniture that is shop-available and belongs to the current furnitureGroup.
        /// </summary>
        bool ct(ShopItem item) { return item.category == ItemCategory.Furniture && CozyCatalog.IsFurnitureAvailableInShop(item) && FurnitureGroupFor(item.id) == furnitureGroup; }
        // The bathroom shows only the "bath_" stock; every other room hides it.
        bool cu(ShopItem item) { return item.category == ItemCategory.Wallpaper && (chosenRoom == 1 ? item.id.StartsWith("bath_wall_") : !item.id.StartsWith("bath_")); }
        /// <summary>
        /// Flooring counterpart of cu. Room 1 shows only "bath_floor_" ids, and other rooms hide
        /// every "bath_" id.
        /// </summary>
        bool cv(ShopItem item) { return item.category == ItemCategory.Flooring && (chosenRoom == 1 ? item.id.StartsWith("bath_floor_") : !item.id.StartsWith("bath_")); }
        /// <summary>
        /// Audio availability is checked before ChargeIfNecessary, so nothing is charged for a
        /// track whose audio is not ready. After unlocking, it tries to play right away. Without a
        /// player or a successful play, it reports the purchase and points to the turntable.
        /// </summary>
        internal void BuyMusic(string id, string name, int price) {
            if (!CozyMusicPlayer.IsTrackAudioAvailable(id)) {
                status = CozyRoomRuntime.CzState.CzT("음원 파일이 아직 준비되지 않았습니다: ", "Audio file not ready yet: ", 17) + name;
                return;
            }
            if (!ChargeIfNecessary(id, price)) return;
            CozyMusicPlayer.UnlockTrack(id, name);
            if (CozyMusicPlayer.Instance != null && CozyMusicPlayer.Instance.PlayPurchasedTrack(id)) {
                status = CozyRoomRuntime.CzState.CzT("재생 선택 (무한 반복): ", "Selected (repeat): ", 18) + name + CozyRoomRuntime.CzState.CzT(" · 코지룸 안에서 들을 수 있어요.", " · You can hear it inside the Cozy Room.", 19);
            } else {
                status = CozyRoomRuntime.CzState.CzT("구매 완료: ", "Purchased: ", 20) + name + CozyRoomRuntime.CzState.CzT(" · 턴테이블을 배치한 뒤 재생하세요.", " · Place a turntable and press play.", 21);
            }
        }
        /// <summary>
        /// Doors go through ChargeIfNecessary, so each door is paid for once. Other furniture calls
        /// TryCharge on every purchase, because each purchase spawns a new object.
        /// </summary>
        internal void BuyFurniture(ShopItem item) {
            // Door picks apply instantly (no delivery) and change every door in the house.
            if (item.id.StartsWith("door_", StringComparison.Ordinal)) {
                if (ChargeIfNecessary(item.id, item.priceCredits)) {
                    CozyRoomRuntime.CzState.CzSetDoor(item.id);
                    status = item.name + CozyRoomRuntime.CzState.CzT(" 적용 완료. 모든 방문이 바뀌었어요.", " applied. Every door in the house changed.", 22);
                }
                return;
            }
            // Counts turntables placed in the scene and the one held in native mall storage, so a
            // second purchase is refused before any credits are taken.
            if (item.id == "cozy_turntable" &&
                (UnityEngine.Object.FindObjectsOfType<CozyMusicPlayer>().Length > 0
                 || CozyNativeFurnitureBridge.NativeMallDelivery.StoredProductIds().Contains("cozy_turntable"))) {
                status = CozyRoomRuntime.CzState.CzT("턴테이블은 하나만 가질 수 있어요. (배치된 것·보관함 포함)",
                    "You can only own one turntable (placed or stored).", 23);
                return;
            }
            if (!CozyComputerManager.TryCharge(item.priceCredits)) {
                status = CozyRoomRuntime.CzState.CzT("가구 구매 실패: 크레딧 부족 또는 호스트가 아님", "Furniture purchase failed: not enough credits or not the host", 24);
                return;
            }

            var spawned = CozyRoomManager.SpawnFurnitureObject(item, true);
            // The purchase checkpoint is saved only when the object actually spawned.
            if (spawned != null) CozyComputerManager.SavePurchaseCheckpoint();
            status = spawned != null
                ? item.name + CozyRoomRuntime.CzState.CzT(" 배송 완료. 코지룸에서 B로 위치를 조정할 수 있어.", " delivered. Press B in the Cozy Room to move it.", 26)
                : item.name + CozyRoomRuntime.CzState.CzT(" 배송 실패: 원본 모델을 읽지 못했습니다.", " delivery failed: could not read the model.", 25);
        }

        /// <summary>
        /// Serves only as a type whose Assembly.Location locates the Assets folder for the image
        /// loaders.
        /// </summary>
        class CozyRoomUIAssetMarker { }
    }
}
