/*
 * Holds the runtime's process-wide state as static fields of CzState, along with small helpers
 * that use that state. The helpers cover UI language choice and text lookup, streaming playback of
 * 16-bit PCM WAV files, a host-only save checkpoint after a furniture purchase, a cached
 * scene-wide lookup of native special instances, a raycast mask adjustment, and a map from
 * furniture IDs to asset name stems. CzLangInit must run before CzT can return English, because
 * czEnglishUI starts false. CzWavStream opens the file and builds an object array that CzWavRead
 * and CzWavSeek then share for the clip's whole life. CzCheckpointNow keeps czVanillaSaveOpen true
 * only while it refreshes the slot and flushes deliveries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

internal sealed partial class CozyRoomRuntime
{
    internal partial struct CzState
    {
        // All members are static: process-wide, and they persist across rounds until reset.
        internal static float czCheckpointDue;
        /// <summary>
        /// Filled by CzFindSpecials on its first call. It is reused as is until something sets it
        /// back to null.
        /// </summary>
        internal static CozyNativeFurnitureBridge.NativeSpecialInstance[] czNsiCache;
        /// <summary>
        /// Set to nine seconds of unscaled time ahead whenever CzFindSpecials fills the cache;
        /// CzFindSpecials itself never reads it.
        /// </summary>
        internal static float czNsiUntil;
        internal static string czKcLastJson;
        /// <summary>
        /// True only while CzCheckpointNow runs EnsureSlot and the delivery flush. A finally block
        /// resets it even when either call throws.
        /// </summary>
        public static bool czVanillaSaveOpen;
        public static bool czPianoPose;
        internal static Vector3 czPcLastPos;
        internal static Vector3 czPcLastEuler;
        public static Dictionary<string, Material> czThemeCache;
        public static string czDoorGuest;
        public static float czTtSpin;
        public static float czTtArm;
        public static int czNativePhase;
        public static Transform czCabParent;
        public static float czCabYOff;
        public static float czCabFrontOff;
        public static float czCabBackOff;
        public static int czCabCap;
        public static Plane[] czMirPlanes;
        public static int czMallI;
        public static string czSeatId;
        public static bool czLastShopOpen;
        public static int czDrawerOrd;
        public static int czRayFrame;
        public static RaycastHit[] czRayHits;
        public static float czFontRetry;
        public static bool czMall_grpInit;
        public static string czMall_dir;
        public static bool czMall_ready;
        public static string czMall_selId;
        public static int czMall_selSize;
        public static string czMall_msel;
        public static string czMall_wsel;
        public static string czMall_wkey;
        public static float czMall_spin;
        public static float czMall_scl;
        public static float czMall_lastT;
        public static Texture2D czMall_T_panel;
        public static Texture2D czMall_T_card10;
        public static Texture2D czMall_T_card12;
        public static Texture2D czMall_T_sel10;
        public static Texture2D czMall_T_sel12;
        public static Texture2D czMall_T_hover10;
        public static Texture2D czMall_T_img14;
        public static Texture2D czMall_T_img8;
        public static Texture2D czMall_T_dark8;
        public static Texture2D czMall_T_dark10;
        public static Texture2D czMall_T_dark12;
        public static Texture2D czMall_T_rose10;
        public static Texture2D czMall_T_rosedis;
        public static Texture2D czMall_T_darkdis;
        public static Texture2D czMall_T_chip8;
        public static Texture2D czMall_T_pill14;
        public static Texture2D czMall_T_pill13;
        public static Texture2D czMall_T_mask8w;
        public static Texture2D czMall_T_mask14p;
        public static Texture2D czMall_T_mask8p;
        public static Texture2D czMall_T_mask8i;
        public static Texture2D czMall_T_line;
        public static Texture2D czMall_T_ink;
        public static Texture2D czMall_T_rose;
        public static Texture2D czMall_T_white;
        public static Texture2D czMall_T_sofa;
        public static Texture2D czMall_T_music;
        public static Texture2D czMall_T_wall;
        public static Texture2D czMall_T_floor;
        public static Texture2D czMall_T_door;
        public static Texture2D czMall_T_close;
        public static Texture2D czMall_T_check;
        public static Texture2D czMall_T_stop;
        public static Texture2D czMall_T_pause;
        public static Texture2D czMall_T_play;
        public static Texture2D czMall_T_next;
        public static Texture2D czMall_T_dot;
        public static Texture2D czMall_T_circle;
        public static Texture2D czMall_T_disc;
        public static Texture2D czMall_T_sheen;
        public static Texture2D czMall_T_label;
        public static Texture2D czMall_T_dsmall;
        public static GUIStyle czMall_S_cozy;
        public static GUIStyle czMall_S_rail;
        public static GUIStyle czMall_S_railSel;
        public static GUIStyle czMall_S_title;
        public static GUIStyle czMall_S_meta;
        public static GUIStyle czMall_S_metaR;
        public static GUIStyle czMall_S_tab;
        public static GUIStyle czMall_S_tabSel;
        public static GUIStyle czMall_S_name;
        public static GUIStyle czMall_S_name14;
        public static GUIStyle czMall_S_sub;
        public static GUIStyle czMall_S_price;
        public static GUIStyle czMall_S_priceG;
        public static GUIStyle czMall_S_priceGL;
        public static GUIStyle czMall_S_coin;
        public static GUIStyle czMall_S_coinB;
        public static GUIStyle czMall_S_eng;
        public static GUIStyle czMall_S_big;
        public static GUIStyle czMall_S_big22;
        public static GUIStyle czMall_S_desc;
        public static GUIStyle czMall_S_desc13;
        public static GUIStyle czMall_S_name16;
        public static GUIStyle czMall_S_tiny;
        public static GUIStyle czMall_S_badge;
        public static GUIStyle czMall_S_badgeG;
        public static GUIStyle czMall_S_lab13;
        public static GUIStyle czMall_S_lab11;
        public static GUIStyle czMall_S_toast;
        public static GUIStyle czMall_B_rose;
        public static GUIStyle czMall_B_rosedis;
        public static GUIStyle czMall_B_dark;
        public static GUIStyle czMall_B_darkdis;
        public static GUIStyle czMall_B_dark12;
        public static GUIStyle czMall_B_chip;
        public static GUIStyle czMall_B_chipSel;
        public static GUIStyle czMall_B_card;
        public static GUIStyle czMall_B_seg;
        public static GUIStyle czMall_B_segSel;
        public static GUIStyle czMall_B_row;
        public static GUIStyle czMall_B_none;
        public static GUIStyle czMall_K_panel;
        public static GUIStyle czMall_K_card10;
        public static GUIStyle czMall_K_card12;
        public static GUIStyle czMall_K_sel10;
        public static GUIStyle czMall_K_sel12;
        public static GUIStyle czMall_K_img14;
        public static GUIStyle czMall_K_img8;
        public static GUIStyle czMall_K_pill14;
        public static GUIStyle czMall_K_pill13;
        public static GUIStyle czMall_K_mask8w;
        public static GUIStyle czMall_K_mask14p;
        public static GUIStyle czMall_K_mask8p;
        public static GUIStyle czMall_K_mask8i;
        public static bool czMall_cd_done;
        /// <summary>
        /// Stays false until CzLangInit picks English, so CzT returns the Korean text before the
        /// language is bound.
        /// </summary>
        public static bool czEnglishUI;
        /// <summary>
        /// Index into czLangTab: 0 for Korean, 1 for English.
        /// </summary>
        public static int czLang;
        /// <summary>
        /// Null until CzLangInit binds the setting. Being non-null is what stops a second bind.
        /// </summary>
        public static string[] czLangTab;
        public static string[] czSeatTips;
        public static int czIsoPhase;
        public static int czTubSig;
        public static int czTubUntil;
        public static int czMovFrame;
        public static int czMovUntil;
        public static bool czMov;
        public static Vector3 czRoomPos;
        public static Quaternion czRoomRot;
        public static CozyRoom.CozyCabinetStorageSide czGwStore;
        public static PlayerControllerB czGwPlayer;
        public static float czGwUntil;
        public static object czRisMsgs;
        public static bool czRisWas;
        public static float czRisAt1;
        public static float czRisAt2;
        public static int czRisCnt;

        /// <summary>
        /// UI text in the current language: en when czEnglishUI is set, otherwise ko. id is the
        /// stable number of the string pair; the texts themselves are the two literals at the call.
        /// </summary>
        public static string CzT(string ko, string en, int id)
        {
            // The id plays no part in the choice; only czEnglishUI decides which of the two
            // literals is returned.
            return czEnglishUI ? en : ko;
        }

        /// <summary>
        /// Binds the UI language setting once and sets the language state from it: czLangTab lists
        /// the accepted values, czLang is the index of the chosen one (an unknown value counts as
        /// the first) and czEnglishUI is true for English. A null config, or any call after the
        /// first bind, leaves the state as it is.
        /// </summary>
        public static void CzLangInit(BepInEx.Configuration.ConfigFile config)
        {
            // The czLangTab check makes this run once per process. Later calls, even with a
            // different config, change nothing.
            if (config == null || czLangTab != null)
                return;
            // The array order fixes the indices (0 Korean, 1 English), and entry 0 is the default
            // written to a new config entry.
            czLangTab = new string[] { "Korean", "English" };
            // BepInEx's Bind returns the value already stored in the config file, or creates the
            // entry with the Korean default when it is absent.
            string value = config.Bind("Language", "UILanguage", czLangTab[0], "Language of the shop and room texts: Korean or English.").Value;
            // Starting at 0 means a value that matches no entry falls back to Korean.
            czLang = 0;
            for (int i = 0; i < czLangTab.Length; i++)
            {
                // Comparison is trimmed and case-insensitive, so " english " gives index 1.
                // "French" matches nothing and leaves czLang at 0, and a null value is skipped.
                if (value != null && string.Equals(value.Trim(), czLangTab[i], StringComparison.OrdinalIgnoreCase))
                    czLang = i;
            }
            // English is chosen only when the matched index is 1.
            czEnglishUI = czLang == 1;
        }

        // st: [0] stream, [1] data start, [2] byte buffer, [3] data end, [4] block size.
        public static void CzWavRead(object[] st, float[] data)
        {
            // Serves as the clip's PCM reader. It fills every slot of data, two bytes per sample,
            // from the current stream position. An exception leaves data as written so far and is
            // swallowed, so it never reaches Unity's callback.
            try
            {
                var stream = (Stream)st[0];
                int samples = data.Length;
                // Bytes needed for this call; for example, 4096 samples need 8192 bytes.
                int wanted = samples * 2;
                var buffer = (byte[])st[2];
                // The byte buffer is kept in st[2] and reused across calls. It is replaced only
                // when a call asks for more bytes than it holds, and it never shrinks.
                if (buffer == null || buffer.Length < wanted)
                {
                    buffer = new byte[wanted];
                    st[2] = buffer;
                }
                // Bytes left before the end of the data chunk, so chunks that follow the audio are
                // never read as samples.
                long remaining = (long)st[3] - stream.Position;
                int toRead;
                // Clamps the read to what is left: 100 bytes remaining against 8192 wanted reads
                // 100, and a position already past the end reads 0.
                if (remaining < wanted)
                    toRead = remaining < 0L ? 0 : (int)remaining;
                else
                    toRead = wanted;
                int filled = 0;
                // Stream.Read may return fewer bytes than asked, so the loop repeats until the
                // target is met or a read returns nothing.
                while (filled < toRead)
                {
                    int read = stream.Read(buffer, filled, toRead - filled);
                    if (read < 1) break;
                    filled += read;
                }
                // Samples past the bytes actually read are written as 0. With 100 bytes filled,
                // samples 0 to 49 carry audio and the rest are silence.
                for (int i = 0; i < samples; i++)
                {
                    float sample = 0f;
                    int at = i << 1;
                    // Both bytes of the sample must have been read. A lone trailing byte yields 0.
                    if (at + 1 < filled)
                        sample = (short)(buffer[at] | buffer[at + 1] << 8) * 3.0517578e-05f;
                    data[i] = sample;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Position callback: the sample-frame position becomes a byte offset from the data start.
        /// For example, data at 44 with a block size of 4 and position 1000 seeks to 4044. A
        /// failure leaves the position unchanged.
        /// </summary>
        public static void CzWavSeek(object[] st, int position)
        {
            try
            {
                ((Stream)st[0]).Position = (long)st[1] + position * (long)st[4];
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens a 16-bit PCM WAV file as a streaming clip. Only the RIFF header is read here;
        /// CzWavRead and CzWavSeek pull the samples from the open file while the clip plays, so the
        /// file stays open for the clip's lifetime. Returns null when the file is missing, is not
        /// 16-bit PCM, or anything fails, so the caller can fall back to a full load.
        /// </summary>
        public static object CzWavStream(string path, string id)
        {
            // Declared outside the try so the catch can dispose a stream that was already opened.
            FileStream stream = null;
            try
            {
                // A missing path returns null before any file is opened.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return null;
                // FileShare.Read lets other readers open the same file while the clip holds it.
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                long dataStart = -1L, dataEnd = 0L;
                int format = 0, channels = 0, rate = 0, blockAlign = 0, bits = 0;
                // leaveOpen is true, so disposing the reader does not close the stream the clip
                // goes on reading.
                using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, true))
                {
                    // Anything shorter than 44 bytes, the size of the smallest standard header, is
                    // rejected at once.
                    if (stream.Length < 44L || new string(reader.ReadChars(4)) != "RIFF")
                        return CzWavFail(stream);
                    // The RIFF size field is skipped; the real stream length bounds the chunk walk
                    // instead.
                    reader.ReadInt32();
                    if (new string(reader.ReadChars(4)) != "WAVE")
                        return CzWavFail(stream);
                    // Chunks follow the 12-byte RIFF header; odd chunk sizes are padded to even.
                    while (stream.Position + 8L <= stream.Length)
                    {
                        string chunk = new string(reader.ReadChars(4));
                        // Read as unsigned into a long, so sizes above the int range stay
                        // positive.
                        long size = reader.ReadUInt32();
                        long body = stream.Position;
                        // Only the first 16 bytes of fmt are read. Any extension bytes are passed
                        // over by the jump to the next chunk.
                        if (chunk == "fmt " && size >= 16L)
                        {
                            format = reader.ReadUInt16();
                            channels = reader.ReadUInt16();
                            rate = reader.ReadInt32();
                            // Byte rate, which is not needed because the block size is read
                            // directly.
                            reader.ReadInt32();
                            blockAlign = reader.ReadUInt16();
                            bits = reader.ReadUInt16();
                        }
                        else if (chunk == "data")
                        {
                            // The data body begins right after the chunk's 8-byte header.
                            dataStart = body;
                            // A truncated file plays what it has.
                            dataEnd = Math.Min(body + size, stream.Length);
                            // The walk stops at data, so a fmt chunk placed after it is never
                            // read. format then stays 0 and the file is rejected.
                            break;
                        }
                        // Jumps to the next chunk, adding one pad byte for odd sizes: a 17-byte
                        // chunk skips 18.
                        stream.Position = body + size + (size & 1L);
                    }
                }
                // Accepts only PCM format 1 with 16 bits, at least one channel, a positive rate
                // and a block size of two bytes per channel; stereo, for example, must have a
                // block size of 4.
                if (dataStart < 0L || format != 1 || bits != 16 || channels < 1 || rate < 1 || blockAlign != channels * 2)
                    return CzWavFail(stream);
                // Whole frames in the data chunk, with any partial frame dropped. For example,
                // 176400 bytes at block size 4 give 44100 frames, one second at 44100 Hz.
                long frames = (dataEnd - dataStart) / blockAlign;
                // Empty data is rejected, as is more frames than AudioClip.Create can take in its
                // int length.
                if (frames < 1L || frames > int.MaxValue)
                    return CzWavFail(stream);
                // Rewinds to the first sample, because the chunk walk left the position at an
                // arbitrary point.
                stream.Position = dataStart;
                // Slot [2] starts null and is allocated on the first read. The block size is boxed
                // as a long because CzWavSeek unboxes it with a (long) cast, which needs a boxed
                // long.
                object[] st = new object[] { stream, dataStart, null, dataEnd, (long)blockAlign };
                // Created as a streamed clip, so Unity pulls samples through the reader as it
                // plays. The lambdas capture st and, with it, the open stream, which nothing here
                // closes on success.
                return AudioClip.Create(id, (int)frames, channels, rate, true, d => CzWavRead(st, d), p => CzWavSeek(st, p));
            }
            catch (Exception)
            {
                // Any failure after opening, including one from AudioClip.Create, closes the file
                // and returns null.
                return CzWavFail(stream);
            }
        }

        /// <summary>
        /// Shared exit for every rejection: it disposes the stream if one was opened and returns
        /// null, so each caller needs only one line.
        /// </summary>
        static object CzWavFail(Stream stream)
        {
            if (stream != null)
                stream.Dispose();
            return null;
        }

        /// <summary>
        /// Runs only on the host, and only when both game singletons exist. Elsewhere it returns
        /// without saving or logging.
        /// </summary>
        public static void CzCheckpointNow()
        {
            if (!CozyRoom.CozyComputerManager.IsHost || GameNetworkManager.Instance == null || StartOfRound.Instance == null)
                return;
            try
            {
                // Looks the method up by name, public or not. If it is overloaded, GetMethod
                // throws AmbiguousMatchException, which the catch below logs.
                MethodInfo saveValues = typeof(GameNetworkManager).GetMethod("SaveGameValues",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // A missing method, or one that takes parameters, stops here with a warning,
                // before the slot refresh or the delivery flush.
                if (saveValues == null || saveValues.GetParameters().Length != 0)
                {
                    CozyRoom.CozyRoomPlugin.Log?.LogWarning("[SaveFix2498] Vanilla credit checkpoint method unavailable; normal company autosave required.");
                    return;
                }
                // Order matters. The vanilla values are saved first. Zeroing nextSlotRefresh then
                // forces EnsureSlot to refresh the slot right away instead of waiting for its
                // timer. Pending mall deliveries are flushed last, after the slot is current; the
                // save stays open for both so a new save's first ID and ledger reach disk.
                saveValues.Invoke(GameNetworkManager.Instance, null);
                CozyRoom.CozyComputerManager.nextSlotRefresh = 0f;
                czVanillaSaveOpen = true;
                try
                {
                    CozyRoom.CozyComputerManager.EnsureSlot();
                    CozyNativeFurnitureBridge.NativeMallDelivery.Flush();
                }
                finally { czVanillaSaveOpen = false; }
                // Logged only after the vanilla save, the slot refresh and the flush have all
                // returned without throwing.
                CozyRoom.CozyRoomPlugin.Log?.LogInfo((object)("[SaveFix2498] Furniture purchase checkpoint requested for " + CozyRoom.CozyComputerManager.activeSlot));
            }
            catch (Exception e)
            {
                // Catches failures from any step, including a TargetInvocationException wrapping
                // an error thrown inside the invoked save. By this point the finally block has
                // already reset czVanillaSaveOpen.
                CozyRoom.CozyRoomPlugin.Log?.LogWarning((object)("[SaveFix2498] Purchase checkpoint failed; manual vanilla save still needed: " + e?.ToString()));
            }
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets, not just
        /// scene objects. The search runs only when the cache is null, so later calls return the
        /// same array even after objects are created or destroyed.
        /// </summary>
        public static CozyNativeFurnitureBridge.NativeSpecialInstance[] CzFindSpecials()
        {
            if (czNsiCache == null)
            {
                czNsiCache = Resources.FindObjectsOfTypeAll<CozyNativeFurnitureBridge.NativeSpecialInstance>();
                // Uses unscaled time, so time-scale changes do not move the recorded deadline.
                czNsiUntil = Time.unscaledTime + 9f;
            }
            return czNsiCache;
        }

        /// <summary>
        /// Removes the local visor's layer from a raycast mask, so casts from the player's view
        /// skip the visor. For example, a visor on layer 3 and mask 15 give 15 &amp; ~8 = 7.
        /// </summary>
        public static int CzMaskWithoutVisor(int mask, PlayerControllerB player)
        {
            if (player != null && player.localVisor != null)
            {
                int visorLayer = player.localVisor.gameObject.layer;
                // When the player model shares the visor's layer, the mask is kept whole, because
                // clearing that bit would also drop the model. A null model always clears the bit.
                if (player.thisPlayerModel == null || visorLayer != player.thisPlayerModel.gameObject.layer)
                    return mask & ~(1 << visorLayer);
            }
            // A null player or visor returns the mask unchanged.
            return mask;
        }

        /// <summary>
        /// Maps a furniture ID to its asset name stem by exact, case-sensitive match. Stems do not
        /// follow one pattern (lc_fireplace_cream gives LCFireplaceCreamStove), so each new ID
        /// needs its own case.
        /// </summary>
        public static string CzExtraFurnitureStem(string id)
        {
            switch (id)
            {
                case "cozy_computer_monitor": return "ComputerMonitor";
                case "cozy_keyboard": return "Keyboard";
                case "cozy_table_fan": return "TableFan";
                case "cozy_table_lamp": return "TableLamp";
                case "cozy_shop_kitchen_table": return "KitchenTable";
                case "cozy_shop_round_table": return "RoundTable";
                case "cozy_shop_table_tablecloth": return "DiningTable";
                case "cozy_shop_coffee_table_marina": return "CoffeeTableMarina";
                case "lc_bed_blue_single": return "LCBedBlueSingle";
                case "lc_bed_pink_queen": return "LCBedPinkQueen";
                case "lc_bed_white_queen": return "LCBedWhiteQueen";
                case "lc_fridge_cream": return "LCFridgeCream";
                case "lc_fridge_mint": return "LCFridgeMint";
                case "lc_fridge_pink": return "LCFridgePink";
                case "lc_sofa2_powderblue": return "LCSofa2PowderBlue";
                case "lc_sofa2_blush": return "LCSofa2Blush";
                case "lc_chair_lilac": return "LCChairLilac";
                case "lc_chair_boucle": return "LCChairBoucle";
                case "lc_sofa2_sage": return "LCSofa2Sage";
                case "lc_sofa2_butter": return "LCSofa2Butter";
                case "lc_sofa2_oat": return "LCSofa2Oat";
                case "lc_chair_cognac": return "LCChairCognac";
                case "lc_bath_tub_skyblue": return "LCBathTubSkyBlue";
                case "lc_bath_tub_blush": return "LCBathTubBlush";
                case "lc_bath_tub_butter": return "LCBathTubButter";
                case "lc_bath_tub_sage": return "LCBathTubSage";
                case "lc_bath_vanity_skyblue": return "LCBathVanitySkyBlue";
                case "lc_bath_vanity_blush": return "LCBathVanityBlush";
                case "lc_bath_vanity_butter": return "LCBathVanityButter";
                case "lc_bath_vanity_sage": return "LCBathVanitySage";
                case "lc_bath_mirror_skyblue": return "LCBathMirrorSkyBlue";
                case "lc_bath_mirror_blush": return "LCBathMirrorBlush";
                case "lc_bath_mirror_butter": return "LCBathMirrorButter";
                case "lc_bath_mirror_sage": return "LCBathMirrorSage";
                case "lc_tv_retro_mint": return "LCRetroTVMint";
                case "lc_fireplace_cream": return "LCFireplaceCreamStove";
                case "lc_bath_washer_white": return "LCWashingMachine";
                case "lc_wardrobe_sage": return "LCWardrobeSageDrawer";
                case "lc_wardrobe_white": return "LCWardrobeWhiteShaker";
                case "lc_wardrobe_oak": return "LCWardrobeOakCane";
                case "lc_wardrobe_blush": return "LCWardrobeBlushFluted";
                case "lc_dresser_vanity": return "LCVanityDresser";
                case "lc_nightstand_sage": return "LCNightstandSageFluted";
                case "lc_nightstand_butter": return "LCNightstandButterCane";
                case "lc_nightstand_oak": return "LCNightstandOakShelf";
                case "lc_floormirror_pink": return "LCFloorMirrorWavyPink";
                case "lc_floormirror_white": return "LCFloorMirrorOvalWhite";
                case "lc_floormirror_oak": return "LCFloorMirrorOakCheval";
                case "lc_floormirror_brass": return "LCFloorMirrorArchBrass";
                case "lc_coatrack_oak": return "LCCoatRackOak";
                case "lc_juteoval_s_rug": return "LCRugJuteOvalS";
                case "lc_juteoval_m_rug": return "LCRugJuteOvalM";
                case "lc_juteoval_l_rug": return "LCRugJuteOvalL";
                case "lc_scallopmint_s_rug": return "LCRugScallopMintS";
                case "lc_scallopmint_m_rug": return "LCRugScallopMintM";
                case "lc_scallopmint_l_rug": return "LCRugScallopMintL";
                case "lc_shaground_s_rug": return "LCRugShagRoundS";
                case "lc_shaground_m_rug": return "LCRugShagRoundM";
                case "lc_shaground_l_rug": return "LCRugShagRoundL";
                case "lc_vintagemedallion_s_rug": return "LCRugVintageMedallionS";
                case "lc_vintagemedallion_m_rug": return "LCRugVintageMedallionM";
                case "lc_vintagemedallion_l_rug": return "LCRugVintageMedallionL";
                case "lc_wavecheck_s_rug": return "LCRugWaveCheckS";
                case "lc_wavecheck_m_rug": return "LCRugWaveCheckM";
                case "lc_wavecheck_l_rug": return "LCRugWaveCheckL";
                case "lc_benidiamond_s_rug": return "LCRugBeniDiamondS";
                case "lc_benidiamond_m_rug": return "LCRugBeniDiamondM";
                case "lc_benidiamond_l_rug": return "LCRugBeniDiamondL";
                case "lc_bath_toilet_blush": return "LCBathToiletBlush";
                case "lc_bath_toilet_butter": return "LCBathToiletButter";
                case "lc_bath_toilet_sage": return "LCBathToiletSage";
                case "lc_bath_toilet_skyblue": return "LCBathToiletSkyBlue";
                case "lc_fireplace_mantel": return "LCFireplaceWhiteMantel";
                case "lc_piano_black": return "LCGrandPianoBlack";
                case "lc_piano_white": return "LCGrandPianoWhite";
                case "lc_microwave_cream": return "LCMicrowaveCream";
                case "lc_plant_fiddle": return "LCPlantFiddleLeafFig";
                case "lc_plant_monstera": return "LCPlantMonstera";
                case "lc_plant_snake": return "LCPlantSnakePlant";
                case "lc_shelf_roundedoak": return "LCShelfRoundedOak";
                case "lc_shelf_cube3x3": return "LCShelfCube3x3_White";
                case "lc_shelf_goldglass": return "LCShelfGoldGlassEtagere";
                case "lc_shelf_sagescallop": return "LCShelfSageScallop";
                case "lc_wallshelf_archcloud": return "LCWallShelfArchCloud";
                case "lc_wallshelf_floatingoak": return "LCWallShelfFloatingOak";
                case "lc_wallshelf_honeycomb": return "LCWallShelfHoneycomb";
                case "lc_wallshelf_marblebrass": return "LCWallShelfMarbleBrass";
                case "lc_sconce_doublecandle": return "LCSconceDoubleCandle";
                case "lc_sconce_flutedblush": return "LCSconceFlutedBlush";
                case "lc_sconce_opalglobe": return "LCSconceOpalGlobe";
                case "lc_sconce_pleatedshade": return "LCSconcePleatedShade";
                case "lc_plant_olive": return "LCPlantOliveTree";
                case "lc_umbrella_fluted": return "LCUmbrellaStandFluted";
                case "lc_bath_laddershelf": return "LCBathLadderShelf";
                case "lc_bath_stool_teak": return "LCBathStoolTeak";
                case "lc_shelf_archoak": return "LCBookshelfArchOak";
                case "lc_desk_blushscallop": return "LCDeskBlushScallop";
                case "lc_desk_oakpedestal": return "LCDeskOakPedestal";
                case "lc_desk_sagehutch": return "LCDeskSageHutch";
                case "lc_desk_whitewriter": return "LCDeskWhiteWriter";
                case "lc_doghouse_cottage": return "LCDogHouseCottage";
                case "lc_plantstand_tiered": return "LCPlantStandTiered";
                case "lc_stool_vanity_blush": return "LCVanityStoolBlush";
                case "lc_cart_rolling_mint": return "LCRollingCartMint";
                case "lc_dchair_oakpapercord": return "LCDChairOakPaperCord";
                case "lc_dchair_sageupholstered": return "LCDChairSageUpholstered";
                case "lc_dchair_oakwindsor": return "LCDChairOakWindsor";
                case "lc_dchair_walnutcrossback": return "LCDChairWalnutCrossback";
                case "lc_dtable_ashround": return "LCDTableAshRound";
                case "lc_dtable_oakfarmhouse": return "LCDTableOakFarmhouse";
                case "lc_dtable_walnutoval": return "LCDTableWalnutOval";
                case "lc_dtable_whiteoaktrestle": return "LCDTableWhiteOakTrestle";
                case "lc_dtable_whitewashscandi": return "LCDTableWhitewashScandi";
                case "lc_monitor_blusharch": return "LCMonitorBlushArch";
                case "lc_monitor_whiteoak": return "LCMonitorWhiteOak";
                // Unknown IDs return null. So does a null ID, because a C# switch on a null string
                // goes to default.
                default: return null;
            }
        }
    }
}
