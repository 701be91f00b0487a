/*
 * Starts a game as Thor and checks each registered item in one test. Every item must resolve to
 * one prefab through ObjectDB and ZNetScene, with a name that is a localization key. The whole
 * hammer must have a craft recipe and an upgrade recipe at two stations, and the broken hammer its
 * own recipe. The thrones and chariot must be pieces in the Hammer's table, and the networked
 * prefabs must carry a ZNetView. The run ends by scanning the log for registration failures.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // What the plug-in registers through Jotunn: its items (with recipes) in ObjectDB, its pieces for
    // the Hammer's piece table and its prefabs in ZNetScene.
    public class GeneralRegistrationTests
    {
        [Fact]
        public void ItemsPiecesAndPrefabsAreInTheGame()
        {
            Play.Start("thor");
            foreach (string name in new[] { GodItems.StarShard, GodItems.Mjolnir, GodItems.WholeMjolnir, GodItems.RuneGrip,
                GodItems.Gauntlets, GodItems.PoetryBook, GodItems.Cane, GodItems.EyePatch, GodItems.HoneyBark })
            {
                ItemDrop drop = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
                // Assert.Same needs the ObjectDB entry and the ZNetScene entry to be one object,
                // so an item registered as two separate copies fails here.
                Assert.Same(drop.gameObject, ZNetScene.instance.GetPrefab(name));
                Assert.StartsWith("$lad_item_", drop.m_itemData.m_shared.m_name);
            }

            Recipe[] hammers = ObjectDB.instance.m_recipes.Where(r => r.m_item != null && r.m_item.name == GodItems.WholeMjolnir).ToArray();
            // The ordering puts forge first whatever order the recipes were added in, and sequence
            // equality needs exactly these two stations, no more.
            Assert.Equal(new[] { "forge", "blackforge" }, hammers.Select(r => r.m_craftingStation.name).OrderByDescending(s => s == "forge"));
            // Single throws unless exactly one of the two recipes can be crafted rather than only
            // upgraded, and its resources must come in this order.
            Assert.Equal(new[] { GodItems.Mjolnir, GodItems.StarShard, GodItems.RuneGrip },
                hammers.Single(r => !r.m_noCraftOnlyUpgrade).m_resources.Select(q => q.m_resItem.name));
            Recipe broken = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == GodItems.Mjolnir);
            Assert.Equal(new[] { "MaceSilver", GodItems.StarShard }, broken.m_resources.Select(q => q.m_resItem.name));

            foreach (string piece in new[] { Thrones.ForestName, Thrones.AsgardName, Thrones.SeaName, Chariots.ThorName })
            {
                Assert.Contains(PieceManager.Instance.GetPieces("Hammer"), p => p.name == piece);
                Assert.NotNull(ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>());
            }

            foreach (string prefab in new[] { NjordFrost.PrefabName, NjordRay.PrefabName, RootBeast.PrefabName })
            {
                Assert.NotNull(ZNetScene.instance.GetPrefab(prefab).GetComponent<ZNetView>());
            }
            Assert.DoesNotContain(BepInEx.Logging.ManualLogSource.Logged, line => line.Contains("registration failed"));
        }
    }
}
