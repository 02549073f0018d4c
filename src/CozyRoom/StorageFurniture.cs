using System.Collections.Generic;
using UnityEngine;
using GameNetcodeStuff;

namespace CozyRoom
{
    /// <summary>
    /// Dedicated MonoBehaviour for general storage furniture (e.g., storage cabinets).
    /// Acts against the Computer's large inventory rules by allowing a small, local item capacity.
    /// Players can store items into its visual slots or retrieve them from within the furniture.
    /// </summary>
    public class StorageFurniture : MonoBehaviour
    {
        [Header("Storage Configuration")]
        public string furnitureName = "원목 수납장";
        /// <summary>
        /// Checked before storing; RetrieveItem frees the slot.
        /// </summary>
        public int maxStorageCapacity = 6;

        [Header("Stored Items")]
        public List<GrabbableObject> storedObjects = new List<GrabbableObject>();

        public Transform[] itemSnapSockets;

        private InteractTrigger interactTrigger;

        // Start, not Awake: the spawner sets furnitureName after AddComponent, and the tip uses it.
        private void Start()
        {
            SetupInteractTrigger();
        }

        private void SetupInteractTrigger()
        {
            interactTrigger = gameObject.GetComponent<InteractTrigger>();
            if (interactTrigger == null)
            {
                interactTrigger = gameObject.AddComponent<InteractTrigger>();
                interactTrigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
                interactTrigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            }

            interactTrigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            // Runs on every Start, so a trigger already on the object also gets this tip and
            // settings.
            interactTrigger.hoverTip = "[E] " + furnitureName + "에 아이템 보관/꺼내기";
            interactTrigger.interactable = true;
            interactTrigger.oneHandedItemAllowed = true;
            interactTrigger.twoHandedItemAllowed = true;
            interactTrigger.holdInteraction = false;

            if (interactTrigger.onInteract == null)
            {
                interactTrigger.onInteract = new InteractEvent();
            }

            // The listener is added each time this runs; calling SetupInteractTrigger again would
            // store or retrieve twice per press.
            interactTrigger.onInteract.AddListener(OnPlayerInteract);
        }

        private void OnPlayerInteract(PlayerControllerB player)
        {
            if (player == null) return;

            // Holding an item stores it; an empty hand retrieves the most recent one.
            GrabbableObject heldItem = player.currentlyHeldObjectServer;
            if (heldItem != null)
            {
                // 수납 (StoreItem)
                if (storedObjects.Count >= maxStorageCapacity)
                {
                    CozyHudTip.Show("수납장 가득 참", furnitureName + "에 더 이상 보관할 수 없습니다.", true, false, "LC_Tip1");
                    return;
                }

                StoreItem(player, heldItem);
            }
            else
            {
                // 꺼내기 (Peek / Retrieve)
                if (storedObjects.Count > 0)
                {
                    RetrieveItem(player);
                }
                else
                {
                    CozyHudTip.Show("수납장 빔", "보관된 아이템이 없습니다. 손에 아이템을 들고 [E]를 누르면 수납됩니다.", false, false, "LC_Tip1");
                }
            }
        }

        public void StoreItem(PlayerControllerB player, GrabbableObject item)
        {
            if (item == null) return;

            // 1. Drop/detach from player hands
            player.DiscardHeldObject();

            // 2. Register in local list
            storedObjects.Add(item);

            // 3. Reparent under this furniture and position into a snap socket
            int index = storedObjects.Count - 1;
            // Default slot when no socket is assigned for this index, overwritten by the branch
            // below.
            Vector3 snapLocalPos = Vector3.up * 0.5f;
            Quaternion snapLocalRot = Quaternion.identity;

            if (itemSnapSockets != null && index < itemSnapSockets.Length && itemSnapSockets[index] != null)
            {
                snapLocalPos = itemSnapSockets[index].localPosition;
                snapLocalRot = itemSnapSockets[index].localRotation;
            }
            else
            {
                // Auto layout grid slots: 3 columns, rows going up
                float x = ((index % 3) - 1f) * 0.35f;
                float y = (index / 3) * 0.45f + 0.2f;
                snapLocalPos = new Vector3(x, y, 0.1f);
            }

            item.transform.SetParent(transform);
            item.transform.localPosition = snapLocalPos;
            item.transform.localRotation = snapLocalRot;

            Rigidbody rb = item.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Kinematic so physics does not pull the item out of its slot.
                rb.isKinematic = true;
            }

            CozyHudTip.Show("보관 완료", item.itemProperties.itemName + "을(를) " + furnitureName + "에 깔끔하게 넣었습니다.", false, false, "LC_Tip1");
        }

        public void RetrieveItem(PlayerControllerB player)
        {
            if (storedObjects.Count == 0) return;

            // Last in, first out: retrieval takes the most recently stored item.
            int index = storedObjects.Count - 1;
            GrabbableObject item = storedObjects[index];
            storedObjects.RemoveAt(index);

            // A destroyed item is still removed from the list, freeing its slot.
            if (item != null)
            {
                Rigidbody rb = item.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.isKinematic = false;
                }

                item.transform.SetParent(null);
                // The item is placed 0.7 units in front of the player's camera, unparented and
                // with physics restored, instead of being put in the player's hand.
                item.transform.position = player.gameplayCamera.transform.position + (player.gameplayCamera.transform.forward * 0.7f);

                CozyHudTip.Show("꺼내기 완료", item.itemProperties.itemName + "을(를) 꺼냈습니다.", false, false, "LC_Tip1");
            }
        }
    }
}
