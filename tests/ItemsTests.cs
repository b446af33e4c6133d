/*
 * Tests for the wingcape items: the recipe listing, prefab registration in both ObjectDB and the
 * scene, recoloured icons, tier lookup and parsing of costs. CopyOtherDB and SceneAwake re-run the
 * registration passes, so the tests can check that repeats add nothing. The last test also adds
 * its own items, then takes them back out in a finally block.
 */
using System.Linq;
using Skysail;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests;

public class ItemsTests
{
    /// <summary>
    /// ZNetScene.Awake is non-public, so it is invoked by reflection on H.Scene to re-run the
    /// scene's registration.
    /// </summary>
    static void SceneAwake() => typeof(ZNetScene).GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(H.Scene, null);

    [Fact]
    public void RecipesListTheWingcapesAndTheHooksAddNothingTwice()
    {
        var log = Mark();
        Do("recipes");
        // The command prints one line per recipe, six in all.
        var lines = log().Trim().Split('\n');
        Assert.Equal(6, lines.Length);
        Assert.Contains("Skysail_DeerHide \"Deer hide wingcape\" piece_workbench level 2: DeerHide 6, Wood 10, LeatherScraps 6", lines);
        Assert.Contains(lines, l => l.StartsWith("Skysail_Carapace \"Mistfeather wingcape\" blackforge level 1: Carapace 8,"));

        var wing = H.Db.GetItemPrefab("Skysail_WolfPelt");
        // The same prefab object is registered in both ObjectDB and the scene.
        Assert.Same(wing, H.Scene.GetPrefab("Skysail_WolfPelt"));
        // The icon is the source's, recoloured to the tier's hide colour; the source keeps its own.
        var src = H.Db.GetItemPrefab("CapeWolf").GetComponent<ItemDrop>().m_itemData.m_shared;
        var shared = wing.GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal("$item_capewolf", src.m_name);
        Assert.NotSame(src.m_icons[0], shared.m_icons[0]);
        // Only the first pixel is compared. Brightness is the mean of the source's RGB times 1.6.
        // A grey source pixel of 0.5 gives 0.8, so the wingcape's red must be Hide.r · 0.8.
        Color s = src.m_icons[0].texture.GetPixels()[0], t = shared.m_icons[0].texture.GetPixels()[0];
        float bright = (s.r + s.g + s.b) / 3f * 1.6f;
        Assert.Equal(Sails.Tiers[3].Hide.r * bright, t.r, 2);
        Assert.Equal(Sails.Tiers[3].Hide.b * bright, t.b, 2);

        // Running both passes a second time must leave the counts of items, recipes and prefabs
        // unchanged.
        int items = H.Db.m_items.Count, recipes = H.Db.m_recipes.Count, prefabs = H.Scene.m_prefabs.Count;
        H.Db.CopyOtherDB(H.Db);
        SceneAwake();
        Assert.Equal((items, recipes, prefabs), (H.Db.m_items.Count, H.Db.m_recipes.Count, H.Scene.m_prefabs.Count));
    }

    /// <summary>
    /// Builds an inactive GameObject carrying an ItemDrop whose drop prefab is the object itself,
    /// so TierOf sees the given name and item type.
    /// </summary>
    static ItemDrop.ItemData Data(string name, ItemDrop.ItemData.ItemType type)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var d = go.AddComponent<ItemDrop>().m_itemData;
        d.m_dropPrefab = go;
        d.m_shared.m_itemType = type;
        return d;
    }

    [Fact]
    public void TierOfReadsTheMarkerThenTheTablesThenTheName()
    {
        var h = H;
        var shoulder = ItemDrop.ItemData.ItemType.Shoulder;
        // The built wingcape reports tier 5 from its own item data.
        Assert.Equal(5, Sails.TierOf(H.Db.GetItemPrefab("Skysail_Carapace").GetComponent<ItemDrop>().m_itemData));
        Assert.Equal(3, Sails.TierOf(Data("CapeWolf", shoulder)));
        // CapeTest gets 0, while CapeOfNothing, a shoulder item not named elsewhere, still gets 3.
        Assert.Equal(0, Sails.TierOf(Data("CapeTest", shoulder)));
        Assert.Equal(2, Sails.TierOf(Data("CapeSwampMoss", shoulder)));
        Assert.Equal(3, Sails.TierOf(Data("CapeOfNothing", shoulder)));
        // A non-shoulder item gives 0 even with a cape's name, and so does null.
        Assert.Equal(0, Sails.TierOf(Data("CapeSwampMoss", ItemDrop.ItemData.ItemType.Material)));
        Assert.Equal(0, Sails.TierOf(null));
    }

    [Fact]
    public void CostsAreParsedAndMissingPartsAreLogged()
    {
        var log = Mark();
        var silver = H.Db.GetItemPrefab("Silver");
        // With Silver removed, the log quotes the pair with its leading space, and the recipe
        // keeps its other two resources.
        H.Db.m_items.Remove(silver);
        H.Db.CopyOtherDB(H.Db);
        Assert.Contains("Skysail_WolfPelt recipe: unknown item ' Silver:4'.", log());
        Recipe Wolf() => H.Db.m_recipes.Single(r => r.m_item.name == "Skysail_WolfPelt");
        Assert.Equal(new[] { "WolfPelt", "FineWood" }, Wolf().m_resources.Select(r => r.m_resItem.name));
        H.Db.m_items.Add(silver);
        H.Db.CopyOtherDB(H.Db);
        // Putting Silver back and re-running restores all three resources.
        Assert.Equal(3, Wolf().m_resources.Length);

        // A pair without one colon is skipped, a bad amount logged, and no station means none.
        var odd = new CustomItem { PrefabName = "Skysail_Odd", Sources = new[] { "NoSuchCape", "CapeLox" }, Cost = "Wood:2,broken,Bronze:x, FineWood : 3", Station = " ", Level = 0, Setup = _ => { } };
        var lost = new CustomItem { PrefabName = "Skysail_Lost", Sources = new[] { "NoSuchCape" }, Cost = "", Station = "", Setup = _ => { } };
        // Both items are added to Items.All so SceneAwake tries to build them. The finally block
        // removes them, their recipe and the prefab so later tests see the usual registry.
        Items.All.Add(odd);
        Items.All.Add(lost);
        try
        {
            SceneAwake();
            Assert.Contains("Could not build Skysail_Lost: no source item found.", log());
            Assert.Contains("Skysail_Odd recipe: unknown item 'Bronze:x'.", log());
            var r = H.Db.m_recipes.Single(x => x.m_item.name == "Skysail_Odd");
            // "broken" is skipped, "Bronze:x" is dropped after logging, and " FineWood : 3" is
            // trimmed to FineWood 3.
            Assert.Equal(new[] { ("Wood", 2), ("FineWood", 3) }, r.m_resources.Select(q => (q.m_resItem.name, q.m_amount)));
            Assert.Null(r.m_craftingStation);
            // A Level of 0 becomes a minimum station level of 1.
            Assert.Equal(1, r.m_minStationLevel);
            // The missing first source is passed over, and the prefab CapeLox keeps its own name.
            Assert.Equal("CapeLox", H.Db.GetItemPrefab("CapeLox").name);
        }
        finally
        {
            Items.All.Remove(odd);
            Items.All.Remove(lost);
            H.Db.m_recipes.RemoveAll(x => x.m_item.name == "Skysail_Odd");
            H.Db.m_items.Remove(odd.Prefab);
            H.Scene.m_prefabs.Remove(odd.Prefab);
        }
    }
}
