// Stand-in for the LethalLib mod library (LethalLib): plain working replacement for running the plug-in outside the game.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalLib
{
    /// <summary>The library's plug-in: hands the registered unlockables to each ship and terminal that appears.</summary>
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.2")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            SceneManager.sceneLoaded += (scene, mode) => Modules.Unlockables.Apply();
            Logger.LogInfo("LethalLib loaded");
        }

        void Update() => Modules.Unlockables.Apply();
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>A fresh hidden, inactive template object with a NetworkObject, registered as a network prefab.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.hideFlags = HideFlags.HideAndDontSave;
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            prefab.AddComponent<NetworkObject>();
            NetworkManager manager = NetworkManager.Singleton ?? throw new System.InvalidOperationException("No NetworkManager to register network prefab " + name);
            manager.AddNetworkPrefab(prefab);
            return prefab;
        }
    }

    public static class Unlockables
    {
        public enum StoreType { None, ShipUpgrade, Decor }

        sealed class Registration
        {
            public UnlockableItem item;
            public StoreType storeType;
            public TerminalNode buyNode1;
            public int price;
            public StartOfRound round;
            public Terminal terminal;
        }

        static readonly List<Registration> registered = new List<Registration>();

        /// <summary>
        /// Adds the unlockable (the object itself) to the ship's unlockables list; a ship upgrade also gets a BUY noun on the
        /// terminal whose node prompts for that unlockable at that price. Done now if the ship is up, else when it appears.
        /// </summary>
        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType, TerminalNode itemInfo, TerminalNode buyNode1, TerminalNode buyNode2, int price)
        {
            registered.Add(new Registration { item = unlockable, storeType = storeType, buyNode1 = buyNode1, price = price });
            Apply();
        }

        internal static void Apply()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.unlockablesList == null) return;
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            foreach (Registration r in registered)
            {
                List<UnlockableItem> list = round.unlockablesList.unlockables;
                if (r.round != round)
                {
                    if (!list.Any(u => ReferenceEquals(u, r.item))) list.Add(r.item);
                    r.round = round;
                    r.terminal = null;
                }
                if (r.storeType != StoreType.ShipUpgrade || terminal == null || r.terminal == terminal) continue;
                AddBuyNoun(terminal, r, list.FindIndex(u => ReferenceEquals(u, r.item)));
                r.terminal = terminal;
            }
        }

        static void AddBuyNoun(Terminal terminal, Registration r, int id)
        {
            TerminalKeyword buy = terminal.terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == "buy");
            if (buy == null) return;
            string name = r.item.unlockableName;
            TerminalNode prompt = r.buyNode1;
            if (prompt == null)
            {
                prompt = ScriptableObject.CreateInstance<TerminalNode>();
                prompt.name = name.Replace(" ", "") + "BuyNode1";
                prompt.displayText = "You have requested to order " + name + ". Total cost of item: $" + r.price + ".\n\nPlease CONFIRM or DENY.\n\n";
                prompt.clearPreviousText = true;
            }
            prompt.shipUnlockableID = id;
            prompt.itemCost = r.price;
            var noun = ScriptableObject.CreateInstance<TerminalKeyword>();
            noun.name = name.Replace(" ", "");
            noun.word = name.ToLowerInvariant();
            terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Append(noun).ToArray();
            buy.compatibleNouns = (buy.compatibleNouns ?? new CompatibleNoun[0]).Append(new CompatibleNoun { noun = noun, result = prompt }).ToArray();
        }
    }
}
