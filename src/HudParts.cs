/*
 * Builds the ability bar's contents for the god being played: Build fills a caller-owned HudForm
 * with the current form's id, emblem, theme, meter and status, and a caller-owned list with the
 * slots in left-to-right bar order. Build first resets both, then refreshes a set of cached flags
 * and key labels read off the player, at most once every tenth of a second or whenever the player
 * changes. It then hands off to one builder per god. Each builder checks that god's special states
 * in a fixed priority order and returns at the first match; otherwise it builds the default strip.
 * The default strip is chained from small slot helpers and filtered through Want.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // The slot catalogues, one per god. Each method lists the abilities in the
    // same left-to-right order as the hotbar; the ones that are neither usable
    // nor busy nor cooling down are left out. The order is the thing worth
    // keeping.

    // What one god looks like while he has a hand full of power.
    internal sealed class HudTheme
    {
        /// <summary>
        /// Set only by the constructor; the themes below pass 0 for Njord, 1 for Thor, 2 for Kvasir
        /// and 3 for Brokkr.
        /// </summary>
        public int Style;
        public Color Accent, Deep, Frame;
        public Color Light;

        public HudTheme(int style, Color accent, Color deep, Color frame)
        {
            Style = style;
            Accent = accent;
            Deep = deep;
            Frame = frame;
            // Light is Accent taken 55% of the way to white, alpha included; NjordTheme's accent
            // (0.70, 0.88, 1) gives (0.865, 0.946, 1).
            Light = Color.Lerp(accent, Color.white, 0.55f);
        }
    }

    /// <summary>
    /// Build resets Resource and Status and sets God on every call. Form() sets Id, Emblem and
    /// Theme, so a builder that returns early still leaves a complete form behind.
    /// </summary>
    internal sealed class HudForm
    {
        // Which form the god is in.
        public string Id;

        public HudPaint.G Emblem;
        public HudTheme Theme;
        /// <summary>
        /// Build resets this to -1 on every call, and only the forms with a meter overwrite it, so
        /// -1 marks a form that has no meter this frame.
        /// </summary>
        public float Resource = -1f;

        /// <summary>
        /// Build sets this to null; a builder fills it only with the short text that goes with a
        /// meter, such as seconds, a percentage or the book's charge count.
        /// </summary>
        public string Status;
        /// <summary>
        /// Holds the name passed to Build, even for a god Build does not cover.
        /// </summary>
        public string God;
    }
    // Which skills a god has, laid out in bar order. What is read off the
    // player is cached for a tenth of a second.
    internal static class AbilityForms
    {
        /// <summary>
        /// The Time.time after which Build calls Refresh again.
        /// </summary>
        static float nextRefresh;
        /// <summary>
        /// Weapon and gear flags cached by Refresh. Each god's branch of Refresh writes only its
        /// own flags; the rest keep whatever they held before.
        /// </summary>
        static bool cane, bow, knife, unarmed, hammer, mjolnir, shield, rayOpen, hiveOpen;
        static bool barkOn, wet;
        /// <summary>
        /// -1 means no book is equipped. This is also the count that bookText was last built for.
        /// </summary>
        static int bookCharges = -1;
        /// <summary>
        /// These are defaults until the first Refresh. kBlockThrow is always "{block}" followed by
        /// the current kThrow, and both change together.
        /// </summary>
        static string bookText, kThrow = "T", kBlockThrow = "{block}T", kBeam = "B";
        static string kEye = "H", kRay = "G", kHive = "G", kBark = "H", kUse = "E";
        /// <summary>
        /// Stored as an absolute time rather than as seconds left. Build can then work out the
        /// remaining cooldown fresh every frame, even though the value is only read once per
        /// refresh.
        /// </summary>
        static float rayReadyAt;
        static string bubbleStatus;
        /// <summary>
        /// The highest ChargedSeconds seen during the current charge; Thor sets it back to 0 once
        /// he is off the charged strip.
        /// </summary>
        static float chargePeak;
        static Player lastPlayer;
        /// <summary>
        /// A Harmony field accessor for Humanoid's m_leftItem, read in Refresh to require an empty
        /// left hand for the knife form.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> leftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        // Which skills this god has, played in the order they sit on the bar.
        // Returns false for a god this catalogue does not cover.
        public static bool Build(Player p, string god, HudForm f,
                                 List<HudSlot> s)
        {
            // Clearing the list and the form's meter and status first keeps a slot or readout from
            // the last frame's form from showing under this one.
            s.Clear();
            f.Resource = -1;
            f.Status = null;
            f.God = god;
            // For an uncovered god, Build returns false with the list empty; Id, Emblem and Theme
            // are left exactly as the last call set them.
            if (god != "Njord" && god != "Thor" && god != "Kvasir"
                && god != "Brokkr") return false;
            // If Build is called every frame at 60 fps, Refresh runs about every sixth frame; a
            // different Player object forces it at once.
            if (Time.time >= nextRefresh || p != lastPlayer) Refresh(p, god);
            if (god == "Njord") Njord(p, f, s);
            else if (god == "Thor") Thor(p, f, s);
            else if (god == "Kvasir") Kvasir(p, f, s);
            else Brokkr(f, s);
            return true;
        }

        static void Refresh(Player p, string god)
        {
            // The next refresh falls a tenth of a second from now, so the values below stay cached
            // until then.
            nextRefresh = Time.time + 0.1f;
            lastPlayer = p;
            var w = p.GetCurrentWeapon();
            // A weapon with no shared data counts as the Unarmed skill, and no weapon at all
            // counts as unarmed.
            var skill = w?.m_shared != null ? w.m_shared.m_skillType
                : Skills.SkillType.Unarmed;
            unarmed = w == null || skill == Skills.SkillType.Unarmed;
            string key = AbilityHud.KeyText(Plugin.GetThrowKey());
            // The strings are rebuilt only when the key label differs. A refresh with an unchanged
            // key therefore makes no new concatenation.
            if (key != kThrow)
            {
                kThrow = key;
                kBlockThrow = "{block}" + key;
            }
            kUse = AbilityHud.BoundKey("Use", "E");
            if (god == "Njord")
            {
                // The Njord branch returns at its end, so none of the Thor, Brokkr or Kvasir
                // fields are touched for him.
                cane = NjordCane.HasCane(p);
                shield = NjordTentacleShield.HasShield(p);
                wet = NjordTentacles.Wet(p);
                rayOpen = NjordRay.Unlocked(p);
                // Turns the seconds left into an absolute ready time. For example, 12 s left at
                // Time.time 100 gives 112, and one frame later at 100.5 the bar shows 11.5.
                rayReadyAt = Time.time + NjordRay.HudCooldownLeft(p);
                kEye = AbilityHud.KeyText(Plugin.WorldEaterKey.Value);
                kRay = AbilityHud.KeyText(Plugin.RayKey.Value);
                // The status is captured only while the bubble is active; otherwise it is null.
                bubbleStatus = NjordBubble.Active ? NjordBubble.Status : null;
                return;
            }
            // Thor and Brokkr share this branch, and it reads the hammer, Mjolnir and sky-beam
            // key.
            if (god == "Thor" || god == "Brokkr")
            {
                hammer = Plugin.IsHammer(w, null);
                mjolnir = GodItems.IsMjolnir(w);
                kBeam = AbilityHud.KeyText(ThorStorm.SkyBeamKey.Value);
            }
            else
            {
                bow = KvasirAbilities.IsBow(w);
                // The knife form needs the Knives skill on the current weapon and nothing in the
                // left hand.
                knife = skill == Skills.SkillType.Knives
                    && leftItem(p) == null;
                hiveOpen = KvasirHive.Unlocked(p);
                barkOn = KvasirBark.Equipped(p) != null;
                kHive = AbilityHud.KeyText(Plugin.HiveKey.Value);
                kBark = AbilityHud.KeyText(Plugin.BarkKey.Value);
                var book = KvasirBook.EquippedBook(p);
                // -1 stands for no equipped book, which is the same value bookCharges starts with.
                int c = book != null ? KvasirBook.Charges(book) : -1;
                // The readout is a string, and a string is an allocation; make
                // it only when what it says has changed.
                if (c != bookCharges)
                {
                    bookCharges = c;
                    // With 7 charges this gives "7/10", and the same string is reused on every
                    // refresh while the count stays 7.
                    bookText = c >= 0 ? c + "/10" : null;
                }
            }
        }

        /// <summary>
        /// Starts a fresh slot; every other slot field keeps its default until one of the chainable
        /// helpers below sets it. Keys can mix literal key names with brace tokens such as {lmb},
        /// and they are passed through unchanged.
        /// </summary>
        static HudSlot Slot(string id, HudPaint.G icon, string keys, bool hold = false)
        {
            return new HudSlot { Id = id, Icon = icon, Keys = keys, Hold = hold };
        }

        /// <summary>
        /// Left is the seconds remaining and Total is the full cooldown. Left 0 and Total 0 with
        /// active set marks an ability that has no cooldown but is running right now. Want reads
        /// Left and Active to decide whether a slot shows.
        /// </summary>
        static HudSlot Cd(this HudSlot slot, float left, float total, bool active = false)
        {
            slot.Left = left;
            slot.Total = total;
            slot.Active = active;
            return slot;
        }

        static HudSlot Tint(this HudSlot slot, Color tint)
        {
            slot.Tinted = true;
            slot.Tint = tint;
            return slot;
        }

        /// <summary>
        /// NeedMissing is the negation of met. met defaults to true, so a call that leaves it out
        /// records the requirement as already satisfied.
        /// </summary>
        static HudSlot Needs(this HudSlot slot, HudNeed need, bool met = true)
        {
            slot.Need = need;
            slot.NeedMissing = !met;
            return slot;
        }

        static HudSlot Kind(this HudSlot slot, HudKind kind)
        {
            slot.Kind = kind;
            return slot;
        }

        static HudSlot Charges(this HudSlot slot, int have, int max)
        {
            slot.Charges = have;
            slot.MaxCharges = max;
            return slot;
        }

        // A slot that cannot be used still shows while it is busy or cooling
        // down.
        static void Want(List<HudSlot> s, HudSlot slot, bool usable)
        {
            if (usable || slot.Active || slot.Left > 0f) s.Add(slot);
        }

        /// <summary>
        /// Sets the three form fields that every builder must fill before it returns.
        /// </summary>
        static void Form(HudForm f, string id, HudPaint.G emblem, HudTheme theme)
        {
            f.Id = id;
            f.Emblem = emblem;
            f.Theme = theme;
        }

        // ---- Njordur --------------------------------------------------------
        static readonly Color Ice = new Color(0.72f, 0.92f, 1f);
        static readonly Color Venom = new Color(0.56f, 0.95f, 0.36f);
        static readonly Color Spirit = new Color(0.76f, 0.86f, 1f);
        static readonly Color Gold = new Color(1f, 0.8f, 0.36f);

        static readonly HudTheme NjordTheme = new HudTheme(0,
            new Color(0.70f, 0.88f, 1f), new Color(0.07f, 0.10f, 0.14f),
            new Color(0.50f, 0.86f, 0.90f));
        static readonly HudTheme CaneTheme  = new HudTheme(0,
            new Color(0.74f, 0.93f, 1f), new Color(0.06f, 0.13f, 0.22f),
            new Color(0.80f, 0.92f, 1f));
        static readonly HudTheme BubbleTheme = new HudTheme(0,
            new Color(0.45f, 0.72f, 1f), new Color(0.04f, 0.09f, 0.24f),
            new Color(0.60f, 0.78f, 1f));
        static readonly HudTheme BloodTheme  = new HudTheme(0,
            new Color(1f, 0.36f, 0.30f), new Color(0.20f, 0.03f, 0.03f),
            new Color(0.92f, 0.46f, 0.40f));
        static readonly HudTheme RayTheme    = new HudTheme(0,
            new Color(0.30f, 0.76f, 1f), new Color(0.02f, 0.08f, 0.17f),
            new Color(0.50f, 0.80f, 0.95f));

        /// <summary>
        /// The checks run in priority order: bubble, ray mount, ship helm, then the normal cane or
        /// no-cane strip. Each special state returns before the slots below it are built.
        /// </summary>
        static void Njord(Player p, HudForm f, List<HudSlot> s)
        {
            if (NjordBubble.Active)
            {
                // His three-attack strip replaces the regular one, with the
                // way out as the fourth slot.
                Form(f, "njord_bubble", HudPaint.G.Bubble,
                    NjordBubble.Bleeding ? BloodTheme : BubbleTheme);
                // The meter is the bubble's remaining health share; a HealthLost of 0.25 shows as
                // 0.75.
                f.Resource = 1f - NjordBubble.HealthLost;
                f.Status = bubbleStatus;
                s.Add(Slot("bubble_stab", HudPaint.G.BubbleStab, "{lmb}"));
                s.Add(Slot("bubble_slam", HudPaint.G.BubbleSlam, "{rmb}"));
                s.Add(Slot("bubble_grab", HudPaint.G.BubbleGrab, "{mmb}"));
                // KeyLabel may be null, and the empty string keeps Keys non-null.
                s.Add(Slot("bubble_exit", HudPaint.G.Exit,
                    NjordBubble.KeyLabel ?? ""));
                return;
            }
            // The ray mount is tested before the ship, so riding it always shows the mount strip.
            if (p.GetDoodadController() is RayMount)
            {
                // His mount's strip: leap, dive, speed and dismount.
                Form(f, "njord_ray", HudPaint.G.Ray, RayTheme);
                s.Add(Slot("ray_leap", HudPaint.G.RayLeap, "{jump}", true));
                s.Add(Slot("ray_dive", HudPaint.G.Dive, "{crouch}", true));
                s.Add(Slot("ray_speed", HudPaint.G.Speed, "{run}"));
                s.Add(Slot("ray_exit", HudPaint.G.Exit, kRay));
                return;
            }
            if (p.GetControlledShip() != null)
            {
                // At the helm: the wave, and the ray if he has it.
                Form(f, "njord_ship", HudPaint.G.Wave, NjordTheme);
                // The wave has no cooldown and only lights while NjordWave.Active.
                s.Add(Slot("wave", HudPaint.G.Wave, "Shift", true)
                    .Cd(0f, 0f, NjordWave.Active));
                if (rayOpen)
                {
                    // Max clamps the time left to 0 once rayReadyAt has passed. A Total of 0 gives
                    // this slot no full-length figure to compare against.
                    s.Add(Slot("ray", HudPaint.G.Ray, kRay)
                        .Needs(HudNeed.Sea, true)
                        .Cd(Mathf.Max(0f, rayReadyAt - Time.time), 0f).Kind(HudKind.Utility));
                }
                return;
            }
            Form(f, cane ? "njord_cane" : "njord", cane ? HudPaint.G.Cane
                                                        : HudPaint.G.Njord,
                cane ? CaneTheme : NjordTheme);
            // While the shield is broken, no tentacles count as left; otherwise it is 3 minus the
            // hits taken. One hit gives 2 and the T2 icon. Any count of 1 or less, including 0 or
            // below, uses T1.
            int tents = NjordTentacleShield.BrokenLeft > 0
                ? 0 : 3 - NjordTentacleShield.HitsTaken;
            // His arms: the icon shows how many tentacles are left.
            var tentacles = Slot("tentacles", tents >= 3 ? HudPaint.G.T3
                : tents == 2 ? HudPaint.G.T2 : HudPaint.G.T1, "{block}{lmb}")
                .Needs(HudNeed.NoShield, !shield);
            // Frost charges override the usual cooldown. The icon, tint and charge count change,
            // and the slot is marked active. Locked is not set on this path.
            if (NjordTentacles.FrostCharges > 0)
            {
                // The icy arms burn down before anything else: the slot shows
                // the charges, not the reload beneath them.
                tentacles.Icon = HudPaint.G.FrostArms;
                tentacles = tentacles.Tint(Ice)
                    .Charges(NjordTentacles.FrostCharges, 3).Cd(0f, 0f, true);
            }
            else
            {
                tentacles = tentacles.Cd(NjordTentacles.CooldownLeft,
                    NjordTentacles.CooldownTotal, NjordTentacles.Held);
                // The slot is locked when no tentacles are left or a shield is held.
                tentacles.Locked = tents <= 0 || shield;
            }
            // His tentacle shield: the time it stays broken and the tentacles
            // it still has.
            var guard = Slot("guard", HudPaint.G.Guard, "{block}")
                .Cd(NjordTentacleShield.BrokenLeft, Plugin.TentacleShieldBroken.Value,
                    NjordTentacleShield.Up)
                .Charges(Mathf.Clamp(tents, 0, 3), 3)
                .Needs(HudNeed.NoShield, !shield);
            guard.Locked = shield;
            // His swing needs him wet.
            var swing = Slot("swing", HudPaint.G.Swing, "{block}{mmb}")
                .Cd(NjordSwing.Active ? 0f : NjordSwing.CooldownLeft,
                    26f, NjordSwing.Active)
                .Needs(HudNeed.Wet, wet || NjordSwing.Active);
            if (NjordSwing.Active)
            {
                swing = swing.Charges(Mathf.Clamp(NjordSwing.SwingsLeft, 0, 3), 3);
            }
            // This is an ultimate with a 300 s full cooldown.
            var bubble = Slot("bubble", HudPaint.G.Bubble, NjordBubble.KeyLabel ?? "", true)
                .Cd(NjordBubble.CooldownLeft, 300f)
                .Kind(HudKind.Ultimate);
            // His cane's abilities.
            var sphere = Slot("sphere", HudPaint.G.FrostSphere, kThrow)
                .Cd(NjordFrost.CooldownLeft, 30f)
                .Tint(Ice).Needs(HudNeed.Cane, cane);
            var storm = Slot("storm", HudPaint.G.Storm, "{rmb}")
                .Cd(NjordCane.StormCooldownLeft, Plugin.StormCooldown.Value,
                    StormControl.Active)
                .Kind(HudKind.Ultimate)
                .Needs(HudNeed.Cane, cane);
            var ice = Slot("ice", HudPaint.G.Snowflake, "{mmb}")
                .Cd(NjordCane.IceCooldownLeft, Plugin.IceCooldown.Value)
                .Tint(Ice).Needs(HudNeed.Cane, cane);
            // Cane-on order is part sea, storm, ice, sphere, sphere break, tentacles and guard.
            // Cane-off order is tentacles, guard, swing and bubble.
            if (cane)
            {
                // Cane-on: part sea, storm, ice, sphere, sphere break,
                // tentacles, guard. Cane-off: tentacles, guard, swing, bubble.
                s.Add(Slot("part_sea", HudPaint.G.PartSea, "{lmb}"));
                s.Add(storm);
                s.Add(ice);
                s.Add(sphere);
                s.Add(Slot("spheres_break", HudPaint.G.BreakSpheres, kThrow, true)
                    .Tint(Ice).Kind(HudKind.Utility));
                s.Add(tentacles);
                s.Add(guard);
            }
            else
            {
                s.Add(tentacles);
                s.Add(guard);
                s.Add(swing);
                s.Add(bubble);
            }
            // A second cane check puts the swing (only while busy or cooling) and then the bubble
            // after the cane slots, so the bubble sits last in both strips before the shared tail.
            if (cane)
            {
                // With the cane the swing shows only while busy or cooling
                // down, and the bubble follows it.
                Want(s, swing, false);
                s.Add(bubble);
            }
            // In both strips the ray comes next, then the eye pair, then (without the cane) the
            // idle cane slots.
            if (rayOpen)
            {
                s.Add(Slot("ray", HudPaint.G.Ray, kRay)
                    .Needs(HudNeed.Sea, true)
                    .Cd(Mathf.Max(0f, rayReadyAt - Time.time), 0f).Kind(HudKind.Utility));
            }
            // The eye and serpent pair shows while the patch is worn or while either is still
            // cooling down. Both use kEye; the eye is active while busy and unshielded, and the
            // serpent while shielded.
            if (WorldEater.PatchWorn || WorldEater.BeamCooldownLeft > 0f
                || WorldEater.SerpentCooldownLeft > 0f)
            {
                s.Add(Slot("eye", HudPaint.G.Eye, kEye)
                    .Cd(WorldEater.BeamCooldownLeft, Plugin.EyeBeamCooldown.Value,
                        WorldEater.Busy && !WorldEater.Shielded)
                    .Tint(Venom).Kind(HudKind.Ultimate));
                s.Add(Slot("serpent", HudPaint.G.Serpent, kEye, true)
                    .Cd(WorldEater.SerpentCooldownLeft, Plugin.SerpentCooldown.Value,
                        WorldEater.Shielded)
                    .Tint(Venom).Needs(HudNeed.Sky, true).Kind(HudKind.Ultimate));
            }
            if (!cane)
            {
                Want(s, sphere, false); Want(s, storm, false); Want(s, ice, false);
            }
        }

        // ---- Thor -----------------------------------------------------------
        static readonly HudTheme ThorTheme = new HudTheme(1,
            new Color(1f, 0.72f, 0.28f), new Color(0.14f, 0.09f, 0.05f),
            new Color(0.98f, 0.78f, 0.36f));
        static readonly HudTheme ChargedTheme = new HudTheme(1,
            new Color(1f, 0.90f, 0.50f), new Color(0.08f, 0.12f, 0.26f),
            new Color(1f, 0.86f, 0.46f));
        static readonly HudTheme ChariotTheme = new HudTheme(1,
            new Color(1f, 0.80f, 0.40f), new Color(0.13f, 0.08f, 0.04f),
            new Color(0.96f, 0.77f, 0.38f));

        /// <summary>
        /// The checks run in priority order: chariot, tree, the slots shared by the later strips,
        /// hammer away, charged, gauntlet fists, then the default strip.
        /// </summary>
        static void Thor(Player p, HudForm f, List<HudSlot> s)
        {
            var ride = p.GetDoodadController() as Chariot;
            if (ride != null)
            {
                Form(f, "thor_chariot", HudPaint.G.Chariot, ChariotTheme);
                // The chariot's own charge is the meter. Dash and take-off light while any charge
                // is left.
                f.Resource = ride.HudCharge;
                // In the sky: climb, dash, land. On the ground: gallop, take
                // off, leave.
                if (ride.HudInSky)
                {
                    s.Add(Slot("chariot_climb", HudPaint.G.Climb, "{jump}",
                        true));
                    s.Add(Slot("chariot_dash", HudPaint.G.Dash, "{run}", true)
                        .Cd(0f, 0f, ride.HudCharge > 0f));
                    s.Add(Slot("chariot_land", HudPaint.G.Land, "{crouch}"));
                }
                else
                {
                    s.Add(Slot("chariot_gallop", HudPaint.G.Speed, "{run}"));
                    s.Add(Slot("chariot_takeoff", HudPaint.G.Climb, "{run}",
                        true).Cd(0f, 0f, ride.HudCharge > 0f));
                    s.Add(Slot("chariot_leave", HudPaint.G.Exit, "{jump}"));
                }
                return;
            }
            // While gripping a tree, the pull's progress clamped to 0..1 is the meter; once the
            // log is in hand, slam and hurl replace it.
            if (ThorTree.Busy)
            {
                // Tearing out a tree, the pull's progress is the meter; with
                // the log in hand, slam and hurl.
                Form(f, "thor_log", HudPaint.G.Log, ThorTheme);
                if (ThorTree.Gripping)
                {
                    f.Resource = Mathf.Clamp01(ThorTree.Progress);
                    s.Add(Slot("tree_pull", HudPaint.G.TearTree, kUse, false)
                        .Cd(0f, 0f, true));
                }
                else
                {
                    s.Add(Slot("log_slam", HudPaint.G.LogSlam, "{lmb}"));
                    s.Add(Slot("log_hurl", HudPaint.G.LogHurl, "{rmb}"));
                }
                return;
            }
            // These five slots are built once and reused by the thrown, charged, fists and default
            // strips, each of which picks its own subset.
            var throwIt = Slot("throw", HudPaint.G.Throw, kThrow)
                .Cd(ThorStorm.ThrowCooldownLeft, ThorStorm.ThrowCooldownTotal)
                .Needs(HudNeed.Hammer, hammer);
            // Held, the throw key carries him into flight.
            var flight = Slot("flight", HudPaint.G.Flight, kThrow, true)
                .Cd(0f, 0f, ThorFlight.Spinning || ThorFlight.Busy)
                .Needs(HudNeed.Hammer, hammer).Kind(HudKind.Utility);
            var beam = Slot("beam", HudPaint.G.SkyBeam, kBeam)
                .Cd(ThorStorm.BeamCooldownLeft, ThorStorm.BeamCooldownTotal,
                    ThorStorm.Beaming).Needs(HudNeed.Sky, true);
            var pin = Slot("pin", HudPaint.G.Pin, "{block}{lmb}")
                .Cd(ThorMjolnir.PinCooldownLeft, 22f, false)
                .Needs(HudNeed.Mjolnir, mjolnir);
            var whirl = Slot("mighty_throw", HudPaint.G.MightyThrow, kBlockThrow, true)
                .Cd(0f, 0f, ThorStorm.Whirling)
                .Needs(HudNeed.Mjolnir, mjolnir)
                .Kind(HudKind.Utility);
            // The leap needs the charge, and that need counts as met while charged or already
            // leaping.
            var leap = Slot("sky_leap", HudPaint.G.SkyLeap, "{mmb}")
                .Cd(ThorStorm.LeapCooldownLeft, ThorStorm.LeapCooldownTotal,
                    ThorStorm.Leaping)
                // His leap lives while charged.
                .Needs(HudNeed.Charged, ThorStorm.IsCharged || ThorStorm.Leaping);
            // While whirling, the reach readout goes on the mighty throw with Mjolnir. Without
            // Mjolnir it goes on the plain throw, which is also marked active.
            if (ThorStorm.Whirling)
            {
                // The reach readout goes on the mighty throw with Mjolnir,
                // otherwise on the plain throw.
                if (mjolnir) whirl.Text = AbilityHud.Meters(ThorStorm.RangeMeters);
                else
                {
                    throwIt.Active = true;
                    throwIt.Text = AbilityHud.Meters(ThorStorm.RangeMeters);
                }
            }
            // With the hammer away, Want with false keeps beam and pin only while they are running
            // or cooling.
            if (ThorReturn.Away)
            {
                // The hammer thrown: mark and hug, the rest only while cooling.
                Form(f, "thor_thrown", HudPaint.G.Throw, ThorTheme);
                s.Add(Slot("mark", HudPaint.G.Mark, kThrow));
                s.Add(Slot("hug", HudPaint.G.Hug, "{rmb}"));
                Want(s, beam, false); Want(s, pin, false);
                return;
            }
            // Example: a charge starting at 20 s sets the peak to 20, and at 5 s the meter reads
            // 0.25. If the peak is still 0 the meter stays -1, and at 0 s the status is null.
            if (ThorStorm.IsCharged || ThorStorm.Leaping)
            {
                // The charge's own strip until the charge is spent; the meter
                // counts its seconds down from their peak.
                Form(f, "thor_charged", HudPaint.G.ThorCharged, ChargedTheme);
                int charged = ThorStorm.ChargedSeconds;
                chargePeak = Mathf.Max(chargePeak, charged);
                f.Resource = chargePeak > 0f ? charged / chargePeak : -1;
                f.Status = charged > 0 ? AbilityHud.SecondsLabel(charged) : null;
                s.Add(Slot("ground_slam", HudPaint.G.GroundSlam, "{lmb}"));
                s.Add(leap);
                s.Add(Slot("uppercut", HudPaint.G.Uppercut, "{rmb}"));
                Want(s, throwIt, hammer); Want(s, beam, hammer);
                Want(s, pin, mjolnir);
                return;
            }
            // Clearing the peak here means the next charge measures its meter from its own
            // starting seconds.
            chargePeak = 0f;
            // The fists strip needs both no weapon (or an unarmed-skill one) and the gauntlets.
            // Its other slots show only while cooling.
            if (unarmed && ThorGauntlets.LocalWorn)
            {
                // Bare-handed with the gauntlets: fists and tearing trees.
                Form(f, "thor_fists", HudPaint.G.Fists, ThorTheme);
                s.Add(Slot("fists", HudPaint.G.Fists, "{lmb}")
                    .Needs(HudNeed.Bare, true));
                s.Add(Slot("tear_tree", HudPaint.G.TearTree, kUse, false)
                    .Needs(HudNeed.Bare, true));
                Want(s, throwIt, false); Want(s, beam, false);
                Want(s, pin, false); Want(s, leap, false);
                return;
            }
            Form(f, "thor", HudPaint.G.Thor, ThorTheme);
            // Default order is throw, flight, beam, pin, mighty throw, leap. The leap is passed
            // false because it only matters while charged, so here it shows only while leaping or
            // cooling.
            Want(s, throwIt, hammer);
            Want(s, flight, hammer);
            Want(s, beam, hammer);
            Want(s, pin, mjolnir);
            Want(s, whirl, mjolnir);
            Want(s, leap, false);
        }

        // ---- Brokkr ---------------------------------------------------------
        static readonly HudTheme BrokkrTheme = new HudTheme(3,
            new Color(1f, 0.6f, 0.26f), new Color(0.12f, 0.06f, 0.03f),
            new Color(0.86f, 0.6f, 0.36f));

        // Brokkr's own kit: the throw, and the mark while the hammer is away.
        static void Brokkr(HudForm f, List<HudSlot> s)
        {
            // The throw always shows. The mark is added only while ThorReturn reports the hammer
            // away.
            Form(f, "brokkr", HudPaint.G.Brokkr, BrokkrTheme);
            s.Add(Slot("throw", HudPaint.G.Throw, kThrow)
                .Cd(ThorStorm.ThrowCooldownLeft, ThorStorm.ThrowCooldownTotal));
            if (ThorReturn.Away)
            {
                s.Add(Slot("mark", HudPaint.G.Mark, kThrow));
            }
        }

        // ---- Kvasir ---------------------------------------------------------
        static readonly HudTheme KvasirTheme = new HudTheme(2,
            new Color(1f, 0.76f, 0.30f), new Color(0.09f, 0.10f, 0.05f),
            new Color(0.6f, 0.84f, 0.38f));
        static readonly HudTheme GhostTheme  = new HudTheme(2,
            new Color(0.74f, 0.86f, 1f), new Color(0.07f, 0.08f, 0.17f),
            new Color(0.76f, 0.86f, 1f));
        // The crocodilian head carries green; the bar goes with it.
        static readonly HudTheme GatorTheme  = new HudTheme(2,
            new Color(0.56f, 0.86f, 0.36f), new Color(0.04f, 0.09f, 0.05f),
            new Color(0.63f, 0.83f, 0.43f));
        static readonly HudTheme SwarmTheme  = new HudTheme(2,
            new Color(1f, 0.86f, 0.22f), new Color(0.12f, 0.09f, 0.02f),
            new Color(0.9f, 0.78f, 0.36f));
        static readonly HudTheme EarthTheme  = new HudTheme(2,
            new Color(0.86f, 0.64f, 0.38f), new Color(0.1f, 0.07f, 0.04f),
            new Color(0.74f, 0.6f, 0.4f));

        /// <summary>
        /// The checks run in priority order: possession, earth ball, hive, book, ghost, then the
        /// weapon-based default strip.
        /// </summary>
        static void Kvasir(Player p, HudForm f, List<HudSlot> s)
        {
            if (KvasirPossession.Active)
            {
                // Possessing: the time left is the meter.
                float left = KvasirPossession.TimeLeft;
                // A negative TimeLeft leaves the meter at -1 and the status null. A TimeTotal of 0
                // also gives -1 rather than dividing by zero.
                if (left >= 0f)
                {
                    f.Resource = KvasirPossession.TimeTotal > 0f
                        ? Mathf.Clamp01(left / KvasirPossession.TimeTotal) : -1f;
                    f.Status = AbilityHud.Seconds(left);
                }
                if (KvasirGator.Active)
                {
                    // In the gator: bite, lunge, dive, and the way out.
                    Form(f, "kvasir_gator", HudPaint.G.Gator, GatorTheme);
                    s.Add(Slot("gator_bite", HudPaint.G.Bite, "{lmb}"));
                    s.Add(Slot("gator_lunge", HudPaint.G.Lunge, "{rmb}"));
                    s.Add(Slot("gator_deep", HudPaint.G.Dive, "{crouch}"));
                    s.Add(Slot("possess_exit", HudPaint.G.Exit, "{mmb}"));
                }
                else
                {
                    Form(f, "kvasir_possess", HudPaint.G.Possess, GhostTheme);
                    s.Add(Slot("possess_exit", HudPaint.G.Exit, "{mmb}"));
                }
                return;
            }
            if (KvasirEarthBall.Busy)
            {
                // In the earth ball: its health is the meter.
                Form(f, "kvasir_ball", HudPaint.G.EarthBall, EarthTheme);
                // The meter needs both the ball being occupied and a positive MaxHealth; 30 of 120
                // gives 0.25 and that share as a percentage.
                if (KvasirEarthBall.InBall
                    && KvasirEarthBall.MaxHealth > 0f)
                {
                    float ballHp = Mathf.Clamp01(KvasirEarthBall.Health
                        / KvasirEarthBall.MaxHealth);
                    f.Resource = ballHp;
                    f.Status = AbilityHud.Percent(ballHp);
                }
                s.Add(Slot("ball_roll", HudPaint.G.EarthBall, "{move}"));
                s.Add(Slot("ball_drive", HudPaint.G.Speed, "{run}"));
                s.Add(Slot("ball_break", HudPaint.G.Exit, kBark));
                return;
            }
            if (KvasirHive.Busy)
            {
                // As a swarm, the flight time left is the meter.
                bool swarm = KvasirHive.Current == KvasirHive.Form.Swarm;
                Form(f, swarm ? "kvasir_swarm" : "kvasir_hive",
                    swarm ? HudPaint.G.Swarm : HudPaint.G.Hive, SwarmTheme);
                if (swarm)
                {
                    // Flooring the duration at 1 s keeps the division safe. A configured 0 is read
                    // as 1, so the meter fills whenever any time is left.
                    float life = Mathf.Max(1f, Plugin.SwarmDuration.Value);
                    f.Resource = Mathf.Clamp01(KvasirHive.TimeLeft / life);
                    f.Status = AbilityHud.Seconds(KvasirHive.TimeLeft);
                    s.Add(Slot("swarm_rise", HudPaint.G.Climb, "{jump}", true));
                    s.Add(Slot("swarm_sink", HudPaint.G.Land, "{crouch}", true));
                    s.Add(Slot("swarm_speed", HudPaint.G.Speed, "{run}"));
                }
                // The end slot shows in both swarm and hive forms.
                s.Add(Slot("hive_end", HudPaint.G.Exit, kHive));
                return;
            }
            if (KvasirBook.Reading)
            {
                // Reading the book: its charges are the meter.
                Form(f, "kvasir_book", HudPaint.G.Book, KvasirTheme);
                f.Status = bookText;
                // The meter needs a book; 4 charges gives 0.4. The close slot's "B" is fixed, not
                // read from a binding.
                if (bookCharges >= 0)
                {
                    f.Resource = Mathf.Clamp01(bookCharges / 10f);
                }
                s.Add(Slot("book_rune", HudPaint.G.Rune, "{lmb}"));
                s.Add(Slot("book_beam", HudPaint.G.BookBeam, "{rmb}", true));
                s.Add(Slot("book_orb", HudPaint.G.Orb, "{mmb}"));
                s.Add(Slot("book_close", HudPaint.G.Exit, "B"));
                return;
            }
            // In the ghost form the ghost slot is shown running, with no cooldown.
            if (KvasirAbilities.GhostActive)
            {
                // The ghost form: possess, and the ghost itself while it lasts.
                Form(f, "kvasir_ghost", HudPaint.G.Ghost, GhostTheme);
                s.Add(Slot("possess", HudPaint.G.Possess, "{lmb}"));
                s.Add(Slot("ghost", HudPaint.G.Ghost, "{mmb}")
                    .Cd(0f, 0f, true).Tint(Spirit));
                return;
            }
            // The form id favours the bow over the knife; the emblem and theme are the same for
            // all three.
            Form(f, bow ? "kvasir_bow" : knife ? "kvasir_knife" : "kvasir",
                HudPaint.G.Kvasir, KvasirTheme);
            var phase = Slot("ghost", HudPaint.G.Ghost, "{mmb}")
                .Cd(KvasirAbilities.PhaseCooldownLeft, KvasirAbilities.PhaseCooldownTotal)
                .Tint(Spirit).Needs(HudNeed.Bow, bow);
            // While aiming, the slot shows the rain's seconds.
            HudSlot sky;
            // While aiming, the slot runs with the rain's seconds as its text and carries no bow
            // requirement.
            if (KvasirSkyArrow.Aiming)
            {
                sky = Slot("sky_arrow", HudPaint.G.SkyArrow, kBlockThrow, true)
                    .Cd(0f, 0f, true);
                sky.Text = AbilityHud.Seconds(KvasirSkyArrow.RainSeconds);
            }
            else
            {
                sky = Slot("sky_arrow", HudPaint.G.SkyArrow, kBlockThrow, true)
                    .Cd(KvasirSkyArrow.CooldownLeft,
                        Plugin.SkyArrowCooldown.Value, KvasirSkyArrow.Active)
                    .Needs(HudNeed.Bow, bow);
            }
            var volley = Slot("volley", HudPaint.G.Volley, "{jump2}{lmb}")
                .Cd(KvasirAbilities.VolleyCooldownLeft, Plugin.VolleyCooldown.Value)
                .Needs(HudNeed.Bow, bow);
            // Default order is volley, phase, pounce, sky arrow, disguise, gator rest, book, hive,
            // bark, earth ball. Most are kept only when their weapon or gear is present or they
            // are still busy or cooling.
            Want(s, volley, bow);
            Want(s, phase, bow);
            var pounce = Slot("pounce", HudPaint.G.Pounce, "{block}{lmb}")
                .Cd(KvasirGrab.CooldownLeft, Plugin.GrabCooldown.Value,
                    KvasirGrab.Active)
                .Needs(HudNeed.Knife, knife);
            Want(s, pounce, knife);
            Want(s, sky, bow);
            Want(s, Slot("disguise", HudPaint.G.Disguise, "{crouch}{rmb}{lmb}")
                .Cd(KvasirDisguise.CooldownLeft, Plugin.DisguiseCooldown.Value,
                    KvasirDisguise.Hidden).Needs(HudNeed.Bow, bow), bow);
            // The gator slot shows only with rest time left, against a 300 s total.
            float gatorRest = KvasirGator.RestShown(p);
            if (gatorRest > 0f)
            {
                s.Add(Slot("gator", HudPaint.G.Gator, "{mmb}")
                    .Cd(gatorRest, 300f).Kind(HudKind.Utility));
            }
            // With 2 charges the slot shows "2/10" and is locked; at 3 or more it is unlocked.
            if (bookCharges >= 0)
            {
                // The slot's text is its charge count; locked below three
                // charges.
                var book = Slot("book", HudPaint.G.Book, "B").Kind(HudKind.Utility);
                book.Text = bookText;
                book.Locked = bookCharges < 3;
                s.Add(book);
            }
            // The hive is usable only once unlocked, and its ground requirement is always recorded
            // as met.
            Want(s, Slot("hive", HudPaint.G.Hive, kHive)
                .Cd(KvasirHive.CooldownLeft, Plugin.HiveCooldown.Value).Tint(Gold)
                .Needs(HudNeed.Ground, true).Kind(HudKind.Utility), hiveOpen);
            // Bark and earth ball share kBark and count as usable only while the bark is equipped.
            Want(s, Slot("bark", HudPaint.G.Dagger, kBark)
                .Cd(KvasirBark.CooldownLeft, Plugin.BarkCooldown.Value, KvasirBark.Busy)
                .Needs(HudNeed.Bark, barkOn).Kind(HudKind.Ultimate), barkOn);
            Want(s, Slot("earth_ball", HudPaint.G.EarthBall, kBark, true)
                .Cd(KvasirEarthBall.CooldownLeft, Plugin.EarthBallCooldown.Value)
                .Needs(HudNeed.Bark, barkOn).Kind(HudKind.Ultimate), barkOn);
        }
    }
}
