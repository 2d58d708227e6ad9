/*
 * Registers a themed set of rune weapons, staffs, arrows, a cape, the Runic Forge crafting station
 * with four extension pieces, coloured ores and metal bars, runes and effect prefabs, all loaded
 * from the "runicpack" asset bundle through ItemManager and PieceManager. Awake does all
 * registration, filling two static collections that pair each ore prefab with the metal bar it
 * smelts into. A Harmony postfix on Smelter.Awake then reads those collections and adds the
 * ore-to-metal conversions to each qualifying smelter. One server-synced config entry is set up
 * through ServerSync, and a file watcher reloads the config file when it changes on disk.
 */
using BepInEx;
using ItemManager;
using ServerSync;
using System.IO;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using PieceManager;

namespace RunicPack
{
    /// <summary>
    /// BepInEx finds and loads the plugin through this attribute, using the GUID composed from
    /// Author and ModName as its unique identity.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class RunicPackPlugin : BaseUnityPlugin
    {
        internal const string ModName = "RunicPack";
        internal const string ModVersion = "2.0.3";
        internal const string Author = "quaririx";
        private const string ModGUID = Author + "." + ModName;
        /// <summary>
        /// ModGUID is Author + "." + ModName, so this name is ModGUID + ".cfg", the file BepInEx
        /// creates for this plugin's Config; SetupWatcher filters on this exact name.
        /// </summary>
        private static string ConfigFileName = Author + "." + ModName + ".cfg";
        /// <summary>
        /// Used only by ReadConfigValues to check that the file still exists before reloading.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
        /// <summary>
        /// Shared static log source, so the nested patch class and instance methods write under the
        /// same "RunicPack" tag.
        /// </summary>
        public static readonly ManualLogSource RunicPackLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);

        /// <summary>
        /// Keyed by the GUID; its PatchAll call at the end of Awake applies the Smelter_Awake_Patch
        /// nested class.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(ModGUID);
    
        /// <summary>
        /// Metal bar prefabs in insertion order: MetalBlue, MetalGreen, MetalPurple, MetalRed.
        /// Position n in this list pairs with key n in _smelterOreAdditions, so both must be filled
        /// in the same colour order.
        /// </summary>
        [NonSerialized][UsedImplicitly] private static List<GameObject> _smelterAdditions = new List<GameObject>();
        /// <summary>
        /// Ore prefabs keyed 0 to 3 (blue, green, purple, red); the smelter patch looks them up by
        /// a running index, so keys must stay contiguous from 0 and match the metal list order.
        /// </summary>
        [NonSerialized][UsedImplicitly] private static Dictionary<int, GameObject> _smelterOreAdditions = new Dictionary<int, GameObject>();

        /// <summary>
        /// Current and minimum required version are both ModVersion, so ServerSync expects peers to
        /// run this same version for synced config to apply.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new ConfigSync(ModGUID)
            { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

        /// <summary>
        /// Declared with null! to satisfy nullable analysis; Awake assigns it before anything reads
        /// it.
        /// </summary>
        [NonSerialized][UsedImplicitly] private static ConfigEntry<bool> _serverConfigLocked = null!;

        /// <summary>
        /// Order matters here: the config lock is created first, then all items, prefabs and
        /// pieces, and the smelter collections are filled before PatchAll runs, so no patched
        /// Smelter.Awake can see them empty.
        /// </summary>
        public void Awake()
        {            
            // Goes through the config helper, so the entry is bound to this plugin's file, gets
            // the "[Synced with Server]" suffix and is registered with ConfigSync.
            _serverConfigLocked = config("General", "Force Server Config", true, "Force Server Config");
            // A locking entry lets this value decide whether clients must take server-side values
            // for synced entries; the returned object is discarded on purpose.
            _ = ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

            //Thor
            var axeK = new Item("runicpack", "KenazAxe");
            // Each weapon follows one pattern: an English name and description, a Runic Forge
            // recipe, creation costs, and upgrade costs. Each rune colour always pairs with its
            // own metal (Kenaz with MetalRed, Mannaz with MetalBlue, Dagaz with MetalGreen, Jera
            // with MetalPurple).
            axeK.Name.English("Kenaz Axe");
            axeK.Description.English("Axe added with the power of the rune of Kenaz (Fire)");
            // Crafting requires the custom "RunicForge" station at level 2 or higher, not just the
            // station itself.
            axeK.Crafting.Add("RunicForge", 2);
            // Creation cost: 20 metal, 5 of the matching rune and 4 LoxPelt consumed together for
            // one axe.
            axeK.RequiredItems.Add("MetalRed", 20);
            axeK.RequiredItems.Add("KenazRune", 5);
            axeK.RequiredItems.Add("LoxPelt", 4);
            // Upgrade cost for each quality step, roughly half the creation cost: 10 metal, 2
            // runes, 2 LoxPelt.
            axeK.RequiredUpgradeItems.Add("MetalRed", 10);
            axeK.RequiredUpgradeItems.Add("KenazRune", 2);
            axeK.RequiredUpgradeItems.Add("LoxPelt", 2);

            var axeM = new Item("runicpack", "MannazAxe");
            axeM.Name.English("Mannaz Axe");
            axeM.Description.English("Axe added with the power of the rune of Mannaz (Frost)");
            axeM.Crafting.Add("RunicForge", 2);
            axeM.RequiredItems.Add("MetalBlue", 20);
            axeM.RequiredItems.Add("MannazRune", 5);
            axeM.RequiredItems.Add("LoxPelt", 4);
            axeM.RequiredUpgradeItems.Add("MetalBlue", 10);
            axeM.RequiredUpgradeItems.Add("MannazRune", 2);
            axeM.RequiredUpgradeItems.Add("LoxPelt", 2);

            var axeD = new Item("runicpack", "DagazAxe");
            axeD.Name.English("Dagaz Axe");
            axeD.Description.English("Axe added with the power of the rune of Dagaz (Poison)");
            axeD.Crafting.Add("RunicForge", 2);
            axeD.RequiredItems.Add("MetalGreen", 20);
            axeD.RequiredItems.Add("DagazRune", 5);
            axeD.RequiredItems.Add("LoxPelt", 4);
            axeD.RequiredUpgradeItems.Add("MetalGreen", 10);
            axeD.RequiredUpgradeItems.Add("DagazRune", 2);
            axeD.RequiredUpgradeItems.Add("LoxPelt", 2);

            var axeJ = new Item("runicpack", "JeraAxe");
            axeJ.Name.English("Jera Axe");
            axeJ.Description.English("Axe added with the power of the rune of Jera (Thunder)");
            axeJ.Crafting.Add("RunicForge", 2);
            axeJ.RequiredItems.Add("MetalPurple", 20);
            axeJ.RequiredItems.Add("JeraRune", 5);
            axeJ.RequiredItems.Add("LoxPelt", 4);
            axeJ.RequiredUpgradeItems.Add("MetalPurple", 10);
            axeJ.RequiredUpgradeItems.Add("JeraRune", 2);
            axeJ.RequiredUpgradeItems.Add("LoxPelt", 2);

            //Hunting
            var bowK = new Item("runicpack", "KenazBow");
            // Bows reuse the axe costs exactly; only the prefab name and text differ.
            bowK.Name.English("Kenaz Bow");
            bowK.Description.English("Bow added with the power of the rune of Kenaz (Fire)");
            bowK.Crafting.Add("RunicForge", 2);
            bowK.RequiredItems.Add("MetalRed", 20);
            bowK.RequiredItems.Add("KenazRune", 5);
            bowK.RequiredItems.Add("LoxPelt", 4);
            bowK.RequiredUpgradeItems.Add("MetalRed", 10);
            bowK.RequiredUpgradeItems.Add("KenazRune", 2);
            bowK.RequiredUpgradeItems.Add("LoxPelt", 2);

            var bowM = new Item("runicpack", "MannazBow");
            bowM.Name.English("Mannaz Bow");
            bowM.Description.English("Bow added with the power of the rune of Mannaz (Frost)");
            bowM.Crafting.Add("RunicForge", 2);
            bowM.RequiredItems.Add("MetalBlue", 20);
            bowM.RequiredItems.Add("MannazRune", 5);
            bowM.RequiredItems.Add("LoxPelt", 4);
            bowM.RequiredUpgradeItems.Add("MetalBlue", 10);
            bowM.RequiredUpgradeItems.Add("MannazRune", 2);
            bowM.RequiredUpgradeItems.Add("LoxPelt", 2);

            var bowD = new Item("runicpack", "DagazBow");
            bowD.Name.English("Dagaz Bow");
            bowD.Description.English("Bow added with the power of the rune of Dagaz (Poison)");
            bowD.Crafting.Add("RunicForge", 2);
            bowD.RequiredItems.Add("MetalGreen", 20);
            bowD.RequiredItems.Add("DagazRune", 5);
            bowD.RequiredItems.Add("LoxPelt", 4);
            bowD.RequiredUpgradeItems.Add("MetalGreen", 10);
            bowD.RequiredUpgradeItems.Add("DagazRune", 2);
            bowD.RequiredUpgradeItems.Add("LoxPelt", 2);

            var bowJ = new Item("runicpack", "JeraBow");
            bowJ.Name.English("Jera Bow");
            bowJ.Description.English("Bow added with the power of the rune of Jera (Thunder)");
            bowJ.Crafting.Add("RunicForge", 2);
            bowJ.RequiredItems.Add("MetalPurple", 20);
            bowJ.RequiredItems.Add("JeraRune", 5);
            bowJ.RequiredItems.Add("LoxPelt", 4);
            bowJ.RequiredUpgradeItems.Add("MetalPurple", 10);
            bowJ.RequiredUpgradeItems.Add("JeraRune", 2);
            bowJ.RequiredUpgradeItems.Add("LoxPelt", 2);

            //Standart
            var swordK = new Item("runicpack", "KenazSword");
            // Swords also reuse the axe costs, the same 20/5/4 to create and 10/2/2 per upgrade.
            swordK.Name.English("Kenaz Sword");
            swordK.Description.English("Sword added with the power of the rune of Kenaz (Fire)");
            swordK.Crafting.Add("RunicForge", 2);
            swordK.RequiredItems.Add("MetalRed", 20);
            swordK.RequiredItems.Add("KenazRune", 5);
            swordK.RequiredItems.Add("LoxPelt", 4);
            swordK.RequiredUpgradeItems.Add("MetalRed", 10);
            swordK.RequiredUpgradeItems.Add("KenazRune", 2);
            swordK.RequiredUpgradeItems.Add("LoxPelt", 2);

            var swordM = new Item("runicpack", "MannazSword");
            swordM.Name.English("Mannaz Sword");
            swordM.Description.English("Sword added with the power of the rune of Mannaz (Frost)");
            swordM.Crafting.Add("RunicForge", 2);
            swordM.RequiredItems.Add("MetalBlue", 20);
            swordM.RequiredItems.Add("MannazRune", 5);
            swordM.RequiredItems.Add("LoxPelt", 4);
            swordM.RequiredUpgradeItems.Add("MetalBlue", 10);
            swordM.RequiredUpgradeItems.Add("MannazRune", 2);
            swordM.RequiredUpgradeItems.Add("LoxPelt", 2);

            var swordD = new Item("runicpack", "DagazSword");
            swordD.Name.English("Dagaz Sword");
            swordD.Description.English("Sword added with the power of the rune of Dagaz (Poison)");
            swordD.Crafting.Add("RunicForge", 2);
            swordD.RequiredItems.Add("MetalGreen", 20);
            swordD.RequiredItems.Add("DagazRune", 5);
            swordD.RequiredItems.Add("LoxPelt", 4);
            swordD.RequiredUpgradeItems.Add("MetalGreen", 10);
            swordD.RequiredUpgradeItems.Add("DagazRune", 2);
            swordD.RequiredUpgradeItems.Add("LoxPelt", 2);

            var swordJ = new Item("runicpack", "JeraSword");
            swordJ.Name.English("Jera Sword");
            swordJ.Description.English("Sword added with the power of the rune of Jera (Thunder)");
            swordJ.Crafting.Add("RunicForge", 2);
            swordJ.RequiredItems.Add("MetalPurple", 20);
            swordJ.RequiredItems.Add("JeraRune", 5);
            swordJ.RequiredItems.Add("LoxPelt", 4);
            swordJ.RequiredUpgradeItems.Add("MetalPurple", 10);
            swordJ.RequiredUpgradeItems.Add("JeraRune", 2);
            swordJ.RequiredUpgradeItems.Add("LoxPelt", 2);

            #region Daggers
            //Daggers

            var dagM = new Item("runicpack", "MannazDagger");
            // Daggers halve only the metal, 10 to create and 5 per upgrade, while rune and LoxPelt
            // amounts match the larger weapons.
            dagM.Name.English("Mannaz Dagger");
            dagM.Description.English("Dagger added with the power of the rune of Mannaz (Frost)");
            dagM.Crafting.Add("RunicForge", 2);
            dagM.RequiredItems.Add("MetalBlue", 10);
            dagM.RequiredItems.Add("MannazRune", 5);
            dagM.RequiredItems.Add("LoxPelt", 4);
            dagM.RequiredUpgradeItems.Add("MetalBlue", 5);
            dagM.RequiredUpgradeItems.Add("MannazRune", 2);
            dagM.RequiredUpgradeItems.Add("LoxPelt", 2);

            var dagD = new Item("runicpack", "DagazDagger");
            dagD.Name.English("Dagaz Dagger");
            dagD.Description.English("Dagger added with the power of the rune of Dagaz (Poison)");
            dagD.Crafting.Add("RunicForge", 2);
            dagD.RequiredItems.Add("MetalGreen", 10);
            dagD.RequiredItems.Add("DagazRune", 5);
            dagD.RequiredItems.Add("LoxPelt", 4);
            dagD.RequiredUpgradeItems.Add("MetalGreen", 5);
            dagD.RequiredUpgradeItems.Add("DagazRune", 2);
            dagD.RequiredUpgradeItems.Add("LoxPelt", 2);            

            var dagJ = new Item("runicpack", "JeraDagger");
            dagJ.Name.English("Jera Dagger");
            dagJ.Description.English("Dagger added with the power of the rune of Jera (Thunder)");
            dagJ.Crafting.Add("RunicForge", 2);
            dagJ.RequiredItems.Add("MetalPurple", 10);
            dagJ.RequiredItems.Add("JeraRune", 5);
            dagJ.RequiredItems.Add("LoxPelt", 4);
            dagJ.RequiredUpgradeItems.Add("MetalPurple", 5);
            dagJ.RequiredUpgradeItems.Add("JeraRune", 2);
            dagJ.RequiredUpgradeItems.Add("LoxPelt", 2);            

            var dagK = new Item("runicpack", "KenazDagger");
            dagK.Name.English("Kenaz Dagger");
            dagK.Description.English("Dagger added with the power of the rune of Kenaz (Fire)");
            dagK.Crafting.Add("RunicForge", 2);
            dagK.RequiredItems.Add("MetalRed", 10);
            dagK.RequiredItems.Add("KenazRune", 5);
            dagK.RequiredItems.Add("LoxPelt", 4);
            dagK.RequiredUpgradeItems.Add("MetalRed", 5);
            dagK.RequiredUpgradeItems.Add("KenazRune", 2);
            dagK.RequiredUpgradeItems.Add("LoxPelt", 2);
            #endregion

            #region Maces
            // Maces
            var maceK = new Item("runicpack", "KenazMace");
            // Maces need no LoxPelt, only metal and the matching rune.
            maceK.Name.English("Kenaz Mace");
            maceK.Description.English("Mace added with the power of the rune of Kenaz (Fire)");
            maceK.Crafting.Add("RunicForge", 2);
            maceK.RequiredItems.Add("MetalRed", 20);
            maceK.RequiredItems.Add("KenazRune", 5);
            maceK.RequiredUpgradeItems.Add("MetalRed", 10);
            maceK.RequiredUpgradeItems.Add("KenazRune", 2);

            var maceM = new Item("runicpack", "MannazMace");
            maceM.Name.English("Mannaz Mace");
            maceM.Description.English("Mace added with the power of the rune of Mannaz (Frost)");
            // Unlike the other maces, MannazMace's upgrade line below asks for 20 MetalBlue per
            // step instead of 10.
            maceM.Crafting.Add("RunicForge", 2);
            maceM.RequiredItems.Add("MetalBlue", 20);
            maceM.RequiredItems.Add("MannazRune", 5);
            maceM.RequiredUpgradeItems.Add("MetalBlue", 20);
            maceM.RequiredUpgradeItems.Add("MannazRune", 2);

            var maceD = new Item("runicpack", "DagazMace");
            maceD.Name.English("Dagaz Mace");
            maceD.Description.English("Mace added with the power of the rune of Dagaz (Poison)");
            maceD.Crafting.Add("RunicForge", 2);
            maceD.RequiredItems.Add("MetalGreen", 20);
            maceD.RequiredItems.Add("DagazRune", 5);
            maceD.RequiredUpgradeItems.Add("MetalGreen", 10);
            maceD.RequiredUpgradeItems.Add("DagazRune", 2);

            var maceJ = new Item("runicpack", "JeraMace");
            maceJ.Name.English("Jera Mace");
            maceJ.Description.English("Mace added with the power of the rune of Jera (Thunder)");
            maceJ.Crafting.Add("RunicForge", 2);
            maceJ.RequiredItems.Add("MetalPurple", 20);
            maceJ.RequiredItems.Add("JeraRune", 5);
            maceJ.RequiredUpgradeItems.Add("MetalPurple", 10);
            maceJ.RequiredUpgradeItems.Add("JeraRune", 2);
            #endregion

            #region Staffs
            //Staffs
            var staffM = new Item("runicpack", "MannazStaff");
            // Staffs cost 10 metal and 5 runes to create and 5 metal and 2 runes per upgrade, with
            // no LoxPelt. Each fires a projectile prefab registered just after this block.
            staffM.Name.English("Manazz Staff");
            staffM.Description.English("Staff added with the power of the rune of Mannaz (Frost)");
            staffM.Crafting.Add("RunicForge", 2);
            staffM.RequiredItems.Add("MetalBlue", 10);
            staffM.RequiredItems.Add("MannazRune", 5);
            staffM.RequiredUpgradeItems.Add("MetalBlue", 5);
            staffM.RequiredUpgradeItems.Add("MannazRune", 2);

            var staffD = new Item("runicpack", "DagazStaff");
            staffD.Name.English("Dagaz Staff");
            staffD.Description.English("Staff added with the power of the rune of Dagaz (Poison)");
            staffD.Crafting.Add("RunicForge", 2);
            staffD.RequiredItems.Add("MetalGreen", 10);
            staffD.RequiredItems.Add("DagazRune", 5);
            staffD.RequiredUpgradeItems.Add("MetalGreen", 5);
            staffD.RequiredUpgradeItems.Add("DagazRune", 2);

            var staffJ = new Item("runicpack", "JeraStaff");
            staffJ.Name.English("Jera Staff");
            staffJ.Description.English("Staff added with the power of the rune of Jera (Thunder)");
            staffJ.Crafting.Add("RunicForge", 2);
            staffJ.RequiredItems.Add("MetalPurple", 10);
            staffJ.RequiredItems.Add("JeraRune", 5);
            staffJ.RequiredUpgradeItems.Add("MetalPurple", 5);
            staffJ.RequiredUpgradeItems.Add("JeraRune", 2);

            var staffK = new Item("runicpack", "KenazStaff");
            staffK.Name.English("Kenaz Staff");
            staffK.Description.English("Staff added with the power of the rune of Kenaz (Fire)");
            staffK.Crafting.Add("RunicForge", 2);
            staffK.RequiredItems.Add("MetalRed", 10);
            staffK.RequiredItems.Add("KenazRune", 5);
            staffK.RequiredUpgradeItems.Add("MetalRed", 5);
            staffK.RequiredUpgradeItems.Add("KenazRune", 2);
            #endregion

            // Projectiles and their explosion effects are neither items nor build pieces, so they
            // are registered on their own from the same bundle, making them available to the staff
            // prefabs that reference them.
            PrefabManager.RegisterPrefab("runicpack", "mannazstaff_projectile");
            PrefabManager.RegisterPrefab("runicpack", "fx_mannazball_explosion");

            PrefabManager.RegisterPrefab("runicpack", "dagazstaff_projectile");
            PrefabManager.RegisterPrefab("runicpack", "fx_dagazball_explosion");

            PrefabManager.RegisterPrefab("runicpack", "jerastaff_projectile");
            PrefabManager.RegisterPrefab("runicpack", "fx_jeraball_explosion");

            PrefabManager.RegisterPrefab("runicpack", "kenazstaff_projectile");
            PrefabManager.RegisterPrefab("runicpack", "fx_kenazball_explosion");

            #region Arrows
            //Arrows
            var arrowD = new Item("runicpack", "DagazArrow");
            // Arrows need only station level 1 and have no upgrade costs, so they cannot be
            // upgraded through these recipes.
            arrowD.Name.English("Dagaz Arrow");
            arrowD.Description.English("Arrow added with the power of the rune of Dagaz (Poison)");
            arrowD.Crafting.Add("RunicForge", 1);
            arrowD.RequiredItems.Add("MetalGreen", 1);
            arrowD.RequiredItems.Add("DagazRune", 1);
            arrowD.RequiredItems.Add("Feathers", 2);
            // One craft consumes 1 metal, 1 rune and 2 Feathers and yields 20 arrows.
            arrowD.CraftAmount = 20;
            // Each arrow type has its own projectile prefab registered right after the item.
            PrefabManager.RegisterPrefab("runicpack", "Dagaz_Projectile");

            var arrowJ = new Item("runicpack", "JeraArrow");
            arrowJ.Name.English("Jera Arrow");
            arrowJ.Description.English("Arrow added with the power of the rune of Jera (Thunder)");
            arrowJ.Crafting.Add("RunicForge", 1);
            arrowJ.RequiredItems.Add("MetalPurple", 1);
            arrowJ.RequiredItems.Add("JeraRune", 1);
            arrowJ.RequiredItems.Add("Feathers", 2);
            arrowJ.CraftAmount = 20;
            PrefabManager.RegisterPrefab("runicpack", "Jera_Projectile");

            var arrowK = new Item("runicpack", "KenazArrow");
            arrowK.Name.English("Kenz Arrow");
            arrowK.Description.English("Arrow added with the power of the rune of Kenaz (Fire)");
            arrowK.Crafting.Add("RunicForge", 1);
            arrowK.RequiredItems.Add("MetalRed", 1);
            arrowK.RequiredItems.Add("KenazRune", 1);
            arrowK.RequiredItems.Add("Feathers", 2);
            arrowK.CraftAmount = 20;
            PrefabManager.RegisterPrefab("runicpack", "Kenaz_Projectile");

            var arrowM = new Item("runicpack", "MannazArrow");
            arrowM.Name.English("Mannaz Arrow");
            arrowM.Description.English("Arrow added with the power of the rune of Mannaz (Frost)");
            arrowM.Crafting.Add("RunicForge", 1);
            arrowM.RequiredItems.Add("MetalBlue", 1);
            arrowM.RequiredItems.Add("MannazRune", 1);
            arrowM.RequiredItems.Add("Feathers", 2);
            arrowM.CraftAmount = 20;
            PrefabManager.RegisterPrefab("runicpack", "Mannaz_Projectile");
            #endregion

            #region Capes
            //Capes
            var cape = new Item("runicpack", "RunicCape");
            // The cape is the only item that mixes one rune type with vanilla materials such as
            // Thunderstone and Coal; its upgrade costs 1 rune, 1 Thunderstone, 2 Coal and 2
            // LoxPelt per step.
            cape.Name.English("Runic Cape");
            cape.Description.English("Cape with the power of runes, improves stamina and HP regeneration, frost resistance and gives more speed and ability to carry more weight.");
            cape.Crafting.Add("RunicForge", 2);
            cape.RequiredItems.Add("MannazRune", 2);
            cape.RequiredItems.Add("Thunderstone", 1);
            cape.RequiredItems.Add("Coal", 5);
            cape.RequiredItems.Add("LoxPelt", 8);
            cape.RequiredUpgradeItems.Add("MannazRune", 1);
            cape.RequiredUpgradeItems.Add("Thunderstone", 1);
            cape.RequiredUpgradeItems.Add("Coal", 2);
            cape.RequiredUpgradeItems.Add("LoxPelt", 2);
            #endregion

            // The forge is a build piece and not an item; the item recipes above name it as their
            // crafting station by its prefab name "RunicForge".
            var RunicForge = new PieceManager.BuildPiece("runicpack", "RunicForge");
            // The forge can only be built within range of a vanilla Workbench.
            RunicForge.Crafting.Set(PieceManager.CraftingTable.Workbench);
            RunicForge.Category.Set(BuildPieceCategory.Crafting);
            RunicForge.Name.English("Runic Forge");
            RunicForge.Description.English("Runic Forge used in crafting rune weapons (RunicPack)");
            // The third argument marks the resource as recoverable, so deconstructing the forge
            // refunds the 4 Thunderstone and 20 Stone.
            RunicForge.RequiredItems.Add("Thunderstone", 4, true);
            RunicForge.RequiredItems.Add("Stone", 20, true);
            // Registers the forge prefab with MaterialReplacer, using the UseUnityShader option
            // for its materials.
            PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(RunicForge.Prefab, MaterialReplacer.ShaderType.UseUnityShader);

            // The four extensions share one layout: built near a RunicForge, each costs 2 of one
            // metal, 10 Stone and 1 matching rune, all recoverable. Their descriptions say they
            // raise the forge's level, which the level-2 recipes depend on.
            var MannazPowerext = new PieceManager.BuildPiece("runicpack", "MannazPower_Ext");
            MannazPowerext.Category.Set(BuildPieceCategory.Crafting);
            MannazPowerext.Crafting.Set("RunicForge");
            MannazPowerext.Name.English("Mannaz Power Extension");
            MannazPowerext.Description.English("Extension to increase the level of the Rune Forge (Frost)");
            MannazPowerext.RequiredItems.Add("MetalBlue", 2, true);
            MannazPowerext.RequiredItems.Add("Stone", 10, true);
            MannazPowerext.RequiredItems.Add("MannazRune", 1, true);

            var KenazPowerext = new PieceManager.BuildPiece("runicpack", "KenazPower_Ext");
            KenazPowerext.Category.Set(BuildPieceCategory.Crafting);
            KenazPowerext.Crafting.Set("RunicForge");
            KenazPowerext.Name.English("Kenaz Power Extension");
            KenazPowerext.Description.English("Extension to increase the level of the Rune Forge (Fire)");
            KenazPowerext.RequiredItems.Add("MetalRed", 2, true);
            KenazPowerext.RequiredItems.Add("Stone", 10, true);
            KenazPowerext.RequiredItems.Add("KenazRune", 1, true);

            var DagazPowerext = new PieceManager.BuildPiece("runicpack", "DagazPower_Ext");
            DagazPowerext.Category.Set(BuildPieceCategory.Crafting);
            DagazPowerext.Crafting.Set("RunicForge");
            DagazPowerext.Name.English("Dagaz Power Extension");
            DagazPowerext.Description.English("Extension to increase the level of the Rune Forge (Poison)");
            DagazPowerext.RequiredItems.Add("MetalGreen", 2, true);
            DagazPowerext.RequiredItems.Add("Stone", 10, true);
            DagazPowerext.RequiredItems.Add("DagazRune", 1, true);

            var JeraPowerext = new PieceManager.BuildPiece("runicpack", "JeraPower_Ext");
            JeraPowerext.Category.Set(BuildPieceCategory.Crafting);
            JeraPowerext.Crafting.Set("RunicForge");
            JeraPowerext.Name.English("Jera Power Extension");
            JeraPowerext.Description.English("Extension to increase the level of the Rune Forge (Thunder)");
            JeraPowerext.RequiredItems.Add("MetalPurple", 2, true);
            JeraPowerext.RequiredItems.Add("Stone", 10, true);
            JeraPowerext.RequiredItems.Add("JeraRune", 1, true);

            //Ores and Metals
            var OB = new Item("runicpack", "OreBlue");
            // Ores are never crafted; they come only from creature drops, and the smelter patch
            // turns them into the matching metal bar.
            OB.Name.English("Ore Blue");
            OB.Description.English("Ore that contains small fragments of the Mannaz rune, can be refined to be used in the manufacture of rune weapons with the power of Frost.");
            // Key 0 pairs with _smelterAdditions[0], MetalBlue, added later in this method.
            _smelterOreAdditions.Add(0, OB.Prefab);
            // Arguments are creature prefab, drop chance, minimum and maximum amount: a Wolf drops
            // 1 to 2 OreBlue half the time.
            OB.DropsFrom.Add("Wolf", .5f, 1, 2);
            OB.DropsFrom.Add("Hatchling", .5f, 1, 2);
            OB.DropsFrom.Add("Fenring", 1f, 1, 2);
            OB.DropsFrom.Add("Fenring_Cultist", 1f, 1, 2);
            // Boss and larger enemies have a 1f chance, so the drop is guaranteed, with larger
            // amounts: here 4 to 8.
            OB.DropsFrom.Add("Dragon", 1f, 4, 8);
            OB.DropsFrom.Add("StoneGolem", 1f, 1, 4);

            var OG = new Item("runicpack", "OreGreen");
            OG.Name.English("Ore Green");
            OG.Description.English("Ore that contains small fragments of the Dagaz rune, can be refined to be used in the manufacture of rune weapons with the power of Poison.");
            // Key 1 pairs with _smelterAdditions[1], MetalGreen.
            _smelterOreAdditions.Add(1, OG.Prefab);
            OG.DropsFrom.Add("Draugr", .5f, 1, 2);
            OG.DropsFrom.Add("Draugr_Elite", 1f, 1, 2);
            OG.DropsFrom.Add("Draugr_Ranged", .5f, 1, 2);            
            OG.DropsFrom.Add("Blob", .5f, 1, 2);
            OG.DropsFrom.Add("BlobElite", .5f, 1, 2);
            OG.DropsFrom.Add("Bonemass", 1f, 4, 8);
            OG.DropsFrom.Add("Abomination", 1f, 1, 4);

            var OP = new Item("runicpack", "OrePurple");
            OP.Name.English("Ore Purple");
            OP.Description.English("Ore that contains small fragments of the Jera rune, can be refined to be used in the manufacture of rune weapons with the power of Thunder.");
            // Key 2 pairs with _smelterAdditions[2], MetalPurple.
            _smelterOreAdditions.Add(2, OP.Prefab);
            OP.DropsFrom.Add("Goblin", .5f, 1, 2);
            OP.DropsFrom.Add("GoblinArcher", .5f, 1, 2);
            OP.DropsFrom.Add("GoblinShaman", 1f, 1, 2);
            OP.DropsFrom.Add("Lox", 1f, 1,2);
            OP.DropsFrom.Add("BlobTar", .5f, 1, 2);

            OP.DropsFrom.Add("GoblinKing", 1f, 4, 8);
            OP.DropsFrom.Add("GoblinBrute", 1f, 1, 4);
            

            var OR = new Item("runicpack", "OreRed");
            OR.Name.English("Ore Red");
            OR.Description.English("Ore that contains small fragments of the Kenaz rune, can be refined to be used in the manufacture of rune weapons with the power of Fire.");
            // Key 3 pairs with _smelterAdditions[3], MetalRed.
            _smelterOreAdditions.Add(3, OR.Prefab);
            OR.DropsFrom.Add("Greydwarf", .5f, 1, 2);
            OR.DropsFrom.Add("Greydwarf_Elite", .5f, 1, 2);
            OR.DropsFrom.Add("Greydwarf_Shaman", .5f, 1, 2);
            OR.DropsFrom.Add("Greyling", .5f, 1, 2);

            OR.DropsFrom.Add("gd_king", 1f, 4, 8);
            OR.DropsFrom.Add("Troll", 1f, 1, 4);

            //Metals
            var MB = new Item("runicpack", "MetalBlue");
            // Metal bars have no recipe or drop here; a smelter conversion is their only source.
            MB.Name.English("Metal Blue");
            MB.Description.English("Metal bar that contains fragments of Mannaz rune used in the manufacture of rune weapons with Frost Power.");
            // Insertion order must match the ore keys above: blue is index 0, green 1, purple 2,
            // red 3.
            _smelterAdditions.Add(MB.Prefab);

            var MG = new Item("runicpack", "MetalGreen");
            MG.Name.English("Metal Green");
            MG.Description.English("Metal bar that contains fragments of Dagaz rune used in the manufacture of rune weapons with Poison Power.");
            _smelterAdditions.Add(MG.Prefab);
            
            var MP = new Item("runicpack", "MetalPurple");
            MP.Name.English("Metal Purple");
            MP.Description.English("Metal bar that contains fragments of Jera rune used in the manufacture of rune weapons with Thunder Power.");
            _smelterAdditions.Add(MP.Prefab);
            
            var MR = new Item("runicpack", "MetalRed");
            MR.Name.English("Metal Red");
            MR.Description.English("Metal bar that contains fragments of Kenaz rune used in the manufacture of rune weapons with Fire Power.");
            _smelterAdditions.Add(MR.Prefab);

            //Runas
            var MannazRune = new Item("runicpack", "MannazRune");
            // Runes drop from the same creatures as the ore of the same colour, but common enemies
            // drop them at 20 percent instead of 50 or 100 percent. The larger enemies and bosses
            // drop them every time.
            MannazRune.Name.English("Mannaz Rune");
            MannazRune.Description.English("Mannaz Rune (Ice Power)");
            MannazRune.DropsFrom.Add("Wolf", .2f, 1, 2);
            MannazRune.DropsFrom.Add("Hatchling", .2f, 1, 2);
            MannazRune.DropsFrom.Add("Fenring", .2f, 1, 2);
            MannazRune.DropsFrom.Add("Fenring_Cultist", .2f, 1,2);
            MannazRune.DropsFrom.Add("StoneGolem", 1f, 2, 4);
            MannazRune.DropsFrom.Add("Dragon", 1f, 4, 8);

            var DagazRune = new Item("runicpack", "DagazRune");
            DagazRune.Name.English("Dagaz Rune");
            // Dagaz uses the same drop layout as the other runes, from the creatures that also
            // drop OreGreen.
            DagazRune.Description.English("Dagaz Rune (Poison Power");
            DagazRune.DropsFrom.Add("Draugr", .2f, 1, 2);
            DagazRune.DropsFrom.Add("Draugr_Elite", .2f, 1, 2);
            DagazRune.DropsFrom.Add("Draugr_Ranged", .2f, 1, 2);
            DagazRune.DropsFrom.Add("Blob", .2f, 1, 2);
            DagazRune.DropsFrom.Add("BlobElite", .2f, 1, 2);
            DagazRune.DropsFrom.Add("Abomination", 1f, 2, 4);
            DagazRune.DropsFrom.Add("Bonemass", 1f, 4, 8);

            var JeraRune = new Item("runicpack", "JeraRune");
            JeraRune.Name.English("Jera Rune");
            JeraRune.Description.English("Jera Rune (Thunder Power)");
            JeraRune.DropsFrom.Add("Goblin", .2f, 1, 2);
            JeraRune.DropsFrom.Add("GoblinArcher", .2f, 1, 2);
            JeraRune.DropsFrom.Add("GoblinShaman", .2f, 1, 2);
            JeraRune.DropsFrom.Add("Lox", .2f, 1, 2);
            JeraRune.DropsFrom.Add("BlobTar", .2f, 1, 2);
            JeraRune.DropsFrom.Add("GoblinBrute", 1f, 2, 4);
            JeraRune.DropsFrom.Add("GoblinKing", 1f, 4, 8);

            var KenazRune = new Item("runicpack", "KenazRune");
            KenazRune.Name.English("Kenaz Rune");
            KenazRune.Description.English("Kenaz Rune (Fire Power)");
            KenazRune.DropsFrom.Add("Greydwarf", .2f, 1, 2);
            KenazRune.DropsFrom.Add("Greydwarf_Elite", .2f, 1, 2);
            KenazRune.DropsFrom.Add("Greydwarf_Shaman", .2f, 1, 2);
            KenazRune.DropsFrom.Add("Greyling", .2f, 1, 2);
            KenazRune.DropsFrom.Add("Troll", 1f, 2, 4);
            KenazRune.DropsFrom.Add("gd_king", 1f, 4, 8);

            //Particles effects
            PrefabManager.RegisterPrefab("runicpack", "vfx_blue_conection");
            // Connection effects, one per colour, registered like the projectiles so other prefabs
            // in the bundle can spawn them.
            PrefabManager.RegisterPrefab("runicpack", "vfx_green_conection");
            PrefabManager.RegisterPrefab("runicpack", "vfx_purple_conection");
            PrefabManager.RegisterPrefab("runicpack", "vfx_red_conection");

            // The watcher is started after all content is registered, so a reload can only affect
            // the config entries bound above.
            SetupWatcher();
            // Applies every Harmony-annotated class in this assembly, which here is
            // Smelter_Awake_Patch.
            _harmony.PatchAll();
        }
        /// <summary>
        /// Saves the bound config values to disk when the plugin object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Config.Save();
        }

        /// <summary>
        /// Watches the BepInEx config folder for this plugin's file only; edits, creation or
        /// renaming of that file trigger ReadConfigValues.
        /// </summary>
        private void SetupWatcher()
        {
            FileSystemWatcher watcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, ConfigFileName);
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            // Subdirectories are included, so a file with the same name in a nested folder also
            // triggers a reload of this plugin's config.
            watcher.IncludeSubdirectories = true;
            // Marshals watcher events, which arrive on a background thread, through BepInEx's
            // ThreadingHelper so the reload runs on its synchronizing object.
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Event handler shared by the Changed, Created and Renamed watcher events; it ignores the
        /// event details and reloads the whole file.
        /// </summary>
        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            // Checks first whether the file still exists, since a rename or partial write can
            // raise an event when the file is not there to read.
            if (!File.Exists(ConfigFileFullPath)) return;
            try
            {
                RunicPackLogger.LogDebug("ReadConfigValues called");
                // Re-reads every bound entry from disk; a malformed file lands in the catch and is
                // only logged, so the game keeps running with the values it had.
                Config.Reload();
            }
            catch
            {
                RunicPackLogger.LogError($"There was an issue loading your {ConfigFileName}");
                RunicPackLogger.LogError("Please check your config entries for spelling and format!");
            }
        }


        /// <summary>
        /// Binds one entry and registers it with ConfigSync. The description gets a suffix stating
        /// whether the entry is server-synced, so the sync status shows up in the config file text.
        /// </summary>
        ConfigEntry<T> config<[UsedImplicitly] T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            // Rebuilds the description instead of changing it, keeping the caller's
            // acceptable-value range and tags while only extending the text.
            ConfigDescription extendedDescription =
                new(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            // Bind creates the entry with the default value, or returns the value already stored
            // in the file under the same group and name.
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            // Every entry is added to ConfigSync; the flag then decides whether the server's value
            // overrides the local one for this entry.
            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// Convenience overload that wraps a plain string description and forwards to the full
        /// helper.
        /// </summary>
        ConfigEntry<T> config<[UsedImplicitly] T>(string group, string name, T value, string description, bool synchronizedSetting = true) =>
            config(group, name, value, new ConfigDescription(description), synchronizedSetting);

        /// <summary>
        /// Tag type read by the BepInEx ConfigurationManager; Browsable = false hides an entry from
        /// its in-game settings UI when this tag is attached.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            [UsedImplicitly] public bool? Browsable = false;
        }

        /// <summary>
        /// Runs after every Smelter.Awake, so conversions are added per smelter instance when the
        /// object wakes, not to a shared prefab list ahead of time.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "Awake")]
        private static class Smelter_Awake_Patch
        {
            /// <summary>
            /// Adds an ore-to-metal conversion for each metal bar, unless that smelter is a
            /// windmill, kiln or spinning wheel.
            /// </summary>
            [UsedImplicitly]
            private static void Postfix(Smelter __instance)
            {
                // Smelter instances without a valid network view are skipped, which includes
                // prefab copies that exist outside a live networked scene.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;

                // Guard for the static list; Awake fills it before PatchAll, so this returns only
                // if that order changes.
                if (RunicPackPlugin._smelterAdditions == null)
                    return;

                // The building's Piece component provides both the prefab name and the localized
                // display name used in the checks below.
                var piece = __instance.gameObject.GetComponent<Piece>();

                // Windmill, kiln and spinning wheel also use the Smelter component but handle
                // other materials, so they are matched by prefab name or by either form of display
                // name and left unchanged.
                if (piece.name == "windmill" ||
                    piece.m_name == "Windmill" || piece.m_name == "$piece_windmill")
                    return;

                if (piece.name == "charcoal_kiln" ||
                    piece.m_name == "charcoal_kiln" || piece.m_name == "$piece_charcoalkiln")
                    return;

                if (piece.name == "spinningwheel" ||
                    piece.m_name == "spinningwheel" || piece.m_name == "$piece_spinningwheel")
                    return;

                // Running index shared by the filter lambda and the loop body, tying metal n to
                // ore key n. With nothing pre-existing, the first pass pairs ore 0 with MetalBlue,
                // then i becomes 1 for OreGreen and MetalGreen, and so on up to 3.
                var i = 0;
                // Where is evaluated lazily, one element at a time during the foreach, so each
                // predicate call sees the current i. Metals whose pairing the Contains check finds
                // already in m_conversion are passed over, and i is not increased for them.
                foreach (var smelterAddition in RunicPackPlugin._smelterAdditions.Where(smelterAddition => !__instance.m_conversion.Contains(new Smelter.ItemConversion
                    {
                        m_from = RunicPackPlugin._smelterOreAdditions[i].GetComponent<ItemDrop>(),
                        m_to = smelterAddition.GetComponent<ItemDrop>()
                    })))
                {
                    // Adds the pairing to this smelter's conversion list, so it accepts the ore
                    // and produces the matching metal bar.
                    __instance.m_conversion.Add(new Smelter.ItemConversion
                    {
                        m_from = RunicPackPlugin._smelterOreAdditions[i].GetComponent<ItemDrop>(),
                        m_to = smelterAddition.GetComponent<ItemDrop>()
                    });
                    // Moves to the next ore key before the filter examines the next metal.
                    ++i;
                }
            }
        }
    }
}
