using System.Linq;
using NorseDemigods;
using neobotics.ValheimMods;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // The Max Axe bridge: the god check that sets Max Axe's hammer return and two-handed throwing,
    // the clubs added to its returnables, and its throw key swallowed while an ability owns it.
    public class GeneralMaxAxeTests
    {
        [Fact]
        public void GodCheckTurnsHammerReturnOnForThorAndBrokkrAndTwoHandedThrowsForNjord()
        {
            Player player = Play.Start("thor");
            (string god, bool returns, bool twoHanded)[] steps =
            {
                ("Thor", true, false), ("Njord", false, true), ("Brokkr", true, false), ("Kvasir", false, false),
            };
            foreach ((string god, bool returns, bool twoHanded) in steps)
            {
                Demigod.Become(player, god);
                // The check runs four times a second.
                Play.Frames(15);
                Assert.Equal((god, returns, twoHanded), (god, Cfg.mjolnirMode.Value, Cfg.allow2Handed.Value));
            }
        }

        [Fact]
        public void OneHandedClubsBecomeReturnableOnceAndLaterCopiedOnesToo()
        {
            Play.Start("brokkr");
            Play.Start("brokkr");
            foreach (string club in new[] { "MaceSilver", GodItems.WholeMjolnir, GodItems.Mjolnir })
            {
                Assert.Single(MaxAxe.returnables, club);
            }
            // Two-handed clubs, torches and other weapons stay as Max Axe has them.
            Assert.DoesNotContain("SledgeIron", MaxAxe.returnables);
            Assert.DoesNotContain("Torch", MaxAxe.returnables);
            Assert.DoesNotContain("KnifeFlint", MaxAxe.returnables);

            // The item list of another database taken over later (its holder inactive, like a prefab).
            GameObject holder = new GameObject("_OtherDB");
            holder.SetActive(false);
            ObjectDB other = holder.AddComponent<ObjectDB>();
            foreach (string name in new[] { "ClubOak", "TankardOak" })
            {
                GameObject club = new GameObject(name);
                club.transform.SetParent(holder.transform);
                ItemDrop.ItemData.SharedData shared = club.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                shared.m_skillType = Skills.SkillType.Clubs;
                other.m_items.Add(club);
            }
            ObjectDB.instance.CopyOtherDB(other);
            Assert.Contains("ClubOak", MaxAxe.returnables);
            Assert.DoesNotContain("TankardOak", MaxAxe.returnables);
        }

        [Theory]
        [InlineData("thor", "MaceSilver", true)]
        [InlineData("njord", GodItems.Cane, true)]
        [InlineData("kvasir", "Bow", true)]
        [InlineData("thor", "KnifeFlint", false)]
        public void MaxAxeSeesTheThrowKeyOnlyWhileNoAbilityOwnsIt(string god, string weapon, bool owned)
        {
            Player player = Play.Start(god);
            Play.Give(player, weapon);
            Play.Frames(15);

            Input.SetKey(KeyCode.T, true);
            Play.Frames(1);
            bool pressed = Cfg.throwOneKey.IsKeyPressed();
            Input.SetKey(KeyCode.T, false);
            Play.Frames(1);
            bool released = Cfg.throwOneKey.IsKeyReleased();

            Assert.Equal(!owned, pressed);
            Assert.Equal(!owned, released);
        }
    }
}
