using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // The tornado charge: while Thor channels Restoration, his bolts go into his tornado, which
    // grows, slows to half speed and strikes enemies in a ring around its base.
    public class ThorGearStormTests
    {
        private static GameObject Tornado() =>
            Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Select(v => v.gameObject).FirstOrDefault(g => g.name.StartsWith("FxTornado"));

        [Fact]
        public void RestorationBoltsChargeThorsTornadoWhichSlowsAndStrikesInARing()
        {
            Player player = Play.Start("thor");
            Character wolf = Play.Spawn("Wolf", new Vector3(8f, 0f, 35f));

            Play.Tap(KeyCode.X);
            Play.Tap(KeyCode.C);
            GameObject tornado = Tornado();
            Play.Seconds(4f);
            Assert.Null(tornado.GetComponent<ThorTornadoCharge>());
            Assert.Equal(wolf.GetMaxHealth(), wolf.GetHealth());
            Play.Seconds(1.2f);
            Assert.NotNull(tornado.GetComponent<ThorTornadoCharge>());

            Vector3 from = tornado.transform.position;
            Play.Seconds(1f);
            Assert.Equal(3f, (tornado.transform.position - from).magnitude, 1);
            Play.Seconds(1.5f);
            Assert.True(wolf.GetHealth() < wolf.GetMaxHealth());
        }

        // Njord has the tornado and Restoration too (keys Z and X), but no bolts to charge it with.
        [Fact]
        public void NjordsRestorationLeavesHisTornadoUncharged()
        {
            Play.Start("njord");
            Play.Tap(KeyCode.Z);
            Play.Tap(KeyCode.X);
            GameObject tornado = Tornado();
            Play.Seconds(6f);

            Assert.Null(tornado.GetComponent<ThorTornadoCharge>());
        }
    }
}
