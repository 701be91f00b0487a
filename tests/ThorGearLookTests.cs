using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Thor's bulk (broader shoulders, thicker arms) and the visuals of the whole Mjolnir and of
    // Jarngreipr: their procedural meshes and textures, built with the plug-in started for Thor.
    public class ThorGearLookTests
    {
        private static Transform Bone(Player player, string name) =>
            player.GetVisual().GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        private static IEnumerable<Texture> Textures(GameObject root) =>
            root.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Select(m => m.mainTexture);

        [Fact]
        public void ThorIsBuiltBroaderInTheShouldersAndArms()
        {
            Player player = Play.Start("thor");
            Play.Frames(2);

            Assert.Equal(Plugin.ThorShoulderBulk.Value, Bone(player, "LeftShoulder").localScale.x, 3);
            Assert.Equal(Plugin.ThorArmThickness.Value / Plugin.ThorShoulderBulk.Value, Bone(player, "RightUpperArm").localScale.x, 3);
        }

        [Fact]
        public void BulkEnabledOffGivesThorHisOwnBuildBack()
        {
            Player player = Play.Start("thor");
            Play.Frames(2);
            Plugin.ThorBulkEnabled.Value = false;
            try
            {
                Play.Seconds(1.1f);
                Assert.Equal(1f, Bone(player, "LeftShoulder").localScale.x, 3);
                Assert.Equal(1f, Bone(player, "RightUpperArm").localScale.x, 3);
            }
            finally
            {
                Plugin.ThorBulkEnabled.Value = true;
            }
        }

        [Fact]
        public void WholeMjolnirAndJarngreiprBuildTheirMeshesAndTextures()
        {
            Player player = Play.Start("thor");
            // Once the god check has given the hammer Thor's move set back (after another god's world).
            Play.Seconds(0.6f);
            Play.Give(player, "ThorMjolnir");
            Play.Give(player, "ThorJarngreipr");
            Play.Seconds(0.6f);

            MjolnirModel hammer = player.GetVisual().GetComponentInChildren<MjolnirModel>();
            Assert.True(hammer.Whole);
            // The head: eight chamfered sides of four corners and two fanned ends; an inlay quad on
            // each broad face.
            Mesh head = hammer.transform.Find("mjolnir_head").GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(8 * 4 + 2 * 9, head.vertexCount);
            Assert.Equal(2, head.subMeshCount);
            Assert.Equal(2 * 4, hammer.transform.Find("mjolnir_runes").GetComponent<MeshFilter>().sharedMesh.vertexCount);
            List<Texture> iron = Textures(hammer.gameObject).ToList();
            Assert.DoesNotContain(null, iron);
            Assert.Contains(iron, t => t.width == 512 && t.height == 256);
            Assert.Contains(iron, t => t.width == 128 && t.height == 512);

            MeshFilter[] plates = player.GetVisual().GetComponentsInChildren<MeshFilter>()
                .Where(f => f.name == "jarngreipr_plate").ToArray();
            // Per hand: a bracer, a hand plate and fifteen finger plates, and the glow over the bracer's
            // runes and over the medallion.
            Assert.Equal(2 * 17 + 2 * 2, plates.Length);
            Assert.All(plates, f => Assert.True(f.sharedMesh.vertexCount > 0));
            List<Texture> steel = plates.SelectMany(f => Textures(f.gameObject)).ToList();
            Assert.DoesNotContain(null, steel);
            Assert.Contains(steel, t => t.width == 512 && t.height == 128);

            GameObject drop = ObjectDB.instance.GetItemPrefab("ThorJarngreipr");
            Assert.True(drop.GetComponentsInChildren<MeshFilter>(true).Count(f => f.name == "jarngreipr_plate") >= 34);
        }
    }
}
