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
        // The stand-in's player has a "body" renderer without a mesh: he gets a plain skin of his
        // height (a stretched sphere from his feet to his head) for the rune to be laid on.
        internal static void Skin(Player player)
        {
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Mesh mesh = Object.Instantiate(sphere.GetComponent<MeshFilter>().sharedMesh);
            Object.Destroy(sphere);
            mesh.vertices = mesh.vertices.Select(v => new Vector3(v.x * 0.4f, v.y * 1.8f + 0.9f, v.z * 0.4f)).ToArray();
            mesh.RecalculateBounds();
            SkinnedMeshRenderer body = player.GetVisual().GetComponentsInChildren<SkinnedMeshRenderer>()
                .First(r => r.name == "body");
            body.sharedMesh = mesh;
        }

        [Fact]
        public void WearingTheBarkLaysARuneAndVeinsOnHisChestThatGoWhenItIsTakenOff()
        {
            Player player = Play.Start("kvasir");
            Skin(player);
            ItemDrop.ItemData bark = Play.Give(player, "KvasirHoneyBark");
            Play.Seconds(1.5f);

            Assert.Equal(1, player.GetComponent<ZNetView>().GetZDO().GetInt(BarkHeartFx.WornKey));
            MeshFilter veins = player.GetComponentsInChildren<MeshFilter>().FirstOrDefault(f => f.name == "lad_bark_veins");
            Assert.NotNull(veins);
            Assert.True(veins.sharedMesh.vertexCount > 0);
            Assert.Contains(player.GetComponentsInChildren<Light>(), l => l.name == "lad_bark_glow");

            player.UnequipItem(bark);
            Play.Seconds(1f);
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

            Play.Seconds(KvasirBark.ForgeTime);
            Assert.True(dagger == null);
            Assert.Contains(Loc.T("lad_bark_no_target"), player.m_messages);
            Assert.Equal(0f, KvasirBark.CooldownLeft);
        }
    }
}
