/*
 * Static helpers nested in CzState that turn furniture id strings into display names, canonical
 * ids and scale factors, build a per-slot JSON file path, and create child objects from an
 * imported model. The three id lookups are independent switches that match exactly and
 * case-sensitively, so an id spelled any other way falls through to their defaults. CzKcPath joins
 * Unity's persistent data folder with a file name built from the current vanilla slot name.
 * CzKcAddParts creates one GameObject per mesh in a model and can send some of them to a second
 * parent. The methods share no fields, so they can be called in any order.
 */
using System;
using System.IO;
using UnityEngine;
using CozyRoom;
    internal sealed partial class CozyRoomRuntime
    {
        internal partial struct CzState
        {
            /// <summary>
            /// Returns the display name for a listed id, or null for any other id, including a null
            /// argument, because a string switch with no null case sends null to default. A null
            /// result is the only sign that the id is not in this table.
            /// </summary>
            public static string CzExtraFurnitureName(string id)
            {
                // String switch cases use ordinal, case-sensitive comparison, so "LC_piano_black"
                // or an id with trailing spaces gets null rather than "Black Grand Piano".
                switch (id)
                {
                    case "cozy_computer_monitor": return "Computer Monitor";
                    case "cozy_keyboard": return "Keyboard";
                    case "cozy_table_fan": return "Table Fan";
                    case "cozy_table_lamp": return "Table Lamp";
                    // The four cozy_shop_ ids named here are the same four that CzExtraCanonicalId
                    // rewrites, so these names are keyed by the shop id and not by the canonical
                    // id.
                    case "cozy_shop_kitchen_table": return "Kitchen Table";
                    case "cozy_shop_round_table": return "Round Table";
                    case "cozy_shop_table_tablecloth": return "Dining Table";
                    case "cozy_shop_coffee_table_marina": return "Coffee Table Marina";
                    case "lc_bed_blue_single": return "Blue Single Bed";
                    case "lc_bed_pink_queen": return "Pink Queen Bed";
                    case "lc_bed_white_queen": return "White Queen Bed";
                    case "lc_fridge_cream": return "Cream Fridge";
                    case "lc_fridge_mint": return "Mint Fridge";
                    case "lc_fridge_pink": return "Pink Fridge";
                    case "lc_sofa2_powderblue": return "Powder Blue Loveseat";
                    case "lc_sofa2_blush": return "Blush Loveseat";
                    case "lc_chair_lilac": return "Lilac Armchair";
                    case "lc_chair_boucle": return "Boucle Armchair";
                    case "lc_sofa2_sage": return "Sage Loveseat";
                    case "lc_sofa2_butter": return "Butter Boucle Loveseat";
                    case "lc_sofa2_oat": return "Oat Linen Loveseat";
                    case "lc_chair_cognac": return "Cognac Leather Chair";
                    case "lc_bath_tub_skyblue": return "SkyBlue Bathtub";
                    case "lc_bath_tub_blush": return "Blush Bathtub";
                    case "lc_bath_tub_butter": return "Butter Bathtub";
                    case "lc_bath_tub_sage": return "Sage Bathtub";
                    case "lc_bath_vanity_skyblue": return "SkyBlue Vanity";
                    case "lc_bath_vanity_blush": return "Blush Vanity";
                    case "lc_bath_vanity_butter": return "Butter Vanity";
                    case "lc_bath_vanity_sage": return "Sage Vanity";
                    case "lc_bath_mirror_skyblue": return "SkyBlue Mirror";
                    case "lc_bath_mirror_blush": return "Blush Mirror";
                    case "lc_bath_mirror_butter": return "Butter Mirror";
                    case "lc_bath_mirror_sage": return "Sage Mirror";
                    case "lc_tv_retro_mint": return "Mint Retro TV";
                    case "lc_fireplace_cream": return "Cream Wood Stove";
                    case "lc_bath_washer_white": return "Drum Washing Machine";
                    case "lc_wardrobe_sage": return "Sage Wardrobe";
                    case "lc_wardrobe_white": return "White Shaker Wardrobe";
                    case "lc_wardrobe_oak": return "Oak Cane Wardrobe";
                    case "lc_wardrobe_blush": return "Blush Fluted Wardrobe";
                    case "lc_dresser_vanity": return "Vanity Dresser";
                    case "lc_nightstand_sage": return "Sage Nightstand";
                    case "lc_nightstand_butter": return "Butter Cane Nightstand";
                    case "lc_nightstand_oak": return "Oak Nightstand";
                    case "lc_floormirror_pink": return "Wavy Pink Floor Mirror";
                    case "lc_floormirror_white": return "Oval White Floor Mirror";
                    case "lc_floormirror_oak": return "Oak Cheval Mirror";
                    case "lc_floormirror_brass": return "Arch Brass Floor Mirror";
                    case "lc_coatrack_oak": return "Oak Coat Rack";
                    case "lc_juteoval_s_rug": return "Jute Oval Rug S";
                    case "lc_juteoval_m_rug": return "Jute Oval Rug M";
                    case "lc_juteoval_l_rug": return "Jute Oval Rug L";
                    case "lc_scallopmint_s_rug": return "Scallop Mint Rug S";
                    case "lc_scallopmint_m_rug": return "Scallop Mint Rug M";
                    case "lc_scallopmint_l_rug": return "Scallop Mint Rug L";
                    case "lc_shaground_s_rug": return "Shag Round Rug S";
                    case "lc_shaground_m_rug": return "Shag Round Rug M";
                    case "lc_shaground_l_rug": return "Shag Round Rug L";
                    case "lc_vintagemedallion_s_rug": return "Vintage Medallion Rug S";
                    case "lc_vintagemedallion_m_rug": return "Vintage Medallion Rug M";
                    case "lc_vintagemedallion_l_rug": return "Vintage Medallion Rug L";
                    case "lc_wavecheck_s_rug": return "Wave Check Rug S";
                    case "lc_wavecheck_m_rug": return "Wave Check Rug M";
                    case "lc_wavecheck_l_rug": return "Wave Check Rug L";
                    case "lc_benidiamond_s_rug": return "Beni Diamond Rug S";
                    case "lc_benidiamond_m_rug": return "Beni Diamond Rug M";
                    case "lc_benidiamond_l_rug": return "Beni Diamond Rug L";
                    case "lc_bath_toilet_blush": return "Blush Toilet";
                    case "lc_bath_toilet_butter": return "Butter Toilet";
                    case "lc_bath_toilet_sage": return "Sage Toilet";
                    case "lc_bath_toilet_skyblue": return "SkyBlue Toilet";
                    case "lc_fireplace_mantel": return "White Mantel Fireplace";
                    case "lc_piano_black": return "Black Grand Piano";
                    case "lc_piano_white": return "White Grand Piano";
                    case "lc_microwave_cream": return "Cream Microwave";
                    case "lc_plant_fiddle": return "Fiddle Leaf Fig";
                    case "lc_plant_monstera": return "Monstera Plant";
                    case "lc_plant_snake": return "Snake Plant";
                    case "lc_shelf_roundedoak": return "Rounded Oak Shelf";
                    case "lc_shelf_cube3x3": return "White Cube Shelf";
                    case "lc_shelf_goldglass": return "Gold Glass Etagere";
                    case "lc_shelf_sagescallop": return "Sage Scallop Shelf";
                    case "lc_wallshelf_archcloud": return "Arch Cloud Wall Shelf";
                    case "lc_wallshelf_floatingoak": return "Floating Oak Wall Shelf";
                    case "lc_wallshelf_honeycomb": return "Honeycomb Wall Shelf";
                    case "lc_wallshelf_marblebrass": return "Marble Brass Wall Shelf";
                    case "lc_sconce_doublecandle": return "Double Candle Sconce";
                    case "lc_sconce_flutedblush": return "Fluted Blush Sconce";
                    case "lc_sconce_opalglobe": return "Opal Globe Sconce";
                    case "lc_sconce_pleatedshade": return "Pleated Shade Sconce";
                    case "lc_plant_olive": return "Olive Tree";
                    case "lc_umbrella_fluted": return "Fluted Umbrella Stand";
                    case "lc_bath_laddershelf": return "Bath Ladder Shelf";
                    case "lc_bath_stool_teak": return "Teak Bath Stool";
                    case "lc_shelf_archoak": return "Arch Oak Bookshelf";
                    case "lc_desk_blushscallop": return "Blush Scallop Desk";
                    case "lc_desk_oakpedestal": return "Oak Pedestal Desk";
                    case "lc_desk_sagehutch": return "Sage Hutch Desk";
                    case "lc_desk_whitewriter": return "White Writing Desk";
                    case "lc_doghouse_cottage": return "Cottage Dog House";
                    case "lc_plantstand_tiered": return "Tiered Plant Stand";
                    case "lc_stool_vanity_blush": return "Blush Vanity Stool";
                    case "lc_cart_rolling_mint": return "Mint Rolling Cart";
                    case "lc_dchair_oakpapercord": return "Oak Paper Cord Chair";
                    case "lc_dchair_sageupholstered": return "Sage Upholstered Chair";
                    case "lc_dchair_oakwindsor": return "Oak Windsor Chair";
                    case "lc_dchair_walnutcrossback": return "Walnut Crossback Chair";
                    case "lc_dtable_ashround": return "Ash Round Table";
                    case "lc_dtable_oakfarmhouse": return "Oak Farmhouse Table";
                    case "lc_dtable_walnutoval": return "Walnut Oval Table";
                    case "lc_dtable_whiteoaktrestle": return "White Oak Trestle Table";
                    case "lc_dtable_whitewashscandi": return "Whitewash Scandi Table";
                    case "lc_monitor_blusharch": return "Blush Arch Monitor";
                    case "lc_monitor_whiteoak": return "White Oak Monitor";
                    default: return null;
                }
            }

            /// <summary>
            /// Maps the four cozy_shop_ ids to the same id without the "shop_" segment and returns
            /// every other id unchanged, null included. For example, "cozy_shop_round_table"
            /// becomes "cozy_round_table" and "lc_piano_black" stays "lc_piano_black". None of the
            /// outputs is itself a case label, so a second call changes nothing.
            /// </summary>
            public static string CzExtraCanonicalId(string id)
            {
                switch (id)
                {
                    case "cozy_shop_kitchen_table": return "cozy_kitchen_table";
                    case "cozy_shop_round_table": return "cozy_round_table";
                    case "cozy_shop_table_tablecloth": return "cozy_table_tablecloth";
                    case "cozy_shop_coffee_table_marina": return "cozy_coffee_table_marina";
                    default: return id;
                }
            }

            /// <summary>
            /// Returns a scale factor per id. Only the labels below get their own value, and every
            /// other id, unknown ones and null included, gets the 1.85 default. For example,
            /// "cozy_shop_round_table" yields 1.1, while "cozy_shop_kitchen_table" has no label and
            /// yields 1.85.
            /// </summary>
            public static float CzExtraFurnitureScale(string id)
            {
                switch (id)
                {
                    case "cozy_shop_round_table": return 1.1f;
                    case "cozy_shop_coffee_table_marina": return 1.2f;
                    // Stacked labels share the one return below them, so all three beds get 1.3
                    // and all three fridges get 1.75.
                    case "lc_bed_blue_single":
                    case "lc_bed_pink_queen":
                    case "lc_bed_white_queen": return 1.3f;
                    case "lc_fridge_cream":
                    case "lc_fridge_mint":
                    case "lc_fridge_pink": return 1.75f;
                    case "lc_chair_cognac": return 1.5f;
                    case "lc_fireplace_cream": return 2.3f;
                    // The default also applies to ids that CzExtraFurnitureName lists by name,
                    // such as every rug, bathtub and piano, so each of those gets 1.85.
                    default: return 1.85f;
                }
            }

            /// <summary>
            /// Builds one file path per save slot. If VanillaSlotName is null, "default" is passed
            /// to SafeSlot in its place. If SafeSlot returned "slot1", the path would be
            /// persistentDataPath joined with "CozyRoom_KitchenCabinet_slot1.json" using the
            /// platform's directory separator.
            /// </summary>
            public static string CzKcPath()
            {
                return Path.Combine(Application.persistentDataPath, "CozyRoom_KitchenCabinet_" + CozyComputerManager.SafeSlot(CozyComputerManager.VanillaSlotName ?? "default") + ".json");
            }

            /// <summary>
            /// Treats model.meshes, model.names and model.materials as parallel arrays indexed
            /// together. The loop length comes from meshes alone, so a shorter names or materials
            /// array throws IndexOutOfRangeException partway through, after some parts already
            /// exist. The new objects are not returned and are reachable only through their
            /// parents. A model with zero meshes creates nothing.
            /// </summary>
            public static void CzKcAddParts(CozyImportedFurniture.Model model, Transform parent, Transform kbParent)
            {
                for (int i = 0; i < model.meshes.Length; i++)
                {
                    // Each part goes under parent unless it qualifies for kbParent in the check
                    // below.
                    Transform target = parent;
                    // ReferenceEquals tests only whether the C# reference is null and skips
                    // Unity's overloaded equality, so a destroyed Transform still counts as
                    // present here. Passing a null kbParent puts every part, "KB_" ones included,
                    // under parent. The prefix test is ordinal and case-sensitive, so "kb_Lid"
                    // stays under parent, and a null name throws.
                    if (!ReferenceEquals(kbParent, null) && model.names[i].StartsWith("KB_", StringComparison.Ordinal))
                    {
                        target = kbParent;
                    }
                    // The GameObject takes the mesh's name, which keeps the "KB_" prefix on those
                    // parts.
                    GameObject part = new GameObject(model.names[i]);
                    // With worldPositionStays false, the new object keeps its default local
                    // position (zero), rotation (identity) and scale (one). It therefore sits
                    // exactly on the target's origin and inherits the target's transform.
                    part.transform.SetParent(target, false);
                    // sharedMesh and sharedMaterial store references to the model's assets without
                    // making per-renderer copies. Any later change to those mesh or material
                    // objects shows on every part and every other renderer that uses them.
                    part.AddComponent<MeshFilter>().sharedMesh = model.meshes[i];
                    part.AddComponent<MeshRenderer>().sharedMaterial = model.materials[i];
                }
            }
        }
    }
