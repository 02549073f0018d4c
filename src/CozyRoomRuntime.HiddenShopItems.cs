/*
 * Builds a filtered copy of a shop item list that leaves out null entries and every item whose id
 * is in a fixed set of bed, sofa, fridge and bathroom ids.
 */
using System.Collections.Generic;

internal sealed partial class CozyRoomRuntime
{
    internal partial struct CzState {
        public static List<CozyRoom.ShopItem> CzHideOldBeds(List<CozyRoom.ShopItem> src) {
            // A null input comes back as null, not as an empty list.
            if (src == null) return src;
            List<CozyRoom.ShopItem> result = new List<CozyRoom.ShopItem>();
            for (int i = 0; i < src.Count; i++) {
                CozyRoom.ShopItem item = src[i];
                if (item == null) continue;
                // Ids are compared with exact, case-sensitive string equality, so "Cozy_Bath"
                // would be kept.
                if (item.id == "cozy_pink_bed" || item.id == "cozy_basic_bed" || item.id == "cozy_whitewood_bed" || item.id == "cozy_2f_bed" || item.id == "cozy_white_bed" || item.id == "cozy_pink_sofa" || item.id == "cozy_white_sofa" || item.id == "cozy_sky_blue_sofa" || item.id == "cozy_sofa_3230" || item.id == "cozy_sofa_couch" || item.id == "cozy_basic_sofa_new" || item.id == "cozy_sofa_chair" || item.id == "cozy_bean_bag" || item.id == "furn_living_sofa" || item.id == "cozy_retro_fridge" || item.id == "store_kitchen_fridge" || item.id == "cozy_bath" || item.id == "cozy_toilet" || item.id == "cozy_toilet_paper_holder" || item.id == "cozy_washing_machine" || item.id == "cozy_sink_with_cabinet" || item.id == "cozy_sink_with_faucet") continue;
                result.Add(item);
            }
            // The source list is left unchanged, and kept items stay in their original order.
            return result;
        }
    }
}
