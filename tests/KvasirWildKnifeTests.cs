/*
 * These tests put Kvasir in front of an enemy or a tree and perform the pounce. They then read
 * static state on KvasirGrab and KvasirClimb and compare it with Plugin settings. Pounce holds
 * block down through an attack tap, and GrowTree places a Beech1 1.5 m ahead of a point. The same
 * input becomes a grab or a climb depending on what stands there. The test that changes
 * Time.captureDeltaTime sets it back to 0.02 in a finally block.
 */
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Kvasir's knife: the pounce onto an enemy's back (block + attack with a knife alone) and the tree
    // climb (the same leap right up against a tree).
    public class KvasirWildKnifeTests
    {
        // A Kvasir with a knife alone whose pounce is ready.
        private static Player KnifeKvasir()
        {
            Player player = Play.Start("kvasir");
            Play.Give(player, "KnifeFlint");
            // Waiting out the grab cooldown keeps a cooldown from causing a failed pounce.
            Play.Seconds(KvasirGrab.CooldownLeft);
            return player;
        }

        private static void GrowTree(Vector3 before = default)
        {
            GameObject beech = ZNetScene.instance.GetPrefab("Beech1");
            // With the default point the tree stands at (0, 0, 1.5). From (40, 0, 40) it stands at
            // (40, 0, 41.5).
            Object.Instantiate(beech, before + Vector3.forward * 1.5f, Quaternion.identity);
        }

        private static void Pounce()
        {
            // Block must already be down when attack is tapped. It is released afterwards so later
            // taps count as plain attacks.
            Input.SetKey(KeyCode.Mouse1, true);
            Play.Tap(KeyCode.Mouse0);
            Input.SetKey(KeyCode.Mouse1, false);
        }

        [Fact]
        public void BlockAndAttackWithAKnifePouncesOntoAnEnemysBackAndEachAttackStabsIt()
        {
            Player player = KnifeKvasir();
            Character draugr = Play.Spawn("Draugr", new Vector3(0f, 0f, 2f));

            Pounce();
            Play.Frames(5);
            Assert.True(KvasirGrab.Holding);
            Assert.True(Vector3.Distance(player.transform.position, draugr.transform.position) < 1f);
            float health = draugr.GetHealth();
            Play.Seconds(0.3f);
            Play.Tap(KeyCode.Mouse0);
            Assert.True(draugr.GetHealth() < health);

            // Jump lets go of the enemy, and the grab cooldown starts from that moment.
            Play.Tap(KeyCode.Space);
            Play.Frames(2);
            Assert.False(KvasirGrab.Holding);
            float cooldown = Plugin.GrabCooldown.Value;
            // The one-second window covers the frames between letting go and this read.
            Assert.InRange(KvasirGrab.CooldownLeft, cooldown - 1f, cooldown);
        }

        [Theory]
        [InlineData("Eikthyr", null)]
        [InlineData("Draugr", "ShieldWood")]
        public void NoPounceOntoABossOrWithAShieldInTheOtherHand(string enemy, string shield)
        {
            Player player = KnifeKvasir();
            // A null shield is the boss case, where the knife stays alone in hand.
            if (shield != null)
            {
                Play.Give(player, shield);
            }
            Play.Spawn(enemy, new Vector3(0f, 0f, 2f));

            Pounce();
            Play.Frames(5);
            Assert.False(KvasirGrab.Holding);
        }

        [Fact]
        public void TheKnifeLeapAtATreeClimbsItAtClimbSpeedAndJumpLetsGo()
        {
            Player player = KnifeKvasir();
            GrowTree();

            Pounce();
            Play.Frames(5);
            Assert.True(KvasirClimb.Active);
            Play.Hold(KeyCode.W, 1f);
            float speed = Plugin.ClimbSpeed.Value;
            // Starting at ground level, one second of climbing should reach about ClimbSpeed
            // metres. At a speed of 2 that means a height between 1.6 and 2.2.
            Assert.InRange(player.transform.position.y, speed * 0.8f, speed * 1.1f);
            // Three seconds on the tree, his pose on the bones leaves his eye and the camera in the world.
            Play.Seconds(2f);
            // IsFinite on the squared magnitudes catches NaN or infinite positions for the eye and
            // the camera.
            Assert.True(float.IsFinite(player.GetEyePoint().sqrMagnitude) && float.IsFinite(GameCamera.instance.transform.position.sqrMagnitude));

            Play.Tap(KeyCode.Space);
            Assert.False(KvasirClimb.Active);
        }

        [Fact]
        public void FromHisFirstFrameOnATreeFarFromTheWorldsMiddleHeStaysAtItsFoot()
        {
            Player player = KnifeKvasir();
            Vector3 spot = new Vector3(40f, 0f, 40f);
            // The spot is far from the origin, so any position worked out from the origin instead
            // of from the tree would end up well away from it.
            player.transform.position = spot;
            GrowTree(spot);
            Play.Frames(2);

            // At 100 frames a second, every other frame comes before the next fixed step.
            Time.captureDeltaTime = 0.01f;
            try
            {
                Input.SetKey(KeyCode.Mouse1, true);
                Input.SetKey(KeyCode.Mouse0, true);
                // Every one of the ten frames must stay within 2 m of the spot, which the tree at
                // 1.5 m ahead allows for.
                for (int frame = 0; frame < 10; frame++)
                {
                    Play.Frames(1);
                    Assert.True(Vector3.Distance(player.transform.position, spot) < 2f);
                }
                Input.SetKey(KeyCode.Mouse0, false);
                Input.SetKey(KeyCode.Mouse1, false);
            }
            finally
            {
                Time.captureDeltaTime = 0.02f;
            }
            // The climb must still be running after those frames, and jumping ends it so the state
            // does not carry into the next test.
            Assert.True(KvasirClimb.Active);
            Play.Tap(KeyCode.Space);
        }

        [Fact]
        public void WithTheBowOutTheClimbDrainsStaminaAndWithoutStaminaHeSlidesDownAndFalls()
        {
            Player player = KnifeKvasir();
            GrowTree();
            Pounce();
            Play.Hold(KeyCode.W, 1f);

            // Giving the bow while on the trunk switches the climb into bow mode.
            Play.Give(player, "Bow");
            float stamina = player.GetStamina();
            Play.Seconds(2f);
            Assert.True(KvasirClimb.BowMode);
            float drain = Plugin.ClimbBowStaminaDrain.Value;
            // Two seconds at the per-second drain comes to twice the drain, within ±10%. At a
            // drain of 5 that is 9 to 11 stamina.
            Assert.InRange(stamina - player.GetStamina(), drain * 1.8f, drain * 2.2f);

            // A shot out from the trunk looses an arrow and uses one.
            ItemDrop.ItemData arrows = Play.Give(player, "ArrowWood", false);
            arrows.m_stack = 2;
            // Looking back turns the shot away from the trunk.
            player.SetLookDir(Vector3.back);
            Play.Hold(KeyCode.Mouse0, 0.5f);
            Play.Seconds(0.4f);
            // Exactly one bow projectile means one arrow was loosed, and the stack check that
            // follows confirms it was taken from the two given.
            Assert.Single(Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None), p => p.name.StartsWith("bow_projectile"));
            Assert.Equal(1, arrows.m_stack);

            // Using up all stamina is what makes the climb slide down and end in a fall.
            player.UseStamina(player.GetStamina());
            Play.Seconds(2f);
            Assert.False(KvasirClimb.Active);
            Assert.True(KvasirClimb.Fallen);
            Assert.Contains("You slid down too fast and fell.", player.m_messages);
        }
    }
}
