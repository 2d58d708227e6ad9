// Stand-in for PieceManager, the library that adds a mod's build pieces to Valheim: it loads them through
// ItemManager's stand-in (bundle and ZNetScene) and, when ObjectDB wakes, fills each piece's Piece and puts
// it in the Hammer's PieceTable. Shaders are the renderer's: MaterialReplacer only keeps the registrations.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ItemManager;
using UnityEngine;

namespace PieceManager
{
    /// <summary>
    /// Only the workbench is listed and mapped; PieceManager's enum names more of the game's
    /// crafting tables.
    /// </summary>
    public enum CraftingTable
    {
        Workbench,
    }

    /// <summary>
    /// Only Crafting is defined here, while PieceManager's enum covers more of the game's build
    /// categories.
    /// </summary>
    public enum BuildPieceCategory
    {
        Crafting = Piece.PieceCategory.Crafting,
    }

    public class LocalizeKey
    {
        internal string text = "";

        /// <summary>
        /// The text is copied into the Piece as it stands; PieceManager registers it as an English
        /// translation instead.
        /// </summary>
        public void English(string key) => text = key;
    }

    public class CraftingStationList
    {
        private static readonly Dictionary<CraftingTable, string> stationPrefabs = new() { [CraftingTable.Workbench] = "piece_workbench" };
        internal string station = "";

        public void Set(CraftingTable table) => station = stationPrefabs[table];

        public void Set(string customTable) => station = customTable;
    }

    public class BuildingPieceCategoryList
    {
        internal BuildPieceCategory category;

        public void Set(BuildPieceCategory category) => this.category = category;
    }

    public class RequiredResourcesList
    {
        internal readonly List<(string item, int amount, bool recover)> requirements = new();

        public void Add(string item, int amount, bool recover) => requirements.Add((item, amount, recover));
    }

    public class BuildPiece
    {
        private static readonly List<BuildPiece> registeredPieces = new();

        public readonly GameObject Prefab;
        public readonly LocalizeKey Name = new();
        public readonly LocalizeKey Description = new();
        public readonly CraftingStationList Crafting = new();
        public readonly BuildingPieceCategoryList Category = new();
        public readonly RequiredResourcesList RequiredItems = new();

        static BuildPiece() => new Harmony("org.bepinex.helpers.PieceManager")
            .Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(BuildPiece), nameof(Patch_ObjectDBAwake))));

        public BuildPiece(string assetBundleFileName, string prefabName)
        {
            Prefab = PrefabManager.RegisterPrefab(assetBundleFileName, prefabName);
            registeredPieces.Add(this);
        }

        private static void Patch_ObjectDBAwake(ObjectDB __instance)
        {
            foreach (var buildPiece in registeredPieces)
            {
                var piece = buildPiece.Prefab.GetComponent<Piece>()!;
                piece.m_name = buildPiece.Name.text;
                piece.m_description = buildPiece.Description.text;
                piece.m_category = (Piece.PieceCategory)buildPiece.Category.category;
                piece.m_craftingStation = ZNetScene.instance.GetPrefab(buildPiece.Crafting.station)?.GetComponent<CraftingStation>();
                piece.m_resources = buildPiece.RequiredItems.requirements
                    .Select(requirement => new Piece.Requirement { m_resItem = PrefabManager.ItemDropOf(requirement.item), m_amount = requirement.amount, m_recover = requirement.recover })
                    .ToArray();
                __instance.GetItemPrefab("Hammer")!.GetComponent<ItemDrop>()!.m_itemData.m_shared.m_buildPieces!.m_pieces.Add(buildPiece.Prefab);
            }
        }
    }

    public static class MaterialReplacer
    {
        public static readonly Dictionary<GameObject, ShaderType> ObjectToSwap = new();

        public enum ShaderType
        {
            UseUnityShader,
        }

        public static void RegisterGameObjectForShaderSwap(GameObject go, ShaderType type) => ObjectToSwap[go] = type;
    }
}
