/*
 * Draws three pages of an in-game shop inside Unity's immediate-mode GUI: a furniture catalog, a
 * music page and a flooring or wallpaper page. Each page method redraws its whole layout and
 * handles clicks every time it is called, placing elements at fixed offsets from the origin (x, y)
 * it is given. Each returns true only when the top-right control from CzMall_topRight reports a
 * click, and false otherwise. Selections persist between passes in static fields of CzState, such
 * as czMall_selId, czMall_selSize, czMall_msel, czMall_wsel, czMall_wkey and the disc spin clock.
 * Scroll position, status text, the furniture group and the chosen room live on the CozyComputerUI
 * passed in. Purchases, plays and applies all go through CzMall_buy, and CzMall_canBuy decides
 * whether those buttons are enabled.
 */
using System.Collections.Generic;
using CozyRoom;
using UnityEngine;

internal sealed partial class CozyRoomRuntime
{
    internal partial struct CzState
    {
        /// <summary>
        /// Draws the furniture catalog: a title with the item count, a row of eight group tabs, a
        /// scrollable list of the current group's items, and a preview panel with a size choice and
        /// a buy button for the selected item. The top-right control is checked after the list is
        /// drawn and before the preview. An empty group, or a selection that cannot be resolved,
        /// ends the pass early with false, so only the list and, for an empty group, its message
        /// are shown.
        /// </summary>
        public static bool CzMall_furniture(
            CozyComputerUI ui,
            float x,
            float y
        )
        {
            // czMall_grpInit is a one-time flag. The first pass through this page forces the group
            // to 1, overriding whatever ui.furnitureGroup held. On later passes the user's tab
            // choice is kept.
            if (
                !czMall_grpInit
            )
            {
                czMall_grpInit =
                    true;
                ui.furnitureGroup =
                    1;
            }

            // The group's items come from CzMall_furnList. Their count drives the header number,
            // the scroll content height, the empty-group message and the early return before the
            // preview.
            List<ShopItem> view =
                CzMall_furnList(
                    ui
                );
            int count =
                view.Count;
            // colX is the left edge of the list column. All list-side positions below are offsets
            // from it, and the preview panel starts at colX + 451.
            float colX =
                x + 93f;
            CzMall_lab(
                colX
                    + 24f,
                y
                    + 20f,
                300f,
                34f,
                CzMall_groupKo(
                    ui.furnitureGroup
                ),
                czMall_S_title
            );
            // Item count placed to the right of the title. For example, 12 items print "12"
            // followed by the suffix returned by CzT.
            CzMall_lab(
                colX
                    + 196f,
                y
                    + 26f,
                200f,
                24f,
                count.ToString()
                    + CzT(
                        "개 상품",
                        " items",
                        51
                    ),
                czMall_S_metaR
            );
            // tabX advances across the tab row; each tab takes its measured text width plus a
            // 16-unit gap.
            float tabX =
                colX
                + 24f;
            int g;
            for (
                g =
                    0;
                g
                    < 8;
                g++
            )
            {
                // Maps tab position to group index so that the first two are swapped. g = 0 shows
                // group 1, g = 1 shows group 0, and g = 2…7 show groups 2…7. This puts group 1,
                // the default forced above, first in the row.
                int groupIndex =
                    (
                        (
                            g
                                != 0
                                ? (
                                    g
                                        != 1
                                        ? g
                                        : 0
                                )
                                : 1
                        )
                    );
                string groupLabel =
                    CzMall_groupKo(
                        groupIndex
                    );
                bool groupSelected =
                    ui.furnitureGroup
                        == groupIndex;
                // The width is always measured with the selected-tab style, so a tab keeps the
                // same size and the row does not shift when the selection changes.
                float groupWidth =
                    CzMall_textw(
                        czMall_S_tabSel,
                        groupLabel
                    );
                // The clickable area is an empty, style-less button, and the visible text is the
                // label drawn after it. Clicking the tab that is already selected does nothing.
                if (
                    CzMall_btn(
                        tabX,
                        y
                            + 64f,
                        groupWidth,
                        26f,
                        "",
                        czMall_B_none
                    )
                )
                {
                    if (
                        !groupSelected
                    )
                    {
                        // Switching groups plays the click sound and resets the list scroll to the
                        // top, so the new list does not open part-way down. It also clears any
                        // status message left by a previous action.
                        CzMall_sfx(
                            ui,
                            0
                        );
                        ui.furnitureGroup =
                            groupIndex;
                        ui.scroll =
                            Vector2.zero;
                        ui.status =
                            "";
                    }
                }

                CzMall_lab(
                    tabX,
                    y
                        + 64f,
                    groupWidth
                        + 4f,
                    26f,
                    groupLabel,
                    !groupSelected
                        ? czMall_S_tab
                        : czMall_S_tabSel
                );
                // Only the selected tab gets the 2-unit underline at y + 95, which overlaps the
                // divider drawn afterwards at y + 96.
                if (
                    groupSelected
                )
                {
                    CzMall_fill(
                        tabX,
                        y
                            + 95f,
                        groupWidth,
                        2f,
                        czMall_T_ink
                    );
                }

                tabX +=
                    groupWidth
                    + 16f;
            }

            // Horizontal divider under the tab row, 372 wide from the column's inner edge. The
            // next fill is the vertical divider between the list and the preview.
            CzMall_fill(
                colX
                    + 24f,
                y
                    + 96f,
                372f,
                1f,
                czMall_T_line
            );
            CzMall_fill(
                colX
                    + 420f,
                y
                    + 1f,
                1f,
                798f,
                czMall_T_line
            );
            // Checks whether the remembered selection czMall_selId is among this group's items.
            bool found =
                false;
            g = 0;
            int limit =
                count;
            while (
                g
                    < limit
            )
            {
                if (
                    view[
                            g
                        ]
                        .id
                    == czMall_selId
                )
                {
                    found = true;
                }

                g++;
            }

            // When the remembered item is not in this group, for example right after switching
            // tabs, the first item becomes selected. If the group is empty the selection becomes
            // "". Either way, the chosen size goes back to index 0.
            if (
                !found
            )
            {
                czMall_selId =
                    count
                    <= 0
                        ? ""
                        : view[
                                0
                            ]
                            .id;
                czMall_selSize =
                    0;
            }

            // Visible list height is 800 − 106 − 12 = 682: the 800-unit page minus the header and
            // tab area and a bottom margin.
            float listHeight =
                800f
                    - 106f
                    - 12f;
            // The content rect is never shorter than the viewport, so short lists do not scroll.
            // For example, 5 items need 5 × 88 + 4 = 444 and get 682, while 10 items need 884 and
            // scroll. Both scrollbar styles are GUIStyle.none, so no bars are drawn.
            ui.scroll = GUI.BeginScrollView(
                new Rect(
                    colX
                        + 12f,
                    y
                        + 106f,
                    398f,
                    listHeight
                ),
                ui.scroll,
                new Rect(
                    0f,
                    0f,
                    380f,
                    Mathf.Max(
                        listHeight,
                        (
                            (
                                float
                            )
                                count
                        )
                            * 88f
                        + 4f
                    )
                ),
                false,
                false,
                GUIStyle.none,
                GUIStyle.none
            );
            g = 0;
            int rowCount = count;
            while (
                g
                    < rowCount
            )
            {
                ShopItem item =
                    view[
                        g
                    ];
                // Rows are 88 apart in scroll-view coordinates and drawn 84 tall, leaving a 4-unit
                // gap; for example, item 3 starts at 264.
                float rowY =
                    (
                        (
                            float
                        )
                            g
                    )
                    * 88f;
                bool selected =
                    item.id
                    == czMall_selId;
                // The selected row is drawn as a plain box rather than a button, so only the other
                // rows react to clicks. Clicking one selects it, resets the size index to 0 and
                // clears the status line.
                if (
                    selected
                )
                {
                    CzMall_box(
                        0f,
                        rowY,
                        396f,
                        84f,
                        czMall_K_sel10
                    );
                }
                else if (
                    CzMall_btn(
                        0f,
                        rowY,
                        396f,
                        84f,
                        "",
                        czMall_B_row
                    )
                )
                {
                    CzMall_sfx(
                        ui,
                        0
                    );
                    czMall_selId =
                        item.id;
                    czMall_selSize =
                        0;
                    ui.status =
                        "";
                }

                // A 64-square thumbnail frame with the 56-square picture inset 4 units on each
                // side.
                CzMall_box(
                    12f,
                    rowY
                        + 10f,
                    64f,
                    64f,
                    czMall_K_img8
                );
                CzMall_img(
                    16f,
                    rowY
                        + 14f,
                    56f,
                    56f,
                    CzMall_pic(
                        ui,
                        item.id
                    )
                );
                // When CzMall_szOf returns 0, the item is treated as having sizes. The row then
                // shows "S · M · L" instead of its description and the price gets a "~" suffix.
                // The preview below also adds the size selector for such items.
                bool sized =
                    CzMall_szOf(
                        item.id
                    )
                    == 0;
                string subText =
                    !sized
                        ? CzMall_koDesc(
                            item
                        )
                        : "S · M · L";
                // With no subtitle the name is centred in the row at offset 31; otherwise it moves
                // up to offset 18 to leave room. For a sized item the subtitle is never empty.
                CzMall_lab(
                    90f,
                    rowY
                        + (
                            subText
                                    == ""
                                ? 31f
                                : 18f
                        ),
                    180f,
                    22f,
                    CzMall_koName(
                        item
                    ),
                    czMall_S_name
                );
                CzMall_lab(
                    90f,
                    rowY
                        + 44f,
                    180f,
                    18f,
                    subText,
                    czMall_S_sub
                );
                // Shows the listed item's own price. For sized items the "~" points to the size
                // buttons in the preview, which carry their own prices.
                CzMall_lab(
                    280f,
                    rowY
                        + 30f,
                    104f,
                    22f,
                    item.priceCredits.ToString()
                        + (
                            !sized
                                ? " C"
                                : " C~"
                        ),
                    czMall_S_price
                );
                g++;
            }

            // Ends the scroll view begun above. Everything after this is in page coordinates
            // again, including the empty-group message at y + 130.
            GUI.EndScrollView();
            if (
                count
                == 0
            )
            {
                CzMall_lab(
                    colX
                        + 24f,
                    y
                        + 130f,
                    360f,
                    24f,
                    CzT(
                        "이 카테고리에는 상품이 없어요",
                        "Nothing in this category yet",
                        52
                    ),
                    czMall_S_meta
                );
            }

            // Preview panel geometry: it starts 30 units right of the vertical divider at colX +
            // 421 and measures 627 × 502.
            float pvX = colX + 421f + 30f;
            float pvY = y + 84f;
            float pvW = 627f;
            float pvH = 502f;

            // Checked after the list has been drawn. When it reports true, the page returns at
            // once and no preview is drawn.
            if (CzMall_topRight(ui, x + 1170f, y + 22f, true)) return true;
            // With an empty group there is nothing to preview. The same early return happens when
            // CzMall_findItem cannot resolve the selected id.
            if (count == 0) return false;
            ShopItem shown = CzMall_findItem(czMall_selId);
            if (shown == null) return false;
            // buy is what the button purchases, normally the shown item. For sized items it is the
            // item whose id CzMall_sizeId builds from the shown id and czMall_selSize. If that
            // lookup fails the shown item is used instead, so buy is not null past this point.
            bool hasSizes = CzMall_szOf(shown.id) == 0;
            ShopItem buy = shown;
            if (hasSizes)
            {
                ShopItem sizedItem = CzMall_findItem(CzMall_sizeId(shown.id, czMall_selSize));
                if (sizedItem != null) buy = sizedItem;
            }

            CzMall_box(pvX, pvY, pvW, pvH, czMall_K_img14);
            // Centres the 340-square picture in the panel. Horizontally the offset is 313 (about
            // half of 627) minus 170; vertically it is half of 502 minus 170, which gives pvY +
            // 81.
            CzMall_img(pvX + 313f - 170f, pvY + pvH * 0.5f - 170f, 340f, 340f, CzMall_pic(ui, shown.id));
            // Caption line with the group's English name and the catalog number padded to three
            // digits; for example, index 7 prints "NO. 007".
            CzMall_lab(pvX, pvY + pvH + 16f, pvW, 18f, CzMall_groupEng(ui.furnitureGroup) + "  ·  NO. " + CzMall_catIndex(shown.id).ToString("000"), czMall_S_eng);
            CzMall_lab(pvX, pvY + pvH + 36f, pvW, 36f, CzMall_koName(shown), czMall_S_big);
            CzMall_lab(pvX, pvY + pvH + 78f, pvW, 44f, CzMall_koDesc(shown), czMall_S_desc);
            float actionX = pvX;
            // Size selector: a 224-wide card holding three 74-wide segments for S, M and L, at pvX
            // + 1, + 75 and + 149. A size whose item cannot be found is skipped, leaving its slot
            // empty.
            if (hasSizes)
            {
                CzMall_box(pvX, pvY + pvH + 140f, 224f, 44f, czMall_K_card10);
                for (int z = 0; z < 3; z++)
                {
                    ShopItem sz = CzMall_findItem(CzMall_sizeId(shown.id, z));
                    if (sz == null) continue;
                    string lbl = z == 0 ? "S" : (z == 1 ? "M" : "L");
                    float sx = pvX + 1f + z * 74f;
                    // The current size is a label in the selected segment style. The other sizes
                    // are buttons that play the click sound and set czMall_selSize, which changes
                    // the buy target on the next pass.
                    if (z == czMall_selSize)
                        CzMall_lab(sx, pvY + pvH + 141f, 74f, 42f, lbl + " · " + sz.priceCredits, czMall_B_segSel);
                    else if (CzMall_btn(sx, pvY + pvH + 141f, 74f, 42f, lbl + " · " + sz.priceCredits, czMall_B_seg))
                    {
                        CzMall_sfx(ui, 0);
                        czMall_selSize = z;
                    }
                    // Thin separators on the left edge of the M and L segments only.
                    if (z > 0) CzMall_fill(sx, pvY + pvH + 141f, 1f, 42f, czMall_T_line);
                }
                // With the size card present, the buy button starts 240 units in, so its width pvX
                // + pvW − actionX is 387 instead of 627.
                actionX = pvX + 240f;
            }
            // GUI.enabled is set from CzMall_canBuy for the buy button only, and put back to its
            // earlier value right after. This keeps the disabled state from spreading to later GUI
            // in the same pass. A disabled button also switches to the dimmed style.
            bool canGo = CzMall_canBuy(ui, buy, 0);
            bool wasEnabled = GUI.enabled;
            GUI.enabled = canGo;
            if (CzMall_btn(actionX, pvY + pvH + 138f, pvX + pvW - actionX, 48f, buy.priceCredits.ToString() + CzT(" C 구매하기", " C  Buy", 53), !canGo ? czMall_B_rosedis : czMall_B_rose))
                CzMall_buy(ui, buy, 0);
            GUI.enabled = wasEnabled;
            return false;
        }

        /// <summary>
        /// Cycles five fixed label colours by k % 5, so k = 7 gives the third colour and k = 5
        /// wraps back to the first. In C# the remainder of a negative k is negative, so any
        /// negative k falls through to the fifth colour. The music list and the disc label both
        /// count the same way before calling this, so a song keeps one colour in both places.
        /// </summary>
        public static Color CzMall_labelColor(
            int k
        )
        {
            int p =
                k
                % 5;
            if (
                p
                == 0
            )
            {
                return new Color(
                    0.906f,
                    0.663f,
                    0.722f,
                    1f
                );
            }

            if (
                p
                == 1
            )
            {
                return new Color(
                    0.663f,
                    0.765f,
                    0.655f,
                    1f
                );
            }

            if (
                p
                == 2
            )
            {
                return new Color(
                    0.949f,
                    0.827f,
                    0.541f,
                    1f
                );
            }

            if (
                p
                == 3
            )
            {
                return new Color(
                    0.725f,
                    0.769f,
                    0.91f,
                    1f
                );
            }

            return new Color(
                0.827f,
                0.745f,
                0.894f,
                1f
            );
        }

        /// <summary>
        /// Sets GUI.color without saving it. Callers that need the old colour must keep and restore
        /// it themselves, as the preview in CzMall_styles does with savedColor.
        /// </summary>
        public static void CzMall_tint(
            Color c
        )
        {
            GUI.color =
                c;
        }

        /// <summary>
        /// Draws a 56-square record thumbnail: a framed box, then the disc texture, then a
        /// 16-square coloured label centred at (x + 28, y + 28). Last comes a 3.2-square dark hole
        /// at the same centre (26.4 + 1.6 = 28). GUI.color is saved first and restored at the end,
        /// so the tint does not affect later drawing.
        /// </summary>
        public static void CzMall_smallDisc(
            float x,
            float y,
            Color c
        )
        {
            CzMall_box(
                x,
                y,
                56f,
                56f,
                czMall_K_img8
            );
            CzMall_fill(
                x,
                y,
                56f,
                56f,
                czMall_T_dsmall
            );
            Color savedColor =
                GUI.color;
            GUI.color =
                c;
            CzMall_fill(
                x
                    + 20f,
                y
                    + 20f,
                16f,
                16f,
                czMall_T_circle
            );
            GUI.color =
                new Color(
                    0.122f,
                    0.114f,
                    0.122f,
                    1f
                );
            CzMall_fill(
                x
                    + 26.4f,
                y
                    + 26.4f,
                3.2f,
                3.2f,
                czMall_T_circle
            );
            GUI.color =
                savedColor;
        }

        /// <summary>
        /// Draws the music page. The left side is a scrollable list of category 1 items, each
        /// showing buy, play, owned or price state. The right side is a panel with a spinning
        /// record, a play-state badge, transport buttons and a volume slider. The top-right control
        /// is checked after the list and before the panel. Without a player or audio source, the
        /// list still works but the transport buttons are disabled.
        /// </summary>
        public static bool CzMall_music(
            CozyComputerUI ui,
            float x,
            float y
        )
        {
            List<ShopItem> songs =
                CzMall_catList(
                    ui,
                    1
                );
            int count =
                songs.Count;
            float colX =
                x + 93f;
            // CozyMusicPlayer.Instance can be null. hasTurntable is true only when both the player
            // and its audio source exist, and the rest of the page reads it to decide what to show
            // and enable.
            CozyMusicPlayer player =
                CozyMusicPlayer.Instance;
            bool hasTurntable =
                player
                    != null
                && player.audioSource
                    != null;
            // playing requires the power flag as well as an audio source that is actually playing.
            // It drives the spin, the badge, the play/pause icon and the "Now playing" subtitle.
            bool playing =
                hasTurntable
                && player.isPowerOn
                && player.audioSource.isPlaying;
            // playId stays "" unless a clip is loaded. With nothing loaded, no row is marked as
            // current and no track name appears on the disc.
            string playId =
                "";
            if (
                hasTurntable
                && player.audioSource.clip
                    != null
            )
            {
                playId =
                    player.CurrentTrackId;
            }

            CzMall_lab(
                colX
                    + 24f,
                y
                    + 20f,
                300f,
                34f,
                CzT(
                    "음악",
                    "Music",
                    47
                ),
                czMall_S_title
            );
            CzMall_lab(
                colX
                    + 116f,
                y
                    + 26f,
                280f,
                24f,
                CzT(
                    "곡을 구매하면 방에서 틀 수 있어요",
                    "Buy songs to play them in your room",
                    54
                ),
                czMall_S_metaR
            );
            CzMall_fill(
                colX,
                y
                    + 66f,
                420f,
                1f,
                czMall_T_line
            );
            CzMall_fill(
                colX
                    + 420f,
                y
                    + 1f,
                1f,
                798f,
                czMall_T_line
            );
            // Visible list height is 800 − 78 − 12 = 710. This page has no tab row, so its list
            // starts higher than the furniture list.
            float listHeight =
                800f
                    - 78f
                    - 12f;
            ui.scroll = GUI.BeginScrollView(
                new Rect(
                    colX
                        + 12f,
                    y
                        + 78f,
                    398f,
                    listHeight
                ),
                ui.scroll,
                new Rect(
                    0f,
                    0f,
                    380f,
                    Mathf.Max(
                        listHeight,
                        (
                            (
                                float
                            )
                                count
                        )
                            * 82f
                        + 4f
                    )
                ),
                false,
                false,
                GUIStyle.none,
                GUIStyle.none
            );
            // labelIndex counts only non-turntable songs, so the n-th song gets
            // CzMall_labelColor(n) wherever the turntable sits in the list. The disc label further
            // down repeats this count to pick the same colour.
            int labelIndex =
                0;
            int i;
            for (
                i =
                    0;
                i
                    < count;
                i++
            )
            {
                ShopItem song =
                    songs[
                        i
                    ];
                float rowY =
                    (
                        (
                            float
                        )
                            i
                    )
                    * 82f;
                // The turntable is sold in the same list under the fixed id "cozy_turntable" and
                // is handled specially. It gets a gold colour and its own title and subtitle. It
                // counts as owned once a turntable is present, and it is never offered a Play
                // button.
                bool isTurntable =
                    song.id
                    == "cozy_turntable";
                bool selected =
                    song.id
                    == czMall_msel;
                // Uses the same selection pattern as the furniture list: the selected row is a box
                // and the other rows are buttons. Selecting a row clears the status line but
                // leaves the scroll position alone.
                if (
                    selected
                )
                {
                    CzMall_box(
                        0f,
                        rowY,
                        396f,
                        78f,
                        czMall_K_sel10
                    );
                }
                else if (
                    CzMall_btn(
                        0f,
                        rowY,
                        396f,
                        78f,
                        "",
                        czMall_B_row
                    )
                )
                {
                    CzMall_sfx(
                        ui,
                        0
                    );
                    czMall_msel =
                        song.id;
                    ui.status =
                        "";
                }

                Color color =
                    new Color(
                        0.788f,
                        0.659f,
                        0.416f,
                        1f
                    );
                if (
                    !isTurntable
                )
                {
                    color =
                        CzMall_labelColor(
                            labelIndex
                        );
                    labelIndex++;
                }

                CzMall_smallDisc(
                    12f,
                    rowY
                        + 11f,
                    color
                );
                string title =
                    !isTurntable
                        ? song.name
                        : CzT(
                            "턴테이블",
                            "Turntable",
                            55
                        );
                // A song is owned when CzMall_unlocked says so for category 1. The turntable also
                // counts as owned whenever a player with an audio source exists, even if
                // CzMall_unlocked reports false.
                bool owned =
                    CzMall_unlocked(
                        ui,
                        song,
                        1
                    )
                    || (
                        isTurntable
                        && hasTurntable
                    );
                // Subtitle precedence, where the last assignment wins: "Now playing" for the
                // loaded track while playing, else the turntable description, else "Playable after
                // purchase" for unowned songs. Owned songs that are not playing get an empty
                // subtitle.
                string subText =
                    !owned
                        ? CzT(
                            "구매 시 재생 가능",
                            "Playable after purchase",
                            56
                        )
                        : "";
                if (
                    isTurntable
                )
                {
                    subText =
                        CzT(
                            "방에 놓는 레코드 플레이어",
                            "A record player for your room",
                            57
                        );
                }

                if (
                    song.id
                        == playId
                    && playing
                )
                {
                    subText =
                        CzT(
                            "지금 재생 중",
                            "Now playing",
                            58
                        );
                }

                // With an empty subtitle the title is centred at offset 28; otherwise it moves up
                // to 17 to leave room.
                CzMall_lab(
                    82f,
                    rowY
                        + (
                            subText
                                    == ""
                                ? 28f
                                : 17f
                        ),
                    200f,
                    22f,
                    title,
                    czMall_S_name
                );
                CzMall_lab(
                    82f,
                    rowY
                        + 42f,
                    200f,
                    18f,
                    subText,
                    czMall_S_sub
                );
                // Right-hand slot of each row, where the first matching case wins. A selected,
                // unowned row shows a buy button enabled by CzMall_canBuy. A selected, owned song
                // that is not the turntable and not the loaded track shows Play. Every other owned
                // row shows "Owned", including the selected loaded track while paused. The rest
                // show the price.
                if (
                    selected
                    && !owned
                )
                {
                    bool canBuy =
                        CzMall_canBuy(
                            ui,
                            song,
                            1
                        );
                    bool wasEnabled =
                        GUI.enabled;
                    GUI.enabled =
                        canBuy;
                    if (
                        CzMall_btn(
                            290f,
                            rowY
                                + 20f,
                            94f,
                            38f,
                            song.priceCredits.ToString()
                                + CzT(
                                    " C 구매",
                                    " C  Buy",
                                    59
                                ),
                            !canBuy
                                ? czMall_B_rosedis
                                : czMall_B_rose
                        )
                    )
                    {
                        CzMall_buy(
                            ui,
                            song,
                            1
                        );
                    }

                    GUI.enabled =
                        wasEnabled;
                }
                else if (
                    selected
                    && !isTurntable
                    && song.id
                        != playId
                )
                {
                    // Play goes through the same CzMall_buy call as a purchase, with the song and
                    // category 1; what that call does for an owned song is decided there.
                    if (
                        CzMall_btn(
                            300f,
                            rowY
                                + 20f,
                            84f,
                            38f,
                            CzT(
                                "재생",
                                "Play",
                                5
                            ),
                            czMall_B_dark
                        )
                    )
                    {
                        CzMall_buy(
                            ui,
                            song,
                            1
                        );
                    }
                }
                else if (
                    owned
                )
                {
                    CzMall_lab(
                        280f,
                        rowY
                            + 28f,
                        104f,
                        22f,
                        CzT(
                            "보유",
                            "Owned",
                            45
                        ),
                        czMall_S_priceG
                    );
                }
                else
                {
                    CzMall_lab(
                        280f,
                        rowY
                            + 28f,
                        104f,
                        22f,
                        song.priceCredits
                            + " C",
                        czMall_S_price
                    );
                }
            }

            // Ends the list scroll view; the panel below is drawn in page coordinates.
            GUI.EndScrollView();
            float panelX =
                colX
                + 421f
                + 30f;
            // Checked after the list is drawn. A true result returns before any of the player
            // panel is drawn and before the spin clock is advanced.
            if (
                CzMall_topRight(
                    ui,
                    x
                        + 1170f,
                    y
                        + 22f,
                    true
                )
            )
            {
                return true;
            }

            float panelHeight =
                528f;
            CzMall_box(
                panelX,
                y
                    + 84f,
                627f,
                panelHeight,
                czMall_K_img14
            );
            // The disc centre is the middle of the 627 × 528 panel: panelX + 313.5 horizontally
            // and y + 84 + 264 vertically.
            float discX =
                panelX
                + 313.5f;
            float discY =
                y
                + 84f
                + panelHeight
                    * 0.5f;
            // The disc turns 45 degrees per second of real time while playing; for example, 0.02 s
            // between passes adds 0.9 degrees. Time.realtimeSinceStartup is unaffected by
            // Time.timeScale.
            float now =
                Time.realtimeSinceStartup;
            if (
                playing
            )
            {
                czMall_spin +=
                    (
                        now
                        - czMall_lastT
                    )
                    * 45f;
                // Subtracts 360 once the angle passes 360, keeping it within one turn for the
                // usual small per-pass steps.
                if (
                    czMall_spin
                    > 360f
                )
                {
                    czMall_spin -=
                        360f;
                }
            }

            // czMall_lastT is updated on every pass that reaches here, playing or not. After a
            // pause, the next delta therefore covers only the time since the previous pass, so the
            // disc does not jump by the paused duration.
            czMall_lastT =
                now;
            // The disc base is drawn before the rotation is applied, so only the label and its
            // text turn.
            CzMall_fill(
                discX
                    - 180f,
                discY
                    - 180f,
                360f,
                360f,
                czMall_T_disc
            );
            // The matrix is saved so the rotation can be undone. RotateAroundPivot changes
            // GUI.matrix for everything drawn until it is restored, and the pivot is the disc
            // centre multiplied by czMall_scl.
            Matrix4x4 savedMatrix =
                GUI.matrix;
            GUIUtility.RotateAroundPivot(
                czMall_spin,
                new Vector2(
                    discX
                        * czMall_scl,
                    discY
                        * czMall_scl
                )
            );
            Color savedColor =
                GUI.color;
            // playingLabel finds the loaded track's position among non-turntable songs, counted
            // the same way as labelIndex in the list. This gives the disc label the same colour as
            // that song's thumbnail. It stays 0 when nothing is loaded or the track is not in the
            // list.
            int playingLabel =
                0;
            string trackName =
                CzT(
                    "재생 중인 곡 없음",
                    "Nothing playing",
                    0
                );
            if (
                playId
                    != ""
            )
            {
                // playId is only non-empty when hasTurntable was true, so player is not null here.
                trackName =
                    player.GetCurrentTrackName();
                int songIndex =
                    0;
                for (
                    i =
                        0;
                    i
                        < count;
                    i++
                )
                {
                    ShopItem other =
                        songs[
                            i
                        ];
                    if (
                        !(
                            other.id
                                == "cozy_turntable"
                        )
                    )
                    {
                        if (
                            other.id
                                == playId
                        )
                        {
                            playingLabel =
                                songIndex;
                        }

                        songIndex++;
                    }
                }
            }

            GUI.color =
                CzMall_labelColor(
                    playingLabel
                );
            // 124-square label centred on the disc and tinted with that colour; GUI.color is
            // restored right after.
            CzMall_fill(
                discX
                    - 62f,
                discY
                    - 62f,
                124f,
                124f,
                czMall_T_label
            );
            GUI.color =
                savedColor;
            CzMall_lab(
                discX
                    - 60f,
                discY
                    - 22f,
                120f,
                18f,
                "COZY",
                czMall_S_lab11
            );
            // When nothing is loaded, the label is left blank instead of showing the "Nothing
            // playing" fallback.
            CzMall_lab(
                discX
                    - 60f,
                discY
                    + 6f,
                120f,
                16f,
                playId
                        == ""
                    ? ""
                    : trackName,
                czMall_S_tiny
            );
            // Restoring the matrix here keeps the sheen and the spindle still, drawn on top of the
            // turning label.
            GUI.matrix =
                savedMatrix;
            CzMall_fill(
                discX
                    - 180f,
                discY
                    - 180f,
                360f,
                360f,
                czMall_T_sheen
            );
            // Light spindle dot, 12 square, at the disc centre; GUI.color is reset after it.
            GUI.color = new Color(0.984f, 0.98f, 0.973f, 1f);
            CzMall_fill(
                discX
                    - 6f,
                discY
                    - 6f,
                12f,
                12f,
                czMall_T_circle
            );
            GUI.color =
                savedColor;
            // The badge is wider while playing to fit the dot icon and the longer text.
            float badgeWidth =
                !playing
                    ? 62f
                    : 82f;
            CzMall_box(
                panelX
                    + 18f,
                y
                    + 100f,
                badgeWidth,
                28f,
                czMall_K_pill14
            );
            if (
                playing
            )
            {
                CzMall_icon(
                    panelX
                        + 30f,
                    y
                        + 110.5f,
                    7f,
                    7f,
                    czMall_T_dot,
                    2
                );
                CzMall_lab(
                    panelX
                        + 43f,
                    y
                        + 100f,
                    60f,
                    28f,
                    CzT(
                        "재생 중",
                        "Playing",
                        60
                    ),
                    czMall_S_badgeG
                );
            }
            else
            {
                CzMall_lab(
                    panelX
                        + 30f,
                    y
                        + 100f,
                    60f,
                    28f,
                    CzT(
                        "멈춤",
                        "Stopped",
                        3
                    ),
                    czMall_S_badge
                );
            }

            CzMall_lab(
                panelX,
                y
                    + 630f,
                627f,
                18f,
                "N O W   P L A Y I N G",
                czMall_S_eng
            );
            // Shows the track name, or the "Nothing playing" text set above when nothing is
            // loaded.
            CzMall_lab(
                panelX,
                y
                    + 648f,
                627f,
                36f,
                trackName,
                czMall_S_big
            );
            // The transport buttons are enabled only when GUI was already enabled, a turntable
            // exists and CozyMusicPlayer.TrackIDs is not empty. The earlier state is restored
            // after the Next button, so the volume slider is not affected.
            bool hasTracks =
                CozyMusicPlayer.TrackIDs.Count
                > 0;
            bool controlsEnabled =
                GUI.enabled;
            GUI.enabled =
                controlsEnabled
                && hasTurntable
                && hasTracks;
            // Stop is a 48-square card button; its icon is drawn afterwards, on top of it.
            if (
                CzMall_btn(
                    panelX,
                    y
                        + 708f,
                    48f,
                    48f,
                    "",
                    czMall_B_card
                )
            )
            {
                CzMall_sfx(
                    ui,
                    0
                );
                player.StopPlayback(
                    false
                );
                ui.status =
                    CzT(
                        "음악을 정지했습니다.",
                        "Music stopped.",
                        4
                    );
            }

            CzMall_icon(
                panelX
                    + 17f,
                y
                    + 725f,
                14f,
                14f,
                czMall_T_stop,
                0
            );
            // The play/pause toggle is 56 square and raised 4 units, so its centre lines up with
            // the 48-square buttons at y + 732. While playing it stops without a status message.
            // Otherwise it tries ResumePlayback, whose result picks between the track-name message
            // and the prompt to buy a song.
            if (
                CzMall_btn(
                    panelX
                        + 58f,
                    y
                        + 704f,
                    56f,
                    56f,
                    "",
                    czMall_B_dark12
                )
            )
            {
                CzMall_sfx(
                    ui,
                    0
                );
                if (
                    playing
                )
                {
                    player.StopPlayback(
                        false
                    );
                }
                else if (
                    player.ResumePlayback()
                )
                {
                    ui.status =
                        CzT(
                            "재생 중 (반복): ",
                            "Playing (repeat): ",
                            7
                        )
                        + player.GetCurrentTrackName();
                }
                else
                {
                    ui.status =
                        CzT(
                            "재생할 노래를 구매해 주세요.",
                            "Buy a song to play.",
                            6
                        );
                }
            }

            // The icon follows the playing state read at the top of this pass, so after a click it
            // changes on the next pass.
            CzMall_icon(
                panelX
                    + 77f,
                y
                    + 723f,
                18f,
                18f,
                !playing
                    ? czMall_T_play
                    : czMall_T_pause,
                3
            );
            if (
                CzMall_btn(
                    panelX
                        + 124f,
                    y
                        + 708f,
                    48f,
                    48f,
                    "",
                    czMall_B_card
                )
            )
            {
                CzMall_sfx(
                    ui,
                    0
                );
                // The status shows the name the player reports after NextTrack has run.
                player.NextTrack(
                    false
                );
                ui.status =
                    CzT(
                        "다음 곡 (반복): ",
                        "Next song (repeat): ",
                        9
                    )
                    + player.GetCurrentTrackName();
            }

            CzMall_icon(
                panelX
                    + 140f,
                y
                    + 724f,
                16f,
                16f,
                czMall_T_next,
                0
            );
            // Restores GUI.enabled so the volume slider stays usable even without a turntable.
            GUI.enabled =
                controlsEnabled;
            float volumeX =
                panelX
                + 190f;
            CzMall_lab(
                volumeX,
                y
                    + 722f,
                40f,
                20f,
                CzT(
                    "볼륨",
                    "Volume",
                    10
                ),
                czMall_S_lab13
            );
            // Slider geometry: the track runs from panelX + 240 to 50 units short of the panel's
            // right edge. That gives a width of 627 − 50 − 240 = 337 and leaves room for the
            // percentage label.
            float sliderX =
                volumeX
                + 50f;
            float sliderWidth =
                panelX
                + 627f
                - 50f
                - sliderX;
            float volume =
                CozyMusicPlayer.Volume;
            CzMall_fill(
                sliderX,
                y
                    + 731f,
                sliderWidth,
                2f,
                czMall_T_line
            );
            // The filled part of the track is proportional to the volume; at 0.5 it is 168.5 wide.
            CzMall_fill(
                sliderX,
                y
                    + 731f,
                sliderWidth
                    * volume,
                2f,
                czMall_T_rose
            );
            // The knob is a tinted 14-square circle centred on the end of the fill (hence − 7),
            // and the colour is restored after it.
            GUI.color = new Color(0.62f, 0.267f, 0.361f, 1f);
            CzMall_fill(
                sliderX
                    + sliderWidth
                        * volume
                    - 7f,
                y
                    + 725f,
                14f,
                14f,
                czMall_T_circle
            );
            GUI.color =
                savedColor;
            // The working slider is invisible, with both styles set to GUIStyle.none, and laid
            // over the drawn track on the 0–1 range. Its hit area is widened 6 units on each side
            // and is 24 tall, so the knob can still be grabbed at either end.
            float newVolume =
                GUI.HorizontalSlider(
                    new Rect(
                        sliderX
                            - 6f,
                        y
                            + 720f,
                        sliderWidth
                            + 12f,
                        24f
                    ),
                    volume,
                    0f,
                    1f,
                    GUIStyle.none,
                    GUIStyle.none
                );
            // SetVolume is called only when the slider moved by more than 0.002, so an untouched
            // slider does not call it every pass.
            if (
                Mathf.Abs(
                    newVolume
                        - volume
                )
                > 0.002f
            )
            {
                CozyMusicPlayer.SetVolume(
                    newVolume
                );
            }

            // The percentage reads CozyMusicPlayer.Volume again after any change and rounds it;
            // for example, 0.456 shows "46%".
            CzMall_lab(
                panelX
                    + 627f
                    - 46f,
                y
                    + 722f,
                46f,
                20f,
                Mathf.RoundToInt(
                        CozyMusicPlayer.Volume
                            * 100f
                    )
                    + "%",
                czMall_S_price
            );
            // Hint shown under the controls while no turntable exists.
            if (
                !hasTurntable
            )
            {
                CzMall_lab(
                    panelX
                        + 190f,
                    y
                        + 762f,
                    437f,
                    18f,
                    CzT(
                        "턴테이블을 먼저 구매해서 배치해 주세요",
                        "Buy and place a turntable first",
                        11
                    ),
                    czMall_S_sub
                );
            }

            return false;
        }

        /// <summary>
        /// Shared page header: title at y + 20 and subtitle at y + 56, both at x + 115. Returns the
        /// top-right control's result, using different coordinates and a false flag compared with
        /// the furniture and music pages.
        /// </summary>
        public static bool CzMall_header(
            CozyComputerUI ui,
            float x,
            float y,
            string title,
            string sub
        )
        {
            CzMall_lab(
                x
                    + 115f,
                y
                    + 20f,
                400f,
                34f,
                title,
                czMall_S_title
            );
            CzMall_lab(
                x
                    + 115f,
                y
                    + 56f,
                600f,
                20f,
                sub,
                czMall_S_meta
            );
            return CzMall_topRight(
                ui,
                x
                    + 1160f,
                y
                    + 18f,
                false
            );
        }

        /// <summary>
        /// Draws the flooring page (any cat other than 2) or the wallpaper page (cat 2). It shows
        /// room chips, a two-column grid of the category's items, and a preview with a zoomed
        /// texture and three lighting swatches. The preview ends in an apply or buy-and-apply
        /// button for the chosen room. A click on the header's top-right control ends the pass
        /// before anything else is drawn. The selection survives between passes while the room and
        /// surface stay the same.
        /// </summary>
        public static bool CzMall_styles(
            CozyComputerUI ui,
            float x,
            float y,
            int cat
        )
        {
            bool isWallpaper =
                cat == 2;
            // The title and the subtitle's middle word are both the surface name picked from cat;
            // the subtitle wraps that word between two CzT pieces.
            bool back = CzMall_header(ui, x, y, !isWallpaper ? CzT("바닥재", "Flooring", 49) : CzT("벽지", "Wallpaper", 48), CzT("방을 고른 뒤 ", "Pick a room, then a ", 61) + (!isWallpaper ? CzT("바닥재", "Flooring", 49) : CzT("벽지", "Wallpaper", 48)) + CzT("를 골라 적용하세요", " to apply", 62));
            if (
                back
            )
            {
                return true;
            }

            float chipX =
                x
                + 115f;
            int chip;
            // Nine room chips: chip 0 is room 0, chip 1 is room 8, and chips 2–8 are rooms 1–7, so
            // room 8 appears second. For example, chip 4 selects room 3.
            for (
                chip =
                    0;
                chip
                    < 9;
                chip++
            )
            {
                int roomIndex =
                    0;
                if (
                    chip
                    == 1
                )
                {
                    roomIndex =
                        8;
                }

                if (
                    chip
                    > 1
                )
                {
                    roomIndex =
                        chip
                        - 1;
                }

                string roomLabel =
                    CzMall_roomName(
                        roomIndex
                    );
                // Each chip is as wide as its text plus 28 units of padding, and chips are placed
                // 6 apart.
                float chipWidth =
                    CzMall_textw(
                        czMall_B_chip,
                        roomLabel
                    )
                    + 28f;
                if (
                    CzMall_btn(
                        chipX,
                        y
                            + 94f,
                        chipWidth,
                        36f,
                        roomLabel,
                        ui.chosenRoom
                            != roomIndex
                            ? czMall_B_chip
                            : czMall_B_chipSel
                    )
                )
                {
                    // Picking another room plays the click sound, sets ui.chosenRoom, resets the
                    // grid scroll and clears the status. The selection reset then follows below
                    // through czMall_wkey.
                    if (
                        ui.chosenRoom
                        != roomIndex
                    )
                    {
                        CzMall_sfx(
                            ui,
                            0
                        );
                        ui.chosenRoom =
                            roomIndex;
                        ui.scroll =
                            Vector2.zero;
                        ui.status =
                            "";
                    }
                }

                chipX =
                    chipX
                    + chipWidth
                    + 6f;
            }

            List<ShopItem> view =
                CzMall_catList(
                    ui,
                    cat
                );
            int count =
                view.Count;
            // ui.chosenRoom must be a valid index into CozyRoomThemes.RoomIds; the chips here only
            // set values 0–8.
            string roomId =
                CozyRoomThemes.RoomIds[
                    ui.chosenRoom
                ];
            string surface =
                !isWallpaper
                    ? "floor"
                    : "wall";
            // current is the item already applied to this room's floor or wall, as reported by
            // CozyComputerManager. It marks "In use" in the grid and replaces the apply button.
            string current =
                CozyComputerManager.GetRoomChoice(
                    roomId,
                    surface
                );
            // roomKey combines surface and room, for example "wall/" plus the room id. When it
            // differs from the last pass's key, the selection starts over at the applied item.
            // Switching rooms, or between flooring and wallpaper, therefore opens on what is in
            // use.
            string roomKey =
                surface
                + "/"
                + roomId;
            if (
                roomKey
                != czMall_wkey
            )
            {
                czMall_wkey =
                    roomKey;
                czMall_wsel =
                    current;
            }

            // If the remembered selection is not in this category's list, it falls back to the
            // applied item. If that is not in the list either, the first item is picked. With an
            // empty list, czMall_wsel is left as current.
            bool found =
                false;
            int idx;
            for (
                idx =
                    0;
                idx
                    < count;
                idx++
            )
            {
                if (
                    view[
                            idx
                        ]
                        .id
                    == czMall_wsel
                )
                {
                    found = true;
                }
            }

            if (
                !found
            )
            {
                czMall_wsel =
                    current;
                found =
                    false;
                for (
                    idx =
                        0;
                    idx
                        < count;
                    idx++
                )
                {
                    if (
                        view[
                                idx
                            ]
                            .id
                        == czMall_wsel
                    )
                    {
                        found = true;
                    }
                }

                if (
                    !found
                    && count
                        > 0
                )
                {
                    czMall_wsel =
                        view[
                                0
                            ]
                            .id;
                }
            }

            float gridY =
                y
                + 148f;
            // Grid viewport height is 800 − 148 − 16 = 636.
            float gridHeight =
                800f
                    - 148f
                    - 16f;
            // Two items per row, rounded up: 5 items make 3 rows, 540 high. That is less than 636,
            // so there is no scrolling.
            int rows =
                (
                    count
                    + 1
                )
                / 2;
            ui.scroll = GUI.BeginScrollView(
                new Rect(
                    x
                        + 115f,
                    gridY,
                    626f,
                    gridHeight
                ),
                ui.scroll,
                new Rect(
                    0f,
                    0f,
                    610f,
                    Mathf.Max(
                        gridHeight,
                        (
                            (
                                float
                            )
                                rows
                        )
                        * 180f
                    )
                ),
                false,
                false,
                GUIStyle.none,
                GUIStyle.none
            );
            idx =
                0;
            int limit =
                count;
            while (
                idx
                    < limit
            )
            {
                ShopItem item =
                    view[
                        idx
                    ];
                // Cell position: even indices go in the left column at 0 and odd ones in the right
                // at 318, with rows 180 apart. For example, index 3 sits at (318, 180). Cards are
                // 306 × 168.
                float cellX =
                    (
                        (
                            float
                        )
                            (
                                idx
                                % 2
                            )
                    )
                    * 318f;
                float cellY =
                    (
                        (
                            float
                        )
                            (
                                idx
                                / 2
                            )
                    )
                    * 180f;
                bool selected =
                    item.id
                    == czMall_wsel;
                // The whole card is a button whose style shows the selection. Clicking the
                // selected card does nothing; clicking another card only changes czMall_wsel.
                if (
                    CzMall_btn(
                        cellX,
                        cellY,
                        306f,
                        168f,
                        "",
                        !selected
                            ? czMall_K_card12
                            : czMall_K_sel12
                    )
                )
                {
                    if (
                        !selected
                    )
                    {
                        CzMall_sfx(
                            ui,
                            0
                        );
                        czMall_wsel =
                            item.id;
                    }
                }

                Texture2D texture =
                    CzMall_pic(
                        ui,
                        item.id
                    );
                // If the item has a picture, the swatch area shows it. Otherwise the area is
                // filled with the item's themeColor, after which GUI.color is set to CzMall_col(3)
                // for the drawing that follows.
                if (
                    texture
                        != null
                )
                {
                    CzMall_imgc(
                        cellX
                            + 10f,
                        cellY
                            + 10f,
                        286f,
                        118f,
                        texture
                    );
                }
                else
                {
                    CzMall_tint(
                        item.themeColor
                    );
                    CzMall_fill(
                        cellX
                            + 10f,
                        cellY
                            + 10f,
                        286f,
                        118f,
                        czMall_T_white
                    );
                    CzMall_tint(
                        CzMall_col(
                            3
                        )
                    );
                }

                // czMall_K_mask8w is drawn over the swatch area whether or not a picture was
                // found.
                CzMall_box(
                    cellX
                        + 10f,
                    cellY
                        + 10f,
                    286f,
                    118f,
                    czMall_K_mask8w
                );
                CzMall_lab(
                    cellX
                        + 10f,
                    cellY
                        + 136f,
                    200f,
                    22f,
                    CzMall_koName(
                        item
                    ),
                    czMall_S_name14
                );
                // Price slot precedence: "In use" for the applied item, then "Free" for a price of
                // 0, then "Owned" when unlocked for this category, else the price in credits.
                string priceText =
                    item.priceCredits.ToString()
                    + " C";
                GUIStyle priceStyle =
                    czMall_S_price;
                if (
                    item.id
                        == current
                )
                {
                    priceText =
                        CzT(
                            "적용 중",
                            "In use",
                            63
                        );
                    priceStyle =
                        czMall_S_priceG;
                }
                else if (
                    item.priceCredits
                        == 0
                )
                {
                    priceText =
                        CzT(
                            "무료",
                            "Free",
                            64
                        );
                    priceStyle =
                        czMall_S_metaR;
                }
                else if (
                    CzMall_unlocked(
                        ui,
                        item,
                        cat
                    )
                )
                {
                    priceText =
                        CzT(
                            "보유",
                            "Owned",
                            45
                        );
                    priceStyle =
                        czMall_S_priceG;
                }

                CzMall_lab(
                    cellX
                        + 196f,
                    cellY
                        + 136f,
                    100f,
                    22f,
                    priceText,
                    priceStyle
                );
                idx++;
            }

            GUI.EndScrollView();
            // No preview or apply button is drawn when the selection does not resolve to an item,
            // for example in an empty category.
            ShopItem chosen =
                CzMall_findItem(
                    czMall_wsel
                );
            if (
                chosen
                    == null
            )
            {
                return false;
            }

            float previewX =
                x
                + 770f;
            Texture2D previewTex =
                CzMall_pic(
                    ui,
                    chosen.id
                );
            Color savedColor =
                GUI.color;
            if (
                previewTex
                    != null
            )
            {
                // Zoomed texture preview: the tex-coord rect starts at (0.3, 0.3) and is 0.4 wide
                // and 0.4 × 300 / 390 ≈ 0.308 high. A square texture's crop thus has the same
                // 13:10 proportion as the 390 × 300 rect and is not stretched.
                GUI.DrawTextureWithTexCoords(
                    new Rect(
                        previewX,
                        gridY,
                        390f,
                        300f
                    ),
                    previewTex,
                    new Rect(
                        0.3f,
                        0.3f,
                        0.4f,
                        0.4f
                            * 300f
                            / 390f
                    )
                );
            }
            else
            {
                CzMall_tint(
                    chosen.themeColor
                );
                CzMall_fill(
                    previewX,
                    gridY,
                    390f,
                    300f,
                    czMall_T_white
                );
                GUI.color =
                    savedColor;
            }

            CzMall_box(
                previewX,
                gridY,
                390f,
                300f,
                czMall_K_mask14p
            );
            CzMall_box(
                previewX
                    + 14f,
                gridY
                    + 260f,
                70f,
                26f,
                czMall_K_pill13
            );
            CzMall_lab(
                previewX
                    + 14f,
                gridY
                    + 260f,
                70f,
                26f,
                CzT(
                    "질감 확대",
                    "Texture",
                    65
                ),
                czMall_B_none
            );
            // Three swatches fill the 390 width with two 8-unit gaps: (390 − 16) / 3 ≈ 124.67
            // each, placed at offsets 0, 132.67 and 265.33.
            float swatchWidth =
                (
                    390f
                        - 16f
                )
                / 3f;
            idx =
                0;
            int swatchCount = 3;
            while (
                idx
                    < swatchCount
            )
            {
                float swatchX =
                    previewX
                    + (
                        (
                            float
                        )
                            idx
                    )
                    * (
                        swatchWidth
                        + 8f
                    );
                if (
                    previewTex
                        != null
                )
                {
                    // Each swatch shows a horizontal strip of the texture covering the middle 80%
                    // of its width and the middle 20% of its height.
                    GUI.DrawTextureWithTexCoords(
                        new Rect(
                            swatchX,
                            gridY
                                + 314f,
                            swatchWidth,
                            44f
                        ),
                        previewTex,
                        new Rect(
                            0.1f,
                            0.4f,
                            0.8f,
                            0.2f
                        )
                    );
                }
                else
                {
                    CzMall_tint(
                        chosen.themeColor
                    );
                    CzMall_fill(
                        swatchX,
                        gridY
                            + 314f,
                        swatchWidth,
                        44f,
                        czMall_T_white
                    );
                    GUI.color =
                        savedColor;
                }

                // Swatch 1 is darkened with a 10% black overlay and swatch 2 is brightened with a
                // 35% warm-white overlay; swatch 0 is left as is. GUI.color is restored after each
                // swatch.
                if (
                    idx
                    == 1
                )
                {
                    GUI.color = new Color(
                            0f,
                            0f,
                            0f,
                            0.1f
                        );
                    CzMall_fill(
                        swatchX,
                        gridY
                            + 314f,
                        swatchWidth,
                        44f,
                        czMall_T_white
                    );
                }

                if (
                    idx
                    == 2
                )
                {
                    GUI.color = new Color(
                            1f,
                            0.97f,
                            0.9f,
                            0.35f
                        );
                    CzMall_fill(
                        swatchX,
                        gridY
                            + 314f,
                        swatchWidth,
                        44f,
                        czMall_T_white
                    );
                }

                GUI.color =
                    savedColor;
                CzMall_box(
                    swatchX,
                    gridY
                        + 314f,
                    swatchWidth,
                    44f,
                    czMall_K_mask8p
                );
                // The captions match those overlays: normal light, shade and sunlight.
                CzMall_lab(
                    swatchX
                        + 8f,
                    gridY
                        + 334f,
                    swatchWidth
                        - 10f,
                    18f,
                    idx
                            == 0
                        ? CzT(
                            "기본 조명",
                            "Normal light",
                            66
                        )
                        : (
                            idx
                                    == 1
                                ? CzT(
                                    "그늘진 곳",
                                    "Shade",
                                    67
                                )
                                : CzT(
                                    "햇빛 드는 곳",
                                    "Sunlight",
                                    68
                                )
                        ),
                    czMall_S_tiny
                );
                idx++;
            }

            CzMall_lab(
                previewX,
                gridY
                    + 376f,
                390f,
                18f,
                !isWallpaper
                    ? "F L O O R"
                    : "W A L L P A P E R",
                czMall_S_eng
            );
            CzMall_lab(
                previewX,
                gridY
                    + 394f,
                390f,
                32f,
                CzMall_koName(
                    chosen
                ),
                czMall_S_big22
            );
            CzMall_lab(
                previewX,
                gridY
                    + 430f,
                390f,
                60f,
                CzMall_koDesc(
                    chosen
                ),
                czMall_S_desc
            );
            string roomName =
                CzMall_roomName(
                    ui.chosenRoom
                );
            // When the chosen item is already applied, an "In use" card with a check mark replaces
            // the button and the pass ends.
            if (
                chosen.id
                == current
            )
            {
                CzMall_box(
                    previewX,
                    y
                        + 724f,
                    390f,
                    48f,
                    czMall_K_card10
                );
                CzMall_icon(
                    previewX
                        + 160f,
                    y
                        + 741f,
                    14f,
                    14f,
                    czMall_T_check,
                    2
                );
                CzMall_lab(
                    previewX
                        + 180f,
                    y
                        + 724f,
                    120f,
                    48f,
                    CzT(
                        "적용 중",
                        "In use",
                        63
                    ),
                    czMall_S_badgeG
                );
                return false;
            }

            // For an item that is not unlocked, the label shows the price and reads as
            // buy-and-apply; otherwise it reads as apply. Either way, the click calls CzMall_buy
            // with the category. The button is enabled by CzMall_canBuy alone, not combined with
            // the earlier GUI.enabled, and that earlier value is restored afterwards.
            bool unlocked =
                CzMall_unlocked(
                    ui,
                    chosen,
                    cat
                );
            bool canBuy =
                CzMall_canBuy(
                    ui,
                    chosen,
                    cat
                );
            bool wasEnabled =
                GUI.enabled;
            GUI.enabled =
                canBuy;
            // The plain label is the chosen room's name followed by the apply suffix from CzT.
            string applyText =
                roomName
                + CzT(
                    "에 적용",
                    " · Apply",
                    69
                );
            if (
                !unlocked
            )
            {
                applyText =
                    chosen.priceCredits.ToString()
                    + CzT(
                        " C 구매하고 ",
                        " C  Buy · ",
                        70
                    )
                    + roomName
                    + CzT(
                        "에 적용",
                        " · Apply",
                        69
                    );
            }

            if (
                CzMall_btn(
                    previewX,
                    y
                        + 724f,
                    390f,
                    48f,
                    applyText,
                    !canBuy
                        ? czMall_B_rosedis
                        : czMall_B_rose
                )
            )
            {
                CzMall_buy(
                    ui,
                    chosen,
                    cat
                );
            }

            GUI.enabled =
                wasEnabled;
            return false;
        }
    }
}
