/*
 * Each test starts a god and places a throne 1.5 units ahead with the shared Place helper, then
 * sits him on it with SitDown. After waiting, it looks for the scene root named "lad_throne_scene"
 * among all transforms. Pressing Space to stand and waiting six seconds must remove that root
 * again. The scene test also checks that no exception was logged while the scene ran.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Throne scenes (ThroneFx, ThroneScene: ForestScene, AsgardScene, SeaScene): a god sitting on his own
    // throne starts its scene, which fades away when he stands up.
    public class WorldThroneSceneTests
    {
        /// <summary>
        /// SingleOrDefault returns null when there is no scene and throws when there are two, so a
        /// leftover duplicate fails the test.
        /// </summary>
        private static Transform Scene() =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).SingleOrDefault(t => t.name == "lad_throne_scene");

        [Theory]
        [InlineData("kvasir", Thrones.ForestName, "motes")]
        [InlineData("thor", Thrones.AsgardName, "raven_eye_fire")]
        [InlineData("njord", Thrones.SeaName, "ice_pedestal")]
        public void AGodOnHisThroneStartsItsSceneWhichEndsWhenHeStands(string god, string throne, string part)
        {
            Player player = Play.Start(god);
            Transform built = WorldThroneTests.Place(throne, new Vector3(0f, 0f, 1.5f));

            // Only log lines written after this count are checked for exceptions.
            int logged = Debug.Logged.Count;
            WorldThroneTests.SitDown(player, built);
            Play.Seconds(11f);
            Transform scene = Scene();
            Assert.NotNull(scene);
            // Inactive children are searched too, so the named part only has to exist, not to
            // show.
            Assert.Contains(scene.GetComponentsInChildren<Transform>(true), t => t.name == part);
            Assert.DoesNotContain(Debug.Logged.Skip(logged), l => l.Contains("Exception"));

            Play.Tap(KeyCode.Space);
            Play.Seconds(6f);
            Assert.False(player.IsAttached());
            Assert.Null(Scene());
        }

        [Fact]
        public void TheForestsBushesGrowWithTheCrownAndGoWhenHeStands()
        {
            Player player = Play.Start("kvasir");
            Transform built = WorldThroneTests.Place(Thrones.ForestName, new Vector3(0f, 0f, 1.5f));
            // This is a function so each call scans again; it picks the "_visual" children of
            // "throne_growth".
            System.Func<Transform[]> bushes = () => built.GetComponentsInChildren<Transform>(true)
                .Where(t => t.parent != null && t.parent.name == "throne_growth" && t.name.EndsWith("_visual")).ToArray();

            WorldThroneTests.SitDown(player, built);
            Play.Seconds(10f);
            Assert.NotEmpty(bushes());
            // At 10 seconds the bushes exist but none is active yet; by 18 seconds every one is
            // active with a positive scale.
            Assert.DoesNotContain(bushes(), b => b.gameObject.activeSelf);
            Play.Seconds(8f);
            Assert.All(bushes(), b => Assert.True(b.gameObject.activeSelf && b.localScale.x > 0f));

            Play.Tap(KeyCode.Space);
            Play.Seconds(6f);
            // After he stands the bushes are gone entirely, not just hidden.
            Assert.Empty(bushes());
        }

        [Fact]
        public void AnotherGodsThroneStaysStill()
        {
            Player njord = Play.Start("njord");
            Transform throne = WorldThroneTests.Place(Thrones.AsgardName, new Vector3(0f, 0f, 1.5f));

            WorldThroneTests.SitDown(njord, throne);
            Play.Seconds(1f);

            Assert.True(njord.IsAttached());
            // Njord is seated, but on another god's throne the sitting kind stays 0.
            Assert.Equal(0, Thrones.SittingKind(njord));
            Assert.Null(Scene());
        }
    }
}
