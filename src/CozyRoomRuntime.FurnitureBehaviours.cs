/*
 * Holds per-furniture behaviour helpers for drawer-style interactables: material and collider
 * setup for placed furniture, and per-frame ticks for filling water, a render-texture mirror, and
 * flipbook TV and fireplace animations. CzLcFridgeGate routes each CozyInteractiveDrawer by its
 * drawerName to the matching tick or door rule, and its return value reports whether that drawer's
 * trigger or state was taken over. Static fields are shared across calls: czLastShopOpen remembers
 * the last shop state, czPianoPose is set by the gate and cleared by CzPa_safeTick, and
 * czMirPlanes is a reused plane buffer. The mirror needs one tick to build its camera before later
 * ticks can switch it on or off.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

internal sealed partial class CozyRoomRuntime
{
	internal partial struct CzState
	{
		/// <summary>
		/// Returns the configured cabinet parent when one is set, otherwise the furniture root
		/// itself, so callers always get a non-null transform for a non-null root.
		/// </summary>
		public static Transform CzCabRoot(GameObject root)
		{
			if (czCabParent == null)
			{
				return root.transform;
			}
			return czCabParent;
		}
		/// <summary>
		/// A cap of zero or less counts as unset and yields the caller's default; for example,
		/// czCabCap 0 with dflt 8 returns 8.
		/// </summary>
		public static int CzCabCap(int dflt)
		{
			if (czCabCap <= 0)
			{
				return dflt;
			}
			return czCabCap;
		}
		/// <summary>
		/// Looks the part up below root by name or path and applies the glass recipe to its
		/// renderer's instance material, so other objects sharing the original material are
		/// unaffected; a missing part or renderer is skipped silently.
		/// </summary>
		public static void CzGlassPart(GameObject root, string name)
		{
			Transform part = root.transform.Find(name);
			if (part != null)
			{
				Renderer component = part.GetComponent<Renderer>();
				if (component != null)
				{
					CzGlassFix(component.material);
				}
			}
		}
		/// <summary>
		/// Turns a Lit material into alpha-blended glass with the recipe of the kitchen window glass
		/// (CozySunlitWindows). The colour is left as the caller set it. Preserve-specular is
		/// switched on; callers that do not want it switch it off afterwards.
		/// </summary>
		public static void CzGlassFix(Material m)
		{
			if (m == null)
			{
				return;
			}
			m.SetFloat("_SurfaceType", 1f);
			m.SetFloat("_BlendMode", 0f);
			m.SetFloat("_AlphaCutoffEnable", 0f);
			// In Unity's BlendMode enum 5 is SrcAlpha and 10 is OneMinusSrcAlpha.
			m.SetFloat("_SrcBlend", 5f);
			m.SetFloat("_DstBlend", 10f);
			// Transparent surfaces do not write depth, so geometry behind the glass still draws
			// after it.
			m.SetFloat("_ZWrite", 0f);
			m.SetFloat("_EnableBlendModePreserveSpecularLighting", 1f);
			m.SetOverrideTag("RenderType", "Transparent");
			m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
			m.EnableKeyword("_BLENDMODE_ALPHA");
			m.EnableKeyword("_BLENDMODE_PRESERVE_SPECULAR_LIGHTING");
			// 3000 is the Transparent queue, after the opaque geometry.
			m.renderQueue = 3000;
			CozyRoom.CozyWindowMaterialUtility.ValidateHDRP(m);
		}
		public static void CzShellWall(GameObject root, float cx, float cy, float cz, float sx, float sy, float sz)
		{
			// Adds an invisible box collider as a child of root, centred at (cx, cy, cz) in root
			// space with size (sx, sy, sz); each call adds another child with the same name.
			GameObject shell = new GameObject("LcFridge_ShellCollider");
			shell.transform.SetParent(root.transform, false);
			shell.transform.localPosition = new Vector3(cx, cy, cz);
			// Unity reserves layer 2 as Ignore Raycast, so the box blocks movement but is not hit
			// by raycasts.
			shell.layer = 2;
			BoxCollider box = shell.AddComponent<BoxCollider>();
			box.size = new Vector3(sx, sy, sz);
		}
		public static void CzWaterTick(CozyRoom.CozyInteractiveDrawer d)
		{
			CzTubIgnore(d);
			// Fill is how far the drawer has moved from its closed height toward its open height,
			// as 0..1; for example, closed y 0, open y 0.2 and current y 0.05 give 0.25.
			float fill = Mathf.Clamp01((d.transform.localPosition.y - d.closedLocalPos.y) / (d.openLocalPos.y - d.closedLocalPos.y));
			// The 0.0001 keeps the x and z scale above zero when empty, so the transform never
			// collapses to a degenerate scale.
			d.transform.localScale = new Vector3(fill + 0.0001f, 1f, fill + 0.0001f);
			Transform water = d.transform.Find("Water_Water_0");
			if ((Object)(object)((water != null) ? water.GetComponent<Renderer>() : null) != (Object)null)
			{
				// The water mesh is hidden at or below 2% fill, so a barely filled tub or sink
				// shows nothing.
				water.GetComponent<Renderer>().enabled = fill > 0.02f;
			}
		}
		public static void CzMirrorTick(CozyRoom.CozyInteractiveDrawer d)
		{
			// The mirror drawer's parent is the mirror root that owns both the camera and the
			// Mirror_Mirror_0 surface; without a parent nothing happens.
			object parent = d.transform.parent;
			if (parent == null)
			{
				return;
			}
			Transform mirrorRoot = (Transform)parent;
			// On the first tick no camera child exists yet, so it is built here and the tick
			// returns without enabling it; visibility checks start on the next tick.
			object camNode = mirrorRoot.Find("LCMirrorCam");
			if ((Object)(object)camNode == (Object)null)
			{
				CozyRoom.CozyRoomPlugin.Log.LogInfo("[LCMirror] first tick: making camera (front view)");
				GameObject camObject = new GameObject("LCMirrorCam");
				camObject.transform.SetParent(mirrorRoot, false);
				camObject.transform.localScale = new Vector3(0.5405405f, 0.5405405f, 0.5405405f);
				// The drawer's fields double as mirror settings: the closed pose places the
				// camera, openLocalPos.z is the field of view, and openLocalPos.x and y are the
				// render texture's width and height.
				camObject.transform.localPosition = d.closedLocalPos;
				camObject.transform.localRotation = d.closedLocalRotation;
				Camera newCam = camObject.AddComponent<Camera>();
				// The camera starts disabled and is only switched on by later ticks when the
				// player is near and can see the mirror.
				newCam.enabled = false;
				newCam.nearClipPlane = 0.05f;
				newCam.fieldOfView = d.openLocalPos.z;
				RenderTexture texture = new RenderTexture((int)d.openLocalPos.x, (int)d.openLocalPos.y, 24);
				newCam.targetTexture = texture;
				CzMirrorHD(newCam);
				object mirror = mirrorRoot.Find("Mirror_Mirror_0");
				if (mirror != null)
				{
					mirror = ((Component)mirror).GetComponent<Renderer>();
					if (mirror != null)
					{
						Material material = ((Renderer)mirror).material;
						// The render texture is set on both the HDRP and the legacy base-map
						// slots, so the mirror shows the camera image whichever the shader reads.
						material.SetTexture("_BaseColorMap", (Texture)(object)texture);
						material.SetTexture("_MainTex", (Texture)(object)texture);
						material.SetColor("_BaseColor", Color.white);
						material.SetFloat("_Metallic", 0f);
						material.SetFloat("_Smoothness", 0.5f);
						material.SetFloat("_DoubleSidedEnable", 0f);
						material.SetFloat("_CullMode", 2f);
						material.SetFloat("_CullModeForward", 2f);
						material.DisableKeyword("_DOUBLESIDED_ON");
						CozyRoom.CozyRoomPlugin.Log.LogInfo((object)material.shader);
						CozyRoom.CozyRoomPlugin.Log.LogInfo("[LCMirror] mirror camera + render texture ready");
						return;
					}
				}
				CozyRoom.CozyRoomPlugin.Log.LogInfo("[LCMirror] Mirror_Mirror_0 renderer NOT found");
				return;
			}
			Camera mirrorCam = ((Transform)camNode).GetComponent<Camera>();
			if (mirrorCam != null)
			{
				object manager = GameNetworkManager.Instance;
				if (manager != null)
				{
					object localPlayerController = ((GameNetworkManager)manager).localPlayerController;
					if (localPlayerController != null)
					{
						object gameplayCamera = ((GameNetcodeStuff.PlayerControllerB)localPlayerController).gameplayCamera;
						if (gameplayCamera != null)
						{
							Camera playerCam = (Camera)gameplayCamera;
							// The player's eye is taken into mirror-root space and its squared
							// distance to the camera position is compared with 10.518627, so the
							// camera runs only within about 3.24 local units.
							Vector3 eye = mirrorRoot.InverseTransformPoint(playerCam.transform.position);
							float dx = eye.x - d.closedLocalPos.x;
							float dxSq = dx * dx;
							float dy = eye.y - d.closedLocalPos.y;
							float dxySq = dxSq + dy * dy;
							float dz = eye.z - d.closedLocalPos.z;
							// Beyond that range the camera is turned off, logging only when it was
							// on, so the log is not flooded every frame.
							if (dxySq + dz * dz > 10.518627f)
							{
								if (mirrorCam.enabled)
								{
									CozyRoom.CozyRoomPlugin.Log.LogInfo("[LCMirror] camera OFF (far)");
									mirrorCam.enabled = false;
								}
							}
							else if (!CzMirrorSeen((Transform)camNode, mirrorRoot))
							{
								mirrorCam.enabled = false;
							}
							else
							{
								mirrorCam.enabled = true;
								CzMirrorBody(mirrorCam);
							}
						}
					}
				}
				return;
			}
		}
		public static void CzMirrorBody(Camera cam)
		{
			object manager = GameNetworkManager.Instance;
			if (manager != null)
			{
				object localPlayerController = ((GameNetworkManager)manager).localPlayerController;
				if (localPlayerController != null)
				{
					GameNetcodeStuff.PlayerControllerB player = (GameNetcodeStuff.PlayerControllerB)localPlayerController;
					object thisPlayerModel = player.thisPlayerModel;
					if (thisPlayerModel != null)
					{
						SkinnedMeshRenderer body = (SkinnedMeshRenderer)thisPlayerModel;
						body.shadowCastingMode = ShadowCastingMode.On;
						// Starts from a fixed layer mask and adds the local body's layer, and the
						// body is made to cast shadows, so the mirror camera renders the player's
						// own model.
						int mask = 565909343 | (1 << body.gameObject.layer);
						object thisPlayerModelArms = player.thisPlayerModelArms;
						if (thisPlayerModelArms != null)
						{
							int layer = ((Component)thisPlayerModelArms).gameObject.layer;
							if (layer != body.gameObject.layer)
							{
								// When the first-person arms sit on a different layer from the
								// body, that layer is removed so the arms do not float in the
								// reflection.
								mask &= ~(1 << layer);
							}
							// The mask is assigned only when the arms model exists; without it the
							// camera keeps its previous mask.
							cam.cullingMask = mask;
						}
					}
				}
			}
		}
		public static bool CzMirrorSeen(Transform camT, Transform root)
		{
			object found = GameNetworkManager.Instance;
			if (found != null)
			{
				object localPlayerController = ((GameNetworkManager)found).localPlayerController;
				if (localPlayerController != null)
				{
					GameNetcodeStuff.PlayerControllerB player = (GameNetcodeStuff.PlayerControllerB)localPlayerController;
					// A dead player or one in a special interact animation counts as seeing the
					// mirror, as does every case where the player or its camera cannot be found.
					if (!player.isPlayerDead && !player.inSpecialInteractAnimation)
					{
						object gameplayCamera = player.gameplayCamera;
						if (gameplayCamera != null)
						{
							Camera playerCam = (Camera)gameplayCamera;
							// An inactive gameplay camera cannot be used for a frustum test, so
							// the mirror is treated as visible.
							if (!playerCam.isActiveAndEnabled)
							{
								return true;
							}
							// If the player stands behind the mirror camera's forward direction
							// (dot product zero or less), the mirror faces away from them and is
							// reported unseen.
							if (Vector3.Dot(camT.forward, playerCam.transform.position - camT.position) <= 0f)
							{
								return false;
							}
							found = root.Find("Mirror_Mirror_0");
							if (found != null)
							{
								found = ((Component)found).GetComponent<Renderer>();
								if (found != null)
								{
									Bounds bounds = ((Renderer)found).bounds;
									// The six-plane buffer is allocated once and reused by every
									// mirror on later calls.
									if (czMirPlanes == null)
									{
										czMirPlanes = (Plane[])(object)new Plane[6];
									}
									// The final answer is whether the mirror surface's world
									// bounds intersect the player camera's view frustum.
									GeometryUtility.CalculateFrustumPlanes(playerCam, czMirPlanes);
									return GeometryUtility.TestPlanesAABB(czMirPlanes, bounds);
								}
							}
							return true;
						}
					}
				}
			}
			return true;
		}
		public static void CzMirrorHD(Camera cam)
		{
			try
			{
				// The HDRP camera-data type is found by its assembly-qualified name; failing that,
				// its type is read from the player camera's component of the same name.
				Type type = Type.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData, Unity.RenderPipelines.HighDefinition.Runtime");
				if ((object)type == null)
				{
					object playerHdData = GameNetworkManager.Instance?.localPlayerController?.gameplayCamera?.gameObject.GetComponent("HDAdditionalCameraData");
					if (playerHdData == null)
					{
						NotFound("HDAdditionalCameraData type");
						return;
					}
					type = playerHdData.GetType();
				}
				Type hdType = type;
				// Reuses existing camera data on the mirror camera or adds it; each missing piece
				// below is logged through NotFound and the method returns, leaving the camera on
				// HDRP defaults.
				Component hdData = cam.gameObject.GetComponent(hdType) ?? cam.gameObject.AddComponent(hdType);
				if ((object)hdData == null)
				{
					NotFound("camera component");
					return;
				}
				hdType.GetField("hasPersistentHistory", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(hdData, true);
				// Each field is tried under its public name, then under its m_ prefixed name.
				FieldInfo frameSettingsField = hdType.GetField("renderingPathCustomFrameSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? hdType.GetField("m_RenderingPathCustomFrameSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (frameSettingsField == null)
				{
					NotFound("renderingPathCustomFrameSettings");
					return;
				}
				FieldInfo overrideMaskField = hdType.GetField("renderingPathCustomFrameSettingsOverrideMask", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? hdType.GetField("m_RenderingPathCustomFrameSettingsOverrideMask", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (overrideMaskField == null)
				{
					NotFound("renderingPathCustomFrameSettingsOverrideMask");
					return;
				}
				FieldInfo maskField = overrideMaskField.FieldType.GetField("mask", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (maskField == null)
				{
					NotFound("mask");
					return;
				}
				MethodInfo setEnabled = frameSettingsField.FieldType.GetMethod("SetEnabled", BindingFlags.Instance | BindingFlags.Public);
				if (setEnabled == null)
				{
					NotFound("SetEnabled");
					return;
				}
				MethodInfo setItem = maskField.FieldType.GetMethod("set_Item", BindingFlags.Instance | BindingFlags.Public);
				if (setItem == null)
				{
					NotFound("set_Item");
					return;
				}
				Type fieldEnum = hdType.Assembly.GetType("UnityEngine.Rendering.HighDefinition.FrameSettingsField");
				if ((object)fieldEnum == null)
				{
					NotFound("FrameSettingsField");
					return;
				}
				// GetValue yields boxed copies when these field types are value types, so each
				// change is made on the box and written back at the end, innermost value first.
				object frameSettings = frameSettingsField.GetValue((object)hdData);
				object overrideMask = overrideMaskField.GetValue((object)hdData);
				object mask = maskField.GetValue(overrideMask);
				string[] features = new string[11]
				{
					"SSR", "TransparentSSR", "SSAO", "SSGI", "Volumetrics", "ReprojectionForVolumetrics", "ContactShadows", "ScreenSpaceShadows", "MotionVectors", "ObjectMotionVectors",
					"TransparentsWriteMotionVector"
				};
				for (int i = 0; i < features.Length; i++)
				{
					// Feature names absent from the loaded FrameSettingsField enum are skipped, so
					// the loop works across enum contents without throwing.
					if (Enum.IsDefined(fieldEnum, features[i]))
					{
						object feature = Enum.Parse(fieldEnum, features[i]);
						setEnabled.Invoke(frameSettings, new object[2] { feature, false });
						// Each disabled feature also gets its override-mask bit set, with the
						// enum's numeric value as the bit index, so the custom frame settings take
						// effect for it.
						setItem.Invoke(mask, new object[2] { Convert.ToUInt32(feature), true });
					}
				}
				maskField.SetValue(overrideMask, mask);
				overrideMaskField.SetValue((object)hdData, overrideMask);
				frameSettingsField.SetValue((object)hdData, frameSettings);
				// customRenderingSettings switches the camera to its custom frame settings, so the
				// features turned off above stay off when it renders.
				hdType.GetField("customRenderingSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(hdData, true);
				CozyRoom.CozyRoomPlugin.Log.LogInfo("[LCMirror] HDRP mirror camera: persistent history + light frame settings");
			}
			catch (Exception ex)
			{
				// Any reflection or HDRP failure is logged as a warning and the mirror keeps
				// working with default settings.
				CozyRoom.CozyRoomPlugin.Log.LogWarning("[LCMirror] HDRP settings failed: " + ex.ToString());
			}

			void NotFound(string text)
			{
				CozyRoom.CozyRoomPlugin.Log.LogInfo("[LCMirror] HDRP settings not found (left default) at: " + text);
			}
		}
		/// <summary>
		/// Gives the first flipbook frame of TV channel c, not counting the three switch-on frames;
		/// channels 0 to 7 are laid out back to back, and any other value gives 1.
		/// </summary>
		public static int CzTvStart(int c)
		{
			if (c == 0)
			{
				return 0;
			}
			if (c == 1)
			{
				return 3;
			}
			if (c == 2)
			{
				return 7;
			}
			if (c == 3)
			{
				return 10;
			}
			if (c == 4)
			{
				return 13;
			}
			if (c == 5)
			{
				return 15;
			}
			if (c == 6)
			{
				return 21;
			}
			if (c == 7)
			{
				return 24;
			}
			return 1;
		}
		/// <summary>
		/// Gives how many looping frames channel c has; together with CzTvStart, channel 5 starts
		/// at 15 and has 6 frames, so with the +3 offset it plays renderer frames 18 to 23, and
		/// channel 7 ends at frame 28, the last of the TV's 29 frames.
		/// </summary>
		public static int CzTvFrames(int c)
		{
			if (c == 0)
			{
				return 3;
			}
			if (c == 1)
			{
				return 4;
			}
			if (c == 2)
			{
				return 3;
			}
			if (c == 3)
			{
				return 3;
			}
			if (c == 4)
			{
				return 2;
			}
			if (c == 5)
			{
				return 6;
			}
			if (c == 6)
			{
				return 3;
			}
			if (c == 7)
			{
				return 2;
			}
			return 1;
		}
		public static void CzFlipTick(CozyRoom.CozyInteractiveDrawer d, int kind)
		{
			// Progress is the drawer's height above its closed position scaled by 1000, clamped to
			// 0..1, so a 0.0005 rise gives 0.5 and 0.001 or more gives 1.
			float progress = Mathf.Clamp01((d.transform.localPosition.y - d.closedLocalPos.y) * 1000f);
			int frame = -1;
			int perFrame;
			int frameCount;
			int extrasOn;
			if (kind == 0)
			{
				perFrame = 1;
				frameCount = 29;
				extrasOn = d.isOpen ? 1 : 0;
				if (d.isOpen)
				{
					if (progress >= 0.999f)
					{
						// Only the low three bits of the drawer index pick the channel, so it
						// always lands in 0..7; the looping frame advances 2.5 times a second.
						int channel = d.tableDrawerIndex & 7;
						frame = CzTvStart(channel) + 3 + (int)(Time.time * 2.5f) % CzTvFrames(channel);
					}
					else
					{
						// While switching on, progress is scaled to 0..0.75. Below 0.18 the first
						// frame shows, up to 0.38 frames 1 and 2 alternate every 0.05, from 0.53
						// the channel's first frame shows, and between 0.38 and 0.53 nothing is
						// shown (frame stays -1).
						float scaled = progress * 0.75f;
						if (scaled < 0.18f)
						{
							frame = 0;
						}
						else if (scaled < 0.38f)
						{
							// For example, progress 0.4 scales to 0.3, (0.3 - 0.18) * 20 = 2.4
							// truncates to 2, and its low bit 0 plus 1 selects frame 1.
							frame = ((((int)((scaled - 0.18f) * 20f)) & 1) + 1);
						}
						else if (scaled >= 0.53f)
						{
							int channel = d.tableDrawerIndex & 7;
							frame = CzTvStart(channel) + 3;
						}
					}
				}
				else if (progress > 0.001f && (1f - progress) * 0.4f < 0.15f)
				{
					frame = 0;
				}
			}
			else
			{
				perFrame = 4;
				frameCount = 26;
				// Fireplace extras stay on while the fire is lit and while it is still animating
				// out, and turn off once progress reaches about zero.
				extrasOn = (d.isOpen || progress > 0.001f) ? 1 : 0;
				if (d.isOpen)
				{
					if (progress >= 0.999f)
					{
						// Fireplace frames: 0-11 loop while fully open, 12-19 play while opening
						// (progress*8, capped at 7) and 20-25 play while closing, which is why frameCount is
						// 26.
						frame = (int)(Time.time * 5f) % 12;
					}
					else
					{
						// For example, progress 0.3 gives (int)2.4 = 2, so frame 14.
						frame = Mathf.Min((int)(progress * 8f), 7) + 12;
					}
				}
				else if (progress > 0.001f)
				{
					// For example, closing at progress 0.5 gives (int)3 = 3, so frame 23; progress
					// near zero caps at frame 25.
					frame = Mathf.Min((int)((1f - progress) * 6f), 5) + 20;
				}
			}
			int rendererIndex = 0;
			for (int i = 0; i < d.transform.childCount; i++)
			{
				Renderer component = d.transform.GetChild(i).GetComponent<Transform>().GetComponent<Renderer>();
				if (component != null)
				{
					// Only children that have a Renderer are counted; the first perFrame *
					// frameCount of them form frames of perFrame renderers each, only the selected
					// frame's group is shown, and any later renderers follow extrasOn. A frame of
					// -1 hides every frame group.
					component.enabled = ((rendererIndex < perFrame * frameCount) ? ((int)((uint)rendererIndex / (uint)perFrame) == frame) : (extrasOn != 0));
					rendererIndex++;
				}
			}
		}
		public static bool CzLcFridgeGate(CozyRoom.CozyInteractiveDrawer d, InteractTrigger t, BoxCollider c)
		{
			string drawerName = d.drawerName;
			// The laptop screen follows the shop UI: when the shop's open state changes and
			// differs from the drawer's, the drawer is toggled once through OnInteract, and the
			// change is remembered in czLastShopOpen.
			if (drawerName == "노트북 화면")
			{
				if (CozyRoom.CozyComputerUI.IsShopOpen != czLastShopOpen)
				{
					czLastShopOpen = CozyRoom.CozyComputerUI.IsShopOpen;
					if (CozyRoom.CozyComputerUI.IsShopOpen != d.isOpen)
					{
						d.OnInteract(GameNetworkManager.Instance.localPlayerController);
					}
				}
				return false;
			}
			if (drawerName == "피아노 건반")
			{
				object manager = GameNetworkManager.Instance;
				if (manager != null)
				{
					object localPlayerController = ((GameNetworkManager)manager).localPlayerController;
					// Piano play is detected as the local player in a special interact animation
					// within 3.2 units of the keys; the look is clamped and czPianoPose raised so
					// CzPa_safeTick can release the clamp later.
					if (localPlayerController != null && ((GameNetcodeStuff.PlayerControllerB)localPlayerController).inSpecialInteractAnimation && Vector3.Distance(((Component)localPlayerController).transform.position, d.transform.position) <= 3.2f)
					{
						((GameNetcodeStuff.PlayerControllerB)localPlayerController).clampLooking = true;
						((GameNetcodeStuff.PlayerControllerB)localPlayerController).minVerticalClamp = 75f;
						((GameNetcodeStuff.PlayerControllerB)localPlayerController).maxVerticalClamp = -60f;
						((GameNetcodeStuff.PlayerControllerB)localPlayerController).horizontalClamp = 100f;
						czPianoPose = true;
						// A fresh E press while seated toggles the piano drawer again; the piano
						// then falls through the later name checks to return false.
						if (CozyRoom.CozyComputerUI.NewKeyPressed("eKey"))
						{
							d.OnInteract(GameNetworkManager.Instance.localPlayerController);
						}
					}
				}
			}
			// The mirror is ticked here every call and is the only case that returns true without
			// touching the trigger or collider.
			if (drawerName == "LC 거울")
			{
				CzMirrorTick(d);
				return true;
			}
			if (drawerName == "욕조 물" || drawerName == "세면대 물")
			{
				CzWaterTick(d);
				return false;
			}
			if (drawerName == "TV 전원")
			{
				CzFlipTick(d, 0);
				return false;
			}
			if (drawerName == "벽난로 불")
			{
				CzFlipTick(d, 1);
				return false;
			}
			// These doors are interactable while closed; once open, their trigger and collider are
			// disabled below, and nothing in this method re-enables them.
			if (drawerName == "옷장 오른쪽 문" || drawerName == "옷장 왼쪽 문" || drawerName == "협탁 문" || drawerName == "새 냉장고 윗문" || drawerName == "새 냉장고 아랫문")
			{
				if (!d.isOpen)
				{
					return false;
				}
			}
			else if (drawerName == "새 냉장고 야채칸")
			{
				// The crisper is looked up next to it under the lower door's node; it is blocked
				// while the lower door is missing or closed and the crisper itself is closed, and
				// left alone otherwise.
				CozyRoom.CozyInteractiveDrawer lowerDoor = d.transform.parent?.Find("CozyHingedDoor_새 냉장고 아랫문")?.GetComponent<CozyRoom.CozyInteractiveDrawer>();
				if ((object)lowerDoor == null || lowerDoor.isOpen || d.isOpen)
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			// Trigger and collider may each be null; each one present is disabled independently.
			if (t != null)
			{
				t.interactable = false;
			}
			if (c != null)
			{
				c.enabled = false;
			}
			return true;
		}
		/// <summary>
		/// Runs every frame from the seat camera's LateUpdate. While the local player plays a
		/// piano, CzLcFridgeGate clamps the look and raises czPianoPose. Once the player is out
		/// of the special animation the clamp is released here, once. Exceptions are swallowed,
		/// so the per-frame caller never breaks.
		/// </summary>
		public static void CzPa_safeTick()
		{
			try
			{
				if (!czPianoPose)
				{
					return;
				}
				GameNetcodeStuff.PlayerControllerB player = (GameNetworkManager.Instance != null) ? GameNetworkManager.Instance.localPlayerController : null;
				if (player != null && player.inSpecialInteractAnimation)
				{
					return;
				}
				// Cleared before touching the player, so the clamp release runs at most once even
				// if the player is gone.
				czPianoPose = false;
				if (player != null)
				{
					player.clampLooking = false;
				}
			}
			catch (Exception)
			{
			}
		}
		public static void CzLcDoorStop(CozyRoom.CozyInteractiveDrawer d)
		{
			// Only the new fridge's lower door is handled; its crisper drawer is found as a
			// sibling under the same parent.
			if (d.drawerName == "새 냉장고 아랫문")
			{
				object parent = d.transform.parent;
				Transform group = (Transform)((parent is Transform) ? parent : null);
				if (group != null)
				{
					object found = group.Find("CozyDrawer_새 냉장고 야채칸");
					if (found != null)
					{
						found = ((Transform)found).GetComponent<CozyRoom.CozyInteractiveDrawer>();
						if (found != null)
						{
							CozyRoom.CozyInteractiveDrawer crisper = (CozyRoom.CozyInteractiveDrawer)found;
							if (d.isOpen)
							{
								CozyRoom.CozyInteractiveDrawer door = d;
								// While the door is open, its closed pose becomes a -50° turn if
								// the crisper is pulled out, so closing stops short of the
								// crisper; otherwise the closed pose is the normal identity
								// rotation.
								door.closedLocalRotation = (crisper.isOpen ? Quaternion.Euler(0f, -50f, 0f) : Quaternion.identity);
							}
							else if (d.closedLocalRotation.y != 0f && !crisper.isOpen)
							{
								d.closedLocalRotation = Quaternion.identity;
								d.isOpen = true;
							}
						}
					}
				}
			}
		}
		public static AudioClip CzWaterClip(string name, int k)
		{
			// The tub uses slots 0 (fill) and 1 (drain); every other name is shifted by 2 to the
			// sink's fill and drain, so sink k 1 gives slot 3. Any slot outside 0..3 returns null.
			if (!(name == "욕조 물"))
			{
				k += 2;
			}
			int slot = k;
			if (k == 0)
			{
				return CozyRoom.RuntimeAudio.LoadWavFromModFolder("Sounds/lc_tub_fill.wav");
			}
			if (slot == 1)
			{
				return CozyRoom.RuntimeAudio.LoadWavFromModFolder("Sounds/lc_tub_drain.wav");
			}
			if (slot == 2)
			{
				return CozyRoom.RuntimeAudio.LoadWavFromModFolder("Sounds/lc_sink_fill.wav");
			}
			if (slot == 3)
			{
				return CozyRoom.RuntimeAudio.LoadWavFromModFolder("Sounds/lc_sink_drain.wav");
			}
			return null;
		}
		/// <summary>
		/// Reports whether a furniture id is in the fixed set listed below; ids are matched exactly
		/// and case-sensitively, and any other id, including null, returns false.
		/// </summary>
		public static bool CzRemovedId(string id)
		{
			switch (id)
			{
			case "cozy_pink_bed":
			case "cozy_basic_bed":
			case "cozy_whitewood_bed":
			case "cozy_2f_bed":
			case "cozy_white_bed":
			case "cozy_pink_sofa":
			case "cozy_white_sofa":
			case "cozy_sky_blue_sofa":
			case "cozy_sofa_3230":
			case "cozy_sofa_couch":
			case "cozy_basic_sofa_new":
			case "cozy_sofa_chair":
			case "cozy_bean_bag":
			case "furn_living_sofa":
			case "cozy_retro_fridge":
			case "store_kitchen_fridge":
			case "cozy_bath":
			case "cozy_toilet":
			case "cozy_toilet_paper_holder":
			case "cozy_washing_machine":
			case "cozy_sink_with_cabinet":
			case "cozy_sink_with_faucet":
			case "cozy_pink_desk":
			case "cozy_wood_desk":
			case "cozy_white_desk":
			case "cozy_office_desk":
			case "cozy_white_rug":
			case "cozy_white_rug_m":
			case "cozy_white_rug_l":
			case "cozy_blue_check_rug":
			case "cozy_blue_check_rug_m":
			case "cozy_blue_check_rug_l":
			case "cozy_wrinkled_rug":
			case "cozy_wrinkled_rug_m":
			case "cozy_wrinkled_rug_l":
			case "cozy_book_shelf_b":
			case "cozy_room_shelves":
			case "cozy_table_furniture":
			case "cozy_wall_shelf":
			case "cozy_white_shelf":
			case "cozy_wooden_display_shelves":
			case "cozy_computer_monitor":
			case "cozy_keyboard":
			case "cozy_table_fan":
			case "cozy_table_lamp":
				return true;
			default:
				return false;
			}
		}
		public static void CzWaterTip(CozyRoom.CozyInteractiveDrawer d, InteractTrigger t)
		{
			if (t == null)
			{
				return;
			}
			// Every non-null trigger gets the transparent hover sprite for both icons, even when
			// its name matches none of the tips below, in which case its existing hoverTip is
			// kept.
			t.hoverIcon = CozyRoom.TeleportPatches.GetTransparentHoverSprite();
			t.disabledHoverIcon = CozyRoom.TeleportPatches.GetTransparentHoverSprite();
			if (d.drawerName == "피아노 건반")
			{
				t.hoverTip = "[E] 피아노 치기";
				return;
			}
			if (d.drawerName == "벽등")
			{
				t.hoverTip = (d.isOpen ? "[E] 불 끄기" : "[E] 불 켜기");
				return;
			}
			if (d.drawerName == "모니터 화면")
			{
				t.hoverTip = (d.isOpen ? "[E] 화면 끄기" : "[E] 화면 켜기");
				return;
			}
			// The water, TV and fireplace tips follow isOpen: the first text is the action offered
			// while closed, the second while open.
			if (d.drawerName == "욕조 물" || d.drawerName == "세면대 물")
			{
				InteractTrigger trigger = t;
				string hoverTip;
				if (!d.isOpen)
				{
					string tip = "[E] 물 받기";
					hoverTip = tip;
				}
				else
				{
					string tip = "[E] 물 빼기";
					hoverTip = tip;
				}
				trigger.hoverTip = hoverTip;
			}
			else if (d.drawerName == "TV 전원")
			{
				InteractTrigger trigger = t;
				string hoverTip;
				if (!d.isOpen)
				{
					string tip = "[E] TV 켜기";
					hoverTip = tip;
				}
				else
				{
					string tip = "[E] TV 끄기";
					hoverTip = tip;
				}
				trigger.hoverTip = hoverTip;
			}
			else if (d.drawerName == "벽난로 불")
			{
				InteractTrigger trigger = t;
				string hoverTip;
				if (!d.isOpen)
				{
					string tip = "[E] 불 붙이기";
					hoverTip = tip;
				}
				else
				{
					string tip = "[E] 불 끄기";
					hoverTip = tip;
				}
				trigger.hoverTip = hoverTip;
			}
		}
		public static bool CzWallFixture(string name, string prefix, int cmp)
		{
			if (name != null)
			{
				// True when the name starts with the caller's prefix or with one of the three
				// fixed wall-fixture prefixes; the int is cast to StringComparison for every
				// check, and a null name is false.
				if (!name.StartsWith(prefix, (StringComparison)cmp) && !name.StartsWith("CozyNative_lc_bath_mirror_", (StringComparison)cmp) && !name.StartsWith("CozyNative_lc_wallshelf_", (StringComparison)cmp))
				{
					return name.StartsWith("CozyNative_lc_sconce_", (StringComparison)cmp);
				}
			}
			else
			{
				return false;
			}
			return true;
		}
		public static void CzBathFix(GameObject root, string pivot, string door, float cx, float cy, float cz, float sx, float sy, float sz)
		{
			Transform part = root.transform.Find(pivot);
			if (part != null)
			{
				Transform panel = part.Find("CabinetDoor_Panel_E");
				if (panel != null)
				{
					// DestroyImmediate removes the panel at once, so later lookups under the pivot
					// in the same frame no longer find it.
					Object.DestroyImmediate((Object)(object)panel.gameObject);
				}
				// The tint is set on the water renderer's instance material with alpha 0.62, so
				// the water is partly see-through once its material renders as transparent.
				Renderer water = part.Find("Water_Water_0")?.GetComponent<Renderer>();
				if ((object)water != null)
				{
					water.material.SetColor("_BaseColor", new Color(0.42f, 0.68f, 0.86f, 0.62f));
				}
			}
			// The door is moved to (cx, cy, cz) and its box collider is re-centred on the door
			// with size (sx, sy, sz); a missing door or collider is skipped.
			part = root.transform.Find(door);
			if (part != null)
			{
				part.localPosition = new Vector3(cx, cy, cz);
				BoxCollider component = part.GetComponent<BoxCollider>();
				if (component != null)
				{
					component.center = new Vector3(0f, 0f, 0f);
					component.size = new Vector3(sx, sy, sz);
				}
			}
		}
		public static void CzFx(GameObject root, string prefix, float k, int transparent)
		{
			for (int i = 0; i < root.transform.childCount; i++)
			{
				Transform child = root.transform.GetChild(i);
				// Only direct children whose names start with prefix (ordinal match) are changed;
				// grandchildren are not searched.
				if (!child.name.StartsWith(prefix, StringComparison.Ordinal))
				{
					continue;
				}
				Renderer component = child.GetComponent<Renderer>();
				Material mat;
				// The shared material is edited, so every renderer using the same material changes
				// too.
				if (component != null && (Object)(object)(mat = component.sharedMaterial) != (Object)null)
				{
					// Transparent parts get the glass recipe but white, matte and with
					// preserve-specular off, undoing that part of CzGlassFix.
					if (transparent != 0)
					{
						CzGlassFix(mat);
						mat.SetColor("_BaseColor", Color.white);
						mat.SetFloat("_Smoothness", 0f);
						mat.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
						mat.DisableKeyword("_BLENDMODE_PRESERVE_SPECULAR_LIGHTING");
					}
					// Emission is a grey of strength k on every matched part, for example k 0.5
					// gives (0.5, 0.5, 0.5).
					mat.SetColor("_EmissiveColor", new Color(k, k, k, 1f));
				}
			}
		}
		public static void CzKcDrop(GameObject group, string label, float py, float deg)
		{
			Transform door = group.transform.Find("CozyHingedDoor_" + label);
			if (door == null)
			{
				return;
			}
			CozyRoom.CozyInteractiveDrawer component = door.GetComponent<CozyRoom.CozyInteractiveDrawer>();
			if (component == null)
			{
				return;
			}
			// The door pivot moves up by py while each child moves down by py in the door's local
			// space, so the parts keep their place and the hinge moves to the new height.
			Vector3 lift = new Vector3(0f, py, 0f);
			for (int i = 0; i < door.childCount; i++)
			{
				Transform child = door.GetChild(i);
				child.localPosition -= lift;
			}
			lift = door.localPosition + lift;
			door.localPosition = lift;
			// Closed and open positions both become the new pivot, so the door no longer slides
			// and only turns.
			component.closedLocalPos = lift;
			component.openLocalPos = lift;
			// Opening turns the door deg degrees about its local X axis, so it swings down or up
			// on a horizontal hinge.
			component.openLocalRotation = Quaternion.Euler(deg, 0f, 0f);
		}
		public static void CzKcThinE(GameObject group, string label, float sx, float sy)
		{
			object found = group.transform.Find("CozyDrawer_" + label);
			if (found != null)
			{
				found = ((Transform)found).Find("Drawer_Interact_E");
				if (found != null)
				{
					Transform interact = (Transform)found;
					// The drawer's interact trigger is pushed 0.03 back along local Z, and its
					// collider is made sx by sy and only 0.02 deep.
					interact.localPosition -= new Vector3(0f, 0f, 0.03f);
					found = interact.GetComponent<BoxCollider>();
					if (found != null)
					{
						((BoxCollider)found).size = new Vector3(sx, sy, 0.02f);
					}
				}
			}
		}
	}
}
