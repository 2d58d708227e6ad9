// Does the hosts' part, for the example and the tests alike: BepInEx creates RunicPackPlugin on a GameObject
// (its Awake runs), then Valheim wakes ZNetScene and ObjectDB with the game's own prefabs that the mod names,
// and spawns smelters, among them a placement ghost whose net view is not valid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RunicPack;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// These are the game's own items, registered in both ObjectDB and ZNetScene. Program skips
    /// these names when it lists the mod's materials. "Hammer" must stay first, because Start gives
    /// items[0] the PieceTable.
    /// </summary>
    public static readonly string[] Items =
    {
        "Hammer", "LoxPelt", "Feathers", "Thunderstone", "Coal", "Stone", "CopperOre", "Copper", "TinOre", "Tin",
        "BlackMetalScrap", "BlackMetal", "Barley", "BarleyFlour", "Wood", "Flax", "LinenThread",
    };

    /// <summary>
    /// Each name becomes a ZNetScene prefab with an empty CharacterDrop. A drop the mod assigns to
    /// a creature missing from this list is dropped silently, because ItemManager's stub looks
    /// creatures up with `?.`.
    /// </summary>
    public static readonly string[] Creatures =
    {
        "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Greyling", "Troll", "gd_king", "Draugr", "Draugr_Elite", "Draugr_Ranged",
        "Blob", "BlobElite", "Abomination", "Bonemass", "Wolf", "Hatchling", "Fenring", "Fenring_Cultist", "StoneGolem", "Dragon",
        "Goblin", "GoblinArcher", "GoblinShaman", "GoblinBrute", "GoblinKing", "Lox", "BlobTar",
    };

    /// <summary>
    /// Keyed by prefab name. The placement ghost gets its own key, so it doesn't overwrite the
    /// working smelter spawned under the same prefab name.
    /// </summary>
    public static readonly Dictionary<string, Smelter> Smelters = new();

    public static RunicPackPlugin Start(string gameFolder)
    {
        // This must be set before the plug-in is added, because BaseUnityPlugin's constructor
        // builds the .cfg path from it.
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        // The plug-in is added before the databases wake, so whatever it registers in Awake is
        // already there when ZNetScene and ObjectDB wake below.
        var plugin = new GameObject("BepInEx_Manager").AddComponent<RunicPackPlugin>();

        var items = Items.Select(name => new GameObject(name, typeof(ItemDrop))).ToList();
        // PieceManager's stub adds each build piece to this table and dereferences it with `!`, so
        // the Hammer needs one.
        items[0].GetComponent<ItemDrop>()!.m_itemData.m_shared.m_buildPieces = new PieceTable();
        // The workbench prefab is what a crafting station named "piece_workbench" resolves to when
        // recipes and pieces are filled in.
        var prefabs = items.Concat(Creatures.Select(name => new GameObject(name, typeof(CharacterDrop))))
            .Append(new GameObject("piece_workbench", typeof(Piece), typeof(CraftingStation)));
        // ZNetScene must wake before ObjectDB, because the ObjectDB postfixes look up stations and
        // creatures through ZNetScene.instance. The game prefabs are added while the object is
        // inactive, so they are in the list before any patch on Awake runs.
        Wake<ZNetScene>(new GameObject("_NetScene"), scene => scene.m_prefabs.AddRange(prefabs));
        Wake<ObjectDB>(new GameObject("_GameMain"), db => db.m_items.AddRange(items));

        // Smelters spawn after ObjectDB has woken, because each conversion resolves its item names
        // there; a name ObjectDB lacks throws a NullReferenceException.
        Spawn("smelter", "$piece_smelter", "CopperOre:Copper", "TinOre:Tin");
        Spawn("blastfurnace", "$piece_blastfurnace", "BlackMetalScrap:BlackMetal");
        Spawn("windmill", "$piece_windmill", "Barley:BarleyFlour");
        Spawn("charcoal_kiln", "$piece_charcoalkiln", "Wood:Coal");
        Spawn("piece_spinningwheel", "$piece_spinningwheel", "Flax:LinenThread");
        // ZNetView reads this flag in its Awake, which runs when Spawn creates the object. Setting
        // it around a single spawn makes only that copy invalid, and resetting it keeps later
        // spawns valid.
        ZNetView.m_forceDisableInit = true;
        Spawn("smelter", "$piece_smelter", "CopperOre:Copper", "TinOre:Tin");
        ZNetView.m_forceDisableInit = false;
        return plugin;
    }

    private static void Spawn(string prefab, string pieceName, params string[] conversions)
    {
        // Piece and ZNetView are added while the object is still active, so they wake here, and
        // ZNetView fixes its validity from the flag at this moment.
        var gameObject = new GameObject(prefab + "(Clone)", typeof(Piece), typeof(ZNetView));
        // The key is chosen from the flag as it stands during this spawn, for example "placement
        // ghost of smelter" for the second smelter.
        Smelters[ZNetView.m_forceDisableInit ? "placement ghost of " + prefab : prefab] = Wake<Smelter>(gameObject, smelter =>
        {
            // The piece name and conversions are filled in before the Smelter wakes, so anything
            // run from Smelter.Awake already sees them.
            gameObject.GetComponent<Piece>()!.m_name = pieceName;
            smelter.m_conversion.AddRange(conversions.Select(conversion => conversion.Split(':')).Select(pair => new Smelter.ItemConversion
            {
                m_from = ObjectDB.instance.GetItemPrefab(pair[0])!.GetComponent<ItemDrop>()!,
                m_to = ObjectDB.instance.GetItemPrefab(pair[1])!.GetComponent<ItemDrop>()!,
            }));
        });
    }

    /// <summary>
    /// Acts like instantiating a prefab. Deactivating the object keeps AddComponent from waking the
    /// new component, setUp fills its fields, and reactivating wakes every component not yet awake;
    /// ones already awake are skipped.
    /// </summary>
    private static T Wake<T>(GameObject gameObject, Action<T> setUp) where T : Component
    {
        gameObject.SetActive(false);
        var component = gameObject.AddComponent<T>();
        setUp(component);
        gameObject.SetActive(true);
        return component;
    }
}
