using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Mjolnir: the recall (throw key held with empty hands) and the sheath on the thigh, the pin
    // under the whole hammer, the hammer in another demigod's hands, and the whole hammer's faster
    // throw.
    public class ThorGearMjolnirTests
    {
        private static ItemDrop LayDown(Vector3 at)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab("ThorMjolnir");
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            return ItemDrop.DropItem(item, 1, at, Quaternion.identity);
        }

        // The plug-in's god checks run a few times a second: within half a second of the start the
        // hammer's shared move set is Thor's again (handing it to Thor unequips it once) and Max Axe
        // returns thrown hammers.
        private static Player Start()
        {
            Player player = Play.Start("thor");
            Play.Seconds(0.6f);
            return player;
        }

        private static bool Holds(Player player) =>
            player.RightItem != null && player.RightItem.m_dropPrefab.name == "ThorMjolnir";

        private static bool LiesNear(Vector3 at) =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Any(d => d.gameObject.activeInHierarchy
                && d.m_itemData.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == "ThorMjolnir"
                && Vector3.Distance(d.transform.position, at) < 3f);

        [Fact]
        public void HoldingTheThrowKeyEmptyHandedCallsTheHammerBackIntoTheHand()
        {
            Player player = Start();
            ItemDrop lying = LayDown(new Vector3(0f, 0f, 20f));
            Play.Seconds(1f);
            // It has stood up where it was laid down, on the ground.
            Assert.True(lying.GetComponent<MjolnirGround>().Upright);
            Assert.InRange(lying.transform.position.y, 0f, 1f);

            Play.Hold(KeyCode.T, 0.5f);
            Assert.False(Holds(player));
            Play.Seconds(1.5f);

            Assert.True(Holds(player));
            Assert.True(lying == null);

            // The hide key sheathes it onto his left thigh.
            Play.Tap(KeyCode.R);
            Assert.False(Holds(player));
            Transform thigh = player.GetVisual().GetComponent<Animator>().GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            Assert.Contains(player.GetComponentsInChildren<MjolnirModel>(), m => Vector3.Distance(m.transform.position, thigh.position) < 0.25f);
        }

        // With no hammer on record the call goes out to whoever may hold it; nobody answers here.
        [Fact]
        public void CallingAHammerNobodyHoldsIsMetWithSilence()
        {
            Player player = Start();

            Play.Hold(KeyCode.T, 0.5f);
            Play.Seconds(2f);

            Assert.Contains(player.m_messages, m => m.Contains("No one answers your call"));
        }

        [Fact]
        public void RecallFromFarAwayWaitsNoLongerThanMjolnirRecallMaxTime()
        {
            float was = Plugin.MjolnirRecallMaxTime.Value;
            Plugin.MjolnirRecallMaxTime.Value = 5f;
            try
            {
                Player player = Start();
                LayDown(new Vector3(0f, 0f, 600f));
                Play.Seconds(1f);

                Play.Hold(KeyCode.T, 0.4f);
                Assert.Contains(player.m_messages, m => m.Contains("on its way back: 5 s"));
                Play.Seconds(4f);
                Assert.False(Holds(player));
                Play.Seconds(1f);
                Assert.True(Holds(player));
            }
            finally
            {
                Plugin.MjolnirRecallMaxTime.Value = was;
            }
        }

        // The whole hammer in hand, the pin cooldown over, an enemy two metres ahead; block + attack.
        private static Character ReadyToPin(Player player, string enemy)
        {
            Play.Give(player, "ThorMjolnir");
            // A pin left from an earlier world starts its cooldown once a whole hammer is back in hand.
            Play.Seconds(0.6f);
            Play.Seconds(ThorMjolnir.PinCooldownLeft + 0.1f);
            return Play.Spawn(enemy, new Vector3(0f, 0f, 2f));
        }

        private static void Pin()
        {
            Input.SetKey(KeyCode.Mouse1, true);
            Play.Frames(2);
            Play.Tap(KeyCode.Mouse0);
            Input.SetKey(KeyCode.Mouse1, false);
        }

        private static void UntilHurt(Character enemy)
        {
            for (int i = 0; i < 100 && enemy.GetHealth() >= enemy.GetMaxHealth(); i++)
            {
                Play.Frames(1);
            }
        }

        // Each 0.5 s tick deals 0.45 of the per-second rate: PinDamagePercent of the enemy's maximum
        // health (troll: 4% of 600 a second).
        [Fact]
        public void BlockAndAttackPinsTheEnemyUnderTheHammerAndWearsItDown()
        {
            Player player = Start();
            Character troll = ReadyToPin(player, "Troll");
            ItemDrop.ItemData hammer = player.RightItem;

            Pin();
            UntilHurt(troll);
            Assert.True(troll.GetHealth() < troll.GetMaxHealth());
            Assert.Null(player.RightItem);
            Assert.True(ThorMjolnir.IsPinned(hammer));
            Assert.Equal(0f, hammer.GetWeight());
            Assert.NotNull(troll.GetComponent<PinnedVictim>());

            Play.Seconds(0.25f);
            float before = troll.GetHealth();
            Play.Seconds(2f);
            Assert.Equal(4 * 24f * 0.45f, before - troll.GetHealth(), 1);
        }

        // 4% of a draugr's 100 health is under PinMinDamage (10 a second), which holds.
        [Fact]
        public void PinnedSmallEnemyStillLosesPinMinDamage()
        {
            Player player = Start();
            Character draugr = ReadyToPin(player, "Draugr");
            Pin();
            UntilHurt(draugr);
            Play.Seconds(0.25f);
            float before = draugr.GetHealth();

            Play.Seconds(2f);

            Assert.Equal(4 * 10f * 0.45f, before - draugr.GetHealth(), 1);
        }

        [Fact]
        public void CalledBackFromAPinTheHammerComesHomeAndThePinCoolsDown()
        {
            Player player = Start();
            Character troll = ReadyToPin(player, "Troll");
            Pin();
            UntilHurt(troll);
            Play.Seconds(0.5f);

            Play.Hold(KeyCode.T, 0.5f);
            Play.Seconds(1f);
            Assert.True(Holds(player));
            Assert.False(ThorMjolnir.IsPinned(player.RightItem));
            Play.Seconds(0.6f);

            player.m_messages.Clear();
            float health = troll.GetHealth();
            Pin();
            Play.Seconds(1f);
            Assert.Contains(player.m_messages, m => m.StartsWith("Pin: ready in"));
            Assert.Equal(health, troll.GetHealth());
        }

        // Another demigod carrying Mjolnir: it swings like the iron sledge, weighs 500, drains his
        // stamina while in hand and, when he is spent, slips to the ground.
        [Fact]
        public void InAnotherDemigodsHandsMjolnirDrainsHimAndSlipsAway()
        {
            Player player = Play.Start("brokkr");
            try
            {
                ItemDrop.ItemData hammer = Play.Give(player, "ThorMjolnir", false);
                Play.Seconds(0.6f);
                Assert.Equal(ItemDrop.ItemData.ItemType.TwoHandedWeapon, hammer.m_shared.m_itemType);
                Assert.Equal(500f, hammer.GetWeight());

                player.EquipItem(hammer);
                Play.Seconds(3f);
                Assert.True(player.GetStamina() < 70f);
                Play.Seconds(5f);

                Assert.Contains(player.m_messages, m => m.Contains("Mjolnir slips from your hands"));
                Assert.False(player.GetInventory().ContainsItem(hammer));
                Assert.True(LiesNear(player.transform.position));
            }
            finally
            {
                // Thor again, so the hammer's shared data gets its own move set back.
                NorseDemigods.Demigod.Become(player, "Thor");
                Play.Seconds(1f);
            }
            // Thor again, he lifts it with the use key from where it stands.
            ItemDrop lying = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.GetComponent<MjolnirGround>() != null);
            Assert.True(WorldBossGiftTests.PickUp(player, lying));
        }

        // The whole hammer leaves the hand at 1.3 times the throw's speed (Max Axe's 20 m/s: 26), and
        // comes back 1.3 times faster too.
        [Fact]
        public void TheWholeHammerIsThrownAndReturnsFaster()
        {
            Player player = Start();
            Play.Give(player, "ThorMjolnir");
            Play.Frames(2);

            Play.Tap(KeyCode.T);
            Play.Seconds(0.4f);
            Projectile flying = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Single(p => p.gameObject.activeInHierarchy);
            Vector3 from = flying.transform.position;
            Play.Frames(1);

            Assert.Equal(26f, (flying.transform.position - from).magnitude / Time.captureDeltaTime, 0);
            Assert.Equal(15f * 1.3f, neobotics.ValheimMods.MaxAxe.returnSpeed, 2);
            Play.Seconds(6f);
            Assert.True(Holds(player));
        }
    }
}
