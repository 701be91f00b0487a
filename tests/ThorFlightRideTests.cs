/*
 * Tests for a second player riding along on a spinning Thor. In the first test, the rider's use
 * key grabs on only within RiderRange. Routed "LAD_ThorRide" calls then start and end the ride,
 * and the rider stays on Thor in between. The theory plays it from Thor's side: Thor spins with
 * the throw key, a routed "LAD_ThorGrab" asks to hold on, and a disabled rider collider shows he
 * joined the flight. Results are read from player messages, ThorRider.Riding, distances and
 * health.
 */
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Riding along: another player grabs a spinning Thor with the use key and flies with him.
    public class ThorFlightRideTests
    {
        [Fact]
        public void UseKeyOnASpinningThorInRangeGrabsOnAndTheRideCarriesTheRider()
        {
            Player rider = Play.Start("brokkr");
            // Thor plays on another peer; his ZDO says he spins, out of reach at first.
            Player thor = (Player)Play.Spawn("Player", new Vector3(0f, 0f, Plugin.RiderRange.Value + 2f));
            thor.SetPlayerID(2, "Thor");
            // The spin flag is written straight into Thor's ZDO, so the grab check sees a spinning
            // Thor without any spin being played.
            thor.GetComponent<ZNetView>().GetZDO().Set(ThorFx.SpinKey, true);
            string grabbed = Loc.T("lad_ride_rider", "Thor");

            Play.Tap(KeyCode.E);
            Assert.DoesNotContain(grabbed, rider.m_messages);
            thor.transform.position = new Vector3(0f, 0f, 4f);
            Play.Tap(KeyCode.E);
            Assert.Contains(grabbed, rider.m_messages);

            // Thor's peer takes off with him and tells everyone.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "LAD_ThorRide", thor.GetZDOID(), rider.GetZDOID(), true);
            thor.transform.position = new Vector3(0f, 12f, 30f);
            // Thor has been moved 12 m up and 30 m on, and the back key is held for ten frames;
            // the rider must still end up within a metre of him.
            Input.SetKey(KeyCode.S, true);
            Play.Frames(10);
            Input.SetKey(KeyCode.S, false);
            Assert.True(ThorRider.Riding);
            Assert.True(Vector3.Distance(rider.transform.position, thor.transform.position) < 1f);

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "LAD_ThorRide", thor.GetZDOID(), rider.GetZDOID(), false);
            // Two seconds after the ride ends, the rider must no longer be riding and must have
            // full health, so leaving the ride from that height cost him nothing.
            Play.Seconds(2f);
            Assert.False(ThorRider.Riding);
            Assert.Equal(rider.GetMaxHealth(), rider.GetHealth());
        }

        [Theory]
        [InlineData(3f, true)]
        [InlineData(20f, false)]
        public void AGrabDuringTheSpinJoinsTheFlightOnlyWithinRiderRange(float away, bool rides)
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, "MaceSilver");
            // The rider starts `away` metres to Thor's side: the 3 m row must ride and the 20 m
            // row must not.
            Player rider = (Player)Play.Spawn("Player", new Vector3(-away, 0f, 0f));
            thor.SetLookDir(new Vector3(0f, 0.15f, 1f).normalized);
            KeyCode key = Plugin.GetThrowKey().MainKey;

            Input.SetKey(key, true);
            // Holding just past HoldTime starts the spin before the grab request arrives; Thor
            // then spins for MinSpinTime more before letting go.
            Play.Seconds(Plugin.HoldTime.Value + 0.1f);
            // The rider's peer asks Thor's peer to hold on.
            ZRoutedRpc.instance.InvokeRoutedRPC(thor.GetOwner(), "LAD_ThorGrab", thor.GetZDOID(), rider.GetZDOID());
            Assert.Contains(Loc.T("lad_ride_holding", rider.GetPlayerName()), thor.m_messages);
            Play.Seconds(Plugin.MinSpinTime.Value);
            Input.SetKey(key, false);
            Play.Frames(3);

            // A joined rider has his collider disabled and one out of range keeps it, so the
            // expected value is the negation of `rides`.
            Assert.Equal(rides, !rider.GetCollider().enabled);
        }
    }
}
