/*
 * Draws the ability overlay on each GUI repaint. Draw reads the current god's ability state from
 * other static classes and collects one Entry per icon into a shared list. It then lays the
 * entries out as a right-aligned row with greyed wipes, shading and labels. PossessionBar adds a
 * centred draining bar, and a pulsing red tint covers the screen while bleeding. Icons are built
 * once on first use: Build paints a rounded tile into a 64×64 colour array, then a per-icon
 * callback stamps strokes with Line. Countdown strings are cached by whole second, so repeated
 * repaints reuse the same text objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // On-screen ability status: a small cooldown wipe plus countdown number per ability. Icons are generated
    // procedurally (no art assets): a tinted tile with a drawn rune.
    internal static class CooldownHud
    {
        /// <summary>
        /// Side length in pixels of every generated icon; Build, Line and the fill loops all index
        /// canvases as y * IconSize + x.
        /// </summary>
        private const int IconSize = 64;

        /// <summary>
        /// Chooses which branch of Draw runs, compared against "Njord", "Thor" and "Kvasir"; any
        /// other value, null included, produces no icons.
        /// </summary>
        public static string CurrentGod;

        /// <summary>
        /// Cleared and refilled on every repaint; list order becomes left-to-right screen order.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();

        /// <summary>
        /// Indexed by the remaining swing count after clamping to 0..3, so the strings are built
        /// once instead of every frame.
        /// </summary>
        private static readonly string[] SwingText = { "0/3", "1/3", "2/3", "3/3" };

        /// <summary>
        /// Whole second the bar text was last built for; -1 forces a build on the first bar drawn.
        /// </summary>
        private static int barSeconds = -1;
        private static string barText;
        /// <summary>
        /// Cache for FormatSeconds, keyed by the rounded-up second.
        /// </summary>
        private static readonly Dictionary<int, string> secondTexts = new Dictionary<int, string>();

        /// <summary>
        /// Indexed by 3 minus hits taken, or by frost charges, after clamping to 0..3.
        /// </summary>
        private static readonly string[] ShieldText = { "0/3", "1/3", "2/3", "3/3" };

        // Kvasir's held-book charges are re-read from the item every half second; the text is rebuilt only when
        // the count changes.
        private static float nextBookRead;
        /// <summary>
        /// -1 means no tome is held, which hides the book entry; the -1 start also makes the first
        /// read rebuild the text.
        /// </summary>
        private static int bookCharges = -1;
        private static string bookText;

        /// <summary>
        /// Created lazily inside Draw because GUI.skin is only usable during a GUI call; the font
        /// size is reassigned each draw so it follows the screen height.
        /// </summary>
        private static GUIStyle label;
        private static GUIStyle barLabel;

        // --- textures --------------------------------------------------------

        private static Texture2D storm, snow, eye, serpent, book, pixel, tentacles, volley, disguise, skyArrow, ghost, hammer, leap, bubble, knife;

        /// <summary>
        /// One icon slot. Left and Total drive the grey cooldown wipe, Active keeps the icon
        /// bright, and Text and Shade are optional extras.
        /// </summary>
        private struct Entry
        {
            public Texture2D Icon;
            public float Left;
            public float Total;
            public bool Active;
            public string Text;   // overrides the countdown number
            public float Shade;   // 0..1 darken overlay (shield hits taken / health lost)
        }

        public static void Draw()
        {
            Player p = Player.m_localPlayer;
            // Only the Repaint pass draws, so layout and input passes return before the list is
            // rebuilt; nothing shows for a missing or dead player or before the game HUD exists.
            if (p == null || p.IsDead() || Event.current.type != EventType.Repaint || Hud.instance == null) return;
            if (NjordBubble.Bleeding)
            {
                Color prev = GUI.color;
                // Alpha swings between 0.07 and 0.13 with a period of about 2.1 s (2π/3).
                GUI.color = new Color(0.8f, 0.05f, 0.03f, 0.1f + 0.03f * Mathf.Sin(Time.time * 3f));
                // Pixel is white, so GUI.color alone sets the tint of the full-screen rectangle.
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Pixel);
                GUI.color = prev;
            }

            if (AbilityHud.Replacing)
            {
                // ability bar replaced: only Kvasir's possession countdown stays
                if (CurrentGod == "Kvasir" && KvasirPossession.TimeLeft >= 0f)
                    PossessionBar(KvasirPossession.TimeLeft, KvasirPossession.TimeTotal);
                return;
            }

            // Rebuilt from scratch each repaint; nothing carries over from the previous frame.
            entries.Clear();
            if (CurrentGod == "Njord")
            {
                // Njord's frost icon appears only while it is cooling, against a fixed 30 s total.
                if (NjordFrost.CooldownLeft > 0f) Add(Snow, NjordFrost.CooldownLeft, 30f, false);
                if (NjordBubble.Active)
                {
                    // bubble up: missing health alongside the duration
                    entries.Add(new Entry { Icon = Bubble, Active = true, Text = NjordBubble.Status });
                    // Second bubble entry: Shade darkens the top part of the icon by the health
                    // lost, e.g. 0.25 veils the top quarter.
                    entries.Add(new Entry { Icon = Bubble, Active = true, Text = NjordBubble.HealthText, Shade = NjordBubble.HealthLost });
                }
                else if (NjordBubble.CooldownLeft > 0f) Add(Bubble, NjordBubble.CooldownLeft, 300f, false);
                // While frost charges remain, a snowflake slot shows the charges; otherwise the
                // tentacle cooldown entry is always added, so the icon stays visible at zero as a
                // plain white tile with no label.
                if (NjordTentacles.FrostCharges > 0)
                    entries.Add(new Entry { Icon = Snow, Active = true, Text = ShieldText[Mathf.Clamp(NjordTentacles.FrostCharges, 0, 3)] });
                else
                    Add(Tentacles, NjordTentacles.CooldownLeft, NjordTentacles.CooldownTotal, NjordTentacles.Held);
                // A running broken timer takes precedence. Otherwise remaining hits show, e.g.
                // HitsTaken 1 gives "2/3" with the top third shaded. Active follows Up, so a
                // lowered shield that took hits keeps its text but is not highlighted.
                if (NjordTentacleShield.BrokenLeft > 0f) Add(Tentacles, NjordTentacleShield.BrokenLeft, Plugin.TentacleShieldBroken.Value, false);
                else if (NjordTentacleShield.Up || NjordTentacleShield.HitsTaken > 0)
                    entries.Add(new Entry { Icon = Tentacles, Active = NjordTentacleShield.Up, Text = ShieldText[Mathf.Clamp(3 - NjordTentacleShield.HitsTaken, 0, 3)], Shade = NjordTentacleShield.HitsTaken / 3f });
                if (NjordSwing.Active)
                    entries.Add(new Entry { Icon = Leap, Active = true, Text = SwingText[Mathf.Clamp(NjordSwing.SwingsLeft, 0, 3)] });
                else if (NjordSwing.CooldownLeft > 0f) Add(Leap, NjordSwing.CooldownLeft, 26f, false);

                // Both icons appear together once either cooldown runs or the patch is worn, so a
                // ready ability shows as a plain icon beside a cooling one.
                if (WorldEater.BeamCooldownLeft > 0f || WorldEater.SerpentCooldownLeft > 0f || WorldEater.PatchWorn)
                {
                    // The eye counts as active while Busy but not Shielded, and the serpent while
                    // Shielded, so at most one of the pair is highlighted.
                    Add(Eye, WorldEater.BeamCooldownLeft, Plugin.EyeBeamCooldown.Value, WorldEater.Busy && !WorldEater.Shielded);
                    Add(Serpent, WorldEater.SerpentCooldownLeft, Plugin.SerpentCooldown.Value, WorldEater.Shielded);
                }
                // Same pairing as above: holding the cane, or either cooldown running, shows both
                // the storm and ice icons.
                if (NjordCane.HasCane(p) || NjordCane.StormCooldownLeft > 0f || NjordCane.IceCooldownLeft > 0f)
                {
                    Add(Storm, NjordCane.StormCooldownLeft, Plugin.StormCooldown.Value, StormControl.Active);
                    Add(Snow, NjordCane.IceCooldownLeft, Plugin.IceCooldown.Value, false);
                }
            }
            else if (CurrentGod == "Thor")
            {
                // While whirling, the hammer slot shows the range text instead of the throw
                // cooldown.
                if (ThorStorm.Whirling)
                    entries.Add(new Entry { Icon = Hammer, Active = true, Text = Loc.T("lad_hud_meters", ThorStorm.RangeMeters) });
                else if (ThorStorm.ThrowCooldownLeft > 0f)
                    Add(Hammer, ThorStorm.ThrowCooldownLeft, ThorStorm.ThrowCooldownTotal, false);
                // The pin cooldown uses a second hammer icon with a fixed 22 s total.
                if (ThorMjolnir.PinCooldownLeft > 0f) Add(Hammer, ThorMjolnir.PinCooldownLeft, 22f, false);
                if (ThorStorm.Beaming || ThorStorm.BeamCooldownLeft > 0f)
                    Add(Storm, ThorStorm.BeamCooldownLeft, ThorStorm.BeamCooldownTotal, ThorStorm.Beaming);
                if (ThorStorm.IsCharged || ThorStorm.Leaping || ThorStorm.LeapCooldownLeft > 0f)
                {
                    // Text stays null while cooling or uncharged, so the label falls back to the
                    // countdown or the active text; only when off cooldown and charged does it
                    // show the charged seconds.
                    float left = ThorStorm.LeapCooldownLeft;
                    entries.Add(new Entry { Icon = Leap, Left = left, Total = ThorStorm.LeapCooldownTotal, Active = ThorStorm.Leaping,
                        Text = left > 0 || !ThorStorm.IsCharged ? null : Loc.T("lad_hud_seconds", ThorStorm.ChargedSeconds) });
                }
            }
            else if (CurrentGod == "Kvasir")
            {
                // left+total = cooldown wipe, shown only while it counts down; a live countdown is the text
                // alone (just-used windows count down too, so Active is false — the wipe already says "used")
                Add(Volley, KvasirAbilities.VolleyCooldownLeft, Plugin.VolleyCooldown.Value, false);
                // A negative TimeLeft means no possession; exactly 0 still counts as possessed.
                float possLeft = KvasirPossession.TimeLeft;
                if (possLeft >= 0f)
                {
                    // Marked active so the ghost stays bright; the countdown comes from the text,
                    // not from Left.
                    entries.Add(new Entry { Icon = Ghost, Active = true, Text = FormatSeconds(possLeft) });
                    PossessionBar(possLeft, KvasirPossession.TimeTotal);
                }
                else
                    Add(Ghost, KvasirAbilities.PhaseCooldownLeft, KvasirAbilities.PhaseCooldownTotal, KvasirAbilities.GhostActive);
                // Rest is drawn as a cooldown against a fixed 300 s total and only while above
                // zero.
                if (KvasirGator.RestShown(p) > 0f) Add(Leap, KvasirGator.RestShown(p), 300f, false);
                Add(Knife, KvasirGrab.CooldownLeft, Plugin.GrabCooldown.Value, false);
                Add(Disguise, KvasirDisguise.CooldownLeft, Plugin.DisguiseCooldown.Value, KvasirDisguise.Hidden);
                if (KvasirSkyArrow.Aiming)
                    entries.Add(new Entry { Icon = SkyArrow, Active = true, Text = Loc.T("lad_hud_seconds", KvasirSkyArrow.RainSeconds) });
                else Add(SkyArrow, KvasirSkyArrow.CooldownLeft, Plugin.SkyArrowCooldown.Value, false);
                // nextBookRead starts at 0, so the first draw reads at once; later reads happen at
                // most every 0.5 s.
                if (Time.time >= nextBookRead)
                {
                    // read the held tome's charges off the item, twice a second
                    nextBookRead = Time.time + 0.5f;
                    ItemDrop.ItemData tome = KvasirBook.EquippedBook(p);
                    // -1 when no tome is equipped, which hides the entry through the check below.
                    int charges = tome != null ? KvasirBook.Charges(tome) : -1;
                    if (charges != bookCharges)
                    {
                        bookCharges = charges;
                        // rebuilt only when the charge count changes
                        bookText = charges + "/10";
                    }
                }
                // Below 3 charges, Left 1 of Total 1 makes the entry cooling unless reading, so
                // the icon is greyed and fully veiled with its charge text (e.g. 2 charges gives a
                // dark "2/10"); at 3 or more it draws bright.
                if (bookCharges >= 0)
                    entries.Add(new Entry { Icon = Book, Left = bookCharges < 3 ? 1f : 0f,
                        Total = 1f, Active = KvasirBook.Reading, Text = bookText });
            }

            if (entries.Count == 0) return;
            // Example: at 1440 px high, scale is about 1.33, giving 64 px icons with 13.3 px gaps.
            float scale = Screen.height / 1080f;        // icons ~48 px at 1080p, 96 at 4K
            float size = 48f * scale;
            float gap = 10f * scale;
            float y = Screen.height * 0.3f;
            // The row starts 30% down the screen, with its first slot 24·scale from the right
            // edge.
            float x = Screen.width - 24f * scale - size;   // rightmost of the column; others extend leftward
            if (label == null)
                label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold };
            label.fontSize = Mathf.RoundToInt(16f * scale);
            Color prevColor = GUI.color;
            // Walking backward while x moves left puts the last entry at the right edge; entries
            // A, B, C end up with C rightmost and A leftmost, so list order reads left to right.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                Entry e = entries[i];
                Rect r = new Rect(x, y, size, size);
                // a cooldown reads greyed until it reaches 0
                bool cooling = e.Left > 0f && !e.Active;
                // Active and idle entries both draw full white; only cooling entries are tinted
                // grey.
                GUI.color = e.Active ? new Color(1f, 1f, 1f, 1f)
                          : cooling ? new Color(0.45f, 0.45f, 0.45f, 0.9f) : Color.white;
                GUI.DrawTexture(r, e.Icon);
                if (cooling && e.Total > 0f)
                {
                    // cooldown wipe: black veil over everything above the remaining fraction, so the icon
                    // fills up bottom -> top as the ability comes off cooldown
                    float pct = Mathf.Clamp01(e.Left / e.Total);
                    GUI.color = new Color(0f, 0f, 0f, 0.55f);
                    GUI.DrawTexture(new Rect(r.x, r.y, r.width, r.height * pct), Pixel);
                }
                // Shade is independent of cooling and is drawn after the wipe, so both overlays
                // can stack.
                if (e.Shade > 0f)
                {
                    GUI.color = new Color(0f, 0f, 0f, 0.6f);
                    GUI.DrawTexture(new Rect(r.x, r.y, r.width, r.height * e.Shade), Pixel);
                }
                // An idle entry (not cooling, not active, no text) gets no label.
                if (cooling || e.Active || e.Text != null)
                {
                    // Priority: explicit text, then the localized active label, then the
                    // countdown.
                    string text = e.Text ?? (e.Active ? Loc.T("lad_hud_active") : FormatSeconds(e.Left));
                    // The label box is twice the icon width and centred under it, so longer text
                    // isn't cut off at the icon's edges.
                    var tr = new Rect(r.x - size * 0.5f, r.yMax + 2f * scale, size * 2f, 24f * scale);
                    GUI.color = Color.black;
                    // A black copy one pixel down-right is drawn first as a drop shadow under the
                    // coloured text.
                    GUI.Label(new Rect(tr.x + 1, tr.y + 1, tr.width, tr.height), text, label);
                    GUI.color = e.Active ? new Color(0.7f, 0.9f, 1f) : Color.white;
                    GUI.Label(tr, text, label);
                }
                x -= size + gap;
            }
            // Restores the caller's GUI colour after all the per-entry tints.
            GUI.color = prevColor;
        }

        // Big draining bar while Kvasir is possessed. Turns red and pulses in the last 5 seconds of the body.
        private static void PossessionBar(float left, float total)
        {
            // Uses the same height-based scale as Draw, so the bar keeps its proportions at any
            // resolution.
            float scale = Screen.height / 1080f;
            float w = 420f * scale, h = 16f * scale;
            // Centred horizontally, 11% of the screen height from the top.
            Rect bar = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.11f, w, h);
            // The text is rebuilt only when the rounded-up second changes; 7.9 and 7.1 both give 8
            // and reuse the same string.
            int seconds = Mathf.CeilToInt(left);
            if (seconds != barSeconds)
            {
                barSeconds = seconds;
                // one string per bar second
                barText = Loc.T("lad_hud_possess", FormatSeconds(left));
            }
            if (barLabel == null)
                barLabel = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerCenter, fontStyle = FontStyle.Bold };
            barLabel.fontSize = Mathf.RoundToInt(20f * scale);

            // In the last 5 s, alpha oscillates between 0.3 and 1.0 with a period of about 0.63 s.
            bool low = left <= 5f;
            float pulse = low ? 0.65f + 0.35f * Mathf.Sin(Time.time * 10f) : 1f;
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            // A black frame 2·scale larger on each side is drawn first, behind the fill.
            GUI.DrawTexture(new Rect(bar.x - 2f * scale, bar.y - 2f * scale, bar.width + 4f * scale, bar.height + 4f * scale), Pixel);
            // A Total of zero or less draws an empty bar rather than dividing by it.
            float pct = total > 0f ? Mathf.Clamp01(left / total) : 0f;
            GUI.color = low ? new Color(0.95f, 0.25f, 0.2f, pulse) : new Color(0.6f, 0.8f, 1f, 0.9f);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * pct, bar.height), Pixel);
            // The label box sits just above the bar and is bottom-anchored, so the text rests on
            // the bar.
            var tr = new Rect(bar.x, bar.y - 30f * scale, bar.width, 28f * scale);
            GUI.color = Color.black;
            GUI.Label(new Rect(tr.x + 1, tr.y + 1, tr.width, tr.height), barText, barLabel);
            GUI.color = low ? new Color(1f, 0.55f, 0.5f, pulse) : new Color(0.85f, 0.93f, 1f, 1f);
            GUI.Label(tr, barText, barLabel);
            GUI.color = prev;
        }

        /// <summary>
        /// Leaves Text null and Shade 0, so the label comes from Left and Active alone.
        /// </summary>
        private static void Add(Texture2D icon, float left, float total, bool active)
            => entries.Add(new Entry { Icon = icon, Left = left, Total = total, Active = active });

        private static Texture2D Pixel
        {
            get
            {
                // Built once as a 1×1 white texture. Every flat rectangle stretches it and gets
                // its colour from GUI.color.
                if (pixel == null)
                {
                    pixel = new Texture2D(1, 1);
                    pixel.SetPixel(0, 0, Color.white);
                    pixel.Apply();
                }
                return pixel;
            }
        }

        // Whole seconds, as "m:ss" from a minute up; each distinct value is formatted once and cached.
        private static string FormatSeconds(float seconds)
        {
            // Rounds up, so a countdown shows 1 until it has fully expired; 0.4 gives "1", and 0
            // or small negatives give "0".
            int rounded = Mathf.CeilToInt(seconds);
            string text;
            if (!secondTexts.TryGetValue(rounded, out text))
            {
                // From a minute up: 59.2 rounds to 60 and gives "1:00", and 125 gives "2:05";
                // smaller values are the plain number.
                text = rounded >= 60 ? (rounded / 60) + ":" + (rounded % 60).ToString("00") : rounded.ToString();
                // The cache grows by one string per distinct whole second ever shown.
                secondTexts[rounded] = text;
            }
            return text;
        }

        private static Texture2D Storm
        {
            get
            {
                // Canvas row 0 is the bottom of the texture (SetPixels fills bottom to top), so
                // the cloud at y 34–45 sits high and the bolt zigzags down to y 10.
                if (storm == null) storm = Build(new Color(0.22f, 0.25f, 0.35f), (canvas) =>
                {
                    // cloud
                    for (int y = 0; y < IconSize; y++)
                        for (int x = 0; x < IconSize; x++)
                        {
                            var v = new Vector2(x, y);
                            if (Vector2.Distance(v, new Vector2(24, 42)) < 10 || Vector2.Distance(v, new Vector2(36, 45)) < 12 ||
                                Vector2.Distance(v, new Vector2(46, 40)) < 8 || (y > 34 && y < 42 && x > 16 && x < 52))
                                canvas[y * IconSize + x] = new Color(0.85f, 0.88f, 0.95f, 1f);
                        }
                    // lightning bolt
                    Line(canvas, new Vector2(34, 32), new Vector2(27, 22), 2f);
                    Line(canvas, new Vector2(27, 22), new Vector2(35, 22), 2f);
                    Line(canvas, new Vector2(35, 22), new Vector2(28, 10), 2f);
                });
                return storm;
            }
        }

        private static Texture2D Snow
        {
            get
            {
                if (snow == null) snow = Build(new Color(0.30f, 0.50f, 0.65f), (canvas) =>
                {
                    // six-pointed snowflake
                    Vector2 c = new Vector2(32, 32);
                    // Six spokes of length 20, spaced every 60° around the centre.
                    for (int i = 0; i < 6; i++)
                    {
                        float a = i * Mathf.PI / 3f;
                        var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        Vector2 tip = c + d * 20f;
                        Line(canvas, c, tip, 2f);
                        // two side barbs near the tip
                        Vector2 b = c + d * 13f;
                        // n is perpendicular to the spoke, so d ± n points 45° off it; each barb
                        // is about 7 px long (5·√2).
                        Vector2 n = new Vector2(-d.y, d.x);
                        Line(canvas, b, b + (d + n) * 5f, 1.5f);
                        Line(canvas, b, b + (d - n) * 5f, 1.5f);
                    }
                });
                return snow;
            }
        }

        private static Texture2D Eye
        {
            get
            {
                if (eye == null) eye = Build(new Color(0.25f, 0.45f, 0.15f), (canvas) =>
                {
                    // almond outline
                    Vector2 prev = new Vector2(12, 32);
                    // Upper arc: a half sine from x 12 to 52, peaking 12 px above the centre line
                    // at x 32; the second loop mirrors it below.
                    for (int i = 1; i <= 20; i++)
                    {
                        float t = i / 20f;
                        float x = 12 + t * 40;
                        var p = new Vector2(x, 32 + Mathf.Sin(t * Mathf.PI) * 12f);
                        Line(canvas, prev, p, 2f);
                        prev = p;
                    }
                    prev = new Vector2(12, 32);
                    for (int i = 1; i <= 20; i++)
                    {
                        float t = i / 20f;
                        float x = 12 + t * 40;
                        var p = new Vector2(x, 32 - Mathf.Sin(t * Mathf.PI) * 12f);
                        Line(canvas, prev, p, 2f);
                        prev = p;
                    }
                    // iris / pupil
                    for (int r = 0; r < 6; r++)
                        Line(canvas, new Vector2(32 - r, 32), new Vector2(32 + r, 32), 6 - r);
                });
                return eye;
            }
        }

        private static Texture2D Serpent
        {
            get
            {
                if (serpent == null) serpent = Build(new Color(0.10f, 0.25f, 0.45f), (canvas) =>
                {
                    // S-curve serpent with head
                    Vector2 prev = new Vector2(10, 14);
                    // 30 segments climb diagonally with a sine wiggle, thinning from 4.5 to 2.5
                    // wide toward the head.
                    for (int i = 1; i <= 30; i++)
                    {
                        float t = i / 30f;
                        var p = new Vector2(10 + t * 34, 14 + t * 30 + Mathf.Sin(t * 9) * 5);
                        Line(canvas, prev, p, 4.5f - t * 2f);
                        prev = p;
                    }
                    // head
                    Line(canvas, prev, prev + new Vector2(10, 2), 3f);
                    Line(canvas, prev, prev + new Vector2(9, -5), 2f);
                });
                return serpent;
            }
        }

        private static Texture2D Book
        {
            get
            {
                if (book == null) book = Build(new Color(0.45f, 0.30f, 0.12f), (canvas) =>
                {
                    // open book viewed from above: spine with page lines fanning left and right
                    Line(canvas, new Vector2(32, 16), new Vector2(32, 48), 1.5f);
                    for (int i = 0; i < 4; i++)
                    {
                        float y = 22 + i * 7f;
                        Line(canvas, new Vector2(15, y), new Vector2(28, y + 1), 1.2f);
                        Line(canvas, new Vector2(36, y + 1), new Vector2(49, y), 1.2f);
                    }
                    // The two top edges meet at the spine in a shallow V.
                    Line(canvas, new Vector2(12, 14), new Vector2(32, 16), 2f);
                    Line(canvas, new Vector2(32, 16), new Vector2(52, 14), 2f);
                });
                return book;
            }
        }

        private static Texture2D Tentacles
        {
            get
            {
                if (tentacles == null) tentacles = Build(new Color(0.1f, 0.45f, 0.5f), (canvas) =>
                {
                    // three wavy tentacles
                    for (int k = 0; k < 3; k++)
                    {
                        // Roots at x 18, 32 and 46; adding k to the phase keeps the three waves
                        // out of step.
                        float root = 18 + k * 14f;
                        var prev = new Vector2(root, 12);
                        for (int i = 1; i <= 20; i++)
                        {
                            float t = i / 20f;
                            var p = new Vector2(root + Mathf.Sin(t * 9f + k) * 5f, 12 + t * 40f);
                            // Each tentacle thins from 3.2 wide at the root to 1.2 at the tip.
                            Line(canvas, prev, p, 3.2f - t * 2f);
                            prev = p;
                        }
                    }
                });
                return tentacles;
            }
        }

        private static Texture2D Volley
        {
            get
            {
                if (volley == null) volley = Build(new Color(0.25f, 0.45f, 0.15f), (canvas) =>
                {
                    // three little arrows (a volley)
                    for (int k = 0; k < 3; k++)
                    {
                        // Shafts at x 20, 32 and 44, with arrowheads at the top (y 14).
                        float x = 20 + k * 12f;
                        Line(canvas, new Vector2(x, 52), new Vector2(x, 16), 2f);
                        Line(canvas, new Vector2(x, 14), new Vector2(x - 5, 22), 2f);
                        Line(canvas, new Vector2(x, 14), new Vector2(x + 5, 22), 2f);
                    }
                });
                return volley;
            }
        }

        private static Texture2D Disguise
        {
            get
            {
                if (disguise == null) disguise = Build(new Color(0.2f, 0.38f, 0.18f), (canvas) =>
                {
                    // hood silhouette
                    for (int y = 0; y < IconSize; y++)
                        for (int x = 0; x < IconSize; x++)
                        {
                            var v = new Vector2(x, y);
                            // Three overlapping discs are written directly, without Line's tile
                            // check.
                            if (Vector2.Distance(v, new Vector2(22, 26)) < 11 || Vector2.Distance(v, new Vector2(42, 26)) < 11 ||
                                Vector2.Distance(v, new Vector2(32, 36)) < 13)
                                canvas[y * IconSize + x] = new Color(0.6f, 0.85f, 0.45f, 1f);
                        }
                });
                return disguise;
            }
        }

        private static Texture2D SkyArrow
        {
            get
            {
                if (skyArrow == null) skyArrow = Build(new Color(0.25f, 0.3f, 0.6f), (canvas) =>
                {
                    // arrow pointing straight up
                    Line(canvas, new Vector2(32, 10), new Vector2(32, 54), 2.5f);
                    Line(canvas, new Vector2(32, 56), new Vector2(22, 42), 2.5f);
                    Line(canvas, new Vector2(32, 56), new Vector2(42, 42), 2.5f);
                    Line(canvas, new Vector2(32, 12), new Vector2(24, 6), 2f);
                    Line(canvas, new Vector2(32, 12), new Vector2(40, 6), 2f);
                });
                return skyArrow;
            }
        }

        private static Texture2D Ghost
        {
            get
            {
                if (ghost == null) ghost = Build(new Color(0.30f, 0.40f, 0.65f), (canvas) =>
                {
                    // ghost: dome head, wavy body, two eyes
                    for (int y = 0; y < IconSize; y++)
                        for (int x = 0; x < IconSize; x++)
                        {
                            var v = new Vector2(x, y);
                            bool head = Vector2.Distance(v, new Vector2(32, 38)) < 14;
                            // Body spans x 19–45 and y 15–38; below y 20, only columns where x/5
                            // is odd are filled, e.g. x 20–24 empty and 25–29 filled, which gives
                            // a ragged hem.
                            bool body = x > 18 && x < 46 && y > 14 && y <= 38 && (y >= 20 || ((x / 5) % 2) != 0);
                            // Eye pixels are left untouched, so the tile colour shows through as
                            // two dark spots.
                            bool eye = Vector2.Distance(v, new Vector2(26, 40)) < 3 || Vector2.Distance(v, new Vector2(38, 40)) < 3;
                            if ((head || body) && !eye)
                                canvas[y * IconSize + x] = new Color(0.9f, 0.95f, 1f, 1f);
                        }
                });
                return ghost;
            }
        }

        private static Texture2D Hammer
        {
            get
            {
                if (hammer == null) hammer = Build(new Color(0.20f, 0.35f, 0.60f), (canvas) =>
                {
                    // Vertical handle, with a thick horizontal head near the top (y 44).
                    Line(canvas, new Vector2(32, 12), new Vector2(32, 40), 2.5f);
                    Line(canvas, new Vector2(18, 44), new Vector2(46, 44), 6f);
                });
                return hammer;
            }
        }
        private static Texture2D Leap
        {
            get
            {
                if (leap == null) leap = Build(new Color(0.15f, 0.45f, 0.60f), (canvas) =>
                {
                    // Shaft with an arrowhead at the top, pointing upward.
                    Line(canvas, new Vector2(32, 12), new Vector2(32, 50), 2.5f);
                    Line(canvas, new Vector2(32, 52), new Vector2(20, 38), 2.5f);
                    Line(canvas, new Vector2(32, 52), new Vector2(44, 38), 2.5f);
                });
                return leap;
            }
        }
        private static Texture2D Bubble
        {
            get
            {
                if (bubble == null) bubble = Build(new Color(0.15f, 0.40f, 0.65f), (canvas) =>
                {
                    // Starts at angle 0 on the radius-18 circle, so the last of the 32 segments
                    // returns exactly to this point and closes the ring.
                    Vector2 prev = new Vector2(50, 32);
                    for (int i = 1; i <= 32; i++)
                    {
                        float a = i * Mathf.PI * 2f / 32;
                        var p = new Vector2(32 + Mathf.Cos(a) * 18, 32 + Mathf.Sin(a) * 18);
                        Line(canvas, prev, p, 1.8f);
                        prev = p;
                    }
                    // A short stroke inside the ring, drawn on top of the outline.
                    Line(canvas, new Vector2(23, 38), new Vector2(27, 43), 2f);
                });
                return bubble;
            }
        }
        private static Texture2D Knife
        {
            get
            {
                if (knife == null) knife = Build(new Color(0.5f, 0.15f, 0.12f), (canvas) =>
                {
                    // a pair of crossed knives
                    Line(canvas, new Vector2(18, 16), new Vector2(26, 24), 4f);
                    Line(canvas, new Vector2(20, 30), new Vector2(32, 18), 2.5f);
                    Line(canvas, new Vector2(26, 24), new Vector2(48, 48), 3.5f);
                    Line(canvas, new Vector2(30, 24), new Vector2(48, 48), 1.5f);
                });
                return knife;
            }
        }

        // Builds an icon: a rounded-square tile of the given tint (with a highlight border) topped with
        // programmatically-drawn rune strokes. The tile is what makes the icons legible as distinct abilities
        // at a glance; the rune (lightning bolt, eye, serpent, wave, disguise) tells you which one.
        private static Texture2D Build(Color tile, System.Action<Color[]> symbol)
        {
            // Filled row by row, bottom to top, then handed to the symbol callback before becoming
            // a texture.
            var canvas = new Color[IconSize * IconSize];
            for (int y = 0; y < IconSize; y++)
                for (int x = 0; x < IconSize; x++)
                {
                    // dx and dy measure how far the pixel lies beyond an inner square of ±22
                    // around the centre 31.5; r is the Euclidean distance from that square, which
                    // rounds the corners with radius 9.5.
                    float dx = Mathf.Max(Mathf.Abs(x - 31.5f) - 22f, 0f);
                    float dy = Mathf.Max(Mathf.Abs(y - 31.5f) - 22f, 0f);
                    float r = Mathf.Sqrt(dx * dx + dy * dy);   // distance outside the rounded tile
                    // Corner pixel (0,0) has dx = dy = 9.5, r ≈ 13.4, so it is transparent; edge
                    // midpoint (0,32) has r = 9.5 and is kept.
                    if (r > 9.5f) { canvas[y * IconSize + x] = Color.clear; continue; }
                    // Vertical gradient: rows near y 0 (the bottom) get 0.6× the tint, and rows
                    // near the top approach 1.3×.
                    Color c = Color.Lerp(tile * 0.6f, tile * 1.3f, y / (float)IconSize);
                    if (r > 7.5f || x < 2 || x > 61 || y < 2 || y > 61)   // rim / soft edge
                        c = Color.Lerp(c, Color.white, 0.35f);
                    // Multiplying a Color scales alpha too (tile * 0.6 has alpha 0.6), so alpha is
                    // forced back to opaque.
                    c.a = 1f;
                    canvas[y * IconSize + x] = c;
                }
            // Runs after the tile is painted, because Line uses the tile's alpha to keep strokes
            // inside it.
            symbol(canvas);
            // No mipmaps; bilinear filtering smooths the 64 px art when it is drawn at 48·scale.
            var t = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            t.SetPixels(canvas);
            t.Apply();
            return t;
        }

        // Stamps a thick stroke onto the canvas, only over pixels of the tile.
        private static void Line(Color[] canvas, Vector2 from, Vector2 to, float width)
        {
            float len = Vector2.Distance(from, to);
            // Samples about every half pixel so the stamped discs overlap; a zero-length line
            // still gets one step and stamps a dot.
            int steps = Mathf.Max(1, Mathf.CeilToInt(len * 2));
            for (int s = 0; s <= steps; s++)
            {
                Vector2 p = Vector2.Lerp(from, to, s / (float)steps);
                // Stamps a disc of radius width: 2.5 gives r = 3 and keeps offsets with ox² + oy²
                // ≤ 6.25.
                int r = Mathf.CeilToInt(width);
                for (int oy = -r; oy <= r; oy++)
                    for (int ox = -r; ox <= r; ox++)
                    {
                        if (ox * ox + oy * oy > width * width) continue;
                        int xx = Mathf.RoundToInt(p.x) + ox, yy = Mathf.RoundToInt(p.y) + oy;
                        if (xx < 0 || xx >= IconSize || yy < 0 || yy >= IconSize) continue;
                        // Transparent corner pixels are skipped, so strokes are clipped to the
                        // rounded tile.
                        if (canvas[yy * IconSize + xx].a <= 0f) continue;   // stay inside the tile
                        canvas[yy * IconSize + xx] = new Color(0.95f, 0.95f, 0.95f, 1f);
                    }
            }
        }
    }
}
