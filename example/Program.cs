/*
 * Starts the host in a new temporary folder, then prints what the mod added to the game: its
 * config file, recipes, materials and creature drops, Hammer pieces, extra ZNetScene prefabs and
 * smelter conversions. After that it edits the config file on disk to exercise live reload, then
 * destroys the plug-in to exercise saving on shutdown. The sections print in the order 1, 4 to 8,
 * 2, 3, so every listing runs before the file is edited.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PieceManager;
using UnityEngine;

// A fresh temporary folder holds no .cfg file, so the plug-in's ConfigFile starts from its bound
// defaults and writes them out.
var plugin = Host.Start(Directory.CreateTempSubdirectory("valheim").FullName);
var configPath = plugin.Config.ConfigFilePath;
// The stub's indexer uses First, so it throws if the plug-in bound no entry with this section and
// key.
var entry = plugin.Config["General", "Force Server Config"];
var db = ObjectDB.instance;

// An item shows its shared name and anything else shows its Piece name; a prefab with neither
// component throws at the `!`.
string NameOf(GameObject prefab) => $"{prefab.name} \"{prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? prefab.GetComponent<Piece>()!.m_name}\"";
// For example, a recipe requirement of Stone, amount 2, 1 per level gives "Stone 2 (+1 a level)",
// while a piece requirement with m_recover set gives "Stone 2 (recovered)".
string List(Piece.Requirement[] requirements, bool recipe) => string.Join(", ", requirements.Select(requirement =>
    $"{requirement.m_resItem.name} {requirement.m_amount}" + (recipe ? $" (+{requirement.m_amountPerLevel} a level)" : requirement.m_recover ? " (recovered)" : "")));

Console.WriteLine($"1. Load and config: {configPath}\n{File.ReadAllText(configPath)}");

Console.WriteLine($"4. Recipes ({db.m_recipes.Count})");
foreach (var recipe in db.m_recipes)
    Console.WriteLine($"  {NameOf(recipe.m_item.gameObject)}: {recipe.m_craftingStation?.name} level {recipe.m_minStationLevel}, makes {recipe.m_amount}: {List(recipe.m_resources, true)}");

Console.WriteLine("5. Materials (items with no recipe) and drops");
// This leaves out the game's own items in Host.Items and anything some recipe produces, so only
// the mod's uncraftable items remain.
foreach (var item in db.m_items.Where(item => !Host.Items.Contains(item.name) && db.m_recipes.All(recipe => recipe.m_item.gameObject != item)))
    Console.WriteLine($"  {NameOf(item)}");
foreach (var creature in Host.Creatures)
    Console.WriteLine($"  {creature} drops " + string.Join(", ", ZNetScene.instance.GetPrefab(creature)!.GetComponent<CharacterDrop>()!.m_drops
        .Select(drop => $"{drop.m_prefab.name} ({drop.m_chance}, {drop.m_amountMin}-{drop.m_amountMax})")));

Console.WriteLine("6. Build pieces in the Hammer");
foreach (var prefab in db.GetItemPrefab("Hammer")!.GetComponent<ItemDrop>()!.m_itemData.m_shared.m_buildPieces!.m_pieces)
{
    var piece = prefab.GetComponent<Piece>()!;
    // The shader column only shows prefabs the mod registered with MaterialReplacer.
    var shader = MaterialReplacer.ObjectToSwap.TryGetValue(prefab, out var type) ? $"; shader swap: {type}" : "";
    Console.WriteLine($"  {NameOf(prefab)}: {piece.m_category}, built near {piece.m_craftingStation?.name}: {List(piece.m_resources, false)}{shader}");
}

// Host gives every one of its own ZNetScene prefabs an ItemDrop, Piece or CharacterDrop, so
// whatever passes this filter was added by the mod.
Console.WriteLine("7. Effect prefabs in ZNetScene\n  " + string.Join(", ", ZNetScene.instance.m_prefabs
    .Where(prefab => prefab.GetComponent<ItemDrop>() == null && prefab.GetComponent<Piece>() == null && prefab.GetComponent<CharacterDrop>() == null)
    .Select(prefab => prefab.name)));

Console.WriteLine("8. Smelters");
// This also lists the invalid placement ghost under its own key.
foreach (var (name, smelter) in Host.Smelters)
    Console.WriteLine($"  {name}: " + string.Join(", ", smelter.m_conversion.Select(conversion => $"{conversion.m_from.name} -> {conversion.m_to.name}")));

Console.WriteLine("\n2. Live reload: the file is edited to 'Force Server Config = false'");
// Every "= true" in the file is replaced, not just this entry's.
File.WriteAllText(configPath, File.ReadAllText(configPath).Replace("= true", "= false"));
// SpinUntil gives up after ten seconds without throwing, so the next line prints whatever value
// the entry holds by then.
SpinWait.SpinUntil(() => entry.BoxedValue is false, TimeSpan.FromSeconds(10));
Console.WriteLine($"  Force Server Config reads {entry.BoxedValue}; now 'maybe' is written:");
File.WriteAllText(configPath, File.ReadAllText(configPath).Replace("= false", "= maybe"));
// There is no value to wait for here, so a fixed second stands in for a condition.
Thread.Sleep(1000);

Console.WriteLine($"  Force Server Config reads {entry.BoxedValue}\n\n3. Save on shutdown: the entry is set to true and the plug-in destroyed");
// The stub's setter only changes the value and never writes the file, so the printout below shows
// true only if something saves during OnDestroy.
entry.BoxedValue = true;
// The stub runs OnDestroy at once, so the file read on the next line already reflects it.
UnityEngine.Object.Destroy(plugin);
Console.WriteLine(File.ReadAllText(configPath));
