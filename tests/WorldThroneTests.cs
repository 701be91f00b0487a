/*
 * These tests check that the three thrones and Thor's chariot are built as prefabs with real
 * meshes, one textured material per submesh, and colliders. They also check the Forest growth's
 * blend shapes, the Asgard ring's two doors and the Sea throne's frost component. A theory checks
 * who may build a throne, and a last test checks Thor sitting on his own throne. Place and SitDown
 * are shared with the scene tests: Place instantiates a prefab and waits a frame, and SitDown aims
 * at the chair's attach point and presses E.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Thrones (Thrones, ThroneModel, ThroneArt, ChariotArt): the three thrones, the chariot and
    // the doors are built with their meshes and painted textures; who may build a throne; sitting on one.
    public class WorldThroneTests
    {
        /// <summary>
        /// A renderer passes when its mesh has more than 100 vertices, it has one material per
        /// submesh, and each main texture holds more than 8 distinct colours, which rules out flat
        /// fills.
        /// </summary>
        private static void Painted(Renderer r)
        {
            // Skinned renderers hold their mesh themselves; other renderers read it from the
            // MeshFilter.
            Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>().sharedMesh;
            Assert.True(mesh.vertexCount > 100, r.name);
            Assert.Equal(mesh.subMeshCount, r.sharedMaterials.Length);
            foreach (Material m in r.sharedMaterials)
            {
                Texture2D tex = (Texture2D)m.mainTexture;
                Assert.True(tex.GetPixels().Distinct().Count() > 8, r.name + " " + m.name);
            }
        }

        internal static Transform Place(string throne, Vector3 at)
        {
            // The throne is turned 180 degrees about the vertical before the frame lets its
            // components start.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(throne), at, Quaternion.Euler(0f, 180f, 0f));
            Play.Frames(1);
            return go.transform;
        }

        internal static void SitDown(Player player, Transform throne)
        {
            // Aiming at the chair's attach point lets the use key pick this chair.
            player.SetLookDir(throne.GetComponent<Chair>().m_attachPoint.position - player.GetEyePoint());
            Play.Tap(KeyCode.E);
        }

        [Fact]
        public void ThronesChariotAndDoorsAreBuiltWithTheirMeshesAndTextures()
        {
            Play.Start("thor");

            foreach (string name in new[] { Thrones.ForestName, Thrones.AsgardName, Thrones.SeaName, Chariots.ThorName })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
                Assert.NotEmpty(renderers);
                // The chariot's goats wear the goat mesh resource, a blank placeholder here.
                foreach (Renderer r in renderers.Where(r => r.name != "goat_skin"))
                {
                    Painted(r);
                }
                // Every built prefab also needs at least one collider, inactive ones included.
                Assert.NotNull(prefab.GetComponentInChildren<Collider>(true));
            }
            GameObject forest = ZNetScene.instance.GetPrefab(Thrones.ForestName);
            // The Forest growth mesh must carry exactly two blend shapes.
            Assert.Equal(2, forest.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(s => s.name == ThroneModel.GrowthName).sharedMesh.blendShapeCount);
            Transform ring = ZNetScene.instance.GetPrefab(Thrones.AsgardName).GetComponentsInChildren<Transform>(true).Single(t => t.name == ThroneModel.RingName);
            Assert.NotNull(ring.Find(ThroneModel.DoorLeftName).GetComponent<MeshRenderer>());
            Assert.NotNull(ring.Find(ThroneModel.DoorRightName).GetComponent<MeshRenderer>());
            Assert.NotNull(ZNetScene.instance.GetPrefab(Thrones.SeaName).GetComponent<SeaThroneFrost>());
        }

        [Theory]
        [InlineData("thor", Thrones.AsgardName, true, true)]
        [InlineData("thor", Thrones.AsgardName, false, false)]
        [InlineData("njord", Thrones.AsgardName, true, false)]
        public void OnlyTheGodOfAThroneWhoKnowsOfThemMayBuildIt(string god, string throne, bool known, bool builds)
        {
            Player player = Play.Start(god);
            if (known)
            {
                // Knowing of thrones is the custom-data key "lad_thrones_known"; Thor without it,
                // or Njord with it, cannot build the Asgard throne.
                player.m_customData["lad_thrones_known"] = "1";
            }
            Piece piece = ZNetScene.instance.GetPrefab(throne).GetComponent<Piece>();

            Assert.Equal(builds, player.HaveRequirements(piece, Player.RequirementMode.IsKnown));
        }

        [Fact]
        public void ThorSitsOnHisThroneAtItsSeatAndTheCameraWidens()
        {
            Player thor = Play.Start("thor");
            Transform throne = Place(Thrones.AsgardName, new Vector3(0f, 0f, 1.5f));

            SitDown(thor, throne);
            Play.Seconds(0.5f);

            Assert.True(thor.IsAttached());
            // The seat lies 0.92 up and 0.10 forward in throne space, lowered by the configured
            // drop; with a drop of 0.12 the seat is 0.80 up.
            Vector3 seat = throne.TransformPoint(new Vector3(0f, 0.92f - Plugin.ThroneSitDrop.Value, 0.10f));
            Assert.True(Vector3.Distance(seat, thor.transform.position) < 0.01f);
            // The sitting kind is kept on the player's network object: 2 while Thor sits on his
            // own throne, and back to 0 when he stands.
            Assert.Equal(2, thor.GetComponent<ZNetView>().GetZDO().GetInt(Thrones.SitKindKey));
            // The camera may pull back to at least 18 while he sits, and less than that once he
            // stands.
            Assert.True(GameCamera.instance.m_maxDistance >= 18f);

            Play.Tap(KeyCode.Space);
            Play.Seconds(0.5f);
            Assert.False(thor.IsAttached());
            Assert.Equal(0, Thrones.SittingKind(thor));
            Assert.True(GameCamera.instance.m_maxDistance < 18f);
        }
    }
}
