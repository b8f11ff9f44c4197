// Stand-in for LethalLib (LethalLib.Modules): registration of items, enemies and network prefabs into lists the game stand-in reads.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 1 << 0,
            ExperimentationLevel = 1 << 2,
            AssuranceLevel = 1 << 3,
            VowLevel = 1 << 4,
            OffenseLevel = 1 << 5,
            MarchLevel = 1 << 6,
            RendLevel = 1 << 7,
            DineLevel = 1 << 8,
            TitanLevel = 1 << 9,
            AdamanceLevel = 1 << 11,
            ArtificeLevel = 1 << 12,
            EmbrionLevel = 1 << 13,
            Vanilla = ExperimentationLevel | AssuranceLevel | VowLevel | OffenseLevel | MarchLevel | RendLevel | DineLevel | TitanLevel
                | AdamanceLevel | ArtificeLevel | EmbrionLevel,
            Modded = 1 << 10,
            All = ~0
        }

        // A level belongs to a type when its asset name is the type's name.
        public static bool Has(LevelTypes types, SelectableLevel level)
        {
            if (types == LevelTypes.All) return true;
            return Enum.TryParse(level.name, out LevelTypes t) ? (types & t) != 0 : (types & LevelTypes.Modded) != 0;
        }
    }

    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> Registered = new List<GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!Registered.Contains(prefab)) Registered.Add(prefab);
            if (Unity.Netcode.NetworkManager.Singleton != null) Unity.Netcode.NetworkManager.Singleton.AddNetworkPrefab(prefab);
        }
    }

    public static class Items
    {
        public class ScrapItem
        {
            public Item item;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
        }

        public class ShopItem
        {
            public Item item;
            public int price;
            public TerminalNode buyNode1, buyNode2, itemInfo;
        }

        public static readonly List<Item> PlainItems = new List<Item>();
        public static readonly List<ScrapItem> scrapItems = new List<ScrapItem>();
        public static readonly List<ShopItem> shopItems = new List<ShopItem>();

        private static void Add(Item item)
        {
            if (!PlainItems.Contains(item)) PlainItems.Add(item);
            if (item.spawnPrefab != null) NetworkPrefabs.RegisterNetworkPrefab(item.spawnPrefab);
        }

        public static void RegisterItem(Item plainItem) => Add(plainItem);

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            spawnableItem.isScrap = true;
            Add(spawnableItem);
            scrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity, spawnLevels = levelFlags });
        }

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            if (price >= 0) shopItem.creditsWorth = price;
            Add(shopItem);
            shopItems.Add(new ShopItem { item = shopItem, price = shopItem.creditsWorth, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo });
        }

        public static void RegisterShopItem(Item shopItem, int price) => RegisterShopItem(shopItem, null, null, null, price);

        public static void RemoveShopItem(Item shopItem)
        {
            shopItems.RemoveAll(s => s.item == shopItem);
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Terminal>())
                t.buyableItemsList = Array.FindAll(t.buyableItemsList, i => i != shopItem);
        }

        // Read by the game stand-in: the terminal's store and the game's item list.
        public static Item[] ShopItems() => shopItems.ConvertAll(s => s.item).ToArray();

        public static void AddTo(List<Item> allItems)
        {
            foreach (var i in PlainItems)
                if (!allItems.Contains(i)) allItems.Add(i);
        }

        public static void AddScrapTo(SelectableLevel level)
        {
            foreach (var s in scrapItems)
                if (Levels.Has(s.spawnLevels, level)) level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = s.item, rarity = s.rarity });
        }
    }

    public static class Enemies
    {
        public enum SpawnType { Default, Daytime, Outside }

        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public SpawnType spawnType;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            if (enemy.enemyPrefab != null) NetworkPrefabs.RegisterNetworkPrefab(enemy.enemyPrefab);
            spawnableEnemies.Add(new SpawnableEnemy { enemy = enemy, rarity = rarity, spawnLevels = levelFlags, spawnType = spawnType, terminalNode = infoNode, infoKeyword = infoKeyword });
        }

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null) =>
            RegisterEnemy(enemy, rarity, levelFlags, enemy.isOutsideEnemy ? SpawnType.Outside : SpawnType.Default, infoNode, infoKeyword);

        // Read by the game stand-in: each registered enemy joins the lists of its levels.
        public static void AddTo(SelectableLevel[] levels)
        {
            foreach (var level in levels)
            {
                Items.AddScrapTo(level);
                foreach (var e in spawnableEnemies)
                {
                    if (!Levels.Has(e.spawnLevels, level)) continue;
                    var list = e.spawnType == SpawnType.Daytime ? level.DaytimeEnemies : e.spawnType == SpawnType.Outside ? level.OutsideEnemies : level.Enemies;
                    list.Add(new SpawnableEnemyWithRarity { enemyType = e.enemy, rarity = e.rarity });
                }
            }
        }
    }
}
