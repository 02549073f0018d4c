/*
 * Supplies English display text for shop catalog ids, the seat prompt strings, and several helpers
 * that run while the player is in the room. Those helpers cover a per-frame room-motion check, a
 * rescue that sends a player who leaves the room's bounds back to the ship, and a deferred storage
 * interaction that waits for a grab animation to end. CzRisSend and CzRisOnState form a
 * host-to-client sync of loose items. The host gathers grabbable items inside a box around the
 * active room and sends their poses relative to the room, and each client reads the same record
 * layout back and places the matching spawned items. Static fields on CzState carry state between
 * calls: the seat tip cache, the motion memo for the current frame, and the pending grab request.
 */
using System;
using BepInEx.Logging;
using CozyRoom;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

internal sealed partial class CozyRoomRuntime
{
	internal partial struct CzState
	{
		/// <summary>
		/// Returns the English description for a catalog id, or an empty string for any id not
		/// listed. That includes the furn_, store_ and deco_ ids that CzEnName names. A null item
		/// throws on it.id, while a null id matches nothing and also yields an empty string.
		/// </summary>
		public static string CzEnDesc(ShopItem it)
		{
			string id = it.id;
			// == on strings is an ordinal, case-sensitive comparison, so "Cozy_pink_desk" or an id
			// with a trailing space falls through every test to the empty string.
			if (id == "cozy_pink_desk")
			{
				return "Pink study desk set";
			}
			if (id == "cozy_wood_desk")
			{
				return "Wooden computer desk";
			}
			if (id == "cozy_white_desk")
			{
				return "White desk";
			}
			if (id == "cozy_office_desk")
			{
				return "Office desk";
			}
			if (id == "cozy_pink_bed")
			{
				return "Pink bed";
			}
			if (id == "cozy_basic_bed")
			{
				return "Basic bed";
			}
			if (id == "cozy_whitewood_bed")
			{
				return "White wood bed";
			}
			if (id == "cozy_2f_bed")
			{
				return "Loft bed";
			}
			if (id == "cozy_white_bed")
			{
				return "White bed";
			}
			if (id == "cozy_pink_sofa")
			{
				return "Pink sofa";
			}
			if (id == "cozy_retro_fridge")
			{
				return "Soft mint retro fridge with plenty of storage";
			}
			if (id == "cozy_sofa_3230")
			{
				return "Two-seat sofa with a wide seat and classic backrest";
			}
			if (id == "cozy_sofa_couch")
			{
				return "Two-seat sofa with comfy fabric cushions";
			}
			if (id == "cozy_basic_sofa_new")
			{
				return "Simple two-seat sofa";
			}
			if (id == "cozy_sofa_chair")
			{
				return "Cozy armchair for one";
			}
			if (id == "cozy_bean_bag")
			{
				return "Checkered bean bag chair";
			}
			if (id == "cozy_white_sofa")
			{
				return "White sofa";
			}
			if (id == "cozy_sky_blue_sofa")
			{
				return "Sky blue sofa";
			}
			if (id == "cozy_white_rug")
			{
				return "White rug";
			}
			if (id == "cozy_white_rug_m")
			{
				return "White rug (medium)";
			}
			if (id == "cozy_white_rug_l")
			{
				return "White rug (large)";
			}
			if (id == "cozy_blue_check_rug")
			{
				return "Blue check rug";
			}
			if (id == "cozy_wrinkled_rug")
			{
				return "Wrinkled rug";
			}
			if (id == "cozy_book_shelf_b")
			{
				return "Wooden ladder bookshelf with four shelves";
			}
			if (id == "cozy_room_shelves")
			{
				return "Black display shelves with many cubbies";
			}
			if (id == "cozy_table_furniture")
			{
				return "Low storage unit with a top and drawers";
			}
			if (id == "cozy_wall_shelf")
			{
				return "Two-tier wooden wall shelf";
			}
			if (id == "cozy_white_shelf")
			{
				return "Simple white bookcase";
			}
			if (id == "cozy_wooden_display_shelves")
			{
				return "Wooden grid display shelves";
			}
			if (id == "cozy_bath")
			{
				return "Roomy bathtub";
			}
			if (id == "cozy_toilet_paper_holder")
			{
				return "Toilet paper holder";
			}
			if (id == "cozy_toilet")
			{
				return "Toilet. B to move, E to sit";
			}
			if (id == "cozy_washing_machine")
			{
				return "Front-load washing machine";
			}
			if (id == "cozy_sink_with_cabinet")
			{
				return "Sink with a cabinet";
			}
			if (id == "cozy_sink_with_faucet")
			{
				return "Simple sink with a faucet";
			}
			if (id == "cozy_turntable")
			{
				return "Pastel cube turntable that plays your music. B to place, X to store";
			}
			// The five *_default ids describe returning a surface or the door to its original
			// look, and each has a matching "Default" name in CzEnName.
			if (id == "wall_default")
			{
				return "Back to the original wall";
			}
			if (id == "floor_default")
			{
				return "Back to the original floor";
			}
			if (id == "bath_wall_default")
			{
				return "Back to the original sky blue bathroom tiles";
			}
			if (id == "bath_floor_default")
			{
				return "Back to the original bathroom floor";
			}
			if (id == "door_default")
			{
				return "Back to the original wooden door";
			}
			if (id == "wall_warm_cream")
			{
				return "Warm cream linen wallpaper";
			}
			if (id == "wall_pastel_pink")
			{
				return "Soft pink linen wallpaper";
			}
			if (id == "wall_mint_sage")
			{
				return "Calm sage green linen wallpaper";
			}
			if (id == "wall_cozy_wood")
			{
				return "Light vertical wood paneling";
			}
			if (id == "wall_starry_night")
			{
				return "Lilac wallpaper with yellow and pink stars";
			}
			if (id == "wall_polka_peach")
			{
				return "Apricot wallpaper with white polka dots";
			}
			if (id == "wall_gingham_strawberry")
			{
				return "Sweet pink gingham check";
			}
			if (id == "wall_cloud_sky")
			{
				return "Sky blue wallpaper with fluffy clouds";
			}
			if (id == "wall_stripe_mint")
			{
				return "Fresh mint vertical stripes";
			}
			if (id == "wall_floral_damask")
			{
				return "Classic beige wallpaper with a soft floral pattern";
			}
			if (id == "wall_white_shiplap")
			{
				return "Long horizontal white wood panels";
			}
			if (id == "wall_lavender_linen")
			{
				return "Soft lavender linen wallpaper";
			}
			if (id == "wall_skyblue_linen")
			{
				return "Clear sky blue linen wallpaper";
			}
			if (id == "wall_white_brick")
			{
				return "Painted white brick, cafe style";
			}
			if (id == "wall_british_check")
			{
				return "Vintage beige check pattern";
			}
			if (id == "floor_herringbone_wood")
			{
				return "Warm oak herringbone floor";
			}
			if (id == "floor_white_marble")
			{
				return "Diagonal beige marble-look tiles";
			}
			if (id == "floor_checker_retro")
			{
				return "Vintage black and white check tiles";
			}
			if (id == "floor_cozy_tatami")
			{
				return "Traditional woven tatami mats";
			}
			if (id == "floor_plush_carpet")
			{
				return "Fluffy wall-to-wall cream carpet";
			}
			if (id == "floor_walnut_plank")
			{
				return "Dark walnut wood planks";
			}
			if (id == "floor_light_oak")
			{
				return "Clean light oak planks";
			}
			if (id == "floor_whitewash_herringbone")
			{
				return "Whitewashed herringbone wood";
			}
			if (id == "floor_grey_stone")
			{
				return "Large grey stone tiles";
			}
			if (id == "floor_cream_tile")
			{
				return "Long cream tiles laid side by side";
			}
			if (id == "floor_sage_diagonal")
			{
				return "Diagonal sage green tiles";
			}
			if (id == "floor_mint_hex")
			{
				return "Small mint hexagon tiles";
			}
			if (id == "floor_grey_teddy")
			{
				return "Fluffy light grey carpet";
			}
			if (id == "floor_pink_checker")
			{
				return "Pink and white check floor";
			}
			if (id == "floor_pastel_patchwork")
			{
				return "Patchwork floor with little hearts";
			}
			if (id == "bath_wall_white_subway")
			{
				return "White wall with white subway tiles below";
			}
			if (id == "bath_wall_sage")
			{
				return "White wall with sage green tiles below";
			}
			if (id == "bath_wall_blue")
			{
				return "White wall with vintage blue tiles below";
			}
			if (id == "bath_wall_pink")
			{
				return "White wall with rosy pink tiles below";
			}
			if (id == "bath_wall_cream")
			{
				return "White wall with ivory tiles below";
			}
			if (id == "bath_wall_lavender")
			{
				return "White wall with lavender tiles below";
			}
			if (id == "bath_wall_white_hex")
			{
				return "White wall with white hexagon tiles below";
			}
			if (id == "bath_wall_peach_fishscale")
			{
				return "White wall with peach scale tiles below";
			}
			if (id == "bath_wall_sage_zellige")
			{
				return "White wall with handmade green tiles below";
			}
			if (id == "bath_wall_lemon_square")
			{
				return "White wall with yellow square tiles below";
			}
			if (id == "bath_floor_white")
			{
				return "Bright white diagonal tiles";
			}
			if (id == "bath_floor_grey")
			{
				return "Calm grey diagonal tiles";
			}
			if (id == "bath_floor_mint")
			{
				return "Mint mosaic tiles";
			}
			if (id == "bath_floor_terracotta")
			{
				return "Warm terracotta tiles with dots";
			}
			if (id == "bath_floor_penny_white")
			{
				return "Small round white tiles";
			}
			if (id == "bath_floor_hex_flower")
			{
				return "White hex tiles with black dots";
			}
			if (id == "bath_floor_blue_check")
			{
				return "Sky blue and white check tiles";
			}
			if (id == "bath_floor_pebble")
			{
				return "Smooth pebble floor";
			}
			if (id == "bath_floor_terrazzo")
			{
				return "Beige terrazzo with colorful chips";
			}
			if (id == "door_white_shaker")
			{
				return "White five-panel door with a gold knob";
			}
			if (id == "door_oak_arch")
			{
				return "Warm oak with arch molding and a black handle";
			}
			if (id == "door_glass_white")
			{
				return "White door with frosted glass panes";
			}
			if (id == "door_sage_heart")
			{
				return "Round panels with a heart";
			}
			if (id == "door_pink_porthole")
			{
				return "Round window and a wavy pattern";
			}
			if (id == "lc_bed_blue_single")
			{
				return "White wood single bed with a bookcase headboard";
			}
			if (id == "lc_bed_pink_queen")
			{
				return "Cream queen bed with pink silk bedding";
			}
			if (id == "lc_bed_white_queen")
			{
				return "White wood queen bed with a beige throw";
			}
			// The three fridge colours share one description, as do the mirror, sconce, piano,
			// rug-size and bathroom-colour variants further down. Only the id differs between
			// them.
			if (id == "lc_fridge_cream")
			{
				return "Two-door retro fridge. Store scrap on 5 shelves, a crisper and 4 door bins";
			}
			if (id == "lc_fridge_mint")
			{
				return "Two-door retro fridge. Store scrap on 5 shelves, a crisper and 4 door bins";
			}
			if (id == "lc_fridge_pink")
			{
				return "Two-door retro fridge. Store scrap on 5 shelves, a crisper and 4 door bins";
			}
			if (id == "lc_sofa2_powderblue")
			{
				return "Tufted loveseat with a knit blanket (seats 2)";
			}
			if (id == "lc_sofa2_blush")
			{
				return "Round-arm loveseat with cushions (seats 2)";
			}
			if (id == "lc_chair_lilac")
			{
				return "Velvet armchair with gold legs";
			}
			if (id == "lc_chair_boucle")
			{
				return "Round boucle chair with a pink cushion";
			}
			if (id == "lc_sofa2_sage")
			{
				return "Loveseat on an oak base (seats 2)";
			}
			if (id == "lc_sofa2_butter")
			{
				return "Boucle loveseat with cushions (seats 2)";
			}
			if (id == "lc_sofa2_oat")
			{
				return "Linen loveseat with a skirt (seats 2)";
			}
			if (id == "lc_chair_cognac")
			{
				return "Oak and leather lounge chair";
			}
			if (id == "lc_tv_retro_mint")
			{
				return "E to turn on and off. A new channel every time (8 channels)";
			}
			if (id == "lc_fireplace_cream")
			{
				return "Cast iron stove. E to light the fire, E again to put it out";
			}
			if (id == "lc_fireplace_mantel")
			{
				return "White marble fireplace. E to light the fire, E again to put it out";
			}
			if (id == "lc_bath_washer_white")
			{
				return "Front-load washer. E opens and closes the door";
			}
			if (id == "lc_wardrobe_sage")
			{
				return "Double wardrobe with a drawer. Store items inside";
			}
			if (id == "lc_wardrobe_white")
			{
				return "Shaker double wardrobe. Store items inside";
			}
			if (id == "lc_wardrobe_oak")
			{
				return "Oak and rattan double wardrobe. Store items inside";
			}
			if (id == "lc_wardrobe_blush")
			{
				return "Fluted double wardrobe. Store items inside";
			}
			if (id == "lc_dresser_vanity")
			{
				return "Vanity with a mirror and three drawers for storage";
			}
			if (id == "lc_nightstand_sage")
			{
				return "Fluted nightstand. Two shelves behind the door";
			}
			if (id == "lc_nightstand_butter")
			{
				return "Rattan nightstand. Drawer and cabinet storage";
			}
			if (id == "lc_nightstand_oak")
			{
				return "Oak nightstand. Drawer and open shelf storage";
			}
			if (id == "lc_floormirror_pink")
			{
				return "Floor mirror that really reflects you";
			}
			if (id == "lc_floormirror_white")
			{
				return "Floor mirror that really reflects you";
			}
			if (id == "lc_floormirror_oak")
			{
				return "Floor mirror that really reflects you";
			}
			if (id == "lc_floormirror_brass")
			{
				return "Floor mirror that really reflects you";
			}
			if (id == "lc_coatrack_oak")
			{
				return "Oak coat rack (decor)";
			}
			if (id == "lc_piano_black")
			{
				return "Sit on the bench with E, press E on the keys to play";
			}
			if (id == "lc_piano_white")
			{
				return "Sit on the bench with E, press E on the keys to play";
			}
			if (id == "lc_microwave_cream")
			{
				return "Retro microwave. E opens the door, store items inside";
			}
			if (id == "lc_plant_fiddle")
			{
				return "Potted fiddle leaf fig";
			}
			if (id == "lc_plant_monstera")
			{
				return "Potted monstera";
			}
			if (id == "lc_plant_snake")
			{
				return "Potted snake plant";
			}
			if (id == "lc_plant_olive")
			{
				return "Olive tree in a basket pot";
			}
			if (id == "lc_shelf_roundedoak")
			{
				return "Store items on all 5 shelves";
			}
			if (id == "lc_shelf_cube3x3")
			{
				return "Store items in all 9 cubes";
			}
			if (id == "lc_shelf_goldglass")
			{
				return "Glass shelves. Store items on all 5";
			}
			if (id == "lc_shelf_sagescallop")
			{
				return "Store items on all 4 shelves";
			}
			if (id == "lc_wallshelf_archcloud")
			{
				return "Hangs on a wall. 2 shelves of storage";
			}
			if (id == "lc_wallshelf_floatingoak")
			{
				return "Hangs on a wall. 3 shelves of storage";
			}
			if (id == "lc_wallshelf_honeycomb")
			{
				return "Hangs on a wall. 3 cubbies of storage";
			}
			if (id == "lc_wallshelf_marblebrass")
			{
				return "Hangs on a wall. 2 shelves of storage";
			}
			if (id == "lc_sconce_doublecandle")
			{
				return "Hangs on a wall. E to turn on and off";
			}
			if (id == "lc_sconce_flutedblush")
			{
				return "Hangs on a wall. E to turn on and off";
			}
			if (id == "lc_sconce_opalglobe")
			{
				return "Hangs on a wall. E to turn on and off";
			}
			if (id == "lc_sconce_pleatedshade")
			{
				return "Hangs on a wall. E to turn on and off";
			}
			if (id == "lc_umbrella_fluted")
			{
				return "Ceramic stand with two umbrellas";
			}
			if (id == "lc_bath_laddershelf")
			{
				return "Three-tier ladder shelf with towels (all shelves store items)";
			}
			if (id == "lc_bath_stool_teak")
			{
				return "Small wooden stool you can sit on";
			}
			if (id == "lc_shelf_archoak")
			{
				return "Five-tier arched bookcase (all shelves store items)";
			}
			if (id == "lc_desk_blushscallop")
			{
				return "Scalloped pink desk. Top and drawer storage";
			}
			if (id == "lc_desk_oakpedestal")
			{
				return "Four-drawer oak desk. Top and drawer storage";
			}
			if (id == "lc_desk_sagehutch")
			{
				return "Desk with upper and lower shelves. Top, shelf and drawer storage";
			}
			if (id == "lc_desk_whitewriter")
			{
				return "Two-drawer white desk. Top and drawer storage";
			}
			if (id == "lc_doghouse_cottage")
			{
				return "Blue roof dog house with a cushion and bowl";
			}
			if (id == "lc_plantstand_tiered")
			{
				return "Wooden stand with three potted plants";
			}
			if (id == "lc_stool_vanity_blush")
			{
				return "Round boucle stool (E to sit)";
			}
			if (id == "lc_cart_rolling_mint")
			{
				return "Three-tier cart on wheels (all tiers store items)";
			}
			if (id == "lc_dchair_oakpapercord")
			{
				return "Woven seat dining chair (E to sit)";
			}
			if (id == "lc_dchair_sageupholstered")
			{
				return "Padded dining chair (E to sit)";
			}
			if (id == "lc_dchair_oakwindsor")
			{
				return "Spindle back dining chair (E to sit)";
			}
			if (id == "lc_dchair_walnutcrossback")
			{
				return "X-back dining chair (E to sit)";
			}
			if (id == "lc_dtable_ashround")
			{
				return "Round wooden dining table (items on top)";
			}
			if (id == "lc_dtable_oakfarmhouse")
			{
				return "Long chunky dining table (items on top)";
			}
			if (id == "lc_dtable_walnutoval")
			{
				return "Oval table with brass feet (items on top)";
			}
			if (id == "lc_dtable_whiteoaktrestle")
			{
				return "Long trestle table (items on top)";
			}
			if (id == "lc_dtable_whitewashscandi")
			{
				return "Light wood dining table (items on top)";
			}
			if (id == "lc_monitor_blusharch")
			{
				return "Put it on a desk. E turns the screen on and off";
			}
			if (id == "lc_monitor_whiteoak")
			{
				return "Put it on a desk. E turns the screen on and off";
			}
			if (id == "lc_bath_tub_skyblue")
			{
				return "Clawfoot tub. E fills it (stops when full), E again drains it";
			}
			if (id == "lc_bath_vanity_skyblue")
			{
				return "Vanity sink. E fills it (stops when full), E again drains it";
			}
			if (id == "lc_bath_mirror_skyblue")
			{
				return "Arched mirror that really reflects you";
			}
			if (id == "lc_bath_toilet_skyblue")
			{
				return "E to sit, W to stand up";
			}
			if (id == "lc_bath_tub_blush")
			{
				return "Clawfoot tub. E fills it (stops when full), E again drains it";
			}
			if (id == "lc_bath_vanity_blush")
			{
				return "Vanity sink. E fills it (stops when full), E again drains it";
			}
			if (id == "lc_bath_mirror_blush")
			{
				return "Arched mirror that really reflects you";
			}
			if (id == "lc_bath_toilet_blush")
			{
				return "E to sit, W to stand up";
			}
			if (id == "lc_bath_tub_butter")
			{
				return "Clawfoot tub. E fills it (stops when full), E again drains it";
			}
			if (id == "lc_bath_vanity_butter")
			{
				return "Vanity sink. E fills it (stops when full), E again drains it";
			}
			if (id == "lc_bath_mirror_butter")
			{
				return "Arched mirror that really reflects you";
			}
			if (id == "lc_bath_toilet_butter")
			{
				return "E to sit, W to stand up";
			}
			if (id == "lc_bath_tub_sage")
			{
				return "Clawfoot tub. E fills it (stops when full), E again drains it";
			}
			if (id == "lc_bath_vanity_sage")
			{
				return "Vanity sink. E fills it (stops when full), E again drains it";
			}
			if (id == "lc_bath_mirror_sage")
			{
				return "Arched mirror that really reflects you";
			}
			if (id == "lc_bath_toilet_sage")
			{
				return "E to sit, W to stand up";
			}
			if (id == "lc_juteoval_s_rug")
			{
				return "Woven natural jute rug";
			}
			if (id == "lc_juteoval_m_rug")
			{
				return "Woven natural jute rug";
			}
			if (id == "lc_juteoval_l_rug")
			{
				return "Woven natural jute rug";
			}
			if (id == "lc_scallopmint_s_rug")
			{
				return "Cozy rug with a wavy edge";
			}
			if (id == "lc_scallopmint_m_rug")
			{
				return "Cozy rug with a wavy edge";
			}
			if (id == "lc_scallopmint_l_rug")
			{
				return "Cozy rug with a wavy edge";
			}
			if (id == "lc_shaground_s_rug")
			{
				return "Fluffy cream shag rug";
			}
			if (id == "lc_shaground_m_rug")
			{
				return "Fluffy cream shag rug";
			}
			if (id == "lc_shaground_l_rug")
			{
				return "Fluffy cream shag rug";
			}
			if (id == "lc_vintagemedallion_s_rug")
			{
				return "Classic rug with tassels";
			}
			if (id == "lc_vintagemedallion_m_rug")
			{
				return "Classic rug with tassels";
			}
			if (id == "lc_vintagemedallion_l_rug")
			{
				return "Classic rug with tassels";
			}
			if (id == "lc_wavecheck_s_rug")
			{
				return "Yellow and white wave pattern";
			}
			if (id == "lc_wavecheck_m_rug")
			{
				return "Yellow and white wave pattern";
			}
			if (id == "lc_wavecheck_l_rug")
			{
				return "Yellow and white wave pattern";
			}
			if (id == "lc_benidiamond_s_rug")
			{
				return "Moroccan rug with tassels";
			}
			if (id == "lc_benidiamond_m_rug")
			{
				return "Moroccan rug with tassels";
			}
			if (id == "lc_benidiamond_l_rug")
			{
				return "Moroccan rug with tassels";
			}
			// An empty string rather than null is the miss value, so a caller can test its length
			// or concatenate it without a null check.
			return "";
		}

		/// <summary>
		/// English shop name for the catalog entries whose name is Korean, by exact, case-sensitive
		/// id. Every other entry already has an English name, so any id not listed returns it.name.
		/// </summary>
		public static string CzEnName(ShopItem it)
		{
			// A null id goes to the default branch and returns it.name. Ids such as cozy_pink_desk
			// or lc_piano_black, which have descriptions in CzEnDesc but no case here, also keep
			// it.name.
			switch (it.id)
			{
			case "furn_living_sofa": return "Marshmallow 3-Seat Fabric Sofa";
			case "furn_master_bed": return "Hotel-Style Queen Double Bed";
			case "furn_sub_bed": return "Cozy Single Daybed";
			case "furn_master_vanity": return "LED Mirror Vanity Set";
			case "furn_study_desk": return "Wide Wooden L-Shaped Computer Desk";
			case "furn_gaming_chair": return "Ergonomic Reclining Gaming Chair";
			case "furn_dining_island": return "Island Home Café Table & Bar Stools";
			case "furn_living_table": return "Oval Wooden Living Room Tea Table";
			case "furn_bathtub_luxury": return "French Antique Bubble Bathtub";
			case "furn_bathroom_sink": return "Hotel-Style Marble Sink & Cabinet";
			case "store_glass_showcase": return "LED 4-Tier Glass Showcase";
			case "store_tool_wallrack": return "Magnetic Wall Tool Rack";
			case "store_large_bookshelf": return "Wooden 5-Tier Open Bookshelf";
			case "store_kitchen_fridge": return "Mint Pastel 2-Door Smart Fridge";
			case "store_wardrobe_closet": return "Large White Wood Wardrobe";
			case "store_treasure_chest": return "Antique Wooden Treasure Chest";
			case "wall_warm_cream": return "Wallpaper: Cream Linen";
			case "wall_pastel_pink": return "Wallpaper: Pastel Pink Linen";
			case "wall_mint_sage": return "Wallpaper: Sage Mint Linen";
			case "wall_cozy_wood": return "Wallpaper: Natural Wood Panel";
			case "wall_starry_night": return "Wallpaper: Dreamland Stars";
			case "floor_herringbone_wood": return "Floor: Herringbone Wood";
			case "floor_white_marble": return "Floor: Beige Diagonal Tile";
			case "floor_checker_retro": return "Floor: Retro Checkerboard Tile";
			case "floor_cozy_tatami": return "Floor: Tatami Mat";
			case "floor_plush_carpet": return "Floor: Cream Teddy Carpet";
			case "bath_wall_white_subway": return "Bath Wall: White Subway Tile";
			case "bath_wall_sage": return "Bath Wall: Sage Green Tile";
			case "bath_wall_blue": return "Bath Wall: Dusty Blue Tile";
			case "bath_wall_pink": return "Bath Wall: Blush Pink Tile";
			case "bath_wall_cream": return "Bath Wall: Cream Beige Tile";
			case "bath_floor_white": return "Bath Floor: White Diagonal Tile";
			case "bath_floor_grey": return "Bath Floor: Grey Diagonal Tile";
			case "bath_floor_mint": return "Bath Floor: Mint Mosaic";
			case "bath_floor_terracotta": return "Bath Floor: Terracotta Pattern Tile";
			case "deco_giant_teddy": return "Giant 2 m Teddy Bear";
			case "deco_espresso_machine": return "Home Café Capsule Espresso Machine";
			case "deco_sunset_lamp": return "Sunset Mood Lamp";
			case "deco_monstera_plant": return "Large Air-Purifying Monstera Plant";
			case "deco_retro_tv_console": return "Retro Game Console & CRT TV";
			case "deco_turntable_audio": return "Vintage Wood Turntable Player";
			case "wall_default": return "Wallpaper: Default";
			case "floor_default": return "Floor: Default";
			case "bath_wall_default": return "Bath Wall: Default Sky Blue Tile";
			case "bath_floor_default": return "Bath Floor: Default";
			case "wall_polka_peach": return "Wallpaper: Peach Polka Dot";
			case "wall_gingham_strawberry": return "Wallpaper: Strawberry Milk Gingham";
			case "wall_cloud_sky": return "Wallpaper: Fluffy Cloud Sky";
			case "wall_stripe_mint": return "Wallpaper: Mint Stripe";
			case "wall_floral_damask": return "Wallpaper: Floral Damask";
			case "wall_white_shiplap": return "Wallpaper: White Shiplap";
			case "wall_lavender_linen": return "Wallpaper: Lavender Linen";
			case "wall_skyblue_linen": return "Wallpaper: Sky Blue Linen";
			case "wall_white_brick": return "Wallpaper: White Brick";
			case "wall_british_check": return "Wallpaper: British Check";
			case "floor_walnut_plank": return "Floor: Dark Walnut Plank";
			case "floor_light_oak": return "Floor: Light Oak Plank";
			case "floor_whitewash_herringbone": return "Floor: Whitewash Herringbone";
			case "floor_grey_stone": return "Floor: Grey Stone Tile";
			case "floor_cream_tile": return "Floor: Cream Rectangle Tile";
			case "floor_sage_diagonal": return "Floor: Sage Diagonal Tile";
			case "floor_mint_hex": return "Floor: Mint Hexagon Tile";
			case "floor_grey_teddy": return "Floor: Grey Teddy Carpet";
			case "floor_pink_checker": return "Floor: Pink Checkerboard";
			case "floor_pastel_patchwork": return "Floor: Pastel Patchwork";
			case "bath_wall_lavender": return "Bath Wall: Lavender Subway Tile";
			case "bath_wall_white_hex": return "Bath Wall: White Hexagon Tile";
			case "bath_wall_peach_fishscale": return "Bath Wall: Peach Fish-Scale Tile";
			case "bath_wall_sage_zellige": return "Bath Wall: Sage Zellige Tile";
			case "bath_wall_lemon_square": return "Bath Wall: Lemon Square Tile";
			case "bath_floor_penny_white": return "Bath Floor: White Penny Tile";
			case "bath_floor_hex_flower": return "Bath Floor: Black & White Hex Mosaic";
			case "bath_floor_blue_check": return "Bath Floor: Blue Check Tile";
			case "bath_floor_pebble": return "Bath Floor: Pebbles";
			case "bath_floor_terrazzo": return "Bath Floor: Beige Terrazzo";
			case "door_default": return "Door: Default";
			case "door_white_shaker": return "Door: White Shaker";
			case "door_oak_arch": return "Door: Oak Arch";
			case "door_glass_white": return "Door: Half-Glass White";
			case "door_sage_heart": return "Door: Pastel Sage";
			case "door_pink_porthole": return "Door: Pink Porthole";
			default: return it.name;
			}
		}

		/// <summary>
		/// Builds the prompt for seat i of n. i is zero-based and shown one-based, so i = 0, n = 2
		/// gives the escaped prefix text followed by " / Sit (1/2)". Each call allocates a new
		/// string.
		/// </summary>
		public static string CzSeatTipBuild(int i, int n)
		{
			return "[E] \uc549\uae30 / Sit (" + (i + 1).ToString() + "/" + n.ToString() + ")";
		}

		/// <summary>
		/// Returns the seat prompt, reusing a cached string when both numbers are small, so
		/// repeated calls for the same seat do not concatenate anew.
		/// </summary>
		public static string CzSeatTip(int i, int n)
		{
			// The uint casts turn a negative value into a large one, so a single comparison keeps
			// both i and n in 0..15. Anything else skips the cache.
			if ((uint)i < 16u && (uint)n < 16u)
			{
				// The 16 × 16 table is created on first use and then shared by all later calls.
				if (czSeatTips == null)
				{
					czSeatTips = new string[256];
				}
				// Each (i, n) pair owns one slot. For example, i = 2, n = 4 uses slot 2 * 16 + 4 =
				// 36, and the largest pair (15, 15) uses slot 255, the last one.
				string text = czSeatTips[i * 16 + n];
				if (text == null)
				{
					text = CzSeatTipBuild(i, n);
					czSeatTips[i * 16 + n] = text;
				}
				return text;
			}
			// Out-of-range pairs, such as n = 20 or i = -1, still get a correct string, just
			// without caching.
			return CzSeatTipBuild(i, n);
		}

		/// <summary>
		/// Reports whether the active room moved recently, or whether the ship is in a travel
		/// state. Once triggered, the result stays true for 10 frames after the last trigger.
		/// </summary>
		public static bool CzRoomMoving()
		{
			// The result is computed once per frame and then replayed, so extra calls in the same
			// frame neither add cost nor shift the saved pose.
			if (Time.frameCount == czMovFrame)
			{
				return czMov;
			}
			czMovFrame = Time.frameCount;
			// With no active room the answer is false. The saved pose is left as it is, so the
			// first check after a room appears compares against the older pose.
			if (!CozyRoomPlugin.ActiveRoomInstance)
			{
				czMov = false;
				return false;
			}
			Transform transform = CozyRoomPlugin.ActiveRoomInstance.transform;
			Vector3 position = transform.position;
			Quaternion rotation = transform.rotation;
			// A squared distance above 1e-6 means a move of more than 0.001 units, and the angle
			// limit is 0.01 degrees. Both are measured against the pose saved at the previous
			// check, not the previous frame, so movement between sparse calls is still caught.
			if ((position - czRoomPos).sqrMagnitude > 1E-06f || Quaternion.Angle(rotation, czRoomRot) > 0.01f)
			{
				// Pushes the deadline forward rather than setting a flag. Continuous motion
				// therefore keeps extending it, and the result only turns false 10 frames after
				// motion stops.
				czMovUntil = Time.frameCount + 10;
			}
			// The ship leaving, or being neither in the ship phase nor landed, counts as moving
			// even when the room itself has not changed pose.
			if (StartOfRound.Instance && (StartOfRound.Instance.shipIsLeaving || (!StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.shipHasLanded)))
			{
				czMovUntil = Time.frameCount + 10;
			}
			// The current pose becomes the baseline for the next comparison.
			czRoomPos = position;
			czRoomRot = rotation;
			// For example, motion seen at frame 100 sets the deadline to 110. Calls return true
			// through frame 110 and false from 111, unless motion occurs again.
			czMov = Time.frameCount <= czMovUntil;
			return czMov;
		}

		/// <summary>
		/// Sends the local living player back to the ship when they are in the hideout and have
		/// left the room's space. This catches falls through the floor or walking far out of the
		/// room.
		/// </summary>
		public static void CzFallCheck()
		{
			// The check runs only on frames whose count is a multiple of 10, so a player may stay
			// out of bounds for up to nine frames before being moved.
			if (TeleportPatches.IsInHideout && Time.frameCount % 10 == 0 && (bool)CozyRoomPlugin.ActiveRoomInstance)
			{
				GameNetworkManager instance = GameNetworkManager.Instance;
				if (!instance)
				{
					return;
				}
				PlayerControllerB localPlayerController = instance.localPlayerController;
				if ((bool)localPlayerController && !localPlayerController.isPlayerDead)
				{
					// The player's position is taken in room space, so the bounds follow the room
					// wherever its instance is placed or rotated.
					Vector3 vector = CozyRoomPlugin.ActiveRoomInstance.transform.InverseTransformPoint(localPlayerController.transform.position);
					// Limits are strict. For example, y = -12 or x = 80 stays, while y = -12.1 or
					// x = 80.1 triggers the teleport. There is no upper limit on y.
					if (vector.y < -12f || vector.x > 80f || vector.x < -80f || vector.z > 80f || vector.z < -80f)
					{
						TeleportPatches.TeleportPlayerBackToShip(localPlayerController);
					}
				}
			}
		}

		/// <summary>
		/// Completes a pending storage interaction for czGwPlayer on czGwStore once that player's
		/// grab animation has finished. The pending request is dropped if either reference is gone
		/// or the unscaled-time deadline czGwUntil has passed.
		/// </summary>
		public static void CzGrabWaitTick()
		{
			if ((bool)czGwStore)
			{
				// At exactly czGwUntil the request is still pending, because only a time strictly
				// greater than the deadline cancels it. Unscaled time keeps the deadline running
				// even when Time.timeScale is 0.
				if ((bool)czGwPlayer && !(Time.unscaledTime > czGwUntil))
				{
					// While the grab animation is still playing, nothing happens and the request
					// waits for a later call.
					if (!czGwPlayer.isGrabbingObjectAnimation)
					{
						CozyCabinetStorageSide cozyCabinetStorageSide = czGwStore;
						PlayerControllerB playerControllerB = czGwPlayer;
						// The pending fields are cleared before OnInteract runs. If the
						// interaction throws, it is not retried on every call, and if it queues a
						// new request, that request is not wiped afterwards.
						czGwStore = null;
						czGwPlayer = null;
						cozyCabinetStorageSide.OnInteract(playerControllerB);
					}
				}
				else
				{
					// If the player reference is destroyed or the deadline has passed, the request
					// is discarded without running the interaction.
					czGwStore = null;
					czGwPlayer = null;
				}
			}
		}

		/// <summary>
		/// Decides whether an item belongs in the room-item sync. It must exist, be neither held
		/// nor pocketed, have a spawned NetworkObject, and lie inside a box in room space.
		/// </summary>
		public static bool CzRisOk(GrabbableObject it, Transform rt)
		{
			if ((bool)it && !it.isHeld && !it.isPocketed)
			{
				NetworkObject networkObject = it.NetworkObject;
				if ((bool)networkObject && networkObject.IsSpawned)
				{
					Vector3 vector = rt.InverseTransformPoint(it.transform.position);
					// The box is inclusive and asymmetric in height. x and z must be in [-38, 38]
					// and y in [-4, 13], so y = 13 passes while y = 13.01 or x = -38.5 fails. The
					// box sits inside CzFallCheck's ±80 player limits.
					if (!(vector.x < -38f) && !(vector.x > 38f) && !(vector.z < -38f) && !(vector.z > 38f) && !(vector.y < -4f) && !(vector.y > 13f))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Runs on the host. It writes the room-local pose of every qualifying item into one
		/// message and sends it to every connected client other than id 0. Any exception is
		/// swallowed, so a failure simply means no message that time.
		/// </summary>
		public static void CzRisSend(NetworkManager nm)
		{
			try
			{
				if (!CozyRoomPlugin.ActiveRoomInstance)
				{
					return;
				}
				Transform transform = CozyRoomPlugin.ActiveRoomInstance.transform;
				// Scans for every active GrabbableObject in the loaded scenes, which costs time in
				// proportion to the number of objects in the scene.
				GrabbableObject[] items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
				int count = 0;
				// The first pass only counts, because the count is written at the start of the
				// message and must match the number of records the second pass writes. Both passes
				// use the same CzRisOk test on the same array.
				for (int i = 0; i < items.Length; i++)
				{
					if (CzRisOk(items[i], transform))
					{
						count++;
					}
				}
				// With no qualifying items nothing is sent, so clients keep the poses they already
				// applied.
				if (count == 0)
				{
					return;
				}
				using FastBufferWriter fastBufferWriter = new FastBufferWriter(1024, Allocator.Temp, 65536);
				// Each record takes 36 bytes: an 8-byte id plus seven 4-byte floats. With the
				// 4-byte count header, the 65536-byte limit holds 1820 records. Past that,
				// WriteValueSafe throws and the catch drops the whole message.
				fastBufferWriter.WriteValueSafe<int>(ref count, default(FastBufferWriter.ForPrimitives));
				for (int i = 0; i < items.Length; i++)
				{
					GrabbableObject grabbableObject = items[i];
					if (!CzRisOk(grabbableObject, transform))
					{
						continue;
					}
					// Position and rotation are stored relative to the room transform, so a client
					// can rebuild them against its own room instance even if that instance sits at
					// a different world pose.
					Vector3 localPosition = transform.InverseTransformPoint(grabbableObject.transform.position);
					Quaternion localRotation = Quaternion.Inverse(transform.rotation) * grabbableObject.transform.rotation;
					ulong networkObjectId = grabbableObject.NetworkObject.NetworkObjectId;
					// Field order is id, position x, y, z, then rotation x, y, z, w. CzRisOnState
					// reads back in exactly this order.
					fastBufferWriter.WriteValueSafe<ulong>(ref networkObjectId, default(FastBufferWriter.ForPrimitives));
					float field = localPosition.x;
					fastBufferWriter.WriteValueSafe<float>(ref field, default(FastBufferWriter.ForPrimitives));
					field = localPosition.y;
					fastBufferWriter.WriteValueSafe<float>(ref field, default(FastBufferWriter.ForPrimitives));
					field = localPosition.z;
					fastBufferWriter.WriteValueSafe<float>(ref field, default(FastBufferWriter.ForPrimitives));
					field = localRotation.x;
					fastBufferWriter.WriteValueSafe<float>(ref field, default(FastBufferWriter.ForPrimitives));
					field = localRotation.y;
					fastBufferWriter.WriteValueSafe<float>(ref field, default(FastBufferWriter.ForPrimitives));
					field = localRotation.z;
					fastBufferWriter.WriteValueSafe<float>(ref field, default(FastBufferWriter.ForPrimitives));
					field = localRotation.w;
					fastBufferWriter.WriteValueSafe<float>(ref field, default(FastBufferWriter.ForPrimitives));
				}
				foreach (ulong clientId in nm.ConnectedClientsIds)
				{
					// Client id 0 is Netcode's server client id, which is the host itself. The
					// host already has the true poses, so it is skipped.
					if (clientId != 0)
					{
						// Fragmented, reliable, sequenced delivery lets a message larger than one
						// packet arrive whole and in order.
						nm.CustomMessagingManager.SendNamedMessage("CozyRoom.RoomItems.01", clientId, fastBufferWriter, NetworkDelivery.ReliableFragmentedSequenced);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Client-side handler for the room-item message. It places each listed spawned item at the
		/// sent room-local pose on this client's active room. Read or apply errors are logged as
		/// warnings and stop processing the rest of the message.
		/// </summary>
		public static void CzRisOnState(ulong sender, FastBufferReader reader)
		{
			try
			{
				NetworkManager singleton = NetworkManager.Singleton;
				// Servers, the host included, ignore the message, and so does a client with no
				// active room to convert the poses against.
				if (!singleton || singleton.IsServer || !CozyRoomPlugin.ActiveRoomInstance)
				{
					return;
				}
				Transform transform = CozyRoomPlugin.ActiveRoomInstance.transform;
				int count;
				// A count of zero or less skips the loop. A count larger than the payload makes a
				// later read throw, and that throw is caught below after earlier items have
				// already been moved.
				reader.ReadValueSafe<int>(out count, default(FastBufferWriter.ForPrimitives));
				for (int i = 0; i < count; i++)
				{
					// All eight fields are read before any skip decision, so a skipped record
					// still advances the reader to the next record.
					reader.ReadValueSafe<ulong>(out var networkObjectId, default(FastBufferWriter.ForPrimitives));
					reader.ReadValueSafe<float>(out var x, default(FastBufferWriter.ForPrimitives));
					reader.ReadValueSafe<float>(out var y, default(FastBufferWriter.ForPrimitives));
					reader.ReadValueSafe<float>(out var z, default(FastBufferWriter.ForPrimitives));
					reader.ReadValueSafe<float>(out var qx, default(FastBufferWriter.ForPrimitives));
					reader.ReadValueSafe<float>(out var qy, default(FastBufferWriter.ForPrimitives));
					reader.ReadValueSafe<float>(out var qz, default(FastBufferWriter.ForPrimitives));
					reader.ReadValueSafe<float>(out var qw, default(FastBufferWriter.ForPrimitives));
					// Ids that are not spawned on this client, or whose object has been destroyed,
					// are skipped.
					if (!singleton.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject networkObject) || !networkObject)
					{
						continue;
					}
					GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
					// Items this client sees as held or pocketed are left alone, so a stale pose
					// does not override one that is being carried.
					if (!item || item.isHeld || item.isPocketed)
					{
						continue;
					}
					// Converts the pose back to world space. This is the inverse of the conversion
					// in CzRisSend, using this client's room transform.
					Vector3 position = transform.TransformPoint(new Vector3(x, y, z));
					Quaternion rotation = transform.rotation * new Quaternion(qx, qy, qz, qw);
					item.transform.SetPositionAndRotation(position, rotation);
					// targetFloorPosition and startFallingPosition are set in the parent's space
					// when the item has a parent, so the world point is converted before it is
					// stored.
					Transform parent = item.transform.parent;
					if ((bool)parent)
					{
						position = parent.InverseTransformPoint(position);
					}
					// Both ends of the item's fall path are set to the placed spot, and fallTime
					// is set to 1.1, so the item is given no drop away from where the host put it.
					item.targetFloorPosition = position;
					item.startFallingPosition = position;
					item.fallTime = 1.1f;
				}
			}
			catch (Exception ex)
			{
				// A failure here is only logged when the plugin log exists. Items placed before
				// the failure keep their new poses.
				ManualLogSource log = CozyRoomPlugin.Log;
				if (log != null)
				{
					log.LogWarning("[RoomItemSync] apply failed: " + ex);
				}
			}
		}
	}
}
