/*
 * These tests check that a boss killed near a demigod leaves that god's gift. The gift is either
 * an item lying on the ground or a key in the player's custom data. A boss killed too far away, or
 * one killed right after another, gives nothing. Kill spawns a boss and finishes it with one huge
 * hit, Lies scans the dropped items by prefab-name prefix, and PickUp walks the player over to an
 * item and takes it. Every test waits 31 seconds after starting before the first kill.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Boss gifts (BossGifts): a boss's death is sent by RPC, and each demigod near it gets his god's gift.
    public class WorldBossGiftTests
    {
        internal static void Kill(string boss, Vector3 at)
        {
            // A frame passes both before and after the hit, and the helper fails the test at once
            // if the boss is still alive.
            Character c = Play.Spawn(boss, at);
            Play.Frames(1);
            // The 1e7 damage is far beyond any boss's health, so a single hit is enough.
            c.Damage(new HitData { m_damage = { m_damage = 1e7f } });
            Play.Frames(1);
            Assert.True(c.IsDead());
        }

        /// <summary>
        /// The match is on the start of the name because spawned objects carry a suffix after the
        /// prefab name; for gifts that are stored as custom-data keys this finds nothing.
        /// </summary>
        private static bool Lies(string prefab) =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Any(d => d.name.StartsWith(prefab));

        // Walks up to the item lying on the ground, looks at it and takes it with the use key: then it
        // is in his inventory.
        internal static bool PickUp(Player player, ItemDrop item)
        {
            // The item data is taken before walking so the inventory check at the end does not
            // depend on the ground object.
            ItemDrop.ItemData data = item.m_itemData;
            Input.SetKey(KeyCode.W, true);
            // Only horizontal distance counts, so an item resting lower or higher than the player
            // still ends the walk within 1.5 units; after 500 frames the walk stops and the pickup
            // is tried anyway, returning false if it fails.
            for (int i = 0; i < 500 && Vector3.ProjectOnPlane(item.transform.position - player.transform.position, Vector3.up).magnitude > 1.5f; i++)
            {
                player.SetLookDir(item.transform.position - player.GetEyePoint());
                Play.Frames(1);
            }
            Input.SetKey(KeyCode.W, false);
            Play.Frames(10);
            player.SetLookDir(item.transform.position - player.GetEyePoint());
            Play.Tap(KeyCode.E);
            return player.GetInventory().ContainsItem(data);
        }

        [Fact]
        public void NjordNearTheDragonsDeathLearnsHisThroneAndIsGivenTheCane()
        {
            Player njord = Play.Start("njord");
            Play.Seconds(31f);   // a gift of an earlier world is past

            Kill("Dragon", new Vector3(0f, 0f, 40f));
            Play.Seconds(13f);

            // The learned throne is stored under "lad_known_" followed by the throne's name.
            Assert.True(njord.m_customData.ContainsKey("lad_known_" + Thrones.SeaName));
            // Single also fails the test if two canes lie on the ground.
            Assert.True(PickUp(njord, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.name.StartsWith(GodItems.Cane))));
            Assert.True(Thrones.Unlocked(njord, 2));
            Assert.Contains(njord.m_messages, m => m.Contains("spike of ice"));
        }

        [Theory]
        [InlineData("thor", "GoblinKing", "ThorRuneGrip")]
        [InlineData("kvasir", "GoblinKing", "KvasirHoneyBark")]
        [InlineData("njord", "GoblinKing", "NjordWorldEaterPatch")]
        [InlineData("thor", "SeekerQueen", "lad_chariot_known")]
        [InlineData("kvasir", "SeekerQueen", "lad_hive_known")]
        public void EachBossGivesEachGodHisOwnGift(string god, string boss, string gift)
        {
            Player player = Play.Start(god);
            Play.Seconds(31f);

            Kill(boss, new Vector3(0f, 0f, 40f));
            Play.Seconds(10f);

            // Item gifts are found lying on the ground and knowledge gifts as a custom-data key,
            // so either one passes; none of these cases may set the thrones key.
            Assert.True(Lies(gift) || player.m_customData.ContainsKey(gift));
            Assert.False(player.m_customData.ContainsKey("lad_thrones_known"));
        }

        [Fact]
        public void ABossFarAwayOrSoonAfterAnotherGivesNothing()
        {
            Player kvasir = Play.Start("kvasir");
            Play.Seconds(31f);

            // At 250 units the queen is out of range, and this far kill does not count as an
            // earlier kill: the near queen 7 seconds later still gives.
            Kill("SeekerQueen", new Vector3(0f, 0f, 250f));
            Play.Seconds(7f);
            Assert.DoesNotContain("lad_hive_known", kvasir.m_customData.Keys);

            Kill("SeekerQueen", new Vector3(0f, 0f, 40f));
            // The Dragon dies right after the queen, so only the queen's gift arrives; no poetry
            // book lies and no thrones key is set.
            Kill("Dragon", new Vector3(0f, 0f, 40f));
            Play.Seconds(13f);
            Assert.Contains("lad_hive_known", kvasir.m_customData.Keys);
            Assert.False(Lies(GodItems.PoetryBook));
            Assert.False(kvasir.m_customData.ContainsKey("lad_thrones_known"));
        }
    }
}
