/*
 * Checks what the plugin adds to the object database when a world starts. For each gun and ammo
 * id, the prefab must have its name, stack size, icon and model, a crossbow animation state for
 * guns or the material type for ammo, and exactly one recipe named Recipe_ plus the id. It also
 * checks the AK-74M's defaults, how malformed recipe and station settings are reported, and what
 * the gunsgive command puts in the inventory.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValhallaArsenal.Tests;

public class ItemTests
{
    [Fact]
    public void Started_game_holds_the_guns_and_ammo_with_their_recipes()
    {
        using var g = new Game();
        var db = g.World.Db;
        foreach (var (id, name, stack) in new[] { ("GunAK74M", "AK-74M", 1), ("GunM4", "M4 carbine", 1), ("GunRPG7", "RPG-7", 1),
                     ("Ammo545", "5.45x39 rounds", 300), ("Ammo556", "5.56x45 rounds", 300), ("RocketPG7V", "PG-7V rocket", 5) })
        {
            var prefab = db.GetItemPrefab(id);
            Assert.True(prefab, id);
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(name, shared.m_name);
            Assert.Equal(stack, shared.m_maxStackSize);
            Assert.True(shared.m_icons[0]);
            Assert.True(prefab.transform.Find("attach").GetComponentInChildren<MeshFilter>(true));
            if (id.StartsWith("Gun")) Assert.Equal(ItemDrop.ItemData.AnimationState.Crossbow, shared.m_animationState);
            else Assert.Equal(ItemDrop.ItemData.ItemType.Material, shared.m_itemType);
            Assert.Single(db.m_recipes, r => r.name == "Recipe_" + id && r.m_item.gameObject == prefab);
        }
        Assert.Equal(3.6f, db.GetItemPrefab("GunAK74M").GetComponent<ItemDrop>().m_itemData.m_shared.m_weight);
        Assert.Equal(34f, db.GetItemPrefab("GunAK74M").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce);
        var ak = db.m_recipes.Find(r => r.name == "Recipe_GunAK74M");
        // The configured recipe string becomes these four ingredient entries, in the same order.
        Assert.Equal("Iron 20, FineWood 6, LeatherScraps 4, Resin 6", string.Join(", ", ak.m_resources.Select(q => q.m_resItem.name + " " + q.m_amount)));
        Assert.Equal("forge", ak.m_craftingStation.name);
        Assert.Equal(2, ak.m_minStationLevel);
        // One craft of 5.45x39 ammo yields 30 rounds.
        Assert.Equal(30, db.m_recipes.Find(r => r.name == "Recipe_Ammo545").m_amount);
        // The prefab must also be found through the scene's GetPrefab, not only the object
        // database.
        Assert.True(g.World.Scene.GetPrefab("GunAK74M"));
    }

    [Fact]
    public void Bad_ingredients_and_unknown_stations_are_warned_about_and_skipped()
    {
        var ak = GunDefs.Guns[0];
        var m4 = GunDefs.Guns[1];
        try
        {
            ak.Recipe.Value = "Iron:20,Nothing:3,Resin";
            ak.Station.Value = "";
            m4.Station.Value = "nowhere";
            using var g = new Game();
            var recipe = g.World.Db.m_recipes.Find(r => r.name == "Recipe_GunAK74M");
            // From "Iron:20,Nothing:3,Resin" only Iron survives. Nothing:3 names no item and is
            // warned about, while Resin, which has no amount, is dropped without a warning.
            Assert.Equal("Iron", recipe.m_resources.Single().m_resItem.name);
            Assert.Null(recipe.m_craftingStation);
            // An empty station gives no station and no warning. An unknown one gives no station
            // and exactly one "not found" line.
            Assert.Null(g.World.Db.m_recipes.Find(r => r.name == "Recipe_GunM4").m_craftingStation);
            Assert.Contains("Recipe_GunAK74M: unknown ingredient 'Nothing:3'", Game.LastStart);
            Assert.DoesNotContain("'Resin'", Game.LastStart);
            Assert.Contains("Crafting station 'nowhere' not found", Game.LastStart);
            Assert.Single(Game.LastStart.Split('\n'), l => l.Contains("not found"));
        }
        finally
        {
            ak.Recipe.Value = (string)ak.Recipe.DefaultValue;
            ak.Station.Value = m4.Station.Value = "forge";
        }
    }

    [Fact]
    public void Gunsgive_fills_the_local_players_inventory()
    {
        using var g = new Game();
        Assert.Contains("Guns and ammo added", g.Run("gunsgive"));
        var inv = g.Player.GetInventory();
        foreach (var gun in new[] { "AK-74M", "M4 carbine", "RPG-7" }) Assert.Equal(1, inv.CountItems(gun));
        // gunsgive adds one of each gun, 150 rounds of each rifle ammo and 5 rockets.
        Assert.Equal(150, inv.CountItems("5.45x39 rounds"));
        Assert.Equal(150, inv.CountItems("5.56x45 rounds"));
        Assert.Equal(5, inv.CountItems("PG-7V rocket"));
    }
}
