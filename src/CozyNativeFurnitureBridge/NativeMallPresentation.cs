/*
 * Rewrites shop item descriptions and changes how the computer shop draws room thumbnails and
 * room-name captions. Install reads the catalog's static AllItems collection by reflection and
 * overwrites the description field of each entry whose id is a key in Descriptions. It then
 * patches CozyComputerUI.OnGUI with a transpiler that sends its GUI.DrawTexture and GUI.Label
 * calls to RoomPreview and RoomCaption. Those two methods change the rect only for room thumbnails
 * and room captions; every other call is drawn exactly as the original call would draw it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CozyNativeFurnitureBridge
{
    internal static class NativeMallPresentation
    {
        private static ManualLogSource log;
        /// <summary>
        /// These are exact, ordinal-matched caption strings that RoomCaption treats as room names.
        /// One entry contains a newline, and RoomCaption raises that caption by a smaller amount.
        /// </summary>
        private static readonly HashSet<string> RoomNames = new HashSet<string>(StringComparer.Ordinal)
        {"거실", "화장실", "서재", "안방 1", "작은방 1", "작은방\n드레스룸", "2층 거실", "주방", "현관"};

        // Only cat.description strings. Names/prices are never changed.
        private static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"cozy_pink_desk","핑크빛 책상과 소품을 한 번에 배치할 수 있는 아기자기한 세트."},
            {"cozy_wood_desk","따뜻한 원목 질감의 넓은 책상. 서재나 작업 공간에 어울려요."},
            {"cozy_white_desk","밝고 깔끔한 화이트 책상. 작은 방도 환하게 꾸며줘요."},
            {"cozy_office_desk","모니터와 작업 도구를 놓기 좋은 실용적인 사무용 책상."},
            {"cozy_pink_bed","부드러운 파스텔 핑크 침대. 아늑한 침실의 중심 가구."},
            {"cozy_basic_bed","어디에나 잘 어울리는 기본형 침대. 작은 침실에 추천."},
            {"cozy_whitewood_bed","하얀색과 원목이 조화로운 따뜻한 분위기의 침대."},
            {"cozy_2f_bed","공간을 입체적으로 꾸밀 수 있는 아늑한 2층 침대."},
            {"cozy_white_bed","화사하고 산뜻한 화이트 침대. 심플한 방에 잘 어울려요."},
            {"cozy_pink_sofa","포근한 핑크 소파. 가까이 가서 E키로 앉을 수 있어요."},
            {"cozy_white_sofa","깔끔하고 폭신한 화이트 소파. E키로 편하게 앉아보세요."},
            {"cozy_sky_blue_sofa","하늘색 포인트의 부드러운 소파. E키로 앉을 수 있어요."},
            {"cozy_white_rug","밝은 화이트 러그 S. 작은 공간을 포근하게 꾸며줘요."},
            {"cozy_white_rug_m","화이트 러그 M. 침대 옆이나 작은 거실에 적당해요."},
            {"cozy_white_rug_l","화이트 러그 L. 넓은 거실을 한층 아늑하게 연출해요."},
            {"cozy_blue_check_rug","산뜻한 파란 체크무늬 러그 S. 작은 공간용."},
            {"cozy_blue_check_rug_m","산뜻한 파란 체크무늬 러그 M. 책상 앞에 좋아요."},
            {"cozy_blue_check_rug_l","산뜻한 파란 체크무늬 러그 L. 거실 포인트 소품."},
            {"cozy_wrinkled_rug","자연스러운 주름이 매력적인 부드러운 러그 S."},
            {"cozy_wrinkled_rug_m","부드러운 질감의 주름 러그 M. 침실에 어울려요."},
            {"cozy_wrinkled_rug_l","넉넉한 크기의 주름 러그 L. 넓은 거실 바닥에 추천."},
        };

        /// <summary>
        /// Each missing link in the reflection chain (type, field or collection) yields null and
        /// skips that step instead of throwing. Any exception ends in the single catch, which logs
        /// it and leaves OnGUI unpatched. A catalog item keeps its description when its id is
        /// missing, is not a string, or is not a key in Descriptions.
        /// </summary>
        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            try
            {
                Type catalog = AccessTools.TypeByName("CozyRoom.CozyCatalog");
                FieldInfo all = catalog == null ? null : AccessTools.Field(catalog, "AllItems");
                IEnumerable items = all == null ? null : all.GetValue(null) as IEnumerable;
                int updated = 0;
                if (items != null)
                {
                    foreach (object cat in items)
                    {
                        if (cat == null) continue;
                        // The fields are resolved from each item's runtime type, so AllItems
                        // entries of different classes each use their own id and description
                        // fields.
                        FieldInfo id = AccessTools.Field(cat.GetType(), "id");
                        FieldInfo desc = AccessTools.Field(cat.GetType(), "description");
                        string key = id == null ? null : id.GetValue(cat) as string;
                        string text;
                        if (key != null && desc != null && Descriptions.TryGetValue(key, out text))
                        {
                            desc.SetValue(cat, text);
                            updated++;
                        }
                    }
                }

                Type ui = AccessTools.TypeByName("CozyRoom.CozyComputerUI");
                MethodInfo onGui = ui == null ? null : AccessTools.Method(ui, "OnGUI");
                // Descriptions are already rewritten by this point, so a missing OnGUI skips only
                // the layout patch.
                if (onGui == null)
                {
                    log.LogWarning("[MallPolish0322] CozyComputerUI.OnGUI not found; leave original layout intact.");
                    return;
                }
                new Harmony("com.velnetro.cozyroom.nativebridge.mallpresentation.0322").Patch(
                    onGui, transpiler: new HarmonyMethod(typeof(NativeMallPresentation), nameof(LayoutTranspiler)));
            }
            catch (Exception ex)
            {
                if (log != null) log.LogError("[MallPolish0322] Shop presentation patch skipped: " + ex);
            }
        }

        /// <summary>
        /// Operands are swapped by exact MethodInfo match, so only the DrawTexture(Rect, Texture,
        /// ScaleMode, bool) and Label(Rect, string, GUIStyle) overloads are redirected. Other
        /// overloads and all other instructions pass through unchanged. The replacements are static
        /// methods with identical parameter lists, so the arguments already on the stack still fit
        /// each call.
        /// </summary>
        private static IEnumerable<CodeInstruction> LayoutTranspiler(IEnumerable<CodeInstruction> codes)
        {
            MethodInfo draw = AccessTools.Method(typeof(GUI), "DrawTexture", new Type[] {
                typeof(Rect), typeof(Texture), typeof(ScaleMode), typeof(bool)});
            MethodInfo label = AccessTools.Method(typeof(GUI), "Label", new Type[] {
                typeof(Rect), typeof(string), typeof(GUIStyle)});
            MethodInfo newDraw = AccessTools.Method(typeof(NativeMallPresentation), nameof(RoomPreview));
            MethodInfo newLabel = AccessTools.Method(typeof(NativeMallPresentation), nameof(RoomCaption));
            int draws = 0, captions = 0;
            foreach (CodeInstruction ci in codes)
            {
                if (draw != null && ci.operand as MethodInfo == draw) { ci.operand = newDraw; draws++; }
                else if (label != null && ci.operand as MethodInfo == label) { ci.operand = newLabel; captions++; }
                yield return ci;
            }
        }

        /// <summary>
        /// Only textures whose name starts with CozyMall_Room_ are inset. For example, a 200x120
        /// rect at (10,20) becomes 194x112 at (13,22). The image is then fitted with ScaleToFit,
        /// which keeps its aspect ratio, instead of the caller's scale mode. Mathf.Max keeps both
        /// sizes at 1 or more for tiny rects.
        /// </summary>
        private static void RoomPreview(Rect rect, Texture texture, ScaleMode mode, bool alphaBlend)
        {
            if (texture == null || !texture.name.StartsWith("CozyMall_Room_", StringComparison.Ordinal))
            {
                GUI.DrawTexture(rect, texture, mode, alphaBlend);
                return;
            }
            rect = new Rect(rect.x + 3f, rect.y + 2f, Mathf.Max(1f, rect.width - 6f),
                            Mathf.Max(1f, rect.height - 8f));
            // Inside the group, coordinates start at its corner, so a rect at (0,0) fills the
            // inset area. The finally block keeps BeginGroup and EndGroup paired even if drawing
            // throws.
            GUI.BeginGroup(rect);
            try
            {
                GUI.DrawTexture(new Rect(0f, 0f, rect.width, rect.height), texture,
                                ScaleMode.ScaleToFit, alphaBlend);
            }
            finally { GUI.EndGroup(); }
        }

        /// <summary>
        /// A label is moved only when it is a known room name, its rect is 32 high within 0.51, and
        /// its style is 14-point. A one-line name is raised by 5 and a two-line name by 3, and the
        /// height becomes 30. All other labels keep their rect.
        /// </summary>
        private static void RoomCaption(Rect rect, string content, GUIStyle style)
        {
            if (content != null && RoomNames.Contains(content) &&
                Mathf.Abs(rect.height - 32f) < .51f && style != null && style.fontSize == 14)
            {
                rect.y -= content.Contains("\n") ? 3f : 5f;
                rect.height = 30f;
            }
            GUI.Label(rect, content, style);
        }
    }
}
