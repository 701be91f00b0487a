/*
 * Carries flung characters through the air and sets them down with a short stun. For another
 * player, Launch sends a routed RPC to that player's owner, whose client stuns itself and runs the
 * fling locally. For a creature, Launch holds its AI and spawns a ragdoll copy posed like the
 * living body when its death effects include one. Without a ragdoll it uses a limp copy from
 * FlungFx or a plain gravity arc. Step advances every pending flight by one fixed time step,
 * moving the real character with the copy. It calls Land, which destroys the copy, releases the AI
 * and applies the standing stun.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal static class ThorFling
    {
        /// <summary>
        /// One flung character. HasRag records that a ragdoll was spawned, so one destroyed later
        /// shows up as null. Last is the copy's previous centre, used to measure its speed, and
        /// Velocity is used only by the arc fallback.
        /// </summary>
        private class Flight
        {
            public Character Target;
            public Ragdoll Rag;
            public Vector3 Velocity;
            public float Start;
            public Vector3 Last;
            public bool HasRag;
            public FlungFx Limp;
        }

        /// <summary>
        /// A flight that follows a copy lasts 0.8 to 3.2 s and lands early once the copy's centre
        /// moves slower than 1.2 m/s. The arc falls at 18 m/s², and the body is placed 0.5 m below
        /// the copy's centre.
        /// </summary>
        private const float MinFlight = 0.8f;
        private const float MaxFlight = 3.2f;
        private const float RestSpeed = 1.2f;
        private const float ArcGravity = 18f;
        private const float BodyBelowCentre = 0.5f;
        /// <summary>
        /// Stuns after landing: 0.8 s for creatures, 0.6 s for players.
        /// </summary>
        private const float StandStun = 0.8f;
        private const float PvpStandStun = 0.6f;

        private const string FlingRpc = "LAD_Fling";
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly MethodInfo onRagdollCreated =
            AccessTools.Method(typeof(Character), "OnRagdollCreated");

        private static readonly List<Flight> flights = new List<Flight>();
        public static bool Any => flights.Count > 0;

        /// <summary>
        /// Registers the handler that receives a fling velocity; does nothing while
        /// ZRoutedRpc.instance is null.
        /// </summary>
        public static void RegisterRpc() => ZRoutedRpc.instance?.Register(FlingRpc, new System.Action<long, Vector3>(RPC_Fling));

        /// <summary>
        /// Runs on the victim's client, which holds its own controls for the longest flight plus
        /// the landing stun. It then flings itself: with thor and enemy being the same player,
        /// Launch takes the local path.
        /// </summary>
        private static void RPC_Fling(long sender, Vector3 velocity)
        {
            Player me = Player.m_localPlayer;
            if (me != null && !me.IsDead())
            {
                PvpHold.Stun(MaxFlight + PvpStandStun);
                Launch(me, me, velocity);
            }
        }

        // the copy poses like the living original: the body under the fixed ragdoll is the enemy's own
        // model, so the bones pair up by name
        private static void CopyPose(Character enemy, Transform rag)
        {
            GameObject model = enemy.GetVisual();
            if (model == null || rag == null)
            {
                return;
            }
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            foreach (Transform t in model.GetComponentsInChildren<Transform>())
            {
                // With duplicate bone names, the first one found is kept.
                if (!bones.ContainsKey(t.name))
                {
                    bones[t.name] = t;
                }
            }
            foreach (Transform t in rag.GetComponentsInChildren<Transform>())
            {
                // The copy's root keeps its spawn placement; only the bones beneath it take the
                // pose.
                if (ReferenceEquals(t, rag))
                {
                    continue;
                }
                if (bones.TryGetValue(t.name, out Transform source))
                {
                    t.SetPositionAndRotation(source.position, source.rotation);
                }
            }
            // The bodies start at rest; the push velocity comes separately.
            foreach (Rigidbody rb in rag.GetComponentsInChildren<Rigidbody>())
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }

        public static void Launch(Player thor, Character enemy, Vector3 velocity)
        {
            if (enemy is Player other && !ReferenceEquals(other, thor))
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(other.GetOwner(), FlingRpc, velocity);
                return;
            }
            // The enemy AI must not get a last word mid-air: it is held for the flight and
            // released at the landing.
            AIHold.Acquire(enemy);
            Flight flight = new Flight { Target = enemy, Velocity = velocity, Start = Time.time, Last = enemy.GetCenterPoint() };
            GameObject ragdoll = null;
            // The last ragdoll prefab among the death effects is the one used.
            foreach (EffectList.EffectData data in enemy.m_deathEffects.m_effectPrefabs)
            {
                if (data.m_prefab != null && data.m_prefab.GetComponent<Ragdoll>() != null)
                {
                    ragdoll = data.m_prefab;
                }
            }
            Plugin.Log("Fling: " + enemy.name + ", ragdoll: " + (ragdoll != null ? ragdoll.name : "none, limp copy"));
            // Without a ragdoll, only the velocity is broadcast (code 17). Step then looks for a
            // limp copy through FlungFx and falls back to the arc until one appears.
            if (ragdoll == null)
            {
                ThorStormFx.Broadcast(thor, 17, velocity, Vector3.zero, enemy.GetZDOID());
                flights.Add(flight);
                return;
            }
            flight.Rag = Object.Instantiate(ragdoll, enemy.transform.position, enemy.transform.rotation).GetComponent<Ragdoll>();
            flight.HasRag = true;
            CopyPose(enemy, flight.Rag.transform);
            // Colour shifts from the creature's level effects carry over to the copy; hue,
            // saturation and value stay 0 when there are none.
            float hue = 0f, saturation = 0f, value = 0f;
            if (enemy.GetComponentInChildren<LevelEffects>() is LevelEffects levels)
            {
                levels.GetColorChanges(out hue, out saturation, out value);
            }
            // Set up with zero velocity, then handed to the game's own ragdoll-created method by
            // reflection.
            flight.Rag.Setup(Vector3.zero, hue, saturation, value, null, enemy.GetLevel(), false);
            onRagdollCreated.Invoke(enemy, new object[] { flight.Rag });
            flights.Add(flight);
            // Code 13 names the creature; code 15 carries the velocity and the ragdoll's id.
            ThorStormFx.Broadcast(thor, 13, Vector3.zero, Vector3.zero, enemy.GetZDOID());
            ThorStormFx.Broadcast(thor, 15, velocity, Vector3.zero, KvasirAbilities.IdOf(flight.Rag));
        }

        // the shove, once the copy is up: waits for the instance to appear, then sets every body's velocity
        public static System.Collections.IEnumerator Push(ZDOID id, Vector3 velocity)
        {
            // Polls the scene once a frame for up to 1.5 s, then waits one more frame before
            // applying the velocity. If the instance never appears, nothing is pushed.
            float timeout = Time.time + 1.5f;
            GameObject go = null;
            while (go == null && Time.time < timeout)
            {
                go = ZNetScene.instance?.FindInstance(id);
                yield return null;
            }
            yield return null;
            if (go == null)
            {
                yield break;
            }
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>())
            {
                rb.linearVelocity = velocity;
            }
        }

        public static void Step(Player thor)
        {
            float dt = Time.fixedDeltaTime;
            // Runs backwards so RemoveAt does not skip the next flight.
            for (int i = flights.Count - 1; i >= 0; i--)
            {
                Flight flight = flights[i];
                Character enemy = flight.Target;
                // A destroyed or dead target lands at once, which still removes its copy.
                if (enemy == null || enemy.IsDead())
                {
                    Land(thor, flight);
                    flights.RemoveAt(i);
                    continue;
                }
                float age = Time.time - flight.Start;
                // The limp copy is looked up each step until one is found.
                if (!flight.HasRag && flight.Limp == null)
                {
                    flight.Limp = FlungFx.LimpOf(enemy);
                }
                Vector3 position;
                bool landing;
                if (flight.HasRag || flight.Limp != null)
                {
                    if (flight.HasRag && flight.Rag == null)
                    {
                        Land(thor, flight);
                        flights.RemoveAt(i);
                        continue;
                    }
                    Vector3 centre = flight.HasRag ? flight.Rag.GetAverageBodyPosition() : flight.Limp.Centre;
                    // Speed is the centre's displacement since the last step divided by dt. Moving
                    // 0.02 m in a 0.02 s step gives 1 m/s, under RestSpeed, so a flight at least
                    // 0.8 s old lands.
                    float speed = (centre - flight.Last).magnitude / dt;
                    flight.Last = centre;
                    position = centre + Vector3.down * BodyBelowCentre;
                    landing = age >= MaxFlight || (age >= MinFlight && speed < RestSpeed);
                }
                else
                {
                    // Gravity is added to the stored velocity and the position advanced from the
                    // body's current spot. An upward 9 m/s peaks after 0.5 s.
                    flight.Velocity += Vector3.down * (ArcGravity * dt);
                    position = enemy.transform.position + flight.Velocity * dt;
                    landing = age >= MaxFlight;
                }
                float ground = KvasirSkyArrow.Ground(position);
                // Nothing is placed below the ground height. An arc flight also lands when it
                // reaches the ground while descending.
                if (position.y <= ground)
                {
                    position.y = ground;
                    landing |= !flight.HasRag && flight.Limp == null && flight.Velocity.y < 0f;
                }
                Place(enemy, position);
                if (landing)
                {
                    Land(thor, flight);
                    flights.RemoveAt(i);
                }
            }
        }

        private static void Place(Character enemy, Vector3 position)
        {
            // take ownership of the body, so the moved position is the one that gets synced
            ZNetView nview = enemy.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && !nview.IsOwner())
            {
                nview.ClaimOwnership();
            }
            Rigidbody rb = body(enemy);
            if (rb != null)
            {
                // The position is set on the rigidbody and its velocity zeroed, so physics adds no
                // motion of its own between steps.
                rb.position = position;
                rb.linearVelocity = Vector3.zero;
            }
            // no fall-damage verdicts for a thrown body (Character.UpdateGroundContact)
            maxAirAltitude(enemy) = position.y;
        }

        private static void Land(Player thor, Flight flight)
        {
            // The copy is removed before any check on the target, so it goes even when the target
            // is gone.
            if (flight.Rag != null && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(flight.Rag.gameObject);
            }
            Character enemy = flight.Target;
            if (enemy == null)
            {
                return;
            }
            // Code 14 marks the landing. The AI hold taken in Launch is released even for a dead
            // target.
            ThorStormFx.Broadcast(thor, 14, Vector3.zero, Vector3.zero, enemy.GetZDOID());
            AIHold.Release(enemy);
            if (enemy.IsDead())
            {
                return;
            }
            // Player flights only run on the victim's own client, so the local PvpHold stun
            // applies to that player.
            if (enemy is Player)
            {
                PvpHold.Stun(PvpStandStun);
            }
            else
            {
                AIHold.AcquireFor(enemy, StandStun);
            }
        }

        /// <summary>
        /// Lands every pending flight, releasing holds and destroying copies, then empties the
        /// list.
        /// </summary>
        public static void Reset(Player thor)
        {
            foreach (Flight flight in flights)
            {
                Land(thor, flight);
            }
            flights.Clear();
        }
    }
}
