/*
 * Builds an L-shaped kitchen cabinet under a room object from two imported models, attaching
 * hinged doors, oven and dishwasher doors, sliding drawers and item storages to two rotated "leg"
 * children. Each storage call is preceded by settings written to shared static czCab fields.
 * Drawers are then re-pivoted so their transforms sit at the drawer's own position. On the server,
 * stored items are restored from a JSON file at build time, and CzKcSave writes them back only
 * when the serialized contents change. Helpers also cap how far two neighbouring doors open,
 * shorten drawer names for display, and let counter-placeable furniture snap onto furniture tops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using CozyNativeFurnitureBridge;
using UnityEngine;
using Unity.Netcode;
using Object = UnityEngine.Object;
using CozyRoom;

internal sealed partial class CozyRoomRuntime
{
	internal partial struct CzState
	{
		/// <summary>
		/// Any exception while building is logged as a warning and stops the rest of the build, so
		/// a failure after the cabinet is parented can leave a partly built cabinet attached to the
		/// room.
		/// </summary>
		public static void CzBuildKitchenCabinet(GameObject room)
		{
			try
			{
				// Cleared first, even when the build then bails out, so the next CzKcSave after a
				// rebuild writes the file instead of skipping it as unchanged.
				czKcLastJson = null;
				if (room == null)
				{
					return;
				}
				CozyImportedFurniture.Model model = CozyImportedFurniture.LoadModel("KitchenLWhite");
				CozyImportedFurniture.Model doorModel = CozyImportedFurniture.LoadModel("KitchenLWhiteDoors");
				// Both models are required; if either fails to load nothing is created, so the
				// later lookups of the cabinet by name in CzKcSave and CzKcLimitDoor find nothing
				// and return.
				if (model == null || doorModel == null)
				{
					CozyRoomPlugin.Log?.LogWarning("[KitchenCabinet] Assets/Desks/CozyKitchenLWhite*.cwm1 missing; kitchen skipped.");
					return;
				}
				GameObject cabinet = new GameObject("CozyKitchenCornerCabinet");
				cabinet.transform.SetParent(room.transform, worldPositionStays: false);
				// The cabinet is scaled uniformly, so every position, collider size and drawer
				// pivot below is given in unscaled cabinet units.
				cabinet.transform.localPosition = new Vector3(6.29f, 0.03f, 25.79f);
				cabinet.transform.localScale = new Vector3(1.75f, 1.75f, 1.75f);
				// Both legs share the cabinet origin and differ only in yaw (180° versus -90°), so
				// each run of the L has its own rotated local axes; every door, storage and drawer
				// call below names the leg whose axes its coordinates use.
				GameObject legA = new GameObject("KitchenCabinet_LegA");
				legA.transform.SetParent(cabinet.transform, worldPositionStays: false);
				legA.transform.localPosition = new Vector3(0f, 0f, 0f);
				legA.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
				GameObject legB = new GameObject("KitchenCabinet_LegB");
				legB.transform.SetParent(cabinet.transform, worldPositionStays: false);
				legB.transform.localPosition = new Vector3(0f, 0f, 0f);
				legB.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
				// The body model goes under the cabinet itself, while the door model is given both
				// leg transforms.
				CzKcAddParts(model, cabinet.transform, null);
				CzKcAddParts(doorModel, legA.transform, legB.transform);
				// Two box colliders cover the two runs of the L: the first is long along local X
				// (3.94), the second long along local Z (3.2), both 0.91 tall with centers at half
				// that height (0.455) so they rest on the cabinet floor.
				BoxCollider colliderA = cabinet.AddComponent<BoxCollider>();
				colliderA.center = new Vector3(-2.59f, 0.455f, -0.31f);
				colliderA.size = new Vector3(3.94f, 0.91f, 0.62f);
				BoxCollider colliderB = cabinet.AddComponent<BoxCollider>();
				colliderB.center = new Vector3(-0.31f, 0.455f, -1.6f);
				colliderB.size = new Vector3(0.62f, 0.91f, 3.2f);
				CzGlassPart(legA, "KA_OvenDoor_Oven_Glass_1");
				// Each hinged door is attached before the storages that pass the same door name,
				// one lower and one upper storage per door.
				CozyDrawerSetup.AttachHingedFromNames(legA, "코너 수납장 문", 1.217f, 0.6f, 88f, "KA_Door_B_01_Fronts_White_0", "KA_Door_B_01_Brushed_Nickel_1");
				// Every storage call is preceded by a full set of czCab values (lower shelf 0.01,
				// upper 0.39, capacity 6 for the cupboards), so no call relies on values left over
				// from an earlier one.
				czCabYOff = 0.01f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legA, 0.92f, 0.295f, 0.575f, 0.554f, 0.34f, "코너 수납장 문", "kc_sink_left", "코너 수납장 아래칸");
				czCabYOff = 0.39f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legA, 0.92f, 0.685f, 0.575f, 0.554f, 0.36f, "코너 수납장 문", "kc_corner_hi", "코너 수납장 위칸");
				CozyDrawerSetup.AttachHingedFromNames(legA, "오븐 옆 수납장 오른쪽 문", 3.183f, 0.6f, -88f, "KA_Door_B_09_Fronts_White_0", "KA_Door_B_09_Brushed_Nickel_1");
				czCabYOff = 0.01f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legA, 3.38f, 0.295f, 0.575f, 0.354f, 0.34f, "오븐 옆 수납장 오른쪽 문", "kc_sink_right", "오븐 옆 수납장 (오른쪽) 아래칸");
				czCabYOff = 0.39f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legA, 3.38f, 0.685f, 0.575f, 0.354f, 0.36f, "오븐 옆 수납장 오른쪽 문", "kc_ovenside_r_hi", "오븐 옆 수납장 (오른쪽) 위칸");
				CozyDrawerSetup.AttachHingedFromNames(legA, "오븐 옆 수납장 왼쪽 문", 3.977f, 0.6f, 88f, "KA_Door_B_10_Fronts_White_0", "KA_Door_B_10_Brushed_Nickel_1");
				czCabYOff = 0.01f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legA, 3.78f, 0.295f, 0.575f, 0.354f, 0.34f, "오븐 옆 수납장 왼쪽 문", "kc_mid_left", "오븐 옆 수납장 (왼쪽) 아래칸");
				czCabYOff = 0.39f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legA, 3.78f, 0.685f, 0.575f, 0.354f, 0.36f, "오븐 옆 수납장 왼쪽 문", "kc_ovenside_l_hi", "오븐 옆 수납장 (왼쪽) 위칸");
				CozyDrawerSetup.AttachHingedFromNames(legA, "끝 수납장 문", 3.983f, 0.6f, -88f, "KA_Door_B_11_Fronts_White_0", "KA_Door_B_11_Brushed_Nickel_1");
				czCabYOff = 0.01f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legA, 4.27f, 0.295f, 0.575f, 0.534f, 0.34f, "끝 수납장 문", "kc_mid_right", "끝 수납장 아래칸");
				czCabYOff = 0.39f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legA, 4.27f, 0.685f, 0.575f, 0.534f, 0.36f, "끝 수납장 문", "kc_end_hi", "끝 수납장 위칸");
				CozyDrawerSetup.AttachHingedFromNames(legB, "싱크대 오른쪽 문", -1.997f, 0.6f, -88f, "KB_Door_L_05_Fronts_White_0", "KB_Door_L_05_Brushed_Nickel_1");
				czCabYOff = 0.01f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legB, -1.8f, 0.295f, 0.575f, 0.354f, 0.34f, "싱크대 오른쪽 문", "kc_range_left", "싱크대 수납장 (오른쪽) 아래칸");
				czCabYOff = 0.39f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legB, -1.8f, 0.685f, 0.575f, 0.354f, 0.36f, "싱크대 오른쪽 문", "kc_sink_r_hi", "싱크대 수납장 (오른쪽) 위칸");
				CozyDrawerSetup.AttachHingedFromNames(legB, "싱크대 왼쪽 문", -1.203f, 0.6f, 88f, "KB_Door_L_06_Fronts_White_0", "KB_Door_L_06_Brushed_Nickel_1");
				czCabYOff = 0.01f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legB, -1.4f, 0.295f, 0.575f, 0.354f, 0.34f, "싱크대 왼쪽 문", "kc_range_right", "싱크대 수납장 (왼쪽) 아래칸");
				czCabYOff = 0.39f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legB, -1.4f, 0.685f, 0.575f, 0.354f, 0.36f, "싱크대 왼쪽 문", "kc_sink_l_hi", "싱크대 수납장 (왼쪽) 위칸");
				CozyDrawerSetup.AttachHingedFromNames(legB, "싱크대 옆 수납장 문", -1.197f, 0.6f, -88f, "KB_Door_L_07_Fronts_White_0", "KB_Door_L_07_Brushed_Nickel_1");
				czCabYOff = 0.01f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legB, -0.91f, 0.295f, 0.575f, 0.534f, 0.34f, "싱크대 옆 수납장 문", "kc_sinkside_lo", "싱크대 옆 수납장 아래칸");
				czCabYOff = 0.39f;
				czCabFrontOff = -0.03f;
				czCabBackOff = 0.25f;
				czCabCap = 6;
				CozyDrawerSetup.AddCabinetStorage(legB, -0.91f, 0.685f, 0.575f, 0.534f, 0.36f, "싱크대 옆 수납장 문", "kc_sinkside_hi", "싱크대 옆 수납장 위칸");
				// The oven and dishwasher doors use a hinge angle of 0 and are then passed to
				// CzKcDrop with 85; their storages use capacity 5 and shallower front and back
				// offsets than the cupboards.
				CozyDrawerSetup.AttachHingedFromNames(legA, "오븐 문", 2.2f, 0.61f, 0f, "KA_OvenDoor_Stainless_0", "KA_OvenDoor_Oven_Glass_1", "KA_OvenDoor_Brushed_Nickel_2");
				CzKcDrop(legA, "오븐 문", 0.125f, 85f);
				czCabYOff = 0.03f;
				czCabFrontOff = -0.015f;
				czCabBackOff = 0.225f;
				czCabCap = 5;
				CozyDrawerSetup.AddCabinetStorage(legA, 2.2f, 0.42f, 0.55f, 0.62f, 0.55f, "오븐 문", "kc_oven", "오븐");
				CozyDrawerSetup.AttachHingedFromNames(legB, "식기세척기 문", -2.3f, 0.6f, 0f, "KB_Dishwasher_L_Fronts_White_0", "KB_Dishwasher_L_Stainless_1", "KB_Dishwasher_L_Cooktop_Black_2", "KB_Dishwasher_L_Brushed_Nickel_3");
				CzKcDrop(legB, "식기세척기 문", 0.103f, 85f);
				czCabYOff = 0.01f;
				czCabFrontOff = -0.015f;
				czCabBackOff = 0.225f;
				czCabCap = 5;
				CozyDrawerSetup.AddCabinetStorage(legB, -2.3f, 0.48f, 0.55f, 0.52f, 0.71f, "식기세척기 문", "kc_dishwasher", "식기세척기");
				// The shared czCab fields are cleared after the last storage, so the drawer calls
				// that follow do not run with the dishwasher's values still set.
				czCabParent = null;
				czCabYOff = 0f;
				czCabFrontOff = 0f;
				czCabBackOff = 0f;
				czCabCap = 0;
				// For each drawer: attach it, override its open position to a 0.4 slide along
				// local Z, then re-pivot with CzKcRecenter, which adds the pivot to that open
				// offset; the override has to come first, or the open position would not be
				// shifted by the pivot.
				CozyDrawerSetup.AttachSlidingFromNames(legA, "오븐 오른쪽 서랍 (위)", Vector3.forward, 71, "KA_Drawer_B_02_Fronts_White_0", "KA_Drawer_B_02_Interior_White_1", "KA_Drawer_B_02_Brushed_Nickel_2");
				// The lookup relies on the drawer child being named "CozyDrawer_" plus the drawer
				// name; if the child or its CozyInteractiveDrawer is missing, the override is
				// skipped without any message.
				Transform ovenRightTop = legA.transform.Find("CozyDrawer_오븐 오른쪽 서랍 (위)");
				if (ovenRightTop != null)
				{
					CozyInteractiveDrawer ovenRightTopDrawer = ovenRightTop.GetComponent<CozyInteractiveDrawer>();
					if (ovenRightTopDrawer != null)
					{
						ovenRightTopDrawer.openLocalPos = new Vector3(0f, 0f, 0.4f);
					}
				}
				// The three drawers in each stack share their x and z pivot and differ only in
				// height: top 0.798, middle 0.577, bottom 0.269 (rounded).
				CzKcRecenter(legA, "오븐 오른쪽 서랍 (위)", 1.52f, 0.7978947f, 0.6f);
				CzKcThinE(legA, "오븐 오른쪽 서랍 (위)", 0.49896008f, 0.1265684f);
				CozyDrawerSetup.AttachSlidingFromNames(legA, "오븐 오른쪽 서랍 (가운데)", Vector3.forward, 72, "KA_Drawer_B_03_Fronts_White_0", "KA_Drawer_B_03_Interior_White_1", "KA_Drawer_B_03_Brushed_Nickel_2");
				Transform ovenRightMiddle = legA.transform.Find("CozyDrawer_오븐 오른쪽 서랍 (가운데)");
				if (ovenRightMiddle != null)
				{
					CozyInteractiveDrawer ovenRightMiddleDrawer = ovenRightMiddle.GetComponent<CozyInteractiveDrawer>();
					if (ovenRightMiddleDrawer != null)
					{
						ovenRightMiddleDrawer.openLocalPos = new Vector3(0f, 0f, 0.4f);
					}
				}
				CzKcRecenter(legA, "오븐 오른쪽 서랍 (가운데)", 1.52f, 0.57723683f, 0.6f);
				CzKcThinE(legA, "오븐 오른쪽 서랍 (가운데)", 0.49896008f, 0.21688421f);
				CozyDrawerSetup.AttachSlidingFromNames(legA, "오븐 오른쪽 서랍 (아래)", Vector3.forward, 73, "KA_Drawer_B_04_Fronts_White_0", "KA_Drawer_B_04_Interior_White_1", "KA_Drawer_B_04_Brushed_Nickel_2");
				Transform ovenRightBottom = legA.transform.Find("CozyDrawer_오븐 오른쪽 서랍 (아래)");
				if (ovenRightBottom != null)
				{
					CozyInteractiveDrawer ovenRightBottomDrawer = ovenRightBottom.GetComponent<CozyInteractiveDrawer>();
					if (ovenRightBottomDrawer != null)
					{
						ovenRightBottomDrawer.openLocalPos = new Vector3(0f, 0f, 0.4f);
					}
				}
				CzKcRecenter(legA, "오븐 오른쪽 서랍 (아래)", 1.52f, 0.2693421f, 0.6f);
				CzKcThinE(legA, "오븐 오른쪽 서랍 (아래)", 0.49896008f, 0.26614738f);
				CozyDrawerSetup.AttachSlidingFromNames(legA, "오븐 왼쪽 서랍 (위)", Vector3.forward, 74, "KA_Drawer_B_06_Fronts_White_0", "KA_Drawer_B_06_Interior_White_1", "KA_Drawer_B_06_Brushed_Nickel_2");
				Transform ovenLeftTop = legA.transform.Find("CozyDrawer_오븐 왼쪽 서랍 (위)");
				if (ovenLeftTop != null)
				{
					CozyInteractiveDrawer ovenLeftTopDrawer = ovenLeftTop.GetComponent<CozyInteractiveDrawer>();
					if (ovenLeftTopDrawer != null)
					{
						ovenLeftTopDrawer.openLocalPos = new Vector3(0f, 0f, 0.4f);
					}
				}
				CzKcRecenter(legA, "오븐 왼쪽 서랍 (위)", 2.8799999f, 0.7978947f, 0.6f);
				CzKcThinE(legA, "오븐 왼쪽 서랍 (위)", 0.4989599f, 0.1265684f);
				CozyDrawerSetup.AttachSlidingFromNames(legA, "오븐 왼쪽 서랍 (가운데)", Vector3.forward, 75, "KA_Drawer_B_07_Fronts_White_0", "KA_Drawer_B_07_Interior_White_1", "KA_Drawer_B_07_Brushed_Nickel_2");
				Transform ovenLeftMiddle = legA.transform.Find("CozyDrawer_오븐 왼쪽 서랍 (가운데)");
				if (ovenLeftMiddle != null)
				{
					CozyInteractiveDrawer ovenLeftMiddleDrawer = ovenLeftMiddle.GetComponent<CozyInteractiveDrawer>();
					if (ovenLeftMiddleDrawer != null)
					{
						ovenLeftMiddleDrawer.openLocalPos = new Vector3(0f, 0f, 0.4f);
					}
				}
				CzKcRecenter(legA, "오븐 왼쪽 서랍 (가운데)", 2.8799999f, 0.57723683f, 0.6f);
				CzKcThinE(legA, "오븐 왼쪽 서랍 (가운데)", 0.4989599f, 0.21688421f);
				CozyDrawerSetup.AttachSlidingFromNames(legA, "오븐 왼쪽 서랍 (아래)", Vector3.forward, 76, "KA_Drawer_B_08_Fronts_White_0", "KA_Drawer_B_08_Interior_White_1", "KA_Drawer_B_08_Brushed_Nickel_2");
				Transform ovenLeftBottom = legA.transform.Find("CozyDrawer_오븐 왼쪽 서랍 (아래)");
				if (ovenLeftBottom != null)
				{
					CozyInteractiveDrawer ovenLeftBottomDrawer = ovenLeftBottom.GetComponent<CozyInteractiveDrawer>();
					if (ovenLeftBottomDrawer != null)
					{
						ovenLeftBottomDrawer.openLocalPos = new Vector3(0f, 0f, 0.4f);
					}
				}
				CzKcRecenter(legA, "오븐 왼쪽 서랍 (아래)", 2.8799999f, 0.2693421f, 0.6f);
				CzKcThinE(legA, "오븐 왼쪽 서랍 (아래)", 0.4989599f, 0.26614738f);
				CozyDrawerSetup.AttachSlidingFromNames(legB, "식기세척기 옆 서랍 (위)", Vector3.forward, 77, "KB_Drawer_L_01_Fronts_White_0", "KB_Drawer_L_01_Interior_White_1", "KB_Drawer_L_01_Brushed_Nickel_2");
				Transform dishSideTop = legB.transform.Find("CozyDrawer_식기세척기 옆 서랍 (위)");
				if (dishSideTop != null)
				{
					CozyInteractiveDrawer dishSideTopDrawer = dishSideTop.GetComponent<CozyInteractiveDrawer>();
					if (dishSideTopDrawer != null)
					{
						dishSideTopDrawer.openLocalPos = new Vector3(0f, 0f, 0.4f);
					}
				}
				CzKcRecenter(legB, "식기세척기 옆 서랍 (위)", -2.9f, 0.7978947f, 0.6f);
				CzKcThinE(legB, "식기세척기 옆 서랍 (위)", 0.49896008f, 0.1265684f);
				CozyDrawerSetup.AttachSlidingFromNames(legB, "식기세척기 옆 서랍 (가운데)", Vector3.forward, 78, "KB_Drawer_L_02_Fronts_White_0", "KB_Drawer_L_02_Interior_White_1", "KB_Drawer_L_02_Brushed_Nickel_2");
				Transform dishSideMiddle = legB.transform.Find("CozyDrawer_식기세척기 옆 서랍 (가운데)");
				if (dishSideMiddle != null)
				{
					CozyInteractiveDrawer dishSideMiddleDrawer = dishSideMiddle.GetComponent<CozyInteractiveDrawer>();
					if (dishSideMiddleDrawer != null)
					{
						dishSideMiddleDrawer.openLocalPos = new Vector3(0f, 0f, 0.4f);
					}
				}
				CzKcRecenter(legB, "식기세척기 옆 서랍 (가운데)", -2.9f, 0.57723683f, 0.6f);
				CzKcThinE(legB, "식기세척기 옆 서랍 (가운데)", 0.49896008f, 0.21688421f);
				CozyDrawerSetup.AttachSlidingFromNames(legB, "식기세척기 옆 서랍 (아래)", Vector3.forward, 79, "KB_Drawer_L_03_Fronts_White_0", "KB_Drawer_L_03_Interior_White_1", "KB_Drawer_L_03_Brushed_Nickel_2");
				Transform dishSideBottom = legB.transform.Find("CozyDrawer_식기세척기 옆 서랍 (아래)");
				if (dishSideBottom != null)
				{
					CozyInteractiveDrawer dishSideBottomDrawer = dishSideBottom.GetComponent<CozyInteractiveDrawer>();
					if (dishSideBottomDrawer != null)
					{
						dishSideBottomDrawer.openLocalPos = new Vector3(0f, 0f, 0.4f);
					}
				}
				CzKcRecenter(legB, "식기세척기 옆 서랍 (아래)", -2.9f, 0.2693421f, 0.6f);
				CzKcThinE(legB, "식기세척기 옆 서랍 (아래)", 0.49896008f, 0.26614738f);
				// Passing true includes inactive children, so every storage side under the cabinet
				// gets the resting-pose flag.
				CozyCabinetStorageSide[] storageSides = cabinet.transform.GetComponentsInChildren<CozyCabinetStorageSide>(true);
				foreach (CozyCabinetStorageSide cozyCabinetStorageSide in storageSides)
				{
					cozyCabinetStorageSide.useItemRestingPose = true;
				}
				// Restoring runs only on the server and only when the save file holds at least one
				// item; otherwise no CozyShelfStorageRestore is added, which CzKcSave treats as
				// nothing pending.
				if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
				{
					string savePath = CzKcPath();
					if (File.Exists(savePath))
					{
						NativeMallDelivery.SavedItemList savedItemList = JsonUtility.FromJson<NativeMallDelivery.SavedItemList>(File.ReadAllText(savePath));
						if (savedItemList != null && savedItemList.items != null && savedItemList.items.Count > 0)
						{
							cabinet.AddComponent<CozyShelfStorageRestore>().Restore(savedItemList.items);
						}
					}
				}
				CozyRoomPlugin.Log?.LogInfo("[KitchenCabinet] v48 LC white L-kitchen installed (7 doors, oven, dishwasher, 9 drawers, 25 storages).");
			}
			catch (Exception ex)
			{
				CozyRoomPlugin.Log?.LogWarning((object)("[KitchenCabinet] build failed: " + ex));
			}
		}

		/// <summary>
		/// Writes the cabinet's stored items to the save file, but only while czVanillaSaveOpen is
		/// set, on the server, and with the kitchen cabinet present under the active room. Any
		/// exception is swallowed, so a failed write leaves czKcLastJson unchanged and the next
		/// call tries again.
		/// </summary>
		public static void CzKcSave()
		{
			if (!czVanillaSaveOpen)
			{
				return;
			}
			try
			{
				if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && CozyRoomPlugin.ActiveRoomInstance != null)
				{
					Transform cabinetTransform = CozyRoomPlugin.ActiveRoomInstance.transform.Find("CozyKitchenCornerCabinet");
					if (cabinetTransform == null)
					{
						return;
					}
					GameObject cabinet = cabinetTransform.gameObject;
					CozyShelfStorageRestore restore = cabinet.GetComponent<CozyShelfStorageRestore>();
					// Saving is skipped while a restore component exists and has not completed, so
					// the file read at build time is not replaced before the restore finishes.
					if (restore == null || restore.completed)
					{
						List<CozyStoredItemRecord> records = new List<CozyStoredItemRecord>();
						CozyCabinetStorageSide[] storageSides = cabinet.GetComponentsInChildren<CozyCabinetStorageSide>(true);
						for (int i = 0; i < storageSides.Length; i++)
						{
							records.AddRange(storageSides[i].ExportSavedItems());
						}
						NativeMallDelivery.SavedItemList savedItemList = new NativeMallDelivery.SavedItemList();
						savedItemList.items = records;
						string json = JsonUtility.ToJson(savedItemList);
						// Identical JSON is not rewritten; czKcLastJson is only updated after a
						// successful write.
						if (!(json == czKcLastJson))
						{
							File.WriteAllText(CzKcPath(), json);
							czKcLastJson = json;
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Deletes the save file if present and clears czKcLastJson so the next save writes even
		/// when its contents match the last write. Errors are ignored.
		/// </summary>
		public static void CzKcDelete()
		{
			try
			{
				string path = CzKcPath();
				if (File.Exists(path))
				{
					File.Delete(path);
				}
				czKcLastJson = null;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Moves a drawer's pivot to (px, py, pz) in its parent's space: each direct child is
		/// shifted by minus the pivot and the drawer transform is placed at the pivot, which keeps
		/// geometry in place when the drawer started at its parent's origin. Example: pivot (1.52,
		/// 0.798, 0.6) with an open offset of (0, 0, 0.4) gives closedLocalPos (1.52, 0.798, 0.6)
		/// and openLocalPos (1.52, 0.798, 1.0).
		/// </summary>
		public static void CzKcRecenter(GameObject group, string name, float px, float py, float pz)
		{
			Transform drawerTransform = group.transform.Find("CozyDrawer_" + name);
			if (drawerTransform != null)
			{
				Vector3 pivot = new Vector3(px, py, pz);
				for (int i = 0; i < drawerTransform.childCount; i++)
				{
					Transform child = drawerTransform.GetChild(i);
					child.localPosition -= pivot;
				}
				drawerTransform.localPosition = pivot;
				// GetComponentInParent also checks the drawer transform itself, so the drawer's
				// own component is found first if it has one.
				CozyInteractiveDrawer drawer = drawerTransform.GetComponentInParent<CozyInteractiveDrawer>();
				if (drawer != null)
				{
					drawer.closedLocalPos = pivot;
					drawer.openLocalPos += pivot;
				}
				// Storage sides under the drawer are shifted to match the children: shelf center
				// by the whole pivot, front and back Z limits by its Z part only.
				CozyCabinetStorageSide[] storageSides = drawerTransform.gameObject.GetComponentsInChildren<CozyCabinetStorageSide>(true);
				foreach (CozyCabinetStorageSide cozyCabinetStorageSide in storageSides)
				{
					cozyCabinetStorageSide.localShelfCenter -= pivot;
					cozyCabinetStorageSide.localShelfFrontZ -= pz;
					cozyCabinetStorageSide.localShelfBackZ -= pz;
				}
			}
		}

		/// <summary>
		/// Snaps the build-mode ghost's horizontal position onto a furniture top the player is
		/// looking at, for objects allowed on counters; the ghost's height is kept. Exceptions are
		/// ignored.
		/// </summary>
		public static void CzAimFurnitureTop(ShipBuildModeManager manager, Transform ghost, PlaceableShipObject selected, PlayerControllerB player)
		{
			try
			{
				if (selected == null || !selected.AllowPlacementOnCounters || player == null || player.gameplayCamera == null)
				{
					return;
				}
				Transform cameraTransform = player.gameplayCamera.transform;
				// Casts a 6-unit ray from the gameplay camera against all layers, ignoring
				// triggers, and keeps the nearest hit that is not part of the selected object, not
				// on layer 26, and not inside the player's own hierarchy.
				RaycastHit[] hits = Physics.RaycastAll(cameraTransform.position, cameraTransform.forward, 6f, -1, QueryTriggerInteraction.Ignore);
				int nearest = -1;
				float nearestDistance = 1E+09f;
				for (int i = 0; i < hits.Length; i++)
				{
					if (hits[i].collider != null && !NativePlacementAssist.IsSelected(hits[i].collider, selected) && hits[i].collider.gameObject.layer != 26 && !hits[i].collider.transform.IsChildOf(player.transform) && hits[i].distance < nearestDistance)
					{
						nearestDistance = hits[i].distance;
						nearest = i;
					}
				}
				if (nearest >= 0)
				{
					Vector3 normal = hits[nearest].normal;
					// A normal y of at least 0.87 accepts surfaces tilted less than about 30
					// degrees from horizontal (cos 30° ≈ 0.866); steeper hits and colliders that
					// are not furniture supports leave the ghost unchanged.
					if (normal.y >= 0.87f && NativePlacementAssist.IsFurnitureSupport(hits[nearest].collider, selected))
					{
						normal = hits[nearest].point;
						ghost.position = new Vector3(normal.x, ghost.position.y, normal.z);
						// After a snap, the placement confirmation is set to false through
						// NativePlacementAssist.
						NativePlacementAssist.SetConfirmation(manager, false);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Turns a full drawer or door name into a short label by ordered substring checks: the
		/// upper or lower door words win outright, then an optional side word becomes a prefix,
		/// then door, top, middle, bottom, second and third are tried. Example: "오븐 오른쪽 서랍 (위)" has
		/// the right-side word and 위 but no 문, giving "오른쪽 윗칸"; null gives "서랍".
		/// </summary>
		public static string CzDrawerShortName(string name)
		{
			if (name == null)
			{
				return "서랍";
			}
			if (name.Contains("윗문"))
			{
				return "윗문";
			}
			if (name.Contains("아랫문"))
			{
				return "아랫문";
			}
			string side = "";
			if (name.Contains("왼쪽"))
			{
				side = "왼쪽 ";
			}
			else if (name.Contains("오른쪽"))
			{
				side = "오른쪽 ";
			}
			// Checked before the position words, so any name containing 문 becomes a door label
			// even if it also names a position.
			if (name.Contains("문"))
			{
				return side + "문";
			}
			if (name.Contains("위"))
			{
				return side + "윗칸";
			}
			if (name.Contains("가운데"))
			{
				return side + "가운데칸";
			}
			if (name.Contains("아래"))
			{
				return side + "아랫칸";
			}
			if (name.Contains("두 번째"))
			{
				return side + "둘째 칸";
			}
			if (name.Contains("세 번째"))
			{
				return side + "셋째 칸";
			}
			return side + "서랍";
		}

		/// <summary>
		/// Limits how far one of two adjacent doors, the end cupboard door and the left door beside
		/// the oven, may open, based on how far the other is open. It acts only while the given
		/// door is closed and hinged, so it sets the angle its next opening will use; other doors
		/// are left alone.
		/// </summary>
		public static void CzKcLimitDoor(CozyInteractiveDrawer drawer)
		{
			try
			{
				if (drawer == null || drawer.isOpen || !drawer.rotateOnHinge)
				{
					return;
				}
				string otherName;
				float direction;
				if (drawer.drawerName == "끝 수납장 문")
				{
					otherName = "오븐 옆 수납장 왼쪽 문";
					direction = -1f;
				}
				else
				{
					if (!(drawer.drawerName == "오븐 옆 수납장 왼쪽 문"))
					{
						return;
					}
					otherName = "끝 수납장 문";
					direction = 1f;
				}
				// If the other door is not found open, the angle stays 0 and this door may open
				// the full 87 degrees.
				float otherAngle = 0f;
				if (CozyRoomPlugin.ActiveRoomInstance != null)
				{
					Transform cabinet = CozyRoomPlugin.ActiveRoomInstance.transform.Find("CozyKitchenCornerCabinet");
					if (cabinet == null)
					{
						return;
					}
					CozyInteractiveDrawer[] drawers = cabinet.gameObject.GetComponentsInChildren<CozyInteractiveDrawer>(true);
					for (int i = 0; i < drawers.Length; i++)
					{
						if (drawers[i].drawerName == otherName && drawers[i].isOpen)
						{
							// Yaws above 180 are folded, so a yaw of 272 counts as 88.
							Vector3 eulerAngles = drawers[i].openLocalRotation.eulerAngles;
							otherAngle = eulerAngles.y;
							if (otherAngle > 180f)
							{
								otherAngle = 360f - otherAngle;
							}
							otherAngle = Mathf.Abs(otherAngle);
						}
					}
					// Open angle is 95 minus the other door's angle, clamped to 0..87 and signed
					// per door. Example: the other door open at 88 gives 7 degrees; at 10 it gives
					// 85. If ActiveRoomInstance is null, nothing is changed.
					drawer.openLocalRotation = Quaternion.Euler(0f, direction * Mathf.Clamp(95f - otherAngle, 0f, 87f), 0f);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
