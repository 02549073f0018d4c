/*
 * Holds one item's identity, category, credit price, description, storage settings, audio clip
 * name and color as public fields, with no behavior.
 */
using System;
using UnityEngine;

namespace CozyRoom
{
    /// <summary>
    /// Serializable lets Unity store these public fields and show them in the inspector wherever a
    /// ShopItem is a serialized field.
    /// </summary>
    [Serializable]
    public class ShopItem
    {
        public string id;
        public string name;
        public ItemCategory category;
        public int priceCredits;
        public string description;

        // Storage items
        public bool isStorage;
        public int storageCapacity;

        // Instrument items
        public string audioClipName;

        // Visual config
        public Color themeColor;
    }
}
