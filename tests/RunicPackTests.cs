/*
 * Tests start the plugin once through Host.Start in a new temporary directory, and every test then
 * works on that one instance, its single config file and the game objects it registered. The
 * static fields keep the file text and the lock state from right after loading, so later edits by
 * other tests do not change what the first test checks. The config tests write the file, wait for
 * the reload and read the entry back; the content tests render recipes, drops and smelter
 * conversions as strings through the small helpers and compare them to expected text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using PieceManager;
using RunicPack;
using ServerSync;
using Xunit;

public class RunicPackTests
{
    private static readonly RunicPackPlugin Plugin = Host.Start(Directory.CreateTempSubdirectory("valheim").FullName);
    private static readonly string FileAtLoad = File.ReadAllText(Plugin.Config.ConfigFilePath);
    /// <summary>
    /// Reads the plugin's private static ConfigSync by reflection; if no field of that name exists,
    /// GetField gives null and the type initializer throws, so every test in the class fails.
    /// </summary>
    private static readonly ConfigSync Sync = (ConfigSync)typeof(RunicPackPlugin).GetField("ConfigSync", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    private static readonly bool LockedAtLoad = Sync.IsLocked;

    /// <summary>
    /// An explicit static constructor stops the type being marked beforefieldinit, so the field
    /// initializers run on first use in the order written: the plugin loads before its file is read
    /// and before the lock state is taken.
    /// </summary>
    static RunicPackTests()
    {
    }

    private static ConfigEntryBase Entry => Plugin.Config["General", "Force Server Config"];

    private static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name)!.GetComponent<ItemDrop>()!;

    private static Recipe RecipeOf(string name) => ObjectDB.instance.m_recipes.Single(recipe => recipe.m_item.name == name);

    /// <summary>
    /// Each requirement becomes "item amount+amountPerLevel", for example "MetalRed 1+0" for a
    /// crafting cost of one that adds nothing per upgrade level.
    /// </summary>
    private static string Costs(Recipe recipe) =>
        string.Join(", ", recipe.m_resources.Select(requirement => $"{requirement.m_resItem.name} {requirement.m_amount}+{requirement.m_amountPerLevel}"));

    private static string Conversions(string smelter) =>
        string.Join(", ", Host.Smelters[smelter].m_conversion.Select(conversion => $"{conversion.m_from.name}>{conversion.m_to.name}"));

    [Fact]
    public void LoadingWritesTheConfigAndLocksServerSyncWithIt()
    {
        // Line endings are normalized to "\n" first, so the comparison holds on Windows as well.
        Assert.Equal("[General]\n\n## Force Server Config [Synced with Server]\nForce Server Config = true\n\n", FileAtLoad.ReplaceLineEndings("\n"));
        Assert.True(LockedAtLoad);
    }

    [Fact]
    public void EditingTheFileReloadsItAndAValueThatDoesNotParseIsLogged()
    {
        var path = Plugin.Config.ConfigFilePath;
        // Takes the opposite of the current value, so the reload is seen whatever an earlier test
        // left in the file.
        var flipped = !(bool)Entry.BoxedValue;
        File.WriteAllText(path, $"[General]\nForce Server Config = {flipped.ToString().ToLowerInvariant()}\n");
        // SpinUntil polls for up to ten seconds and returns false on timeout, which fails the
        // assertion.
        Assert.True(SpinWait.SpinUntil(() => Entry.BoxedValue.Equals(flipped), TimeSpan.FromSeconds(10)));
        // The bool is converted through IConvertible to 1 or 0, so the lock follows the entry:
        // false unlocks.
        Assert.Equal(flipped, Sync.IsLocked);

        var console = Console.Out;
        var log = new StringWriter();
        // The console is swapped for a StringWriter to catch the log, and the finally block
        // restores the original even when the wait times out.
        Console.SetOut(log);
        try
        {
            File.WriteAllText(path, "[General]\nForce Server Config = maybe\n");
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // Console.SetOut wraps the writer in a synchronized writer that locks on itself,
                // so taking the same lock keeps this read from overlapping a write.
                lock (Console.Out) return log.ToString().Contains("Please check your config entries for spelling and format!");
            }, TimeSpan.FromSeconds(10)));
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("There was an issue loading your quaririx.RunicPack.cfg", log.ToString());
        // The value that does not parse leaves the entry at the value loaded before it.
        Assert.Equal(flipped, Entry.BoxedValue);
    }

    [Fact]
    public void DestroyingThePluginSavesTheConfig()
    {
        var path = Plugin.Config.ConfigFilePath;
        // Chooses the opposite of what the file holds: if it contains "= true", false is set, so
        // only a save can make the assertion pass.
        var value = !File.ReadAllText(path).Contains("= true");
        Entry.BoxedValue = value;
        UnityEngine.Object.Destroy(Plugin);
        Assert.Contains($"Force Server Config = {value.ToString().ToLowerInvariant()}", File.ReadAllText(path));
    }

    [Fact]
    public void RuneGearIsCraftedAtTheRunicForge()
    {
        var forge = ZNetScene.instance.GetPrefab("RunicForge")!.GetComponent<CraftingStation>();
        Assert.Equal(29, ObjectDB.instance.m_recipes.Count);
        Assert.All(ObjectDB.instance.m_recipes, recipe => Assert.Same(forge, recipe.m_craftingStation));
        // The arrow recipes are the ones yielding 20 at station level 1, checked in the order they
        // sit in the recipe list.
        Assert.Equal(new[] { "DagazArrow", "JeraArrow", "KenazArrow", "MannazArrow" },
            ObjectDB.instance.m_recipes.Where(recipe => recipe.m_amount == 20 && recipe.m_minStationLevel == 1).Select(recipe => recipe.m_item.name));

        var arrow = RecipeOf("KenazArrow");
        Assert.Equal("Kenz Arrow", arrow.m_item.m_itemData.m_shared.m_name);
        Assert.Equal("Arrow added with the power of the rune of Kenaz (Fire)", arrow.m_item.m_itemData.m_shared.m_description);
        Assert.Equal("MetalRed 1+0, KenazRune 1+0, Feathers 2+0", Costs(arrow));
        Assert.Equal((2, "MetalBlue 20+20, MannazRune 5+2"), (RecipeOf("MannazMace").m_minStationLevel, Costs(RecipeOf("MannazMace"))));
    }

    [Fact]
    public void AnItemInBothRequirementListsIsOneRequirementWithItsUpgradeCost()
    {
        // LoxPelt shows up once as 4+2, its crafting amount and its upgrade amount merged into a
        // single requirement.
        Assert.Equal("MetalRed 20+10, KenazRune 5+2, LoxPelt 4+2", Costs(RecipeOf("KenazAxe")));
        Assert.Equal("MannazRune 2+1, Thunderstone 1+1, Coal 5+2, LoxPelt 8+2", Costs(RecipeOf("RunicCape")));
    }

    [Fact]
    public void MaterialsAreItemsAndDropFromTheCreaturesNamed()
    {
        var materials = new[] { "Ore", "Metal" }.SelectMany(kind => new[] { "Blue", "Green", "Purple", "Red" }.Select(color => kind + color))
            .Concat(new[] { "MannazRune", "DagazRune", "JeraRune", "KenazRune" });
        // A material counts as an item only if it is produced by no recipe.
        Assert.All(materials, name => Assert.DoesNotContain(ObjectDB.instance.m_recipes, recipe => recipe.m_item == Item(name)));
        Assert.Equal("Ore Red", Item("OreRed").m_itemData.m_shared.m_name);

        // Invariant formatting prints a chance of 0.5 with a dot whatever the current culture.
        string Drops(string creature) => string.Join(", ", ZNetScene.instance.GetPrefab(creature)!.GetComponent<CharacterDrop>()!.m_drops
            .Select(drop => FormattableString.Invariant($"{drop.m_prefab.name} {drop.m_chance} {drop.m_amountMin}-{drop.m_amountMax}")));
        Assert.Equal("OreRed 1 1-4, KenazRune 1 2-4", Drops("Troll"));
        Assert.Equal("OreBlue 0.5 1-2, MannazRune 0.2 1-2", Drops("Wolf"));
    }

    [Fact]
    public void TheRunicForgeAndItsExtensionsAreInTheHammer()
    {
        var pieces = Item("Hammer").m_itemData.m_shared.m_buildPieces!.m_pieces;
        Assert.Equal(new[] { "RunicForge", "MannazPower_Ext", "KenazPower_Ext", "DagazPower_Ext", "JeraPower_Ext" }, pieces.Select(prefab => prefab.name));
        // Each hammer piece must be the same instance that ZNetScene holds, not a copy.
        Assert.All(pieces, prefab => Assert.Same(prefab, ZNetScene.instance.GetPrefab(prefab.name)));

        var forge = pieces[0].GetComponent<Piece>()!;
        Assert.Equal(("Runic Forge", Piece.PieceCategory.Crafting), (forge.m_name, forge.m_category));
        Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench")!.GetComponent<CraftingStation>(), forge.m_craftingStation);
        Assert.Equal("Thunderstone 4 True, Stone 20 True", string.Join(", ", forge.m_resources.Select(requirement => $"{requirement.m_resItem.name} {requirement.m_amount} {requirement.m_recover}")));
        Assert.Equal(MaterialReplacer.ShaderType.UseUnityShader, MaterialReplacer.ObjectToSwap[pieces[0]]);

        var extension = pieces[1].GetComponent<Piece>()!;
        Assert.Equal(("Mannaz Power Extension", Piece.PieceCategory.Crafting), (extension.m_name, extension.m_category));
        // Extensions attach to the Runic Forge's station rather than to the workbench that builds
        // the forge.
        Assert.Same(pieces[0].GetComponent<CraftingStation>(), extension.m_craftingStation);
    }

    [Fact]
    public void EffectPrefabsAreInTheGamesPrefabRegistry()
    {
        // For Kenaz this yields "kenazstaff_projectile", "fx_kenazball_explosion" and
        // "Kenaz_Projectile"; the four colors add one connection effect each.
        var effects = new[] { "Mannaz", "Dagaz", "Jera", "Kenaz" }
            .SelectMany(rune => new[] { rune.ToLowerInvariant() + "staff_projectile", $"fx_{rune.ToLowerInvariant()}ball_explosion", rune + "_Projectile" })
            .Concat(new[] { "blue", "green", "purple", "red" }.Select(color => $"vfx_{color}_conection"));
        Assert.All(effects, name => Assert.NotNull(ZNetScene.instance.GetPrefab(name)));
    }

    [Fact]
    public void SmeltersLearnTheFourRuneOres() =>
        Assert.Equal("CopperOre>Copper, TinOre>Tin, OreBlue>MetalBlue, OreGreen>MetalGreen, OrePurple>MetalPurple, OreRed>MetalRed", Conversions("smelter"));

    [Fact]
    public void WindmillKilnSpinningWheelAndAPlacementGhostLearnNone()
    {
        Assert.Equal("Barley>BarleyFlour", Conversions("windmill"));
        Assert.Equal("Wood>Coal", Conversions("charcoal_kiln"));
        Assert.Equal("Flax>LinenThread", Conversions("piece_spinningwheel"));
        // A placement ghost of the smelter keeps only its original two conversions.
        Assert.Equal("CopperOre>Copper, TinOre>Tin", Conversions("placement ghost of smelter"));
    }
}
