/*
 * Tracks furniture that has been put into storage as a static in-memory list, hides or shows the
 * matching GameObjects, and passes each change to CozyComputerManager so it is saved. Terminal
 * input drives two flows. One is a three-step delete: "del" lists items, a number selects one, and
 * "yes" confirms, with the progress held in deleteStep and the selection fields between calls. The
 * other is retrieval by name, which reactivates an item, places it near the suit rack or the ship,
 * and saves the new placement. Most read paths call RecoverStoredItems first, so on the host an
 * empty list is rebuilt from the save before it is used.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace CozyRoom;

public static class CozyStorageManager
{
    /// <summary>
    /// Destroyed Unity objects compare equal to null but can stay in this list, which is why most
    /// paths filter null entries before using it.
    /// </summary>
    private static List<MovableCozyObject> storedItems = new List<MovableCozyObject>();
    /// <summary>
    /// Delete flow state: 0 means idle, 1 means the list was shown and a number is awaited, and 2
    /// means an item was chosen and confirmation is awaited.
    /// </summary>
    private static int deleteStep;
    /// <summary>
    /// Holds the StorageIdentity string instead of an object reference, so the confirmation step
    /// looks the item up again in the current list.
    /// </summary>
    private static string selectedDeletionId;
    private static string selectedDeletionName;

    public static IReadOnlyList<MovableCozyObject> StoredItems => storedItems;

    /// <summary>
    /// Sets list membership to match inStorage without saving anything. Removing first prevents
    /// duplicates, and the active flag is the opposite of inStorage.
    /// </summary>
    public static void RestoreObjectState(MovableCozyObject obj, bool inStorage)
    {
        if (obj == null)
        {
            return;
        }

        storedItems.RemoveAll(item => item == null || item == obj);
        if (inStorage)
        {
            storedItems.Add(obj);
        }

        obj.gameObject.SetActive(!inStorage);
    }

    /// <summary>
    /// Adds the object at most once, clears its moving flag, saves the placement as stored, and
    /// marks the computer as stored when the object carries CozyComputerUI. It then hides the
    /// object.
    /// </summary>
    public static void StoreObject(MovableCozyObject obj)
    {
        if (obj == null)
        {
            return;
        }

        if (!storedItems.Contains(obj))
        {
            storedItems.Add(obj);
        }

        obj.isBeingMoved = false;
        CozyComputerManager.SaveFurniturePlacement(obj, inStorage: true);
        if (obj.GetComponent<CozyComputerUI>() != null)
        {
            CozyComputerManager.MarkStored(true);
        }
        obj.gameObject.SetActive(false);
        CozyRoomPlugin.Log?.LogInfo("[CozyStorage] Stored object into terminal storage: " + obj.objectDisplayName);
    }

    private static void RecoverStoredItems()
    {
        // Drop dead references and recover persisted items when the live list is empty
        // but the current save still has stored CozyRoom furniture.
        storedItems.RemoveAll(item => item == null);
        // Recovery runs only on the host, only when the live list is empty after the null filter,
        // and only when the save reports stored furniture.
        if (storedItems.Count > 0 || !CozyComputerManager.IsHost || !CozyComputerManager.HasPersistedStoredFurniture())
        {
            return;
        }

        CozyRoomManager.EnsureHideoutSpawned();
        if (CozyRoomPlugin.ActiveRoomInstance != null)
        {
            CozyComputerManager.RegisterRoomFurniture(CozyRoomPlugin.ActiveRoomInstance);
            CozyComputerManager.RestorePurchasedFurniture();
        }

        // Filters again after the restore calls, so any dead entries they leave behind are dropped
        // before callers read the list.
        storedItems.RemoveAll(item => item == null);
    }

    /// <summary>
    /// Clears both the stored list and any pending delete selection, so neither carries over into
    /// the next slot.
    /// </summary>
    public static void ResetForSlot()
    {
        storedItems.Clear();
        ClearDeleteSelection();
    }

    /// <summary>
    /// Removes the object and also purges dead entries. This does not change the object's active
    /// state or the save.
    /// </summary>
    public static void RemoveStoredObject(MovableCozyObject obj)
    {
        storedItems.RemoveAll(item => item == null || item == obj);
    }

    private static void ClearDeleteSelection()
    {
        deleteStep = 0;
        selectedDeletionId = null;
        selectedDeletionName = null;
    }

    /// <summary>
    /// The prefixes keep purchased instance ids and built-in ids apart, so one raw id cannot match
    /// across the two kinds. The purchase id is checked first. Items with neither id return null
    /// and are left out of deletion.
    /// </summary>
    private static string StorageIdentity(MovableCozyObject obj)
    {
        if (obj == null)
        {
            return null;
        }

        if (!string.IsNullOrEmpty(obj.purchasedFurnitureInstanceId))
        {
            return "purchase:" + obj.purchasedFurnitureInstanceId;
        }

        if (!string.IsNullOrEmpty(obj.builtInFurnitureId))
        {
            return "builtin:" + obj.builtInFurnitureId;
        }

        return null;
    }

    /// <summary>
    /// Runs recovery first, then filters out null entries, items without an identity, the computer,
    /// and anything whose name contains a door word. Results keep storedItems order, so the numbers
    /// shown by "del" map to the same items on the next call while the list is unchanged.
    /// </summary>
    private static List<MovableCozyObject> GetDeletableFurniture()
    {
        RecoverStoredItems();
        List<MovableCozyObject> result = new List<MovableCozyObject>();
        foreach (MovableCozyObject item in storedItems)
        {
            if (item == null || string.IsNullOrEmpty(StorageIdentity(item)) || item.GetComponent<CozyComputerUI>() != null)
            {
                continue;
            }

            // A null display name becomes empty, so the door check cannot throw.
            string name = (item.objectDisplayName ?? "").ToLowerInvariant();
            // Doors are never offered for deletion.
            if (name.Contains("door") || name.Contains("문"))
            {
                continue;
            }
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Returns true when the input was consumed by the delete flow and message holds the reply. For
    /// example, "del" shows the list and sets step 1, "2" stores the second item's identity and
    /// sets step 2, and "yes" deletes it.
    /// </summary>
    public static bool TryHandleDeleteCommand(string input, out string message)
    {
        message = null;
        input = (input ?? "").Trim().ToLowerInvariant();
        // Matches "del" exactly or "del" followed by a space. A word such as "delete" does not
        // match.
        bool hasDeleteWord = input == "del" || input.StartsWith("del ", System.StringComparison.Ordinal);
        // Input without the delete word passes through untouched unless a delete flow is pending.
        if (!hasDeleteWord && deleteStep == 0)
        {
            return false;
        }

        // Non-hosts are refused at any step, and any pending selection is cleared.
        if (!CozyComputerManager.IsHost)
        {
            ClearDeleteSelection();
            message = "[CozyRoom DEL]\nOnly the HOST can permanently delete stored CozyRoom furniture.";
            return true;
        }

        // Cancel words are checked before the number and confirm steps, so they end the flow at
        // any step.
        if (input == "cancel" || input == "no" || input == "n" || input == "취소" || input == "아니요")
        {
            ClearDeleteSelection();
            message = "[CozyRoom DEL]\n삭제를 취소했습니다. 가구는 그대로 보관됩니다.";
            return true;
        }

        // A bare "del" always restarts the flow from the list, even when a selection was pending.
        if (input == "del")
        {
            ClearDeleteSelection();
            List<MovableCozyObject> targets = GetDeletableFurniture();
            if (targets.Count == 0)
            {
                message = "[CozyRoom DEL]\n삭제할 코지룸 보관 가구가 없습니다.";
                return true;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("[CozyRoom DEL]\n삭제할 보관 가구를 선택하세요:\n\n");
            for (int i = 0; i < targets.Count; i++)
            {
                sb.AppendLine("  " + (i + 1) + ". " + targets[i].objectDisplayName);
            }
            sb.Append("\n번호 입력 (예: 1) | 취소: cancel\n선택 후 YES 확인 전에는 삭제되지 않습니다.");
            deleteStep = 1;
            message = sb.ToString();
            return true;
        }

        // Strips the four-character "del " prefix. For example, "del 3" becomes "3", so "del 3"
        // also works at step 1.
        string choiceInput = hasDeleteWord ? input.Substring(4).Trim() : input;
        // "del 3" entered at step 0 fails this check and reaches the hint message further down.
        if (deleteStep == 1 && int.TryParse(choiceInput, out int choice))
        {
            // The list is rebuilt here rather than reused, and the choice is 1-based. With three
            // targets, 1 to 3 are valid and 0 or 4 reset the flow.
            List<MovableCozyObject> targets = GetDeletableFurniture();
            if (choice < 1 || choice > targets.Count)
            {
                message = "[CozyRoom DEL]\n없는 번호입니다. DEL로 목록을 다시 확인하세요.";
                ClearDeleteSelection();
                return true;
            }

            MovableCozyObject target = targets[choice - 1];
            selectedDeletionId = StorageIdentity(target);
            selectedDeletionName = target.objectDisplayName;
            deleteStep = 2;
            message = "[CozyRoom DEL]\n" + selectedDeletionName + " 가구를 STORAGE에서 영구 삭제할까요?\nYES: 영구 삭제  |  NO: 취소\n삭제 후에는 복원할 수 없습니다.";
            return true;
        }

        // Only "yes", "y" or "확인" confirm, and only at step 2. The item is found again by identity
        // because the list may have changed since it was selected.
        if (deleteStep == 2 && (input == "yes" || input == "y" || input == "확인"))
        {
            MovableCozyObject target = null;
            foreach (MovableCozyObject item in GetDeletableFurniture())
            {
                if (StorageIdentity(item) == selectedDeletionId)
                {
                    target = item;
                    break;
                }
            }
            string deletedName = selectedDeletionName;
            // The selection is cleared before the delete attempt, so a failed delete also ends the
            // flow.
            ClearDeleteSelection();
            // When the manager reports failure, the object stays in storedItems and nothing is
            // deactivated.
            if (target == null || !CozyComputerManager.PermanentlyDeleteStoredFurniture(target))
            {
                message = "[CozyRoom DEL]\n삭제할 가구를 찾지 못했습니다. STORAGE를 다시 확인하세요.";
                return true;
            }
            RemoveStoredObject(target);
            target.gameObject.SetActive(false);
            // Only purchased furniture is destroyed. Built-in furniture is just removed from the
            // list and hidden.
            if (!string.IsNullOrEmpty(target.purchasedFurnitureInstanceId))
            {
                UnityEngine.Object.Destroy(target.gameObject);
            }
            message = "[CozyRoom DEL]\n" + deletedName + " 영구 삭제 완료.\nSTORAGE에서 제거됐고 같은 세이브에 저장됐습니다.";
            return true;
        }

        if (hasDeleteWord)
        {
            ClearDeleteSelection();
            message = "[CozyRoom DEL]\nDEL을 입력한 다음 목록의 번호를 선택하세요.";
            return true;
        }

        // Any other input during a pending flow cancels it silently and returns false, so the
        // input is handled elsewhere.
        ClearDeleteSelection();
        return false;
    }

    /// <summary>
    /// May trigger host-side recovery as a side effect before counting.
    /// </summary>
    public static bool HasStoredItems()
    {
        RecoverStoredItems();
        return storedItems.Count > 0;
    }

    /// <summary>
    /// Lists every stored item with the command GetCommandForItem derives for it. This uses the
    /// same recovered list that RetrieveObject searches.
    /// </summary>
    public static string GetStoredItemsListString()
    {
        RecoverStoredItems();
        if (storedItems.Count == 0)
        {
            return "  (보관된 코지룸 가구가 없습니다)\n";
        }
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < storedItems.Count; i++)
        {
            MovableCozyObject obj = storedItems[i];
            sb.AppendLine("  * " + obj.objectDisplayName + "  (꺼내기 명령어: " + GetCommandForItem(obj.objectDisplayName) + ")");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Exact names map to their compact commands first, then keyword checks run in order, and
    /// anything unmatched falls back to "desk". For example, "Computer Desk" hits the computer
    /// check before the desk check and gives "pcget".
    /// </summary>
    public static string GetCommandForItem(string displayName)
    {
        if (string.IsNullOrEmpty(displayName)) return "item";
        string lower = displayName.ToLower();
        if (lower == "pink desk" || lower == "pinkdesk") return "pinkdesk";
        if (lower == "wood desk" || lower == "wooddesk") return "wooddesk";
        if (lower == "white desk" || lower == "whitedesk") return "whitedesk";
        if (lower == "office desk" || lower == "officedesk") return "officedesk";
        if (lower == "pink bed" || lower == "pinkbed") return "pinkbed";
        if (lower == "basic bed" || lower == "basicbed") return "basicbed";
        if (lower == "whitewood bed" || lower == "whitewoodbed") return "whitewoodbed";
        if (lower == "2f bed" || lower == "2fbed") return "2fbed";
        if (lower == "white bed" || lower == "whitebed") return "whitebed";
        if (lower == "pink sofa" || lower == "pinksofa") return "pinksofa";
        if (lower == "white sofa" || lower == "whitesofa") return "whitesofa";
        if (lower == "sky blue sofa" || lower == "skybluesofa") return "skybluesofa";
        if (lower == "white rug s" || lower == "whiterugs") return "whiterugs";
        if (lower == "white rug m" || lower == "whiterugm") return "whiterugm";
        if (lower == "white rug l" || lower == "whiterugl") return "whiterugl";
        if (lower == "blue check rug s" || lower == "bluecheckrugs") return "bluecheckrugs";
        if (lower == "blue check rug m" || lower == "bluecheckrugm") return "bluecheckrugm";
        if (lower == "blue check rug l" || lower == "bluecheckrugl") return "bluecheckrugl";
        if (lower == "wrinkled rug s" || lower == "wrinkledrugs") return "wrinkledrugs";
        if (lower == "wrinkled rug m" || lower == "wrinkledrugm") return "wrinkledrugm";
        if (lower == "wrinkled rug l" || lower == "wrinkledrugl") return "wrinkledrugl";
        if (lower == "white rug" || lower == "whiterug") return "whiterug";
        if (lower == "blue check rug" || lower == "bluecheckrug") return "bluecheckrug";
        if (lower == "wrinkled rug" || lower == "wrinkledrug") return "wrinkledrug";
        if (lower.Contains("컴퓨터") || lower.Contains("computer")) return "pcget";
        if (lower.Contains("책상") || lower.Contains("desk")) return "desk";
        if (lower.Contains("문") || lower.Contains("door")) return "door";
        if (lower.Contains("침대") || lower.Contains("bed")) return "bed";
        if (lower.Contains("소파") || lower.Contains("sofa")) return "sofa";
        if (lower.Contains("식탁") || lower.Contains("table")) return "table";
        if (lower.Contains("옷장") || lower.Contains("wardrobe")) return "wardrobe";
        return "desk";
    }

    /// <summary>
    /// Returns null when storage is empty, the query is blank, or the query is a storage keyword.
    /// Spaced names such as "pink desk" are rewritten to their compact command form before
    /// matching.
    /// </summary>
    public static MovableCozyObject RetrieveObject(string query, PlayerControllerB player)
    {
        RecoverStoredItems();
        if (storedItems.Count == 0)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        query = query.Trim().ToLowerInvariant();
        if (query == "storage" || query == "cozystorage" || query == "코지보관함") return null;

        if (query == "pink desk") query = "pinkdesk";
        if (query == "wood desk") query = "wooddesk";
        if (query == "white desk") query = "whitedesk";
        if (query == "office desk") query = "officedesk";
        if (query == "pink bed") query = "pinkbed";
        if (query == "basic bed") query = "basicbed";
        if (query == "whitewood bed") query = "whitewoodbed";
        if (query == "2f bed") query = "2fbed";
        if (query == "white bed") query = "whitebed";
        if (query == "pink sofa") query = "pinksofa";
        if (query == "white sofa") query = "whitesofa";
        if (query == "sky blue sofa") query = "skybluesofa";
        if (query == "white rug s") query = "whiterugs";
        if (query == "white rug m") query = "whiterugm";
        if (query == "white rug l") query = "whiterugl";
        if (query == "blue check rug s") query = "bluecheckrugs";
        if (query == "blue check rug m") query = "bluecheckrugm";
        if (query == "blue check rug l") query = "bluecheckrugl";
        if (query == "wrinkled rug s") query = "wrinkledrugs";
        if (query == "wrinkled rug m") query = "wrinkledrugm";
        if (query == "wrinkled rug l") query = "wrinkledrugl";
        if (query == "white rug") query = "whiterug";
        if (query == "blue check rug") query = "bluecheckrug";
        if (query == "wrinkled rug") query = "wrinkledrug";

        MovableCozyObject foundObj = null;
        foreach (MovableCozyObject obj in storedItems)
        {
            string name = obj.objectDisplayName.ToLower();
            string cmd = GetCommandForItem(obj.objectDisplayName).ToLower();
            // The first stored item that matches wins. A query matches if it equals the item's
            // command or its name without spaces, or through the generic desk and Korean keyword
            // checks, so "desk" takes the first item named like a desk.
            if (query == cmd ||
                query == name.Replace(" ", "") ||
                (query == "desk" && (name.Contains("desk") || name.Contains("책상"))) ||
                (query.Contains("책상") && name.Contains("책상")) ||
                (query.Contains("문") && name.Contains("문")) ||
                (query.Contains("침대") && name.Contains("침대")) ||
                (query.Contains("소파") && name.Contains("소파")))
            {
                foundObj = obj;
                break;
            }
        }

        if (foundObj != null)
        {
            // The object is removed from the list before it is shown. The computer's stored flag
            // is cleared to match.
            storedItems.Remove(foundObj);
            foundObj.gameObject.SetActive(true);
            if (foundObj.GetComponent<CozyComputerUI>() != null)
            {
                CozyComputerManager.MarkStored(false);
            }
            
            // The parent is the elevator transform, or else a ship object found by name.
            Transform spawnParent = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (spawnParent == null)
            {
                GameObject ship = GameObject.Find("HangarShip") ?? GameObject.Find("/Environment/HangarShip");
                if (ship != null) spawnParent = ship.transform;
            }

            Vector3 spawnPos = Vector3.zero;
            Quaternion spawnRot = Quaternion.identity;
            Transform closetTransform = null;
            GameObject closetObj = GameObject.Find("ChangableSuit(Clone)") ?? GameObject.Find("Orange suit");
            if (closetObj != null)
            {
                closetTransform = closetObj.transform;
            }

            // Ground height comes from the first player spawn point, else the player, else the
            // parent height plus 0.25.
            float groundY = 0f;
            if (StartOfRound.Instance != null && StartOfRound.Instance.playerSpawnPositions != null && StartOfRound.Instance.playerSpawnPositions.Length > 0)
            {
                groundY = StartOfRound.Instance.playerSpawnPositions[0].position.y;
            }
            else if (player != null)
            {
                groundY = player.transform.position.y;
            }
            else if (spawnParent != null)
            {
                groundY = spawnParent.position.y + 0.25f;
            }

            // Places the object 1.35 units along the closet's horizontal forward, just above the
            // ground at groundY + 0.02. If that forward is nearly vertical (sqrMagnitude below
            // 0.01), world right is used instead.
            if (closetTransform != null)
            {
                Vector3 closetForward = closetTransform.forward;
                closetForward.y = 0f;
                if (closetForward.sqrMagnitude < 0.01f)
                {
                    closetForward = Vector3.right;
                }
                else
                {
                    closetForward.Normalize();
                }

                spawnPos = closetTransform.position + (closetForward * 1.35f);
                spawnPos.y = groundY + 0.02f;
                spawnRot = closetTransform.rotation;
            }
            else if (spawnParent != null)
            {
                // The offset is in the ship's local space, and the rotation is the ship's turned
                // 90 degrees about Y.
                spawnPos = spawnParent.TransformPoint(new Vector3(-1.1f, 0.25f, -8.2f));
                spawnPos.y = groundY + 0.02f;
                spawnRot = spawnParent.rotation * Quaternion.Euler(0f, 90f, 0f);
            }
            else if (player != null)
            {
                Vector3 fallbackForward = player.transform.forward;
                fallbackForward.y = 0f;
                if (fallbackForward.sqrMagnitude < 0.01f)
                {
                    fallbackForward = Vector3.forward;
                }
                else
                {
                    fallbackForward.Normalize();
                }

                spawnPos = player.transform.position + (fallbackForward * 2.0f);
                spawnPos.y = groundY + 0.02f;
                spawnRot = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
            }

            // If no closet, parent or player was found, the object lands at the world origin with
            // identity rotation.
            foundObj.transform.position = spawnPos;
            foundObj.transform.rotation = spawnRot;

            if (spawnParent != null)
            {
                // worldPositionStays keeps the computed world pose when the object is parented.
                foundObj.transform.SetParent(spawnParent, true);
            }

            // The true argument also reaches inactive children. Only solid colliders are
            // re-enabled, and triggers are left as they are.
            foreach (Collider c in foundObj.GetComponentsInChildren<Collider>(true))
            {
                if (c != null && !c.isTrigger)
                {
                    c.enabled = true;
                }
            }

            // Saved as out of storage only after the final pose and parent are set.
            CozyComputerManager.SaveFurniturePlacement(foundObj, inStorage: false);
            
            if (CozyRoomPlugin.Log != null)
            {
                CozyRoomPlugin.Log.LogInfo($"🌸 [CozyStorage] Retrieved object and placed at suit rack zone: {foundObj.objectDisplayName} at {spawnPos}");
            }
            
            CozyHudTip.Show("📦 가구 소환 완료", $"{foundObj.objectDisplayName} 이(가) 함선 옷걸이 앞 공간에 배치되었습니다.\n가구에 다가가 [B]키를 누르면 원하는 위치로 옮길 수 있습니다.", false, false, "LC_Tip1");
            return foundObj;
        }

        return null;
    }
}
