/*
 * Each test starts a Kvasir, gives him the bark and advances game time, then finds the visuals by
 * object name among the player's children or in the whole scene. The worn flag is read from the
 * player's ZDO, and the dagger's place is measured against the right-hand bone taken from the
 * Animator.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // The honeyed bark's visuals (BarkHeartFx, BarkHeartArt, KvasirBarkFx, KvasirBarkArt): worn, a
    // rune burns on Kvasir's chest with veins rising from it; forging, the rune dagger forms in his
    // hand.
    public class KvasirLoreBarkHeartTests
    {
        [Fact]
        public void WearingTheBarkLaysARuneAndVeinsOnHisChestThatGoWhenItIsTakenOff()
        {
            Player player = Play.Start("kvasir");
            ItemDrop.ItemData bark = Play.Give(player, "KvasirHoneyBark");
            Play.Seconds(1.5f);

            Assert.Equal(1, player.GetComponent<ZNetView>().GetZDO().GetInt(BarkHeartFx.WornKey));
            MeshFilter veins = player.GetComponentsInChildren<MeshFilter>().FirstOrDefault(f => f.name == "lad_bark_veins");
            Assert.NotNull(veins);
            Assert.True(veins.sharedMesh.vertexCount > 0);
            Assert.Contains(player.GetComponentsInChildren<Light>(), l => l.name == "lad_bark_glow");

            player.UnequipItem(bark);
            Play.Seconds(1f);
            // Unity's overloaded == reports a destroyed object as null, so this passes once the
            // veins mesh has been destroyed, where Assert.Null on the reference would not.
            Assert.True(veins == null);
        }

        [Fact]
        public void ATapWithNoEnemyInViewForgesTheRuneDaggerInHisHandThenLetsItGoAtNoCost()
        {
            Player player = Play.Start("kvasir");
            KvasirLoreBarkTests.TakeBark(player);
            Transform hand = player.GetVisual().GetComponent<Animator>().GetBoneTransform(HumanBodyBones.RightHand);

            Play.Tap(KeyCode.H);
            Play.Seconds(1f);
            MeshFilter dagger = Object.FindObjectsOfType<MeshFilter>().FirstOrDefault(f => f.name == "rune_dagger");
            Assert.NotNull(dagger);
            Assert.True(dagger.sharedMesh.vertexCount > 0);
            Assert.True(Vector3.Distance(dagger.transform.position, hand.position) < 0.2f);

            // Waiting out ForgeTime with no target must destroy the dagger, send the no-target
            // message and leave the cooldown at zero, so the next tap is not held back.
            Play.Seconds(KvasirBark.ForgeTime);
            Assert.True(dagger == null);
            Assert.Contains(Loc.T("lad_bark_no_target"), player.m_messages);
            Assert.Equal(0f, KvasirBark.CooldownLeft);
        }
    }
}
