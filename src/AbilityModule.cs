/*
 * Lets the local player possess an aimed character: a creature, a neck, or another player, friend
 * or foe. TryStart checks the target and fills the shared static state. Update ends or keeps the
 * possession each frame, Controls turns the player's input into the host's moves and attacks, and
 * End restores the host and sets the player down beside it. While it is active, Follow parks the
 * player's body on the host every frame and again after every physics step through a Harmony
 * postfix. GhostSphere draws a short fading ball of light with spikes.
 */
using HarmonyLib;
using Jotunn.Utils;
using NorseDemigods;
using System;
using System.Reflection;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// All state is static, so a client holds at most one possession at a time.
    /// </summary>
    internal static class KvasirPossession
    {
        //A player can feed strength through cupped hands to an allied soul: a routed call runs on that soul's owner.
        private const string StaminaRpc = "LAD_KvasirStamina";

        /// <summary>
        /// Harmony field refs reach Character's non-public fields by name, so Follow and End can
        /// move the physics body and overwrite the air altitude through the ref.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        /// <summary>
        /// Reflection handle to MonsterAI's target field; ClearAITarget checks it for null, so a
        /// missing field only skips the clear.
        /// </summary>
        private static readonly FieldInfo monsterTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        /// <summary>
        /// Built lazily by the first End that has a host; 0 marks it as not yet built.
        /// </summary>
        private static int exitMask;

        private const float AimAngle = 30f;

        /// <summary>
        /// Minimum seconds between two stamina transfers, since Controls passes block on every
        /// frame it is held.
        /// </summary>
        private const float StaminaInterval = 0.4f;

        /// <summary>
        /// Effect ids sent through KvasirAbilities.Broadcast; enter and sphere go with the host's
        /// id, exit with ZDOID.None.
        /// </summary>
        private const int EnterEffect = 4;
        private const int ExitEffect = 5;
        private const int SphereEffect = 7;

        public static void RegisterRpc()
        {
            // Null-conditional: with no routed RPC instance yet, nothing is registered.
            ZRoutedRpc.instance?.Register<ZDOID, float>(StaminaRpc, RPC_Stamina);
        }

        /// <summary>
        /// Sent to the host's owner; only the client whose local player carries the target ZDOID
        /// acts, every other one returns.
        /// </summary>
        private static void RPC_Stamina(long sender, ZDOID target, float amount)
        {
            Player local = Player.m_localPlayer;
            if (local == null || local.GetZDOID() != target) { return; }
            if (amount < 0f) //A negative amount drains stamina instead of giving it
            {
                // The sign is flipped so UseStamina gets a positive cost, e.g. -20 drains 20 and
                // shows "20".
                local.UseStamina(-amount);
                local.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_possess_drained", (-amount).ToString("0")), 0, null);
                return;
            }
            local.AddStamina(amount);
            local.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_possess_given", amount.ToString("0")), 0, null);
        }

        /// <summary>
        /// Seconds added through LengthenPhaseCooldown when End leaves a foe player's body.
        /// </summary>
        private const float HostilePhaseCooldown = 40f;

        //Sub-millisecond wall frames ping-pong the holder/owner ZDO; 2s wait gives a grudge NPC time to yield
        private const float OwnershipPatience = 2f;
        /// <summary>
        /// Shared by TryStart, Update, Controls, Follow and End; only TryStart sets it and only
        /// Reset clears it.
        /// </summary>
        private static bool active;
        private static Character host;
        private static BaseAI hostAI;
        private static bool hostIsPlayer;
        /// <summary>
        /// A Time.time deadline; float.MaxValue for a neck, so Update's time check never fires.
        /// </summary>
        private static float until;
        /// <summary>
        /// Written only for non-player hosts, and End restores it only for them.
        /// </summary>
        private static Character.Faction savedFaction;
        /// <summary>
        /// Taken modulo the current attack count wherever it is used, so a shrinking weapon list
        /// stays in range.
        /// </summary>
        private static int attackIndex;

        //Sphere is the ghost's sharpest weapon: a chosen cooldown so skulking cannot buy it away
        private static float sphereReadyAt;
        private static float staminaReadyAt;
        /// <summary>
        /// Time ownership was first seen lost, -1 while the host is owned.
        /// </summary>
        private static float lostSince = -1f;

        /// <summary>
        /// True only for a player host that is an enemy; it picks the drain path in GiveStamina and
        /// the longer phase cooldown in End.
        /// </summary>
        private static bool hostIsFoe;

        public static bool Active { get { return active; } }
        public static Character Host { get { return host; } }
        // Seconds the host has left; -1 when none is held or the host is a neck (no time limit).
        public static float TimeLeft { get { return active && until < float.MaxValue ? Mathf.Max(0f, until - Time.time) : -1f; } }
        /// <summary>
        /// Read from config on every call, so a changed setting shows at once.
        /// </summary>
        public static float TimeTotal { get { return hostIsPlayer ? Plugin.PossessPlayerTime.Value : Plugin.PossessCreatureTime.Value; } }

        /// <summary>
        /// Clears only the flag and host references; faction, index and timers stay until the next
        /// TryStart overwrites them.
        /// </summary>
        public static void Reset()
        {
            active = false;
            host = null;
            hostAI = null;
        }

        public static void TryStart(Player player)
        {
            Character target = Combat.FindAimed(player, Plugin.PossessRange.Value, AimAngle);
            // Nothing aimed gives a message, while a target without a valid net view returns
            // silently.
            if (target == null) { KvasirAbilities.Message(player, Loc.T("lad_possess_none")); return; }
            ZNetView netView = target.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) { return; }

            bool possessPlayer = target is Player;
            BaseAI targetAI = target.GetBaseAI();
            bool neckTarget = KvasirGator.IsNeck(target);
            if (neckTarget && KvasirGator.IsInhabited(target))
            {
                KvasirAbilities.Message(player, Loc.T("lad_possess_taken"));
                return;
            }
            //A neck can only be taken again once its rest is over
            double restLeft = neckTarget ? KvasirGator.RestLeft(player) : 0.0;
            if (restLeft > 0.0)
            {
                // Rounded up to whole seconds, e.g. 125.3 becomes 126 and shows as 2 and "06".
                int sec = Mathf.CeilToInt((float)restLeft);
                KvasirAbilities.Message(player, Loc.T("lad_cd_gator", sec / 60, (sec % 60).ToString("00")));
                return;
            }
            //Only a neck carries an owner to hand back
            long gatorOwner = neckTarget ? target.GetOwner() : 0L;

            //Creatures need an AI, must not be bosses, and must stay under the health limit
            if (!possessPlayer && !neckTarget &&
                (targetAI == null || target.IsBoss() || target.m_health > Plugin.PossessMaxHealth.Value))
            { KvasirAbilities.Message(player, Loc.T("lad_possess_strong")); return; }

            // From here the possession is committed; players and necks skipped the AI, boss and
            // m_health limit check above.
            active = true;
            lostSince = -1f;
            host = target;
            hostAI = targetAI;
            hostIsPlayer = possessPlayer;
            hostIsFoe = possessPlayer && BaseAI.IsEnemy(player, target);
            attackIndex = 0;
            //A neck has no time limit
            until = neckTarget ? float.MaxValue
                            : Time.time + (possessPlayer ? Plugin.PossessPlayerTime.Value : Plugin.PossessCreatureTime.Value);

            // ClaimOwnership runs only after gatorOwner was read above, so the neck's previous
            // owner still reaches KvasirGator.Begin.
            if (!possessPlayer)
            {
                //Claiming the ZDO lets ours drive the creature; its grievance with the world is suspended
                netView.ClaimOwnership();
                // The faction is saved before it changes so End can restore it; tamed creatures
                // keep theirs.
                savedFaction = target.m_faction;
                if (!target.IsTamed()) { target.m_faction = Character.Faction.Players; }
                // Clearing the target and taking the AI hold keep the creature's own thinking from
                // steering against the player; AIHold.Release in End undoes the hold.
                ClearAITarget();
                AIHold.Acquire(target);
                if (neckTarget) { KvasirGator.Begin(player, target, gatorOwner); }
            }

            KvasirAbilities.ConsumePhase();

            KvasirAbilities.Broadcast(player, EnterEffect, KvasirAbilities.IdOf(target));
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWoosh5, player.transform);
            //The message tells what kind of host was taken
            player.Message(MessageHud.MessageType.Center,
                           neckTarget ? Loc.T("lad_possess_nyx")
                           : hostIsFoe ? Loc.T("lad_possess_enemy")
                           : possessPlayer ? Loc.T("lad_possess_ally")
                           : Loc.T("lad_possess_creature"));
            // An immediate Follow puts the player on the host in this same frame.
            Follow(player);
        }

        public static void Update(Player player, bool exitPressed)
        {
            // Any of these ends the possession at once, including a host that has vanished.
            if (host == null || host.IsDead() || player.IsDead() || exitPressed || Time.time >= until)
            {
                End(player);
                return;
            }

            // Only creature hosts are claimed by us; a player host stays with its own client.
            if (!hostIsPlayer && !host.IsOwner())
            {
                //The host's owner changed; reclaim the ZDO under the spirit's control.
                ZNetView netView = host.GetComponent<ZNetView>();
                if (netView != null && netView.IsValid()) { netView.ClaimOwnership(); }
                // Example: ownership is lost at t=10 and never regained; ClaimOwnership is retried
                // each frame and End runs on the first frame after t=12.
                if (lostSince < 0f) { lostSince = Time.time; }
                if (Time.time - lostSince > OwnershipPatience) { End(player); return; }
            }
            else { lostSince = -1f; }

            Follow(player);
            // The neck's own update runs after Follow, with the player already placed on it.
            if (KvasirGator.Active) { KvasirGator.Update(player, host); }
        }

        public static void Controls(Player player, Vector3 movedir, bool attack, bool block, bool jump, bool run,
                                    bool crouch)
        {
            if (host == null) { return; }

            Vector3 look = player.GetLookDir();
            if (hostIsPlayer)
            {
                // A player host is not steered: block only sends stamina and attack only casts the
                // sphere.
                if (block) { GiveStamina(player); }
                if (attack) { CastSphere(player); }
                return;
            }

            //A neck is steered by its own controls
            if (KvasirGator.Active) { KvasirGator.Controls(player, host, movedir, attack, block, run, crouch); return; }

            // Movement is relative to the camera flattened onto the ground; looking straight up or
            // down leaves almost no flat vector, so the host's own forward is used.
            Vector3 fwd = look;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : host.transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Example: camera facing +z and movedir x=1, z=1 gives fwd (0,0,1) plus right (1,0,0),
            // a diagonal forward and to the right.
            Vector3 move = movedir.z * fwd + movedir.x * right;

            host.SetMoveDir(move);
            host.SetRun(run);
            if (jump) { host.Jump(false); }

            //Facing what it moves toward keeps the swing honest about reach and target
            host.SetLookDir(move.sqrMagnitude > 0.01f && !host.InAttack() ? move : look, 0f);

            // Block cycles which attack is used, while attack swings the current one.
            if (block) { NextAttack(player); }
            if (attack) { Attack(player, look, fwd); }
        }

        /// <summary>
        /// Called from TryStart, Update and the physics postfix, so the body never drifts from the
        /// host between them.
        /// </summary>
        private static void Follow(Player player)
        {
            if (host == null) { return; }
            Vector3 pos = host.transform.position;
            //Characters apply movement in FixedUpdate; parking the player's body one physics step behind stutters
            //the camera and feeds phantom spikes back into the soul. Park the body and its interpolation base
            Rigidbody playerBody = body(player);
            if (playerBody != null)
            {
                // Zeroing the velocity keeps gravity from building up while the body is parked.
                playerBody.position = pos;
                playerBody.linearVelocity = Vector3.zero;
            }
            player.transform.position = pos;
            //Keeping the highest air altitude at the current height spares the player fall damage
            maxAirAltitude(player) = pos.y;
        }

        private static void End(Player player)
        {
            // The host is captured before Reset clears the reference, since every later step needs
            // it.
            Character formerHost = host;
            bool possessedPlayer = hostIsPlayer;
            bool killed = hostIsFoe;
            Reset();

            // When the host is gone, the player stays where it already is.
            Vector3 exit = player.transform.position;
            //The neck may already be gone; its ride still ends
            if (formerHost == null && KvasirGator.Active) { KvasirGator.End(player, null); }
            if (formerHost != null)
            {
                if (!possessedPlayer)
                {
                    formerHost.m_faction = savedFaction;
                    formerHost.SetMoveDir(Vector3.zero);
                    formerHost.SetRun(false);
                    //Its ordinary thinking resumes, but only if nothing takes the body in the meantime
                    AIHold.Release(formerHost);
                }

                // A neck gets its ride ended with the host still at hand.
                if (KvasirGator.Active) { KvasirGator.End(player, formerHost); }

                if (exitMask == 0)
                {
                    exitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                }
                //Leave at the host's side, and never through a wall
                Vector3 behind = -formerHost.transform.forward;
                // A hit within 2 m behind the host means a wall there, so the player is set 1.2 m
                // above the host; otherwise 1.4 m behind it and 0.3 m up.
                exit = Physics.Raycast(formerHost.GetCenterPoint(), behind, 2f, exitMask)
                    ? formerHost.transform.position + Vector3.up * 1.2f
                    : formerHost.transform.position + behind * 1.4f + Vector3.up * 0.3f;
            }
            // Body, transform and air altitude are all set, as in Follow, so the move to the exit
            // point does not count as a fall.
            Rigidbody playerBody = body(player);
            if (playerBody != null) { playerBody.position = exit; playerBody.linearVelocity = Vector3.zero; }
            player.transform.position = exit;
            maxAirAltitude(player) = exit.y;

            KvasirAbilities.Broadcast(player, ExitEffect, ZDOID.None);
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWoosh5, player.transform);

            //Possessing a foe lengthens the phase cooldown
            if (killed) { KvasirAbilities.LengthenPhaseCooldown(HostilePhaseCooldown); }

            //Leaving an allied player's body costs health, but never the last point
            if (possessedPlayer && !killed && !player.IsDead())
            {
                float cost = Plugin.PossessExitDamage.Value;
                // Example: health 30 and cost 50 leave the player at 1.
                player.SetHealth(Mathf.Max(1f, player.GetHealth() - cost));
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_possess_leave_ally", cost.ToString("0")));
            }
        }

        private static void ClearAITarget()
        {
            // Only a MonsterAI has its target cleared; other AI types keep theirs.
            if (hostAI is MonsterAI && monsterTarget != null) { monsterTarget.SetValue(hostAI, null); }
        }

        private static System.Collections.Generic.List<ItemDrop.ItemData> Attacks(Humanoid humanoid)
        {
            System.Collections.Generic.List<ItemDrop.ItemData> attacks = new System.Collections.Generic.List<ItemDrop.ItemData>();
            // Rebuilt on every call from the inventory: weapons whose AI target type is Enemy, in
            // inventory order.
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            { if (item.IsWeapon() && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy) { attacks.Add(item); } }
            // With no such weapon, the one in hand stands alone; the list can still come back
            // empty.
            if (attacks.Count == 0 && humanoid.GetCurrentWeapon() != null) { attacks.Add(humanoid.GetCurrentWeapon()); }
            return attacks;
        }

        private static void NextAttack(Player player)
        {
            Humanoid humanoid = host as Humanoid;
            if (humanoid == null) { return; }
            System.Collections.Generic.List<ItemDrop.ItemData> attacks = Attacks(humanoid);
            if (attacks.Count <= 1) { return; }
            // Example: with three attacks, index 2 wraps to 0 and the message shows 1 of 3.
            attackIndex = (attackIndex + 1) % attacks.Count;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_possess_attack", attackIndex + 1, attacks.Count));
        }

        private static void Attack(Player player, Vector3 look, Vector3 flat)
        {
            Humanoid humanoid = host as Humanoid;
            if (humanoid == null) { KvasirAbilities.Message(player, Loc.T("lad_possess_no_attacks")); return; }
            // No new attack starts in the middle of a swing.
            if (humanoid.InAttack()) { return; }
            System.Collections.Generic.List<ItemDrop.ItemData> attacks = Attacks(humanoid);
            if (attacks.Count == 0) { KvasirAbilities.Message(player, Loc.T("lad_possess_no_attacks")); return; }

            // The modulo keeps the index in range if the list shrank since NextAttack.
            ItemDrop.ItemData weapon = attacks[attackIndex % attacks.Count];
            if (humanoid.GetCurrentWeapon() != weapon) { humanoid.EquipItem(weapon, false); }

            //The host strikes where the player looks, not at its own target
            ClearAITarget();
            humanoid.SetLookDir(look, 0f);
            // Both the physics body and the transform are turned, so the swing goes along the flat
            // look direction at once; flat is never zero, since Controls falls back to the host's
            // forward.
            Quaternion rotation = Quaternion.LookRotation(flat);
            Rigidbody hostBody = body(humanoid);
            if (hostBody != null) { hostBody.rotation = rotation; }
            humanoid.transform.rotation = rotation;
            humanoid.StartAttack(null, false);
        }

        /// <summary>Gives stamina to the possessed player, or drains it from a foe.</summary>
        private static void GiveStamina(Player player)
        {
            if (Time.time < staminaReadyAt) { return; }
            // The timer moves forward before the stamina check, so a failed try also waits out the
            // interval.
            staminaReadyAt = Time.time + StaminaInterval;
            float amount = Plugin.StaminaPortion.Value;

            //A foe loses the portion and the player gains it
            if (hostIsFoe)
            {
                // The drain runs on the foe's owner through RPC_Stamina's negative branch, while
                // the player's gain is local and does not wait for it.
                ZRoutedRpc.instance?.InvokeRoutedRPC(host.GetOwner(), StaminaRpc, host.GetZDOID(), -amount);
                player.AddStamina(amount);
                return;
            }

            // An ally transfer needs the whole portion; nothing is sent partly.
            if (player.GetStamina() < amount)
            { Hud.instance?.StaminaBarEmptyFlash(); KvasirAbilities.Message(player, Loc.T("lad_no_stamina")); return; }

            player.UseStamina(amount);
            ZRoutedRpc.instance?.InvokeRoutedRPC(host.GetOwner(), StaminaRpc, host.GetZDOID(), amount);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_possess_gave", amount.ToString("0")));
        }

        private static void CastSphere(Player player)
        {
            if (Time.time < sphereReadyAt)
            {
                KvasirAbilities.Message(player, Loc.T("lad_cd_sphere", Mathf.CeilToInt(sphereReadyAt - Time.time)));
                return;
            }
            // The cooldown is set before any hit, so a sphere that finds no enemies still costs
            // it.
            sphereReadyAt = Time.time + Plugin.SphereCooldown.Value;
            //Half the configured damage, dealt both as pierce and as spirit
            float burst = Plugin.SphereDamage.Value * 0.5f;
            // Centered on the host, not the player; example: SphereDamage 60 deals 30 pierce and
            // 30 spirit to each enemy in the radius.
            foreach (Character character in Combat.FindEnemies(player, host.GetCenterPoint(), Plugin.SphereRadius.Value))
            {
                HitData.DamageTypes damage = default(HitData.DamageTypes);
                damage.m_pierce = burst;
                damage.m_spirit = burst;
                Combat.Hit(player, character, damage, 40f, 0f);
            }
            KvasirAbilities.Broadcast(player, SphereEffect, KvasirAbilities.IdOf(host));
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWoosh5, player.transform);
        }

        /// <summary>Keeps the player's body on the host after each physics step.</summary>
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        internal static class Character_CustomFixedUpdate_Patch
        {
            internal static void Postfix(Character __instance)
            {
                // The object casts compare references directly, skipping Unity's overloaded
                // equality; only the local player is parked after its own physics step.
                if (active && (object)__instance == (object)Player.m_localPlayer) { Follow((Player)__instance); }
            }
        }
    }

    /// <summary>The sphere of spirit light laid around the host.</summary>
    internal class GhostSphere : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds; Update destroys the object once elapsed time reaches it.
        /// </summary>
        private const float Duration = 0.5f;
        private const int SpikeCount = 28;

        //Cold blue, to read apart from warm light and fire
        private static readonly Color ShellColor = new Color(0.55f, 0.75f, 1f, 0.35f);
        private static readonly Color CoreColor = new Color(0.85f, 0.93f, 1f, 0.6f);
        private static readonly Color SpikeColor = new Color(0.75f, 0.88f, 1f, 0.9f);

        private float radius;
        private float time;
        private Transform shell;
        private Transform core;
        private Material shellMaterial;
        private Material coreMaterial;
        private LineRenderer[] spikes;
        private Vector3[] directions;
        private Light flash;

        /// <summary>
        /// Radius is set right after AddComponent, before Start runs, which reads it for the light
        /// range and the first UpdateVisual.
        /// </summary>
        public static void Spawn(Vector3 position, float radius)
        {
            GameObject holder = new GameObject("ghost_sphere");
            holder.transform.position = position;
            holder.AddComponent<GhostSphere>().radius = radius;
        }

        private void Start()
        {
            // Without the shared line material nothing can be drawn, so the object removes itself.
            if (Combat.LineMaterial == null) { UnityEngine.Object.Destroy(gameObject); return; }

            shell = CreateSphere("shell", ShellColor, out shellMaterial);
            core = CreateSphere("core", CoreColor, out coreMaterial);

            spikes = new LineRenderer[SpikeCount];
            directions = new Vector3[SpikeCount];
            for (int i = 0; i < SpikeCount; i++)
            {
                //Fibonacci sphere: evenly spread directions, nudged so the spikes are not a grid.
                float y = 1f - 2f * (i + 0.5f) / SpikeCount;
                // Example for i=0 of 28: y = 1 - 1/28 ≈ 0.964, near the top; i=27 gives ≈ -0.964,
                // and ring is the radius of that height's circle.
                float ring = Mathf.Sqrt(1f - y * y);
                // 2.39996 is the golden angle in radians, which keeps successive spikes from
                // lining up.
                float theta = i * 2.39996f;
                directions[i] = (new Vector3(Mathf.Cos(theta) * ring, y, Mathf.Sin(theta) * ring)
                                 + UnityEngine.Random.insideUnitSphere * 0.15f).normalized;
                // Each spike is a two-point line that tapers from 0.2 to nothing at its outer end.
                LineRenderer spike = Combat.CreateLine(transform, "spike", 2);
                spike.startWidth = 0.2f;
                spike.endWidth = 0f;
                spikes[i] = spike;
            }

            flash = gameObject.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = ShellColor;
            flash.range = radius * 2f;
            flash.shadows = LightShadows.None;

            // Drawn once at t=0, so the first frame already shows the small starting size.
            UpdateVisual(0f);
        }

        private Transform CreateSphere(string name, Color color, out Material material)
        {
            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider goes at once, so the effect never blocks physics.
            UnityEngine.Object.DestroyImmediate(ball.GetComponent<Collider>());
            ball.name = name;
            ball.transform.SetParent(transform, false);
            // Each ball gets its own copy of the material, so its color changes stay off the
            // shared one; OnDestroy frees both copies.
            material = new Material(Combat.LineMaterial);
            material.color = color;
            // 3000 is Unity's Transparent queue, drawn after opaque geometry so the alpha blends
            // over it.
            material.renderQueue = 3000;
            Renderer renderer = ball.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return ball.transform;
        }

        private void Update()
        {
            time += Time.deltaTime;
            float t = time / Duration;
            if (t >= 1f) { UnityEngine.Object.Destroy(gameObject); return; }
            UpdateVisual(t);
        }

        private void UpdateVisual(float t)
        {
            //Eases out to full size while it fades away
            float grow = 1f - (1f - t) * (1f - t) * (1f - t);
            // Cubic ease-out: t=0.5 gives 1 - 0.125 = 0.875, so the ball is nearly full size
            // halfway through while fade is only 0.5.
            float r = Mathf.Lerp(0.3f, radius, grow);
            float fade = 1f - t;

            shell.localScale = Vector3.one * (r * 2f);
            // The core's diameter is 0.7r against the shell's 2r, and its alpha falls with fade
            // squared, so it dims faster than the shell.
            core.localScale = Vector3.one * (r * 0.7f);
            shellMaterial.color = new Color(ShellColor.r, ShellColor.g, ShellColor.b, ShellColor.a * fade);
            coreMaterial.color = new Color(CoreColor.r, CoreColor.g, CoreColor.b, CoreColor.a * fade * fade);

            Vector3 center = transform.position;
            for (int i = 0; i < spikes.Length; i++)
            {
                // Spikes run from 0.8r, inside the shell surface at r, out to 1.35r beyond it.
                spikes[i].SetPosition(0, center + directions[i] * (r * 0.8f));
                spikes[i].SetPosition(1, center + directions[i] * (r * 1.35f));
                spikes[i].startColor = new Color(SpikeColor.r, SpikeColor.g, SpikeColor.b, SpikeColor.a * fade);
                spikes[i].endColor = new Color(SpikeColor.r, SpikeColor.g, SpikeColor.b, 0f);
            }

            // The light falls from intensity 4 to 0 in step with the fade.
            flash.intensity = 4f * fade;
        }

        private void OnDestroy()
        {
            // Materials made with new are not freed along with the GameObject; the null checks
            // cover a Start that returned early.
            if (shellMaterial != null) { UnityEngine.Object.Destroy(shellMaterial); }
            if (coreMaterial != null) { UnityEngine.Object.Destroy(coreMaterial); }
        }
    }
}
