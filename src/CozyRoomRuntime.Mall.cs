/*
 * Draws the room shop as an immediate-mode GUI panel and also holds a few per-frame helpers for
 * game objects. CzMall_draw is the entry point: it loads the textures and builds the GUIStyles
 * once through CzMall_init, scales the GUI matrix, then draws the rail, one page chosen by
 * ui.category and a status toast. Selection, scale, textures and styles live in static fields of
 * CzState that every page and frame shares, so CzMall_init must run before any style or texture is
 * used. Purchases go through CzMall_buy, which on the host calls the UI's buy methods and
 * otherwise sends a request through CozyMultiplayer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using CozyRoom;

internal sealed partial class CozyRoomRuntime {
    internal partial struct CzState {
        /// <summary>
        /// Makes every collider of every player ignore the layer-26 box colliders under the
        /// matching drawer's network object, throttled so the collider pairs are only re-checked on
        /// some frames.
        /// </summary>
        public static void CzTubIgnore(CozyRoom.CozyInteractiveDrawer d) {
            // Runs only on every 45th frame and only for the drawer with exactly this name; for
            // example frame 900 runs and frame 901 returns at once.
            if (Time.frameCount % 45 != 0 || d.drawerName != "욕조 물") return;
            // No round instance or no player array means there is nothing to compare against, so
            // the method returns.
            var all = (GameNetcodeStuff.PlayerControllerB[])StartOfRound.Instance?.allPlayerScripts; if (all == null) return;
            int yes = 0;
            // Folds each non-null player's suit, dead flag and controlled flag into one signature
            // as yes * 31 + suit * 4 + dead * 2 + controlled. For example, one living controlled
            // player in suit 3 gives 12 + 0 + 1 = 13. Overflow wraps silently, which is fine
            // because the value is only compared for change.
            for (int i = 0; i < all.Length; i++) if ((object)all[i] != null) { var pp = (GameNetcodeStuff.PlayerControllerB)all[i]; yes = yes * 31 + pp.currentSuitID * 4 + (pp.isPlayerDead ? 1 : 0) * 2 + (pp.isPlayerControlled ? 1 : 0); }
            // A changed signature opens a 46-frame window. Because runs fall on multiples of 45, a
            // change seen at frame 900 sets the limit to 946, so the runs at 900 and 945 both
            // recompute.
            if (yes != czTubSig) { czTubSig = yes; czTubUntil = Time.frameCount + 46; }
            // Besides the change window, every 630th frame (each 14th run) forces a full reapply.
            bool recompute = Time.frameCount <= czTubUntil || (Time.frameCount % 630) == 0;
            // Drawers without a NetworkObject parent have no set of colliders to search, so
            // nothing is done.
            var key = d.GetComponentInParent<NetworkObject>(); if ((object)key == null) return;
            foreach (var bc in key.GetComponentsInChildren<BoxCollider>(true)) {
                // Only box colliders on layer 26 are handled; the search includes inactive
                // children.
                if (bc.gameObject.layer != 26) continue;
                bool apply = recompute;
                if (!apply) {
                    // Without a forced recompute, a collider is reapplied only if some living,
                    // controlled player's character controller still collides with it. The first
                    // such pair is enough.
                    for (int i = 0; i < all.Length; i++) { var p = all[i] as GameNetcodeStuff.PlayerControllerB; if ((object)p == null || p.isPlayerDead || !p.isPlayerControlled) continue; var pc = (Collider)p.thisController; if ((object)pc != null && !Physics.GetIgnoreCollision(bc, pc)) { apply = true; break; } }
                }
                // When every checked pair is already ignored, the costly reapply below is skipped.
                if (!apply) continue;
                // Reapplies against all colliders of every non-null player, including dead or
                // uncontrolled ones and inactive children.
                for (int i = 0; i < all.Length; i++) { var p = all[i] as GameNetcodeStuff.PlayerControllerB; if ((object)p != null) { var cols = p.GetComponentsInChildren<Collider>(true); for (int j = 0; j < cols.Length; j++) Physics.IgnoreCollision(bc, cols[j], true); } }
            }
        }
        /// <summary>
        /// Re-sends a placed object's transform through the build manager's client RPC. It uses the
        /// placeable's collider position, the main mesh's rotation as Euler angles and the local
        /// player's client id.
        /// </summary>
        public static void CzSyncPlaced(NetworkObject net) {
            var smol = ShipBuildModeManager.Instance; if (smol == null) return;
            var pso = net.gameObject.GetComponentInChildren<PlaceableShipObject>(true);
            // Returns quietly when the object has no placeable component or lacks its collider or
            // mesh, since the RPC needs both.
            if (pso == null || pso.placeObjectCollider == null || pso.mainMesh == null) return;
            var lp = GameNetworkManager.Instance.localPlayerController; if (lp == null) return;
            // The client id is narrowed to int for the RPC argument.
            int gid = (int)lp.playerClientId;
            var rot = pso.mainMesh.transform.rotation;
            smol.PlaceShipObjectClientRpc(pso.placeObjectCollider.transform.position, rot.eulerAngles, net, gid);
        }
        // 프레임당 Physics.RaycastAll 1회 공용 캐시
        public static RaycastHit[] CzRayAllShared(Ray r, float d, int m, QueryTriggerInteraction q) { if (Time.frameCount == czRayFrame && czRayHits != null) return czRayHits; czRayFrame = Time.frameCount; return czRayHits = Physics.RaycastAll(r, d, m, q); }
        /// <summary>
        /// After a failed font lookup, further calls return null without searching until 30
        /// unscaled seconds have passed. For example, a miss at t = 10 blocks lookups until t = 40.
        /// A successful lookup sets no delay.
        /// </summary>
        public static TMP_FontAsset CzFontFind(CozyKoreanHudFont self) { if (Time.unscaledTime < czFontRetry) return null; var f = self.FindLckrlFont(); if (f == null) czFontRetry = Time.unscaledTime + 30f; return f; }
        /// <summary>
        /// The location of the assembly that holds CozyComputerUI; CzMall_init takes its folder as
        /// the base for the shop's image files.
        /// </summary>
        public static string CzMall_asmLocation() { return typeof(CozyComputerUI).Assembly.Location; }
        /// <summary>
        /// The mod's own data folder, BepInEx/config/CozyRoom, under which callers keep "Saves",
        /// "Purchases" and "SpecialPositions". The folder is created on the first call that
        /// succeeds (czMall_cd_done). This never throws, as a static field initializer calls it:
        /// without a config path it falls back to the game's persistent data folder.
        /// </summary>
        public static string CzMall_cd_root() {
            // This bare relative name stays the result only when both base paths are empty or
            // reading them throws.
            string root = "CozyRoom";
            try { string baseDir = BepInEx.Paths.ConfigPath; if (string.IsNullOrEmpty(baseDir)) baseDir = Application.persistentDataPath; if (!string.IsNullOrEmpty(baseDir)) root = Path.Combine(baseDir, "CozyRoom"); } catch (Exception) { }
            // Creation is retried on each call until one call succeeds, and is skipped afterwards.
            // Failures are swallowed, so the returned path may not exist.
            if (!czMall_cd_done) { try { Directory.CreateDirectory(root); czMall_cd_done = true; } catch (Exception) { } }
            return root; }
        public static Texture2D CzMall_dictGet(Dictionary<string, Texture2D> d, string k) {
            // Returns null for a null dictionary or a missing key, because TryGetValue leaves the
            // out value at its default.
            if (d == null) return null; Texture2D t; d.TryGetValue(k, out t); return t; }
        /// <summary>
        /// The second argument is a length, not an end index; Substring throws if the range runs
        /// past the string.
        /// </summary>
        public static string CzMall_sub2(string s, int a, int b) { return s.Substring(a, b); }
        /// <summary>
        /// Starts as a 2 x 2 texture that LoadImage resizes to the PNG's size. A missing file
        /// leaves the small placeholder, so callers always get a texture.
        /// </summary>
        public static Texture2D CzMall_tex(string n) {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Depends on czMall_dir, which CzMall_init sets before loading any texture.
            var f = Path.Combine(czMall_dir, n + ".png");
            if (File.Exists(f)) ImageConversion.LoadImage(t, File.ReadAllBytes(f));
            t.wrapMode = TextureWrapMode.Clamp;
            return t; }
        /// <summary>
        /// Maps colour codes 1 to 4 to fixed colours. Any other code, including 0, gives the
        /// near-black default. Styles use these codes for text, and CzMall_icon uses them as a
        /// tint; for example, code 3 is white on selected items.
        /// </summary>
        public static Color CzMall_col(int k) { return k == 1 ? new Color(0.435f, 0.42f, 0.396f, 1f) : (k == 2 ? new Color(0.247f, 0.42f, 0.29f, 1f) : (k == 3 ? new Color(1f, 1f, 1f, 1f) : (k == 4 ? new Color(0.239f, 0.227f, 0.212f, 1f) : new Color(0.118f, 0.114f, 0.106f, 1f)))); }
        /// <summary>
        /// Builds a label-based style. The align value is cast to TextAnchor, so 0 is upper-left, 3
        /// middle-left, 4 middle-centre, 5 middle-right and 6 lower-left. The value b becomes the
        /// nine-slice border of the background.
        /// </summary>
        public static GUIStyle CzMall_mk(Texture2D bg, int b, int size, int c, bool bold, int align, bool wrap, Font font) {
            // Copies GUI.skin.label, which Unity only provides inside GUI code, so styles are
            // built from the draw pass.
            var s = new GUIStyle(GUI.skin.label); s.fontSize = size; s.alignment = (TextAnchor)align; s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal; s.wordWrap = wrap;
            if (font != null) s.font = font;
            s.padding = new RectOffset(0, 0, 0, 0); s.margin = new RectOffset(0, 0, 0, 0); s.border = new RectOffset(b, b, b, b);
            // Every state shares one background, so these styles do not change look on hover or
            // press unless a caller overrides a state afterwards.
            s.normal.background = bg; s.hover.background = bg; s.active.background = bg; s.focused.background = bg;
            Color tc = CzMall_col(c); s.normal.textColor = tc; s.hover.textColor = tc; s.active.textColor = tc; s.focused.textColor = tc;
            return s; }
        /// <summary>
        /// A frame style (size 12, code 0, upper-left, no font) used to draw backgrounds with empty
        /// text.
        /// </summary>
        public static GUIStyle CzMall_kbox(Texture2D bg, int b) { return CzMall_mk(bg, b, 12, 0, false, 0, false, null); }
        public static void CzMall_init(CozyComputerUI ui) {
            // The flag is set first, so all textures and styles are built exactly once. The font
            // captured from ui.koreanFont at this moment is kept for the rest of the session.
            if (czMall_ready) return; czMall_ready = true;
            // Image files are read from Assets/UI/Mall beside the plugin's assembly.
            czMall_dir = Path.Combine(Path.Combine(Path.Combine(Path.GetDirectoryName(CzMall_asmLocation()), "Assets"), "UI"), "Mall");
            // Selections start empty rather than null, so the string comparisons on the pages are
            // always safe to run.
            czMall_selId = ""; czMall_msel = ""; czMall_wsel = ""; czMall_wkey = "";
            czMall_T_panel = CzMall_tex("panel"); czMall_T_card10 = CzMall_tex("card10"); czMall_T_card12 = CzMall_tex("card12"); czMall_T_sel10 = CzMall_tex("sel10"); czMall_T_sel12 = CzMall_tex("sel12"); czMall_T_hover10 = CzMall_tex("hover10");
            czMall_T_img14 = CzMall_tex("img14"); czMall_T_img8 = CzMall_tex("img8"); czMall_T_dark8 = CzMall_tex("dark8"); czMall_T_dark10 = CzMall_tex("dark10"); czMall_T_dark12 = CzMall_tex("dark12"); czMall_T_rose10 = CzMall_tex("rose10"); czMall_T_rosedis = CzMall_tex("rosedis"); czMall_T_darkdis = CzMall_tex("darkdis"); czMall_T_chip8 = CzMall_tex("chip8");
            czMall_T_pill14 = CzMall_tex("pill14"); czMall_T_pill13 = CzMall_tex("pill13"); czMall_T_mask8w = CzMall_tex("mask8w"); czMall_T_mask14p = CzMall_tex("mask14p"); czMall_T_mask8p = CzMall_tex("mask8p"); czMall_T_mask8i = CzMall_tex("mask8i");
            czMall_T_line = CzMall_tex("px_line"); czMall_T_ink = CzMall_tex("px_ink"); czMall_T_rose = CzMall_tex("px_rose"); czMall_T_white = CzMall_tex("px_white");
            czMall_T_sofa = CzMall_tex("ic_sofa"); czMall_T_music = CzMall_tex("ic_music"); czMall_T_wall = CzMall_tex("ic_wall"); czMall_T_floor = CzMall_tex("ic_floor"); czMall_T_door = CzMall_tex("ic_door"); czMall_T_close = CzMall_tex("ic_close"); czMall_T_check = CzMall_tex("ic_check"); czMall_T_stop = CzMall_tex("ic_stop"); czMall_T_pause = CzMall_tex("ic_pause"); czMall_T_play = CzMall_tex("ic_play"); czMall_T_next = CzMall_tex("ic_next");
            czMall_T_dot = CzMall_tex("dot"); czMall_T_circle = CzMall_tex("circle"); czMall_T_disc = CzMall_tex("disc"); czMall_T_sheen = CzMall_tex("disc_sheen"); czMall_T_label = CzMall_tex("disc_label"); czMall_T_dsmall = CzMall_tex("disc_small");
            // A null font leaves each style with the skin's font.
            var f = ui.koreanFont;
            czMall_S_cozy = CzMall_mk(null, 0, 13, 0, true, 4, false, f);
            czMall_S_rail = CzMall_mk(null, 0, 12, 1, false, 4, false, f);
            czMall_S_railSel = CzMall_mk(null, 0, 12, 3, false, 4, false, f);
            czMall_S_title = CzMall_mk(null, 0, 24, 0, true, 3, false, f);
            czMall_S_meta = CzMall_mk(null, 0, 13, 1, false, 3, false, f);
            czMall_S_metaR = CzMall_mk(null, 0, 13, 1, false, 5, false, f);
            czMall_S_tab = CzMall_mk(null, 0, 14, 1, false, 3, false, f);
            czMall_S_tabSel = CzMall_mk(null, 0, 14, 0, true, 3, false, f);
            czMall_S_name = CzMall_mk(null, 0, 15, 0, false, 3, false, f);
            czMall_S_name14 = CzMall_mk(null, 0, 14, 0, false, 3, false, f);
            czMall_S_sub = CzMall_mk(null, 0, 12, 1, false, 3, false, f);
            czMall_S_price = CzMall_mk(null, 0, 14, 0, false, 5, false, f);
            czMall_S_priceG = CzMall_mk(null, 0, 14, 2, false, 5, false, f);
            czMall_S_priceGL = CzMall_mk(null, 0, 13, 2, false, 5, false, f);
            czMall_S_coin = CzMall_mk(null, 0, 14, 1, false, 3, false, f);
            czMall_S_coinB = CzMall_mk(null, 0, 14, 0, true, 3, false, f);
            czMall_S_eng = CzMall_mk(null, 0, 12, 1, false, 3, false, f);
            czMall_S_big = CzMall_mk(null, 0, 26, 0, true, 3, false, f);
            czMall_S_big22 = CzMall_mk(null, 0, 22, 0, true, 3, false, f);
            czMall_S_desc = CzMall_mk(null, 0, 14, 1, false, 0, true, f);
            czMall_S_desc13 = CzMall_mk(null, 0, 13, 1, false, 0, true, f);
            czMall_S_name16 = CzMall_mk(null, 0, 16, 0, true, 0, false, f);
            czMall_S_tiny = CzMall_mk(null, 0, 11, 4, false, 6, false, f);
            czMall_S_badge = CzMall_mk(null, 0, 12, 0, false, 3, false, f);
            czMall_S_badgeG = CzMall_mk(null, 0, 12, 2, false, 3, false, f);
            czMall_S_lab13 = CzMall_mk(null, 0, 13, 1, false, 3, false, f);
            czMall_S_lab11 = CzMall_mk(null, 0, 11, 0, true, 4, false, f);
            // The toast draws its text on the pill texture with a 14 px border, so the pill
            // stretches to the measured width.
            czMall_S_toast = CzMall_mk(czMall_T_pill14, 14, 13, 0, false, 4, false, f);
            czMall_B_rose = CzMall_mk(czMall_T_rose10, 10, 16, 3, true, 4, false, f);
            czMall_B_rosedis = CzMall_mk(czMall_T_rosedis, 10, 16, 3, true, 4, false, f);
            czMall_B_dark = CzMall_mk(czMall_T_dark10, 10, 14, 3, true, 4, false, f);
            czMall_B_darkdis = CzMall_mk(czMall_T_darkdis, 10, 14, 3, true, 4, false, f);
            czMall_B_dark12 = CzMall_mk(czMall_T_dark12, 12, 14, 3, true, 4, false, f);
            czMall_B_chip = CzMall_mk(czMall_T_chip8, 8, 13, 0, false, 4, false, f);
            czMall_B_chipSel = CzMall_mk(czMall_T_dark8, 8, 13, 3, false, 4, false, f);
            czMall_B_card = CzMall_mk(czMall_T_card10, 10, 14, 0, false, 4, false, f);
            czMall_B_seg = CzMall_mk(null, 0, 14, 0, false, 4, false, f);
            czMall_B_segSel = CzMall_mk(czMall_T_ink, 0, 14, 3, false, 4, false, f);
            czMall_B_row = CzMall_mk(null, 0, 12, 0, false, 4, false, f);
            // Rail row buttons show the hover texture only under the mouse. The 10 px border is
            // set here because the style was created with 0.
            czMall_B_row.hover.background = czMall_T_hover10;
            czMall_B_row.border = new RectOffset(10, 10, 10, 10);
            czMall_B_none = CzMall_mk(null, 0, 12, 0, false, 4, false, f);
            // The K_ styles are background frames drawn with CzMall_box under or over other
            // content.
            czMall_K_panel = CzMall_kbox(czMall_T_panel, 12);
            czMall_K_card10 = CzMall_kbox(czMall_T_card10, 10);
            czMall_K_card12 = CzMall_kbox(czMall_T_card12, 12);
            czMall_K_sel10 = CzMall_kbox(czMall_T_sel10, 10);
            czMall_K_sel12 = CzMall_kbox(czMall_T_sel12, 12);
            czMall_K_img14 = CzMall_kbox(czMall_T_img14, 14);
            czMall_K_img8 = CzMall_kbox(czMall_T_img8, 8);
            czMall_K_pill14 = CzMall_kbox(czMall_T_pill14, 14);
            czMall_K_pill13 = CzMall_kbox(czMall_T_pill13, 13);
            czMall_K_mask8w = CzMall_kbox(czMall_T_mask8w, 8);
            czMall_K_mask14p = CzMall_kbox(czMall_T_mask14p, 14);
            czMall_K_mask8p = CzMall_kbox(czMall_T_mask8p, 8);
            czMall_K_mask8i = CzMall_kbox(czMall_T_mask8i, 8); }
        public static void CzMall_box(float x, float y, float w, float h, GUIStyle st) { GUI.Box(new Rect(x, y, w, h), "", st); }
        public static void CzMall_lab(float x, float y, float w, float h, string t, GUIStyle st) { GUI.Label(new Rect(x, y, w, h), t, st); }
        public static bool CzMall_btn(float x, float y, float w, float h, string t, GUIStyle st) { return GUI.Button(new Rect(x, y, w, h), t, st); }
        /// <summary>
        /// A null texture is skipped; ScaleToFit keeps the aspect ratio with letterboxing.
        /// </summary>
        public static void CzMall_img(float x, float y, float w, float h, Texture2D t) { if (t != null) GUI.DrawTexture(new Rect(x, y, w, h), t, ScaleMode.ScaleToFit); }
        /// <summary>
        /// ScaleAndCrop fills the whole rectangle and crops the overflow, so every card picture
        /// covers the same area.
        /// </summary>
        public static void CzMall_imgc(float x, float y, float w, float h, Texture2D t) { if (t != null) GUI.DrawTexture(new Rect(x, y, w, h), t, ScaleMode.ScaleAndCrop); }
        /// <summary>
        /// Tints through GUI.color and restores the previous colour, so later drawing is not
        /// tinted.
        /// </summary>
        public static void CzMall_icon(float x, float y, float w, float h, Texture2D t, int c) { var o = GUI.color; GUI.color = CzMall_col(c); GUI.DrawTexture(new Rect(x, y, w, h), t, ScaleMode.StretchToFill); GUI.color = o; }
        public static void CzMall_fill(float x, float y, float w, float h, Texture2D t) { GUI.DrawTexture(new Rect(x, y, w, h), t, ScaleMode.StretchToFill); }
        /// <summary>
        /// Measures one unwrapped line, which is used to right-align the balance and size the
        /// toast.
        /// </summary>
        public static float CzMall_textw(GUIStyle st, string t) { return st.CalcSize(new GUIContent(t)).x; }
        /// <summary>
        /// Groups thousands, for example 12345 becomes "12,345" with the current culture's
        /// separator.
        /// </summary>
        public static string CzMall_fmt(int n) { return n.ToString("#,0"); }
        /// <summary>
        /// Kind 1 plays the purchase sound and any other value plays the click; nothing plays
        /// without an Sfx object.
        /// </summary>
        public static void CzMall_sfx(CozyComputerUI ui, int kind) { var s = ui.Sfx; if (s != null) { if (kind == 1) s.PlayPurchase(); else s.PlayClick(); } }
        public static Texture2D CzMall_pic(CozyComputerUI ui, string id) { return CzMall_dictGet(ui.furniturePictures, id); }
        /// <summary>
        /// Linear search for the first catalog item with exactly this id; returns null if none
        /// matches.
        /// </summary>
        public static ShopItem CzMall_findItem(string id) { var lst = CozyCatalog.AllItems; for (int i = 0; i < lst.Count; i++) { var it = lst[i]; if (it.id == id) return it; } return null; }
        // 0 = S, 1 = M, 2 = L, -1 = not a rug
        public static int CzMall_szOf(string id) { if (id.IndexOf("_s_rug", StringComparison.Ordinal) >= 0) return 0; if (id.IndexOf("_m_rug", StringComparison.Ordinal) >= 0) return 1; if (id.IndexOf("_l_rug", StringComparison.Ordinal) >= 0) return 2; if (id.EndsWith("_rug_m", StringComparison.Ordinal)) return 1; if (id.EndsWith("_rug_l", StringComparison.Ordinal)) return 2; if (id.EndsWith("_rug", StringComparison.Ordinal)) return 0; return -1; }
        /// <summary>
        /// Converts a rug id to size k. An "_s_rug" infix is replaced, so with k = 2 "wool_s_rug"
        /// becomes "wool_l_rug". Otherwise a suffix is appended, so with k = 1 "round_rug" becomes
        /// "round_rug_m". Any other k returns the id unchanged.
        /// </summary>
        public static string CzMall_sizeId(string id, int k) { if (id.IndexOf("_s_rug", StringComparison.Ordinal) >= 0) { if (k == 1) return id.Replace("_s_rug", "_m_rug"); if (k == 2) return id.Replace("_s_rug", "_l_rug"); return id; } if (k == 1) return id + "_m"; if (k == 2) return id + "_l"; return id; }
        /// <summary>
        /// In Korean mode, the name is the description's text before the first ". " when that falls
        /// within 22 characters. For example, "Oak Bed. A sturdy frame" has b = 7 and gives "Oak
        /// Bed". Otherwise item.name is used.
        /// </summary>
        public static string CzMall_koName(ShopItem it) { if (czEnglishUI) return CzEnName(it); string d = it.description; if (d == null) return it.name; int b = d.IndexOf(". ", StringComparison.Ordinal); if (b > 0 && b <= 22) return CzMall_sub2(d, 0, b); return it.name; }
        /// <summary>
        /// Removes the same leading name and its ". ", then cuts a trailing parenthesised part that
        /// starts at the first " (" and ends in the fixed suffix. A null description gives an empty
        /// string.
        /// </summary>
        public static string CzMall_koDesc(ShopItem it) { if (czEnglishUI) return CzEnDesc(it); string d = it.description; if (d == null) return ""; int b = d.IndexOf(". ", StringComparison.Ordinal); if (b > 0 && b <= 22) d = d.Substring(b + 2); int m = d.IndexOf(" (", StringComparison.Ordinal); if (m > 0 && d.EndsWith("사이즈)", StringComparison.Ordinal)) d = CzMall_sub2(d, 0, m); return d; }
        /// <summary>
        /// Groups 0 to 6 have names, and any other value reads as ETC; CzMall_groupKo uses the same
        /// order.
        /// </summary>
        public static string CzMall_groupEng(int g) { return g == 0 ? "BED" : (g == 1 ? "SOFA" : (g == 2 ? "RUG" : (g == 3 ? "SHELF" : (g == 4 ? "KITCHEN" : (g == 5 ? "BATH" : (g == 6 ? "TABLE" : "ETC")))))); }
        public static string CzMall_groupKo(int g) { return g == 0 ? CzT("침대", "Bed", 27) : (g == 1 ? CzT("소파", "Sofa", 28) : (g == 2 ? CzT("러그", "Rug", 29) : (g == 3 ? CzT("선반", "Shelf", 30) : (g == 4 ? CzT("주방", "Kitchen", 31) : (g == 5 ? CzT("욕실", "Bath", 32) : (g == 6 ? CzT("테이블", "Table", 33) : CzT("기타", "Etc.", 34))))))); }
        /// <summary>
        /// Returns a 1-based catalog position, so 0 means the id is not in the catalog.
        /// </summary>
        public static int CzMall_catIndex(string id) { var lst = CozyCatalog.AllItems; for (int i = 0; i < lst.Count; i++) if (lst[i].id == id) return i + 1; return 0; }
        /// <summary>
        /// Lists shop-available furniture in the UI's current group. The szOf &lt;= 0 check keeps
        /// non-rugs (-1) and only the small size of each rug (0). The list is then passed through
        /// CzShopList with category 0.
        /// </summary>
        public static List<ShopItem> CzMall_furnList(CozyComputerUI ui) { var lst = new List<ShopItem>(); var srcs = CozyCatalog.AllItems; for (int i = 0; i < srcs.Count; i++) { var it = srcs[i]; if (it.category == ItemCategory.Furniture && CozyCatalog.IsFurnitureAvailableInShop(it) && CozyComputerUI.FurnitureGroupFor(it.id) == ui.furnitureGroup && CzMall_szOf(it.id) <= 0) lst.Add(it); } return CzShopList(lst, 0); }
        /// <summary>
        /// Category 1 takes all music records. Categories 2 and 3 split styles by room: the
        /// bathroom (chosenRoom 1) takes only ids starting "bath_wall_" or "bath_floor_", and other
        /// rooms take no id starting "bath_" at all. Any other category collects nothing.
        /// </summary>
        public static List<ShopItem> CzMall_catList(CozyComputerUI ui, int cat) { var lst = new List<ShopItem>(); var srcs = CozyCatalog.AllItems; bool bath = ui.chosenRoom == 1; for (int i = 0; i < srcs.Count; i++) { var it = srcs[i]; if (cat == 1 && it.category == ItemCategory.MusicRecord) lst.Add(it); if (cat == 2 && it.category == ItemCategory.Wallpaper && bath == it.id.StartsWith("bath_wall_", StringComparison.Ordinal) && (bath || !it.id.StartsWith("bath_", StringComparison.Ordinal))) lst.Add(it); if (cat == 3 && it.category == ItemCategory.Flooring && bath == it.id.StartsWith("bath_floor_", StringComparison.Ordinal) && (bath || !it.id.StartsWith("bath_", StringComparison.Ordinal))) lst.Add(it); } return CzShopList(lst, cat); }
        /// <summary>
        /// Wall and floor unlocks are tracked per room through GetStyleUnlockKey; every other
        /// category uses the item id as its key. chosenRoom must be a valid RoomIds index.
        /// </summary>
        public static string CzMall_unlockKey(CozyComputerUI ui, ShopItem it, int cat) { if (cat == 2 || cat == 3) { string room = CozyRoomThemes.RoomIds[ui.chosenRoom]; return CozyComputerManager.GetStyleUnlockKey(room, cat == 2 ? "wall" : "floor", it.id); } return it.id; }
        /// <summary>
        /// The turntable never counts as unlocked, so it always shows its price and can be bought
        /// again; free items count as unlocked.
        /// </summary>
        public static bool CzMall_unlocked(CozyComputerUI ui, ShopItem it, int cat) { if (it.id == "cozy_turntable") return false; return it.priceCredits == 0 || CozyComputerManager.HasUnlocked(CzMall_unlockKey(ui, it, cat)); }
        /// <summary>
        /// Records without playable audio cannot be bought, except the turntable. Clients may
        /// always press the button because the host decides. The host needs the item unlocked or
        /// enough credits; for example, 150 credits against a locked 200 C item gives false.
        /// </summary>
        public static bool CzMall_canBuy(CozyComputerUI ui, ShopItem it, int cat) { if (cat == 1 && it.id != "cozy_turntable" && !CozyMusicPlayer.IsTrackAudioAvailable(it.id)) return false; return !CozyComputerManager.IsHost || CzMall_unlocked(ui, it, cat) || CozyComputerManager.Credits >= it.priceCredits; }
        /// <summary>
        /// Plays the purchase sound for furniture, doors, the turntable and anything still locked,
        /// and the click when applying an owned style or record. Clients only send a request and
        /// show whether it could be sent. The host routes by category: the turntable is bought as
        /// furniture, records through BuyMusic, walls and floors through BuyStyle, and everything
        /// else through BuyFurniture.
        /// </summary>
        public static void CzMall_buy(CozyComputerUI ui, ShopItem it, int cat) { bool unlocked = CzMall_unlocked(ui, it, cat); CzMall_sfx(ui, (cat == 0 || cat == 4 || it.id == "cozy_turntable" || !unlocked) ? 1 : 0); if (!CozyComputerManager.IsHost) { ui.status = !CozyMultiplayer.RequestPurchase(it, ui.chosenRoom) ? CzT("멀티플레이 연결 또는 노트북 상태를 확인해주세요.", "Check the multiplayer connection or the laptop.", 44) : CzT("방장에게 구매·적용 요청을 보냈습니다.", "Sent the purchase request to the host.", 43); return; } string room = CozyRoomThemes.RoomIds[ui.chosenRoom]; if (cat == 1) { if (it.id == "cozy_turntable") ui.BuyFurniture(it); else ui.BuyMusic(it.id, it.name, it.priceCredits); } else if (cat == 2) ui.BuyStyle(room, "wall", it); else if (cat == 3) ui.BuyStyle(room, "floor", it); else ui.BuyFurniture(it); }
        public static string CzMall_roomName(int r) { return CozyComputerUI.roomCaptionLines[r]; }
        /// <summary>
        /// Draws the credit balance and the close button at the panel's top right, and returns true
        /// once the shop has been closed.
        /// </summary>
        public static bool CzMall_topRight(CozyComputerUI ui, float rx, float y, bool coinLeft) {
            float xe = rx - 44f; string ct = CzMall_fmt(CozyComputerManager.Credits) + " C";
            // With coinLeft, the balance sits at a fixed offset. Otherwise it is right-aligned 14
            // px before the close button using its measured width; for example, a 60 px balance
            // starts at xe - 74.
            if (coinLeft) {
                CzMall_lab(rx - 627f, y + 12f, 40f, 20f, CzT("보유", "Owned", 45), czMall_S_coin);
                CzMall_lab(rx - 627f + 32f, y + 12f, 300f, 20f, ct, czMall_S_coinB);
            } else { float wid = CzMall_textw(czMall_S_coinB, ct); CzMall_lab(xe - 14f - wid, y + 12f, wid + 4f, 20f, ct, czMall_S_coinB); CzMall_lab(xe - 14f - wid - 32f, y + 12f, 32f, 20f, CzT("보유", "Owned", 45), czMall_S_coin); }
            // Closing reports true so the page stops drawing for this pass.
            if (CzMall_btn(xe, y, 44f, 44f, "", czMall_B_card)) { CzMall_sfx(ui, 0); ui.Open(false); return true; }
            CzMall_icon(xe + 15f, y + 15f, 14f, 14f, czMall_T_close, 0); return false; }
        /// <summary>
        /// Draws the left rail of five category buttons 70 px apart. Each button's index is also
        /// its Category value.
        /// </summary>
        public static void CzMall_rail(CozyComputerUI ui, float x, float y) {
            CzMall_lab(x, y + 20f, 92f, 20f, "C O Z Y", czMall_S_cozy);
            for (int i = 0; i < 5; i++) {
                float yi = y + 58f + i * 70f; bool sel = (int)ui.category == i;
                // Picking another category resets the scroll and the status toast; clicking the
                // current one does nothing.
                if (CzMall_btn(x + 10f, yi, 72f, 64f, "", sel ? czMall_B_dark : czMall_B_row)) { if (!sel) { CzMall_sfx(ui, 0); ui.category = (CozyComputerUI.Category)i; ui.scroll = Vector2.zero; ui.status = ""; } }
                Texture2D ic = czMall_T_sofa; string nm = CzT("가구", "Furniture", 46);
                if (i == 1) { ic = czMall_T_music; nm = CzT("음악", "Music", 47); } else if (i == 2) { ic = czMall_T_wall; nm = CzT("벽지", "Wallpaper", 48); } else if (i == 3) { ic = czMall_T_floor; nm = CzT("바닥재", "Flooring", 49); } else if (i == 4) { ic = czMall_T_door; nm = CzT("문", "Doors", 50); }
                CzMall_icon(x + 35f, yi + 11f, 22f, 22f, ic, sel ? 3 : 1);
                CzMall_lab(x + 10f, yi + 38f, 72f, 18f, nm, sel ? czMall_S_railSel : czMall_S_rail); }
            // A 1 px divider runs down the full panel height to the right of the rail.
            CzMall_fill(x + 92f, y + 1f, 1f, 798f, czMall_T_line); }
        /// <summary>
        /// Draws the shop for one OnGUI pass while it is open: a 1200 x 800 panel centred on the
        /// screen, scaled down to fit (czMall_scl, the GUI matrix scale the music page's disc
        /// pivot assumes), the rail, the page of ui.category and the status line. A page that
        /// returns true has closed the shop, and nothing more is drawn this pass.
        /// </summary>
        public static void CzMall_draw(CozyComputerUI ui) {
            // A closed shop draws nothing, and CzMall_init is not reached until the shop is first
            // opened.
            if (!ui.opened) return;
            // CzMall_init reads ui.koreanFont, so the UI's own styles are ensured first.
            ui.EnsureStyles(); CzMall_init(ui);
            // Scale fits 1200 x 800 within a 20 px screen margin, clamped to [0.25, 1]. For
            // example, 1920 x 1080 gives min(1.57, 1.3), clamped to 1; 1280 x 720 gives min(1.03,
            // 0.85) = 0.85.
            czMall_scl = Mathf.Clamp(Mathf.Min((Screen.width - 40f) / 1200f, (Screen.height - 40f) / 800f), 0.25f, 1f);
            Matrix4x4 saved = GUI.matrix; GUI.matrix = Matrix4x4.Scale(new Vector3(czMall_scl, czMall_scl, 1f));
            // Centres the panel in scaled coordinates. At 1280 x 720 and scale 0.85, x =
            // round((1505.9 - 1200) / 2) = 153 and y = round((847.1 - 800) / 2) = 24.
            float x = Mathf.Round((Screen.width / czMall_scl - 1200f) * 0.5f), y = Mathf.Round((Screen.height / czMall_scl - 800f) * 0.5f);
            // The finally block restores the GUI matrix even on the early return below or on an
            // exception, so later GUI drawing is not scaled.
            try {
                CzMall_box(x, y, 1200f, 800f, czMall_K_panel);
                CzMall_rail(ui, x, y);
                // Category values follow the rail order: 0 furniture, 1 music, 2 wallpaper, 3 flooring, 4 doors.
                int cat = (int)ui.category; bool closed;
                // Any category outside 1 to 4 falls through to the furniture page.
                if (cat == 1) closed = CzMall_music(ui, x, y); else if (cat == 2 || cat == 3) closed = CzMall_styles(ui, x, y, cat); else if (cat == 4) closed = CzMall_doors(ui, x, y); else closed = CzMall_furniture(ui, x, y);
                if (closed) return;
                // The last purchase or notice, as a toast along the bottom edge of the panel.
                if (!string.IsNullOrEmpty(ui.status)) { float w = Mathf.Min(CzMall_textw(czMall_S_toast, ui.status) + 40f, 1000f); CzMall_lab(x + (1200f - w) * 0.5f, y + 800f - 56f, w, 36f, ui.status, czMall_S_toast); }
            } finally { GUI.matrix = saved; } }
        /// <summary>
        /// Draws the door page: a two-column grid of the door styles (CzShopList category 4, the
        /// default first) and a preview with the buy or apply button. One style applies to every
        /// door of the house. Returns true only when the header asks to leave.
        /// </summary>
        public static bool CzMall_doors(CozyComputerUI ui, float x, float y) {
            // The header comes first, and true means the page must stop because the shop was left.
            if (CzMall_header(ui, x, y, CzT("문", "Doors", 50), CzT(CzSubhead(4), "Door shop  ·  applies to every door at once", 71))) return true;
            // The door list is rebuilt every frame from the whole catalog.
            List<ShopItem> view = CzShopList(CozyCatalog.AllItems, 4); int count = view.Count;
            // Entering the page selects the door in use; czMall_wkey tells the styles page to
            // reselect its own when the player goes back there.
            if (czMall_wkey != "door") { czMall_wkey = "door"; czMall_wsel = ""; for (int i = 0; i < count; i++) if (CzDoorApplied(false, 4, view[i].id)) czMall_wsel = view[i].id; }
            // An empty selection, or an id no longer in the catalog, falls back to the first door.
            if (CzMall_findItem(czMall_wsel) == null && count > 0) czMall_wsel = view[0].id;
            // Cards sit two per row in 180 px rows. For example, five doors make 3 rows, 540 px
            // high, which is less than the 636 px view, so nothing scrolls.
            float gridY = y + 148f, gridHeight = 800f - 148f - 16f; int rows = (count + 1) / 2;
            // Scrollbars are hidden with GUIStyle.none, so the grid scrolls only by mouse wheel.
            // The card coordinates below are local to the view.
            ui.scroll = GUI.BeginScrollView(new Rect(x + 115f, gridY, 626f, gridHeight), ui.scroll, new Rect(0f, 0f, 610f, Mathf.Max(gridHeight, rows * 180f)), false, false, GUIStyle.none, GUIStyle.none);
            Color savedColor = GUI.color;
            for (int i = 0; i < count; i++) {
                // Index i maps to column i % 2 and row i / 2; for example, i = 3 is drawn at (318,
                // 180).
                ShopItem item = view[i]; float cx = (i % 2) * 318f, cy = (i / 2) * 180f; bool sel = item.id == czMall_wsel;
                // Clicking the already selected card does nothing, which avoids a repeat click
                // sound.
                if (CzMall_btn(cx, cy, 306f, 168f, "", sel ? czMall_K_sel12 : czMall_K_card12)) { if (!sel) { CzMall_sfx(ui, 0); czMall_wsel = item.id; } }
                // Door pictures sit with the furniture pictures (CzPicCat maps doors to category 0).
                Texture2D pic = CzMall_pic(ui, item.id);
                // Without a picture, a white pixel tinted with the item's theme colour stands in.
                // GUI.color is then put back to the value saved before the loop.
                if (pic != null) CzMall_imgc(cx + 10f, cy + 10f, 286f, 118f, pic); else { CzMall_tint(item.themeColor); CzMall_fill(cx + 10f, cy + 10f, 286f, 118f, czMall_T_white); GUI.color = savedColor; }
                CzMall_box(cx + 10f, cy + 10f, 286f, 118f, czMall_K_mask8w);
                CzMall_lab(cx + 10f, cy + 124f + CzShopNameY(4), 200f, 22f, CzMall_koName(item), czMall_S_name14);
                string price = item.priceCredits.ToString() + " C"; GUIStyle ps = czMall_S_price;
                // Price label precedence is: in use, then free, then owned, then the plain price.
                if (CzDoorApplied(false, 4, item.id)) { price = CzT("적용 중", "In use", 63); ps = czMall_S_priceG; } else if (item.priceCredits == 0) { price = CzT("무료", "Free", 64); ps = czMall_S_metaR; } else if (CzMall_unlocked(ui, item, 4)) { price = CzT("보유", "Owned", 45); ps = czMall_S_priceG; }
                CzMall_lab(cx + 196f, cy + 124f + CzShopNameY(4), 100f, 22f, price, ps); }
            GUI.EndScrollView();
            // The preview is drawn after EndScrollView, so its coordinates are back in panel
            // space.
            ShopItem chosen = CzMall_findItem(czMall_wsel); if (chosen == null) return false;
            float px = x + 770f; Texture2D big = CzMall_pic(ui, chosen.id);
            if (big != null) CzMall_imgc(px, gridY, 390f, 300f, big); else { CzMall_tint(chosen.themeColor); CzMall_fill(px, gridY, 390f, 300f, czMall_T_white); GUI.color = savedColor; }
            CzMall_box(px, gridY, 390f, 300f, czMall_K_mask14p);
            CzMall_lab(px, gridY + 316f, 390f, 18f, "D O O R", czMall_S_eng);
            CzMall_lab(px, gridY + 334f, 390f, 32f, CzMall_koName(chosen), czMall_S_big22);
            CzMall_lab(px, gridY + 370f, 390f, 60f, CzMall_koDesc(chosen), czMall_S_desc);
            // A door already in use shows only a green badge and no button.
            if (CzDoorApplied(false, 4, chosen.id)) { CzMall_box(px, y + 724f, 390f, 48f, czMall_K_card10); CzMall_icon(px + 160f, y + 741f, 14f, 14f, czMall_T_check, 2); CzMall_lab(px + 180f, y + 724f, 120f, 48f, CzT("적용 중", "In use", 63), czMall_S_badgeG); return false; }
            // With GUI.enabled false, the button is greyed and ignores clicks; the previous state
            // is restored after drawing it.
            bool canBuy = CzMall_canBuy(ui, chosen, 4); bool was = GUI.enabled; GUI.enabled = canBuy;
            // Owned or free doors offer to apply; locked ones show the price to buy.
            string label = CzMall_unlocked(ui, chosen, 4) ? CzT("모든 문에 적용", "Apply to every door", 72) : chosen.priceCredits.ToString() + CzT(" C 구매하기", " C  Buy", 53);
            // Category 4 makes CzMall_buy use BuyFurniture on the host, or send a request on a
            // client.
            if (CzMall_btn(px, y + 724f, 390f, 48f, label, canBuy ? czMall_B_rose : czMall_B_rosedis)) CzMall_buy(ui, chosen, 4);
            GUI.enabled = was; return false; }
    }
}
