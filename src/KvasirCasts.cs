/*
 * Runs the beam and orb casts as a single static mode (None, Beam or Orb) that KvasirBook starts
 * from its SetControls prefix and advances each frame through Update while reading. That prefix
 * writes BeamHeld and OrbHeld before each step, and both casts take verses from the equipped book
 * through KvasirBook.Verses and SetVerses, closing the book when it runs dry. Each visible change
 * is sent as an integer kind through KvasirAbilities.Broadcast, and Play turns those kinds back
 * into effect calls. Line-renderer helpers build glyphs, rings and colors for the effects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Kvasir's held casts while reading the book: a beam that spends a verse per second while held,
    // and an orb that absorbs verses while held and releases them as a single blast.
    internal static class KvasirCasts
    {
        /// <summary>
        /// Fixed kinds below the packed ranges; Play checks these before the ranges.
        /// </summary>
        public const int FxBeamOff = 17;
        public const int FxOrbOn = 18;
        public const int FxOrbCancel = 19;

        /// <summary>
        /// Packed kind bases: beam aim adds pitch+90 (0..180), orb growth adds the verse count, and
        /// orb release adds count*1000 + pitch+90. Play tests the bases from highest down, so each
        /// range reaches its own branch.
        /// </summary>
        public const int BeamKindBase = 200000;
        public const int OrbGrowBase = 300000;
        public const int OrbReleaseBase = 400000;

        /// <summary>
        /// Delay before the beam spends its first verse and deals its first damage.
        /// </summary>
        public const float BeamGather = 1f;
        public const float BeamRange = 40f;
        /// <summary>
        /// Shared buffer for the sphere cast; any hits beyond 48 are not seen.
        /// </summary>
        public static readonly RaycastHit[] CastHits = new RaycastHit[48];
        /// <summary>
        /// Number of verses the beam must spend before a release is honored.
        /// </summary>
        private const int BeamMinVerses = 3;
        private const float BeamTick = 0.25f;
        private const float OrbAbsorbInterval = 0.6f;
        private const float OrbMinHold = 0.5f;

        /// <summary>
        /// Written by KvasirBook's control prefix on every frame while reading.
        /// </summary>
        public static bool BeamHeld, OrbHeld;
        public static bool Busy { get { return mode != Mode.None; } }
        private enum Mode { None, Beam, Orb }
        private static Mode mode;
        /// <summary>
        /// lastPitch is the pitch last broadcast for the beam, and damage traces use it, so hits
        /// follow the drawn beam rather than the live camera.
        /// </summary>
        private static float start, nextVerse, nextTick, nextAim, lastPitch;
        private static int spent, orbVerses, beamMask;

        /// <summary>
        /// Also stores the pitch in lastPitch as a side effect.
        /// </summary>
        private static int AimKind(Player player)
        {
            lastPitch = KvasirBook.AimPitch(player);
            return BeamKindBase + Mathf.Clamp(Mathf.RoundToInt(lastPitch) + 90, 0, 180);
        }

        public static void StartBeam(Player player)
        {
            // Needs at least one verse; otherwise mode stays None.
            if (KvasirBook.Charges(KvasirBook.EquippedBook(player)) <= 0) return;
            mode = Mode.Beam;
            start = Time.time;
            nextVerse = start + BeamGather;
            nextTick = start + BeamGather;
            // The first aim check comes after 0.2 seconds, then one every BeamTick.
            nextAim = start + 0.2f;
            spent = 0;
            KvasirAbilities.Broadcast(player, AimKind(player), ZDOID.None);
        }

        // One blast for all absorbed verses; damage, radius and stagger grow with each verse.
        public static void OrbBlast(Player caster, Vector3 center, int verses)
        {
            // stock and mark grow linearly. With 3 verses, stock is 1.6 and mark is 1.5, so each
            // of the five damage types gets 1.6 times the level-scaled base, and the radius is the
            // OrbRadius setting plus 2.
            float stock = 1f + 0.3f * (verses - 1);
            float damage = (Plugin.OrbDamage.Value + Plugin.OrbDamagePerLevel.Value * Plugin.DemigodLevel(caster)) * stock;
            float radius = OrbRadius(verses);
            float mark = 1f + 0.25f * (verses - 1);
            foreach (Character hit in Combat.FindEnemies(caster, center, radius))
            {
                HitData.DamageTypes types = new HitData.DamageTypes { m_blunt = damage, m_fire = damage, m_frost = damage, m_lightning = damage, m_spirit = damage };
                // The other two Combat.Hit values are 30 + 6 per verse and mark; with 3 verses
                // they are 48 and 1.5.
                Combat.Hit(caster, hit, types, 30f + 6f * verses, mark);
            }
            Combat.DamageEnvironment(caster, center, radius, Plugin.OrbEnvironmentDamage.Value * stock);
        }

        /// <summary>
        /// Adds one unit of radius for each verse past the first.
        /// </summary>
        public static float OrbRadius(int verses)
        {
            return Plugin.OrbRadius.Value + (verses - 1);
        }

        private static void UpdateBeam(Player player)
        {
            float now = Time.time;
            if (now >= nextAim)
            {
                nextAim = now + BeamTick;
                // Rebroadcasts the aim only when the pitch has moved more than 2 degrees, and at
                // most once per BeamTick.
                if (Mathf.Abs(KvasirBook.AimPitch(player) - lastPitch) > 2f) KvasirAbilities.Broadcast(player, AimKind(player), ZDOID.None);
            }
            // Nothing is spent or damaged during the one-second gather.
            if (now < start + BeamGather) return;
            ItemDrop.ItemData book = KvasirBook.EquippedBook(player);
            if (now >= nextVerse)
            {
                string verses = KvasirBook.Verses(book);
                // Ends when the book is empty, or on release once three verses are spent; a
                // release is noticed only at these whole-second checks. Example: with a start at
                // t=0, verses go at 1, 2 and 3, and a release at 1.5 ends the beam at t=4.
                if (verses.Length == 0 || (spent >= BeamMinVerses && !BeamHeld)) { EndBeam(player); return; }
                KvasirBook.SetVerses(book, verses.Substring(1));
                spent++;
                // Adding to the schedule rather than to now keeps verse spending on whole seconds
                // even when frames arrive late.
                nextVerse += 1f;
            }
            if (now >= nextTick)
            {
                nextTick = now + BeamTick;
                Vector3 from = BeamOrigin(player, out Vector3 dir, lastPitch);
                BeamTrace(player, from, dir, out Character hit);
                if (hit != null && BaseAI.IsEnemy(player, hit))
                {
                    // The settings give damage per second; multiplying by BeamTick gives per-tick
                    // damage, and four ticks a second add up to the full value.
                    float damage = (Plugin.BeamDamage.Value + Plugin.BeamDamagePerLevel.Value * Plugin.DemigodLevel(player)) * BeamTick;
                    HitData.DamageTypes types = new HitData.DamageTypes { m_fire = damage, m_spirit = damage, m_poison = damage, m_lightning = damage };
                    Combat.Hit(player, hit, types, 0f, 0f);
                }
            }
        }

        private static void EndBeam(Player player)
        {
            mode = Mode.None;
            KvasirAbilities.Broadcast(player, FxBeamOff, ZDOID.None);
            // Closes the book once the beam has used its last verse.
            if (KvasirBook.Charges(KvasirBook.EquippedBook(player)) <= 0) KvasirBook.Stop(player);
        }

        // In front of the caster at chest height, pointed along the look pitch.
        public static Vector3 BeamOrigin(Player player, out Vector3 dir, float pitch)
        {
            // Uses the flattened forward, falling back to Vector3.forward if almost nothing is
            // left after flattening.
            Vector3 flat = player.transform.forward;
            flat.y = 0f;
            flat = flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward;
            Vector3 axis = Vector3.Cross(Vector3.up, flat);
            // axis points to the caster's right, and rotating by -pitch about it tilts dir upward
            // for a positive pitch, so 30 aims the beam 30 degrees above horizontal.
            dir = Quaternion.AngleAxis(-pitch, axis) * flat;
            // The beam starts 1.85 units up and 1.4 units along dir, clear of the caster's body.
            return player.transform.position + Vector3.up * 1.85f + dir * 1.4f;
        }

        public static int SolidMask
        {
            get
            {
                // Built once and cached, with 0 marking the mask as not yet built.
                if (beamMask == 0) beamMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "character_noenv", "hitbox");
                return beamMask;
            }
        }

        // The beam stops at the nearest solid hit other than the caster; a character there is the target.
        public static Vector3 BeamTrace(Player caster, Vector3 origin, Vector3 dir, out Character target)
        {
            target = null;
            // The sphere radius is 0.25. Results come unsorted, so the loop keeps
            // the nearest hit.
            int count = Physics.SphereCastNonAlloc(origin, 0.25f, dir, CastHits, BeamRange, SolidMask, QueryTriggerInteraction.Ignore);
            float length = BeamRange;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = CastHits[i];
                // Skips hits no nearer than the best found so far.
                if (hit.distance >= length) continue;
                Character character = hit.collider.GetComponentInParent<Character>();
                // The caster's own colliders never stop the beam.
                if (character != null && character == caster) continue;
                length = hit.distance;
                // A non-character hit sets target to null, so a wall in front of an enemy blocks
                // the damage.
                target = character;
            }
            return origin + dir * length;
        }

        public static void StartOrb(Player player)
        {
            if (KvasirBook.Charges(KvasirBook.EquippedBook(player)) <= 0) return;
            mode = Mode.Orb;
            start = Time.time;
            // Setting nextVerse to start lets the first verse be absorbed on the first update.
            nextVerse = start;
            orbVerses = 0;
            KvasirAbilities.Broadcast(player, FxOrbOn, ZDOID.None);
        }

        private static void UpdateOrb(Player player)
        {
            float now = Time.time;
            ItemDrop.ItemData book = KvasirBook.EquippedBook(player);
            string verses = KvasirBook.Verses(book);
            // While the button is held, absorbs one verse every 0.6 seconds, up to ten; the return
            // keeps absorb and release out of the same frame.
            if (OrbHeld && now >= nextVerse && verses.Length > 0 && orbVerses < KvasirBook.MaxCharges)
            {
                nextVerse = now + OrbAbsorbInterval;
                KvasirBook.SetVerses(book, verses.Substring(1));
                orbVerses++;
                KvasirAbilities.Broadcast(player, OrbGrowBase + orbVerses, ZDOID.None);
                return;
            }
            bool exhausted = verses.Length == 0 || orbVerses >= KvasirBook.MaxCharges;
            // Release needs at least one absorbed verse and 0.5 seconds since the start, and then
            // either a button release, or nothing left to absorb with one interval passed.
            // Example: held from t=0, verses come at 0, 0.6 and 1.2, and a release at 1.5 fires
            // with 3; a release at 0.3 after one verse waits until 0.5.
            if (orbVerses > 0 && now - start >= OrbMinHold && (!OrbHeld || (exhausted && now >= nextVerse)))
            {
                mode = Mode.None;
                int pitch = Mathf.Clamp(Mathf.RoundToInt(KvasirBook.AimPitch(player)) + 90, 0, 180);
                // Encodes count and pitch: 4 verses at 20 degrees give 400000 + 4000 + 110 =
                // 404110.
                KvasirAbilities.Broadcast(player, OrbReleaseBase + orbVerses * 1000 + pitch, ZDOID.None);
                // Closes the book once the orb has taken its last verse.
                if (verses.Length == 0) KvasirBook.Stop(player);
            }
        }

        public static void Update(Player player)
        {
            switch (mode)
            {
                case Mode.Beam: UpdateBeam(player); break;
                case Mode.Orb: UpdateOrb(player); break;
            }
        }

        /// <summary>
        /// Cancels without a blast; verses already absorbed or spent are not returned to the book.
        /// </summary>
        public static void Abort(Player player)
        {
            if (mode == Mode.Beam) KvasirAbilities.Broadcast(player, FxBeamOff, ZDOID.None);
            else if (mode == Mode.Orb) KvasirAbilities.Broadcast(player, FxOrbCancel, ZDOID.None);
            mode = Mode.None;
        }

        // Plays the beam and orb effects for a broadcast kind; returns false for kinds that are not theirs.
        public static bool Play(Player player, int kind)
        {
            switch (kind)
            {
                case FxBeamOff: RuneBeamFx.Get(player).Off(); return true;
                case FxOrbOn: RuneOrbFx.Get(player).On(); return true;
                case FxOrbCancel: RuneOrbFx.Get(player).Cancel(); return true;
            }
            // Example: 404110 leaves a payload of 4110, which decodes to 4 verses at 110 - 90 = 20
            // degrees.
            if (kind >= OrbReleaseBase)
            {
                int payload = kind - OrbReleaseBase;
                RuneOrbFx.Get(player).Release(payload / 1000, payload % 1000 - 90);
                return true;
            }
            if (kind >= OrbGrowBase) { RuneOrbFx.Get(player).Grow(kind - OrbGrowBase); return true; }
            // Kinds below BeamKindBase, including the RuneKind range from 100000, fall through to
            // false.
            if (kind >= BeamKindBase) { RuneBeamFx.Get(player).Aim(kind - BeamKindBase - 90); return true; }
            return false;
        }

        /// <summary>
        /// Makes one LineRenderer per stroke in the parent's local XY plane, with points scaled by
        /// size. A stroke whose line cannot be created is skipped, so the list can be shorter than
        /// strokes.
        /// </summary>
        public static List<LineRenderer> Glyph(Transform parent, Vector2[][] strokes, float size, float width)
        {
            List<LineRenderer> lines = new List<LineRenderer>();
            foreach (Vector2[] stroke in strokes)
            {
                LineRenderer line = Combat.CreateLine(parent, "glyph_stroke", stroke.Length);
                if (line == null) continue;
                line.useWorldSpace = false;
                line.startWidth = line.endWidth = width;
                for (int i = 0; i < stroke.Length; i++)
                    line.SetPosition(i, new Vector3(stroke[i].x * size, stroke[i].y * size, 0f));
                lines.Add(line);
            }
            return lines;
        }

        public static LineRenderer Ring(Transform parent, float radius, float width)
        {
            // A closed 48-point circle in the parent's local XY plane.
            LineRenderer line = Combat.CreateLine(parent, "rune_ring", 48);
            if (line == null) return null;
            line.useWorldSpace = false;
            line.loop = true;
            line.startWidth = line.endWidth = width;
            for (int i = 0; i < 48; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f));
            }
            return line;
        }

        public static Color Hue(float hue, float alpha, float saturation = 0.6f)
        {
            // Repeat wraps the hue, so 1.25 gives 0.25; the value channel is fixed at full
            // brightness.
            Color color = Color.HSVToRGB(Mathf.Repeat(hue, 1f), saturation, 1f);
            color.a = alpha;
            return color;
        }

        public static void SetColor(IEnumerable<LineRenderer> lines, Color color)
        {
            // Null entries are skipped, so lists with destroyed or missing lines can be passed in.
            foreach (LineRenderer line in lines)
                if (line != null) line.startColor = line.endColor = color;
        }
    }
}
