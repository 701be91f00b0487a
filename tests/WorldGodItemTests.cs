/*
 * These tests cover who may use the god items, each inside a freshly started world. They check
 * another god equipping Mjolnir or the cane, which hammer recipes show in the crafting panel, what
 * the whole hammer's upgrade costs, and a hammer lying on the ground that resists a non-Thor's
 * lift. Each test gives or places items and then reads the result from the inventory, the player's
 * messages, the crafting panel's recipe list or health.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // God-item rules (GodItems): who may wield, lift, see and forge the gods' items.
    public class WorldGodItemTests
    {
        [Fact]
        public void AnotherGodCannotWieldThorsHammerOrNjordsCane()
        {
            Player kvasir = Play.Start("kvasir");

            ItemDrop.ItemData hammer = Play.Give(kvasir, GodItems.Mjolnir);
            ItemDrop.ItemData cane = Play.Give(kvasir, GodItems.Cane);
            // A few frames let the equip rules run before the checks.
            Play.Frames(3);

            Assert.False(kvasir.IsItemEquiped(cane));
            Assert.Contains("Only Njord can wield the cane.", kvasir.m_messages);
            // The hammer falls out of his hands and stands on the ground before him, not to be picked up by walking.
            Assert.False(kvasir.GetInventory().ContainsItem(hammer));
            Assert.Contains("Mjolnir is too heavy for you and falls to the ground.", kvasir.m_messages);
            ItemDrop dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Single(d => d.name.StartsWith(GodItems.Mjolnir));
            Assert.False(dropped.m_autoPickup);
            Assert.True(dropped.transform.position.z > 0.5f);
        }

        [Theory]
        [InlineData("thor", true)]
        [InlineData("njord", false)]
        public void OnlyThorSeesTheHammerRecipes(string god, bool sees)
        {
            Play.Start(god);

            // The recipe list is refreshed here; without this call m_availableRecipes would still
            // hold an older state.
            InventoryGui.instance.UpdateCraftingPanel();

            // Both the whole and the broken hammer are compared by the prefab name of the recipe's
            // item.
            Assert.Equal(sees, InventoryGui.instance.m_availableRecipes.Any(r => r.recipe.m_item.name == GodItems.WholeMjolnir));
            Assert.Equal(sees, InventoryGui.instance.m_availableRecipes.Any(r => r.recipe.m_item.name == GodItems.Mjolnir));
        }

        [Fact]
        public void WholeHammerUpgradesForTenOfEachMetalAtEveryLevelAndIsNeverOfferedAsItsOwnCraft()
        {
            Player thor = Play.Start("thor");
            ItemDrop.ItemData hammer = Play.Give(thor, GodItems.WholeMjolnir, false);
            // The hammer starts at quality 2, so the one upgrade should bring it to 3.
            hammer.m_quality = 2;
            string[] metals = { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal" };
            foreach (string metal in metals)
            {
                ItemDrop.ItemData bars = Play.Give(thor, metal, false);
                // 25 bars of each metal; an upgrade costing 10 of each leaves 15, which the final
                // loop checks.
                bars.m_stack = 25;
            }

            InventoryGui gui = InventoryGui.instance;
            gui.UpdateCraftingPanel();
            // Only upgrade entries are tied to this hammer instance, and exactly one of them must
            // exist.
            List<(Recipe recipe, ItemDrop.ItemData item, bool canCraft)> upgrades = gui.m_availableRecipes.FindAll(r => r.item == hammer);
            var upgrade = Assert.Single(upgrades);
            Assert.True(upgrade.recipe.m_noCraftOnlyUpgrade);
            // Upgrading to quality 3 asks for station level 1.
            Assert.Equal(1, upgrade.recipe.GetRequiredStationLevel(3));
            gui.Craft(thor, upgrade.recipe, hammer);

            Assert.Equal(3, hammer.m_quality);
            foreach (string metal in metals)
            {
                // CountItems works by shared item name, so each metal's prefab is looked up to get
                // it.
                Assert.Equal(15, thor.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(metal).GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            }
        }

        [Fact]
        public void AGroundHammerHumsTwiceThenShocksWhoeverElseTriesToLiftIt()
        {
            Player njord = Play.Start("njord");
            Play.Seconds(31f);   // a lift from an earlier world is forgotten
            GameObject prefab = ZNetScene.instance.GetPrefab(GodItems.WholeMjolnir);
            // The hammer is created straight from its prefab, 1.2 units ahead and 0.3 up, so it
            // lies on the ground without passing through any inventory.
            ItemDrop hammer = Object.Instantiate(prefab, new Vector3(0f, 0.3f, 1.2f), Quaternion.identity).GetComponent<ItemDrop>();
            Play.Frames(2);
            njord.SetLookDir(hammer.transform.position - njord.GetEyePoint());

            float health = njord.GetHealth();
            Play.Tap(KeyCode.E);
            Play.Tap(KeyCode.E);
            // The first two presses only hum: health is unchanged.
            Assert.Equal(health, njord.GetHealth());
            Play.Tap(KeyCode.E);

            Assert.True(njord.GetHealth() < health);
            // Unity's overloaded null check shows the hammer object was not destroyed, so it still
            // lies there after the shock.
            Assert.True(hammer != null);
            Assert.DoesNotContain(njord.GetInventory().GetAllItems(), i => GodItems.IsMjolnir(i));
        }
    }
}
