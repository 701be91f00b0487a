using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Ray mount (NjordRay, RayMount, RayArt): once the Seeker Queen has fallen, the ray key calls
    // Njord's ray up out of the sea under him and seats him on it; he rides it forward, and the key
    // again sends it away and starts its cooldown.
    public class NjordDeepRayTests
    {
        private static Player Njord(bool queenDown, float sea)
        {
            Player player = Play.Start("njord");
            if (queenDown)
            {
                // She falls far out of gift range: her world key alone unlocks the ray.
                WorldBossGiftTests.Kill("SeekerQueen", new Vector3(0f, 0f, 400f));
            }
            NjordDeepSea.Raise(sea);
            Play.Seconds(0.5f);
            return player;
        }

        [Fact]
        public void RayKeyCallsTheRayThatHeRidesAndSendsItAwayIntoItsCooldown()
        {
            Player player = Njord(true, 2f);
            int energy = NjordDeepSea.Demigod(player).Energy;

            Play.Tap(KeyCode.G);
            RayMount ray = RayMount.RiddenBy(player);
            Assert.NotNull(ray);
            Assert.True(player.IsAttached());
            Assert.Equal(energy - Plugin.RaySummonEnergy.Value, NjordDeepSea.Demigod(player).Energy);
            Assert.True(ray.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.vertexCount > 0);

            Play.Seconds(1.2f); // it rises
            float from = ray.transform.position.z;
            Play.Hold(KeyCode.W, 2f);
            Assert.True(ray.transform.position.z - from > 5f);
            Assert.True(Vector3.Distance(player.transform.position, ray.transform.position) < 2f);

            Play.Tap(KeyCode.G);
            Assert.Null(RayMount.RiddenBy(player));
            Assert.False(player.IsAttached());
            Play.Tap(KeyCode.G);
            Assert.Contains(Loc.T("lad_ray_cooldown").Replace("{S}", "2:00"), player.m_messages);
        }

        [Fact]
        public void ALeapIntoTheShoreThrowsHimOffAndSheLeavesWithoutAFault()
        {
            Player player = Njord(true, 2f);
            Play.Tap(KeyCode.G);
            RayMount ray = RayMount.RiddenBy(player);
            Play.Seconds(1.2f); // it rises
            GameObject shore = new GameObject("shore");
            shore.transform.position = ray.transform.position + new Vector3(0f, 0f, 25f);
            shore.AddComponent<BoxCollider>().size = new Vector3(40f, 10f, 10f);

            // A fixed step of 0.051 s puts her last step on one of her 0.1 s syncs (every second step),
            // where in play that happens as the frame times fall.
            Time.fixedDeltaTime = 0.051f;
            int logged = Debug.Logged.Count;
            try
            {
                Play.Hold(KeyCode.Space, 1f);
                Play.Seconds(2f);
            }
            finally
            {
                Time.fixedDeltaTime = 0.02f;
            }

            Assert.Contains(Loc.T("lad_ray_shore"), player.m_messages);
            Assert.False(player.IsAttached());
            Assert.True(ray == null);
            Assert.DoesNotContain(Debug.Logged.Skip(logged), l => l.Contains("Exception"));
        }

        [Theory]
        [InlineData(false, 2f, null)]
        [InlineData(true, -30f, "lad_ray_no_water")]
        public void NoRayBeforeTheQueenFallsOrAwayFromTheSea(bool queenDown, float sea, string message)
        {
            Player player = Njord(queenDown, sea);

            Play.Tap(KeyCode.G);

            Assert.Null(RayMount.RiddenBy(player));
            Assert.Empty(Object.FindObjectsOfType<RayMount>());
            if (message != null)
            {
                Assert.Contains(Loc.T(message), player.m_messages);
            }
        }
    }
}
