using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Rising sea (NjordRising, WaterRise): Njord's Restoration swells the sea at spots around him;
    // when the channel ends the water bursts at each spot and stuns the enemies near it.
    public class NjordDeepRisingTests
    {
        [Fact]
        public void RestorationSwellsTheSeaNearbyAndItsEndBurstsAndStunsEnemies()
        {
            Player player = Play.Start("njord");
            // Sea from 10 m off to the east.
            NjordDeepSea.Raise(5f, new Bounds(new Vector3(510f, 0f, 0f), new Vector3(1000f, 100f, 1000f)));

            Play.Tap(KeyCode.X);
            WaterRise[] swells = Object.FindObjectsOfType<WaterRise>();
            Assert.NotEmpty(swells);
            Assert.All(swells, s => Assert.True(s.transform.position.x > 10f
                && new Vector2(s.transform.position.x, s.transform.position.z).magnitude <= Plugin.RisingRadius.Value));
            Vector3 spot = swells[0].transform.position;
            Character greydwarf = Play.Spawn("Greydwarf", spot + new Vector3(2f, 0f, 0f));
            Play.Seconds(1f);

            Play.Tap(KeyCode.X); // the channel stops
            Play.Frames(2);

            Assert.True(greydwarf.IsStaggering());
            Assert.Equal(greydwarf.GetMaxHealth(), greydwarf.GetHealth());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SwellsKeepTheirCountAndSpacingAndNeedWater(bool sea)
        {
            Player player = Play.Start("njord");
            if (sea)
            {
                NjordDeepSea.Raise(5f);
            }

            Play.Tap(KeyCode.X);

            Vector3[] spots = Object.FindObjectsOfType<WaterRise>().Select(s => s.transform.position).ToArray();
            Assert.Equal(sea ? Plugin.RisingSpots.Value : 0, spots.Length);
            Assert.All(spots, a => Assert.All(spots, b => Assert.True(a == b || Vector3.Distance(a, b) >= 12f)));
            Assert.Equal(!sea, player.m_messages.Contains(Loc.T("lad_no_water_near")));
        }
    }
}
