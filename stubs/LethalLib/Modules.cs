// Stand-in for LethalLib.Modules (NetworkPrefabs, Enemies, Items, Levels): keeps what a mod registers and hands it to the game's levels, item list and terminal when the round wakes.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>A prefab with a NetworkObject, kept out of the scene; Instantiate gives a live copy.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var go = new GameObject(name);
            Engine.MakePrefab(go);
            go.AddComponent<NetworkObject>();
            return go;
        }
    }

    public class Levels
    {
        /// <summary>A level matches the flag named as its SelectableLevel; any other level counts as Modded.</summary>
        [Flags]
        public enum LevelTypes { None = 0, ValeLevel = 1, CompanyBuildingLevel = 2, Modded = 1024, All = ~0 }

        internal static bool Matches(SelectableLevel level, LevelTypes types) =>
            (types & (Enum.TryParse(level.name, out LevelTypes t) && t != LevelTypes.None ? t : LevelTypes.Modded)) != 0;
    }

    public class Enemies
    {
        internal static readonly List<(EnemyType type, int rarity, Levels.LevelTypes levels, TerminalNode node, TerminalKeyword keyword)> Registered = new();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, TerminalNode infoNode, TerminalKeyword infoKeyword)
            => Registered.Add((enemy, rarity, levelFlags, infoNode, infoKeyword));
    }

    public class Items
    {
        internal static readonly List<Item> Plain = new();
        internal static readonly List<(Item item, int rarity, Levels.LevelTypes levels)> Scrap = new();

        public static void RegisterItem(Item plainItem) => Plain.Add(plainItem);
        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags) => Scrap.Add((spawnableItem, rarity, levelFlags));
    }

    /// <summary>What the library's own patches do as the round wakes: the registered content goes into the game.</summary>
    internal static class GameHandOff
    {
        internal static void OnRoundAwake(StartOfRound sor)
        {
            foreach (Item item in Items.Plain.Concat(Items.Scrap.Select(s => s.item)))
                if (!sor.allItemsList.itemsList.Contains(item)) sor.allItemsList.itemsList.Add(item);

            foreach (SelectableLevel level in sor.levels)
            {
                foreach (var e in Enemies.Registered.Where(e => Levels.Matches(level, e.levels)))
                {
                    var list = e.type.isDaytimeEnemy ? level.DaytimeEnemies : e.type.isOutsideEnemy ? level.OutsideEnemies : level.Enemies;
                    if (!list.Any(x => x.enemyType == e.type)) list.Add(new SpawnableEnemyWithRarity { enemyType = e.type, rarity = e.rarity });
                }
                foreach (var s in Items.Scrap.Where(s => Levels.Matches(level, s.levels)))
                    if (!level.spawnableScrap.Any(x => x.spawnableItem == s.item)) level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = s.item, rarity = s.rarity });
            }

            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>(true);
            if (!terminal) return;
            TerminalNodesList nodes = terminal.terminalNodes;
            foreach (var e in Enemies.Registered.Where(e => e.node && e.keyword && !nodes.enemyFiles.Contains(e.node)))
            {
                e.node.creatureFileID = nodes.enemyFiles.Count;
                nodes.enemyFiles.Add(e.node);
                e.keyword.specialKeywordResult = e.node;
                nodes.allKeywords = nodes.allKeywords.Append(e.keyword).ToArray();
            }
        }
    }
}
