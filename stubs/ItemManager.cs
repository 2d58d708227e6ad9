// Stand-in for ItemManager, the library that adds a mod's items to Valheim: it loads them from the mod's
// embedded asset bundle and, when the game's ZNetScene and ObjectDB wake, hands them their prefabs, items,
// recipes, shown texts and creature drops.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public class LocalizeKey
    {
        internal string text = "";

        /// <summary>
        /// The English text is stored and later written straight into m_name; ItemManager instead
        /// registers it as the English translation of a localization key.
        /// </summary>
        public void English(string key) => text = key;
    }

    public class CraftingStationList
    {
        internal readonly List<(string station, int level)> stations = new();

        public void Add(string customCraftingStationName, int level) => stations.Add((customCraftingStationName, level));
    }

    public class RequiredResourceList
    {
        internal readonly List<(string item, int amount)> requirements = new();

        public void Add(string item, int amount) => requirements.Add((item, amount));

        internal int AmountOf(string item) => requirements.Where(requirement => requirement.item == item).Sum(requirement => requirement.amount);
    }

    public class DropTargets
    {
        internal readonly List<(string creature, float chance, int min, int max)> drops = new();

        public void Add(string creatureName, float chance, int min, int max) => drops.Add((creatureName, chance, min, max));
    }

    public class Item
    {
        private static readonly List<Item> registeredItems = new();

        public readonly GameObject Prefab;
        public readonly LocalizeKey Name = new();
        public readonly LocalizeKey Description = new();
        public readonly CraftingStationList Crafting = new();
        public readonly RequiredResourceList RequiredItems = new();
        public readonly RequiredResourceList RequiredUpgradeItems = new();
        public readonly DropTargets DropsFrom = new();
        public int CraftAmount = 1;

        public Item(string assetBundleFileName, string prefabName)
        {
            Prefab = PrefabManager.RegisterPrefab(assetBundleFileName, prefabName);
            registeredItems.Add(this);
        }

        internal static void Patch_ObjectDBAwake(ObjectDB __instance)
        {
            foreach (var item in registeredItems)
            {
                var shared = item.Prefab.GetComponent<ItemDrop>()!.m_itemData.m_shared;
                shared.m_name = item.Name.text;
                shared.m_description = item.Description.text;
                __instance.m_items.Add(item.Prefab);
            }
            foreach (var item in registeredItems)
            {
                foreach (var (station, level) in item.Crafting.stations)
                {
                    __instance.m_recipes.Add(new Recipe
                    {
                        m_item = item.Prefab.GetComponent<ItemDrop>()!,
                        m_amount = item.CraftAmount,
                        m_craftingStation = ZNetScene.instance.GetPrefab(station)?.GetComponent<CraftingStation>(),
                        m_minStationLevel = level,
                        m_resources = item.RequiredItems.requirements.Concat(item.RequiredUpgradeItems.requirements).Select(requirement => requirement.item).Distinct()
                            .Select(name => new Piece.Requirement
                            {
                                m_resItem = PrefabManager.ItemDropOf(name),
                                m_amount = item.RequiredItems.AmountOf(name),
                                m_amountPerLevel = item.RequiredUpgradeItems.AmountOf(name),
                            }).ToArray(),
                    });
                }
                foreach (var (creature, chance, min, max) in item.DropsFrom.drops)
                {
                    ZNetScene.instance.GetPrefab(creature)?.GetComponent<CharacterDrop>()?.m_drops
                        .Add(new CharacterDrop.Drop { m_prefab = item.Prefab, m_chance = chance, m_amountMin = min, m_amountMax = max });
                }
            }
        }
    }

    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> bundles = new();
        private static readonly List<GameObject> prefabs = new();

        static PrefabManager()
        {
            var harmony = new Harmony("org.bepinex.helpers.ItemManager");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), new HarmonyMethod(AccessTools.DeclaredMethod(typeof(PrefabManager), nameof(Patch_ZNetSceneAwake))));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Item), nameof(Item.Patch_ObjectDBAwake))));
        }

        public static AssetBundle RegisterAssetBundle(string assetBundleFileName) =>
            bundles.GetValueOrDefault(assetBundleFileName) ?? (bundles[assetBundleFileName] = AssetBundle.LoadFromStream(AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .Select(assembly => assembly.GetManifestResourceStream($"{assembly.GetName().Name}.assets.{assetBundleFileName}"))
                .First(stream => stream != null)!));

        public static GameObject RegisterPrefab(string assetBundleFileName, string prefabName)
        {
            var prefab = RegisterAssetBundle(assetBundleFileName).LoadAsset<GameObject>(prefabName)!;
            prefabs.Add(prefab);
            return prefab;
        }

        internal static ItemDrop ItemDropOf(string name) => ObjectDB.instance.GetItemPrefab(name)!.GetComponent<ItemDrop>()!;

        private static void Patch_ZNetSceneAwake(ZNetScene __instance) => __instance.m_prefabs.AddRange(prefabs);
    }
}
