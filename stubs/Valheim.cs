// Stand-in for Valheim's own types (assembly_valheim, publicized as mods use it): the fields that the mod
// and its libraries touch, and the Awake methods by which the game's databases and smelters start.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private bool m_valid;

    private void Awake() => m_valid = !m_forceDisableInit;

    public bool IsValid() => m_valid;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance = null!;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;

    /// <summary>
    /// Searches m_prefabs on every call, so a prefab added after Awake is still found; Valheim
    /// looks prefabs up in a table it fills during Awake.
    /// </summary>
    public GameObject? GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance = null!;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    private void Awake() => instance = this;

    /// <summary>
    /// Searches m_items on every call; Valheim uses a hash table built from m_items, which misses
    /// items added later unless it is rebuilt.
    /// </summary>
    public GameObject? GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public PieceTable? m_buildPieces;
        }
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new();
}

public class Recipe
{
    public ItemDrop m_item = null!;
    public int m_amount = 1;
    public CraftingStation? m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class CraftingStation : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public CraftingStation? m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();

    public enum PieceCategory
    {
        Misc,
        Crafting,
    }

    public class Requirement
    {
        public ItemDrop m_resItem = null!;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new();

    public class Drop
    {
        public GameObject m_prefab = null!;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }
}

public class Smelter : MonoBehaviour
{
    public ZNetView? m_nview;
    public List<ItemConversion> m_conversion = new();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public class ItemConversion
    {
        public ItemDrop m_from = null!;
        public ItemDrop m_to = null!;
    }
}
