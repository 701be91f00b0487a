using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Own-slot trinkets (KvasirBook's equip patches, GodItems.OwnSlot): the gauntlets, book, eye patch and
    // bark are worn in a slot of their own, beside the hands and the trinket slot.
    public class WorldTrinketTests
    {
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> trinket =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        [Fact]
        public void OwnSlotItemsAreWornBesideTheHandsAndEachOther()
        {
            Player thor = Play.Start("thor");
            ItemDrop.ItemData mace = Play.Give(thor, "MaceSilver");

            ItemDrop.ItemData gauntlets = Play.Give(thor, GodItems.Gauntlets);
            ItemDrop.ItemData patch = Play.Give(thor, GodItems.EyePatch);
            Play.Seconds(0.6f);

            Assert.Same(mace, thor.RightItem);
            Assert.True(thor.IsItemEquiped(gauntlets));
            Assert.True(thor.IsItemEquiped(patch));
            Assert.True(ThorGauntlets.LocalWorn);

            thor.UnequipItem(gauntlets);
            Play.Seconds(0.6f);
            Assert.False(thor.IsItemEquiped(gauntlets));
            Assert.True(thor.GetInventory().ContainsItem(gauntlets));
            Assert.False(ThorGauntlets.LocalWorn);
            Assert.Same(mace, thor.RightItem);
        }

        [Fact]
        public void ASecondCopyTakesTheSlotAndABookLeftInTheTrinketSlotMovesOut()
        {
            Player kvasir = Play.Start("kvasir");
            ItemDrop.ItemData first = Play.Give(kvasir, GodItems.PoetryBook, false);
            ItemDrop.ItemData second = Play.Give(kvasir, GodItems.PoetryBook, false);
            trinket(kvasir) = first;   // as a character saved with the book in the trinket slot

            kvasir.EquipItem(first);
            Assert.Null(trinket(kvasir));
            Assert.Same(first, KvasirBook.EquippedBook(kvasir));

            kvasir.EquipItem(second);
            Assert.False(kvasir.IsItemEquiped(first));
            Assert.Same(second, KvasirBook.EquippedBook(kvasir));
        }
    }
}
