// Stand-in for LethalLib: its plugin entry, and network prefabs and store items kept in lists, as the game would list them.
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.0")]
    public class LethalLibPlugin : BaseUnityPlugin { }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        private static GameObject _holder;
        public static List<GameObject> Registered { get; } = new();

        // A new prefab with a NetworkObject, kept out of play under an inactive holder, and registered.
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (_holder == null) (_holder = new GameObject("NetworkPrefabs")).SetActive(false);
            var prefab = new GameObject(name);
            prefab.transform.SetParent(_holder.transform);
            prefab.AddComponent<NetworkObject>();
            RegisterNetworkPrefab(prefab);
            return prefab;
        }

        public static void RegisterNetworkPrefab(GameObject prefab) => Registered.Add(prefab);
    }

    public static class Items
    {
        public class ShopItem
        {
            public Item item;
            public int price;
        }

        public static List<ShopItem> shopItems { get; } = new();

        public static void RegisterShopItem(Item shopItem, int price = -1) => shopItems.Add(new ShopItem { item = shopItem, price = price });

        public static void UpdateShopItemPrice(Item shopItem, int price)
        {
            foreach (ShopItem s in shopItems) if (s.item == shopItem) s.price = price;
        }
    }
}
