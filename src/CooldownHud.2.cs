/*
 * Draws the local player's ability HUD as a horizontal row of icons near the right edge of the
 * screen, 30% of the way down, with cooldown masks and labels under them. Each call to Draw clears
 * and refills a shared entry list according to CurrentGod, reading the ability classes' static
 * state, and then lays the entries out from right to left. Icon textures are painted on first use:
 * a property getter calls Build for the rounded tile, whose callback strokes the symbol with Line,
 * and the result is cached in a static field. Draw reads Event.current and uses GUI drawing, so it
 * has to be called from an OnGUI pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// 自绘技能冷却 HUD：屏幕右侧一排图标，按当前半神列出各技能的冷却/激活状态。
    /// </summary>
    internal static class CooldownHud
    {
        /// <summary>
        /// Side length of every procedural icon texture. Build and Line index the canvas as y *
        /// IconSize + x, and the hard-coded coordinates in the icon getters assume a 64-pixel grid
        /// centred near 32.
        /// </summary>
        private const int IconSize = 64;

        // 图标：程序绘制(符号 + 底盘)，无需额外素材文件
        private static Texture2D tentacles, volley, ghost, knife, storm, snow, book, pixel;
        /// <summary>
        /// Backing fields for the icon properties below; each stays null until its property is
        /// first read and then holds the built texture.
        /// </summary>
        private static Texture2D hammer, leap, bubble, disguise, skyArrow, eye, serpent;
        /// <summary>
        /// Created on the first Draw, because GUI.skin is only usable inside GUI code. Its font
        /// size is reassigned every call so it follows the screen height.
        /// </summary>
        private static GUIStyle label;
        /// <summary>当前半神：决定显示哪组技能。</summary>
        public static string CurrentGod;
        /// <summary>财富之书充能的下次读取时间(每 0.5 秒读一次)。</summary>
        private static float nextBookRead;
        /// <summary>
        /// Last "charges/10" string, rebuilt only when the charge count read from the book changes.
        /// </summary>
        private static string bookText;

        /// <summary>
        /// Cleared and refilled on every Draw. Drawing walks it backwards, so the first entry added
        /// ends up leftmost.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Indexed by the remaining swing count clamped to 0..3, so out-of-range counts show "0/3"
        /// or "3/3".
        /// </summary>
        private static readonly string[] SwingText = { "0/3", "1/3", "2/3", "3/3" };
        /// <summary>秒数文本缓存：每个整数秒值只格式化一次。</summary>
        private static readonly Dictionary<int, string> secondTexts = new Dictionary<int, string>();
        /// <summary>
        /// -1 means no book is equipped, and no book icon is drawn. Because it starts at -1, the
        /// first read that finds a book formats bookText.
        /// </summary>
        private static int bookCharges = -1;

        /// <summary>
        /// One icon slot. Left and Total are the remaining and full cooldown in seconds. Active
        /// draws the icon at full brightness with a light-blue label. A non-null Text replaces the
        /// default countdown or "active" label.
        /// </summary>
        private struct Entry
        {
            public Texture2D Icon;
            public float Left, Total;
            public bool Active;
            public string Text;
            public float Shade; // 自上而下暗掉该比例：气泡血量条
        }

        /// <summary>
        /// Rebuilds the entry list for the current god and paints it. Entries get their order from
        /// the Add calls, and their look comes only from the Entry fields.
        /// </summary>
        public static void Draw()
        {
            Player player = Player.m_localPlayer;
            // Only Repaint events draw anything. The Layout and other events of the same OnGUI
            // pass return at once, which also skips the list rebuild.
            if (player == null || player.IsDead() ||
                Event.current.type != EventType.Repaint || Hud.instance == null) return;
            if (NjordBubble.Bleeding)
            {
                // 流血时屏幕泛红并轻微闪烁
                Color saved = GUI.color;
                // The alpha oscillates between 0.07 and 0.13 with Time.time * 3, so one pulse
                // lasts about 2.1 s. The tint is drawn even when no icons follow.
                GUI.color = new Color(0.8f, 0.05f, 0.03f, 0.1f + 0.03f * Mathf.Sin(Time.time * 3f));
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Pixel);
                GUI.color = saved;
            }

            entries.Clear();
            // Exact string match. Any other value, including null, adds no entries, so Draw
            // returns at the count check below after any bleeding tint.
            if (CurrentGod == "Njord")
            {
                // Frost appears only while cooling down, against a fixed 30 s total.
                if (NjordFrost.CooldownLeft > 0f)
                    Add(Snow, NjordFrost.CooldownLeft, 30f, false);
                if (NjordBubble.Active)
                {
                    // An active bubble takes two slots: one for its status text and one for its
                    // health text. The second one's Shade darkens the lost fraction of the icon
                    // from the top.
                    entries.Add(new Entry { Icon = Bubble, Active = true, Text = NjordBubble.Status });
                    entries.Add(new Entry { Icon = Bubble, Active = true, Text = NjordBubble.HealthText, Shade = NjordBubble.HealthLost });
                }
                else if (NjordBubble.CooldownLeft > 0f)
                    Add(Bubble, NjordBubble.CooldownLeft, 300f, false);
                // Tentacles are always listed. With zero cooldown and not held, the icon shows
                // bright with no label.
                Add(Tentacles, NjordTentacles.CooldownLeft, Plugin.TentacleCooldown.Value, NjordTentacles.Held);
                if (NjordSwing.Active)
                    entries.Add(new Entry { Icon = Leap, Active = true,
                        Text = SwingText[Mathf.Clamp(NjordSwing.SwingsLeft, 0, 3)] });
                else if (NjordSwing.CooldownLeft > 0f)
                    Add(Leap, NjordSwing.CooldownLeft, 26f, false);
                // The eye and serpent pair is shown while either one cools down or the patch is
                // worn. The eye counts as active while busy and not shielded, and the serpent
                // while shielded.
                if (WorldEater.BeamCooldownLeft > 0f || WorldEater.SerpentCooldownLeft > 0f || WorldEater.PatchWorn)
                {
                    Add(Eye, WorldEater.BeamCooldownLeft, Plugin.EyeBeamCooldown.Value,
                        WorldEater.Busy && !WorldEater.Shielded);
                    Add(Serpent, WorldEater.SerpentCooldownLeft, Plugin.SerpentCooldown.Value, WorldEater.Shielded);
                }
                // The cane's storm and ice icons are shown while the cane is held or either
                // cooldown is running.
                if (NjordCane.HasCane(player) || NjordCane.StormCooldownLeft > 0f || NjordCane.IceCooldownLeft > 0f)
                {
                    Add(Storm, NjordCane.StormCooldownLeft, Plugin.StormCooldown.Value, StormControl.Active);
                    Add(Snow, NjordCane.IceCooldownLeft, Plugin.IceCooldown.Value, false);
                }
            }
            else if (CurrentGod == "Thor")
            {
                // While whirling, the hammer slot shows the range in meters instead of a
                // countdown.
                if (ThorStorm.Whirling)
                    entries.Add(new Entry { Icon = Hammer, Active = true, Text = Loc.T("lad_hud_meters", ThorStorm.RangeMeters) });
                else if (ThorStorm.ThrowCooldownLeft > 0f)
                    Add(Hammer, ThorStorm.ThrowCooldownLeft, ThorStorm.ThrowCooldownTotal, false);
                // Also uses the hammer icon, with a fixed 22 s total, so two hammer icons can be
                // visible at once.
                if (ThorMjolnir.PinCooldownLeft > 0f)
                    Add(Hammer, ThorMjolnir.PinCooldownLeft, 22f, false);
                if (ThorStorm.Beaming || ThorStorm.BeamCooldownLeft > 0f)
                    Add(Storm, ThorStorm.BeamCooldownLeft, ThorStorm.BeamCooldownTotal, ThorStorm.Beaming);
                // 跳跃冷却中、跳跃中或已充能时显示：冷却读秒，充能时显示充能秒数
                if (ThorStorm.IsCharged || ThorStorm.Leaping || ThorStorm.LeapCooldownLeft > 0f)
                {
                    // The label falls back to null, and so to the countdown or "active" text,
                    // unless the leap is off cooldown and charged. For example, left 0 and charged
                    // shows the charged seconds, while left 4.2 shows "5".
                    float left = ThorStorm.LeapCooldownLeft;
                    entries.Add(new Entry
                    {
                        Icon = Leap, Left = left, Total = ThorStorm.LeapCooldownTotal, Active = ThorStorm.Leaping,
                        Text = left > 0f || !ThorStorm.IsCharged ? null : Loc.T("lad_hud_seconds", ThorStorm.ChargedSeconds)
                    });
                }
            }
            else if (CurrentGod == "Kvasir")
            {
                Add(Volley, KvasirAbilities.VolleyCooldownLeft, Plugin.VolleyCooldown.Value, false);
                Add(Ghost, KvasirAbilities.PhaseCooldownLeft, KvasirAbilities.PhaseCooldownTotal, KvasirAbilities.GhostActive);
                // RestShown is called twice, once for the check and once for the value drawn
                // against a 300 s total.
                if (KvasirGator.RestShown(player) > 0f)
                    Add(Leap, KvasirGator.RestShown(player), 300f, false);
                Add(Knife, KvasirGrab.CooldownLeft, Plugin.GrabCooldown.Value, false);
                Add(Disguise, KvasirDisguise.CooldownLeft, Plugin.DisguiseCooldown.Value, KvasirDisguise.Hidden);
                if (KvasirSkyArrow.Aiming)
                    entries.Add(new Entry { Icon = SkyArrow, Active = true, Text = Loc.T("lad_hud_seconds", KvasirSkyArrow.RainSeconds) });
                else
                    Add(SkyArrow, KvasirSkyArrow.CooldownLeft, Plugin.SkyArrowCooldown.Value, false);
                // 财富之书充能：低频读一次缓存，变化时才重格式化
                if (Time.time >= nextBookRead)
                {
                    // Book charges are read at most every 0.5 s. Between reads the last cached
                    // count and text are reused.
                    nextBookRead = Time.time + 0.5f;
                    ItemDrop.ItemData book = KvasirBook.EquippedBook(player);
                    // -1 stands for no equipped book, which hides the book entry.
                    int charges = book != null ? KvasirBook.Charges(book) : -1;
                    if (charges != bookCharges)
                    {
                        bookCharges = charges;
                        // The denominator is fixed at 10.
                        bookText = string.Format("{0}/{1}", charges, 10);
                    }
                }
                // Fewer than 3 charges sets Left = Total = 1. When not reading, that makes it
                // cooling: a grey tint and a mask over the whole icon. For example, 2 charges
                // gives a fully darkened icon labelled "2/10", while 5 charges leaves it bright.
                if (bookCharges >= 0)
                    entries.Add(new Entry
                    {
                        Icon = Book, Left = bookCharges < 3 ? 1f : 0f, Total = 1f,
                        Active = KvasirBook.Reading, Text = bookText
                    });
            }
            if (entries.Count == 0) return;

            // Layout is scaled against 1080 rows. At 2160 rows the scale is 2, so icons are 96 px
            // with 20 px gaps.
            float scale = Screen.height / 1080f;
            float size = 48f * scale;
            float gap = 10f * scale;
            float top = Screen.height * 0.3f;
            // The rightmost icon sits 24 * scale px in from the right edge, and each later one
            // moves left by size + gap.
            float x = Screen.width - 24f * scale - size;
            if (label == null)
                label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold };
            label.fontSize = Mathf.RoundToInt(16f * scale);

            Color saved = GUI.color;
            for (int i = entries.Count - 1; i >= 0; i--) // 从右往左排，最后加入的条目在最右
            {
                Entry entry = entries[i];
                Rect r = new Rect(x, top, size, size);
                // Active takes priority, so an active entry with time left is neither greyed nor
                // masked.
                bool cooling = entry.Left > 0f && !entry.Active;
                GUI.color = entry.Active ? new Color(1f, 1f, 1f, 1f) :
                    cooling ? new Color(0.45f, 0.45f, 0.45f, 0.9f) : Color.white;
                GUI.DrawTexture(r, entry.Icon);
                // Entries with Total 0 are greyed and labelled but get no proportional mask.
                if (cooling && entry.Total > 0f)
                {
                    // 冷却遮罩：按剩余比例从顶部暗掉
                    float f = Mathf.Clamp01(entry.Left / entry.Total);
                    // GUI rectangles grow downward, so the mask covers the top fraction. For
                    // example, 15 s left of 30 s darkens the upper half.
                    GUI.color = new Color(0f, 0f, 0f, 0.55f);
                    GUI.DrawTexture(new Rect(r.x, r.y, r.width, r.height * f), Pixel);
                }
                // Shade is not clamped; the rectangle height is simply the icon height times
                // Shade.
                if (entry.Shade > 0f) // 固定遮罩(例如气泡血条：已流失部分暗掉)
                {
                    GUI.color = new Color(0f, 0f, 0f, 0.6f);
                    GUI.DrawTexture(new Rect(r.x, r.y, r.width, r.height * entry.Shade), Pixel);
                }
                // A label is drawn only for cooling, active, or explicitly texted entries, so
                // ready icons stay unlabelled.
                if (cooling || entry.Active || entry.Text != null)
                {
                    // Explicit Text wins, then the localized "active" string, then the rounded
                    // countdown.
                    string text = entry.Text ?? (entry.Active ? Loc.T("lad_hud_active") : FormatSeconds(entry.Left));
                    // The label box is twice the icon width and centred under it, so wider text
                    // such as "1:05" is not clipped to the icon.
                    Rect t = new Rect(r.x - size * 0.5f, r.yMax + 2f * scale, size * 2f, 24f * scale);
                    GUI.color = Color.black;
                    // The black copy offset by one pixel is drawn first and acts as a drop shadow
                    // under the coloured text.
                    GUI.Label(new Rect(t.x + 1f, t.y + 1f, t.width, t.height), text, label);
                    GUI.color = entry.Active ? new Color(0.7f, 0.9f, 1f) : Color.white;
                    GUI.Label(t, text, label);
                }
                x -= size + gap;
            }
            GUI.color = saved;
        }

        /// <summary>
        /// Adds an entry with no custom text and no shade, so its label comes from the countdown or
        /// the active state.
        /// </summary>
        private static void Add(Texture2D icon, float left, float total, bool active)
        {
            entries.Add(new Entry { Icon = icon, Left = left, Total = total, Active = active });
        }

        /// <summary>
        /// Rounds up, so 0.2 s shows "1". From 60 s on it shows m:ss, so 125 gives "2:05". Each
        /// distinct integer is formatted once and kept in secondTexts for later calls.
        /// </summary>
        private static string FormatSeconds(float seconds)
        {
            int rounded = Mathf.CeilToInt(seconds);
            string text;
            if (!secondTexts.TryGetValue(rounded, out text))
            {
                text = rounded >= 60
                    ? string.Format("{0}:{1:00}", rounded / 60, rounded % 60)
                    : rounded.ToString();
                secondTexts[rounded] = text;
            }
            return text;
        }

        #region 程序绘制的 HUD 图标

        /// <summary>
        /// Texture2D pixel rows run bottom to top, so larger y values in these drawings are higher
        /// on screen. Here the cloud sits above the bolt.
        /// </summary>
        private static Texture2D Storm
        {
            // Same lazy pattern as every icon: build once on first read, then return the cached
            // field.
            get { return storm != null ? storm : storm = Build(new Color(0.22f, 0.25f, 0.35f), canvas =>
            {
                // 白云 + 闪电
                for (int y = 0; y < IconSize; y++)
                    for (int x = 0; x < IconSize; x++)
                    {
                        Vector2 p = new Vector2(x, y);
                        if (Vector2.Distance(p, new Vector2(24, 42)) < 10f ||
                            Vector2.Distance(p, new Vector2(36, 45)) < 12f ||
                            Vector2.Distance(p, new Vector2(46, 40)) < 8f ||
                            (y > 34 && y < 42 && x > 16 && x < 52))
                            canvas[y * IconSize + x] = new Color(0.85f, 0.88f, 0.95f, 1f);
                    }
                // The three segments zigzag from just under the cloud down to y = 10.
                Line(canvas, new Vector2(34, 32), new Vector2(27, 22), 2f);
                Line(canvas, new Vector2(27, 22), new Vector2(35, 22), 2f);
                Line(canvas, new Vector2(35, 22), new Vector2(28, 10), 2f);
            }); }
        }

        private static Texture2D Snow
        {
            get { return snow != null ? snow : snow = Build(new Color(0.3f, 0.5f, 0.65f), canvas =>
            {
                // 六瓣雪花
                Vector2 c = new Vector2(32, 32);
                // Six spokes at 60° steps, each 20 px long with a pair of barbs 13 px out.
                for (int i = 0; i < 6; i++)
                {
                    float angle = i * Mathf.PI / 3f;
                    Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    Vector2 tip = c + dir * 20f;
                    Line(canvas, c, tip, 2f);
                    Vector2 barbBase = c + dir * 13f;
                    // Perpendicular to the spoke. dir ± side angles each barb 45° off the spoke,
                    // about 7 px long.
                    Vector2 side = new Vector2(-dir.y, dir.x);
                    Line(canvas, barbBase, barbBase + (dir + side) * 5f, 1.5f);
                    Line(canvas, barbBase, barbBase + (dir - side) * 5f, 1.5f);
                }
            }); }
        }

        private static Texture2D Eye
        {
            get { return eye != null ? eye : eye = Build(new Color(0.25f, 0.45f, 0.15f), canvas =>
            {
                // 巨眼：两段正弦弧的杏仁形 + 中央瞳孔
                Vector2 a = new Vector2(12, 32);
                // Each lid is 20 segments from x = 12 to x = 52, bulging up to 12 px from the
                // centre line by a half sine wave.
                for (int i = 1; i <= 20; i++)
                {
                    float x = 12f + i * 2f;
                    Vector2 b = new Vector2(x, 32f + Mathf.Sin(i / 20f * Mathf.PI) * 12f);
                    Line(canvas, a, b, 2f);
                    a = b;
                }
                a = new Vector2(12, 32);
                for (int i = 1; i <= 20; i++)
                {
                    float x = 12f + i * 2f;
                    Vector2 b = new Vector2(x, 32f - Mathf.Sin(i / 20f * Mathf.PI) * 12f);
                    Line(canvas, a, b, 2f);
                    a = b;
                }
                // Stacked strokes of width 6 down to 1, each 2 * i px long, fill a round pupil at
                // the centre.
                for (int i = 0; i < 6; i++)
                    Line(canvas, new Vector2(32 - i, 32), new Vector2(32 + i, 32), 6 - i);
            }); }
        }

        private static Texture2D Serpent
        {
            get { return serpent != null ? serpent : serpent = Build(new Color(0.1f, 0.25f, 0.45f), canvas =>
            {
                // 正弦曲线的大蛇
                Vector2 a = new Vector2(10, 14);
                // 30 segments climb diagonally with a sine wobble of ±5 px, and the stroke tapers
                // from about 4.4 to 2.5 px.
                for (int i = 1; i <= 30; i++)
                {
                    float t = i / 30f;
                    Vector2 b = new Vector2(10f + t * 34f, 14f + t * 30f + Mathf.Sin(t * 9f) * 5f);
                    Line(canvas, a, b, 4.5f - t * 2f);
                    a = b;
                }
                Line(canvas, a, a + new Vector2(10, 2), 3f); // 尾端分叉
                Line(canvas, a, a + new Vector2(9, -5), 2f);
            }); }
        }

        private static Texture2D Book
        {
            get { return book != null ? book : book = Build(new Color(0.45f, 0.3f, 0.12f), canvas =>
            {
                // 翻开的书：中缝 + 两侧文字行 + 上缘弧线
                Line(canvas, new Vector2(32, 16), new Vector2(32, 48), 1.5f);
                // Four text lines per page, 7 px apart, each slightly tilted toward the spine.
                for (int i = 0; i < 4; i++)
                {
                    float y = 22f + i * 7f;
                    Line(canvas, new Vector2(15, y), new Vector2(28, y + 1), 1.2f);
                    Line(canvas, new Vector2(36, y + 1), new Vector2(49, y), 1.2f);
                }
                // These two strokes meet at the spine top and form the shallow upper edge of the
                // pages.
                Line(canvas, new Vector2(12, 14), new Vector2(32, 16), 2f);
                Line(canvas, new Vector2(32, 16), new Vector2(52, 14), 2f);
            }); }
        }

        /// <summary>1x1 像素底图：顶部遮罩、伤害泛红共用(纹理按需创建一次)。</summary>
        private static Texture2D Pixel
        {
            get
            {
                // White, so whatever GUI.color is set before drawing becomes the fill colour.
                if (pixel == null)
                {
                    pixel = new Texture2D(1, 1);
                    pixel.SetPixel(0, 0, Color.white);
                    pixel.Apply();
                }
                return pixel;
            }
        }

        private static Texture2D Tentacles
        {
            get { return tentacles != null ? tentacles : tentacles = Build(new Color(0.1f, 0.45f, 0.5f), canvas =>
            {
                // 三条正弦触手并列
                for (int i = 0; i < 3; i++)
                {
                    // Three tentacles 14 px apart. Each has its own sine phase (+ i), and the
                    // stroke width shrinks from 3.1 to 1.2 as it rises.
                    Vector2 a = new Vector2(18 + i * 14, 12);
                    for (int y = 1; y <= 20; y++)
                    {
                        Vector2 b = new Vector2(18 + i * 14 + Mathf.Sin(y * 0.45f + i) * 5f, 12 + y * 2f);
                        Line(canvas, a, b, 3.2f - y * 0.1f);
                        a = b;
                    }
                }
            }); }
        }

        private static Texture2D Volley
        {
            get { return volley != null ? volley : volley = Build(new Color(0.25f, 0.45f, 0.15f), canvas =>
            {
                // 三支箭头
                for (int i = 0; i < 3; i++)
                {
                    // Shafts at x = 20, 32 and 44, with the heads at the low end, y = 14.
                    float x = 20 + i * 12f;
                    Line(canvas, new Vector2(x, 52), new Vector2(x, 16), 2f);
                    Line(canvas, new Vector2(x, 14), new Vector2(x - 5, 22), 2f);
                    Line(canvas, new Vector2(x, 14), new Vector2(x + 5, 22), 2f);
                }
            }); }
        }

        /// <summary>隐身：头巾轮廓。</summary>
        private static Texture2D Disguise
        {
            get { return disguise != null ? disguise : disguise = Build(new Color(0.2f, 0.38f, 0.18f), canvas =>
            {
                // The silhouette is the union of three discs painted in light green over the tile.
                for (int y = 0; y < IconSize; y++)
                    for (int x = 0; x < IconSize; x++)
                    {
                        Vector2 p = new Vector2(x, y);
                        // 挂巾两头 + 巾身
                        if (Vector2.Distance(p, new Vector2(22, 26)) < 11f ||
                            Vector2.Distance(p, new Vector2(42, 26)) < 11f ||
                            Vector2.Distance(p, new Vector2(32, 36)) < 13f)
                            canvas[y * IconSize + x] = new Color(0.6f, 0.85f, 0.45f, 1f);
                    }
            }); }
        }

        /// <summary>天罚之箭：直上直下的箭矢。</summary>
        private static Texture2D SkyArrow
        {
            get { return skyArrow != null ? skyArrow : skyArrow = Build(new Color(0.25f, 0.3f, 0.6f), canvas =>
            {
                // Shaft plus a head at y = 56, the top edge, and fletching strokes near the
                // bottom.
                Line(canvas, new Vector2(32, 10), new Vector2(32, 54), 2.5f);
                Line(canvas, new Vector2(32, 56), new Vector2(22, 42), 2.5f);
                Line(canvas, new Vector2(32, 56), new Vector2(42, 42), 2.5f);
                Line(canvas, new Vector2(32, 12), new Vector2(24, 6), 2f);
                Line(canvas, new Vector2(32, 12), new Vector2(40, 6), 2f);
            }); }
        }

        /// <summary>幽灵：经典鬼魂轮廓。</summary>
        private static Texture2D Ghost
        {
            get { return ghost != null ? ghost : ghost = Build(new Color(0.3f, 0.4f, 0.65f), canvas =>
            {
                for (int y = 0; y < IconSize; y++)
                    for (int x = 0; x < IconSize; x++)
                    {
                        Vector2 p = new Vector2(x, y);
                        bool round = Vector2.Distance(p, new Vector2(32, 38)) < 14f;
                        // Integer x / 5 alternates in 5-px bands. Below y = 20 only odd bands are
                        // filled, which gives the body its jagged lower hem.
                        bool body = x > 18 && x < 46 && y > 14 && y <= 38 && (y >= 20 || (x / 5) % 2 != 0);
                        // Eye discs are excluded after the union, so they show the tile colour
                        // through the white shape.
                        bool eyes = Vector2.Distance(p, new Vector2(26, 40)) < 3f || Vector2.Distance(p, new Vector2(38, 40)) < 3f;
                        if ((round || body) && !eyes)
                            canvas[y * IconSize + x] = new Color(0.9f, 0.95f, 1f, 1f);
                    }
            }); }
        }

        /// <summary>锤子：锤柄 + 锤头。</summary>
        private static Texture2D Hammer
        {
            get { return hammer != null ? hammer : hammer = Build(new Color(0.2f, 0.35f, 0.6f), canvas =>
            {
                // A thin vertical handle, and a 6-px-wide head across it at y = 44, the upper part
                // of the icon.
                Line(canvas, new Vector2(32, 12), new Vector2(32, 40), 2.5f);
                Line(canvas, new Vector2(18, 44), new Vector2(46, 44), 6f);
            }); }
        }

        /// <summary>跳跃类：向上箭头。</summary>
        private static Texture2D Leap
        {
            get { return leap != null ? leap : leap = Build(new Color(0.15f, 0.45f, 0.6f), canvas =>
            {
                // The head strokes start at y = 52, above the shaft, so the arrow points up.
                Line(canvas, new Vector2(32, 12), new Vector2(32, 50), 2.5f);
                Line(canvas, new Vector2(32, 52), new Vector2(20, 38), 2.5f);
                Line(canvas, new Vector2(32, 52), new Vector2(44, 38), 2.5f);
            }); }
        }

        /// <summary>气泡：圆框 + 高光。</summary>
        private static Texture2D Bubble
        {
            get { return bubble != null ? bubble : bubble = Build(new Color(0.15f, 0.4f, 0.65f), canvas =>
            {
                // Starts at angle 0 on the radius-18 circle, so the 32-segment loop closes back on
                // (50, 32).
                Vector2 prev = new Vector2(50, 32);
                for (int i = 1; i <= 32; i++)
                {
                    float a = i * Mathf.PI * 2f / 32f;
                    Vector2 curr = new Vector2(32f + Mathf.Cos(a) * 18f, 32f + Mathf.Sin(a) * 18f);
                    Line(canvas, prev, curr, 1.8f);
                    prev = curr;
                }
                Line(canvas, new Vector2(23, 38), new Vector2(27, 43), 2f);
            }); }
        }

        /// <summary>匕首。</summary>
        private static Texture2D Knife
        {
            get { return knife != null ? knife : knife = Build(new Color(0.5f, 0.15f, 0.12f), canvas =>
            {
                // Pommel, guard, blade, and a thin edge line along the blade.
                Line(canvas, new Vector2(18, 16), new Vector2(26, 24), 4f);
                Line(canvas, new Vector2(20, 30), new Vector2(32, 18), 2.5f);
                Line(canvas, new Vector2(26, 24), new Vector2(48, 48), 3.5f);
                Line(canvas, new Vector2(30, 24), new Vector2(48, 48), 1.5f);
            }); }
        }

        /// <summary>底盘 + 符号：圆角方块底色、外缘提亮，符号由各图标自绘。</summary>
        private static Texture2D Build(Color tile, System.Action<Color[]> symbol)
        {
            // The canvas is filled completely before symbol runs, because Line paints only over
            // pixels whose alpha is above 0.
            Color[] canvas = new Color[IconSize * IconSize];
            for (int y = 0; y < IconSize; y++)
                for (int x = 0; x < IconSize; x++)
                {
                    // 圆角方块：到内矩形的距离超 9.5 即透明，外缘一圈提亮
                    float dx = Mathf.Max(Mathf.Abs(x - 31.5f) - 22f, 0f);
                    float dy = Mathf.Max(Mathf.Abs(y - 31.5f) - 22f, 0f);
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > 9.5f) { canvas[y * IconSize + x] = Color.clear; continue; }
                    // Vertical gradient from 0.6 to 1.3 times the tile colour, darker on the
                    // bottom rows and brighter at the top.
                    Color c = Color.Lerp(tile * 0.6f, tile * 1.3f, y / 64f);
                    // Pixels near the rounded outline (d > 7.5) or within 2 px of the border are
                    // blended 35% toward white as a rim.
                    if (d > 7.5f || x < 2 || x > 61 || y < 2 || y > 61) c = Color.Lerp(c, Color.white, 0.35f);
                    // Alpha is reset because multiplying a Color scales its alpha as well.
                    c.a = 1f;
                    canvas[y * IconSize + x] = c;
                }
            // The symbol draws after the tile, so its strokes stay inside the rounded shape.
            symbol(canvas);
            // No mipmaps; bilinear filtering smooths the scaling when the icon is drawn at 48 *
            // scale px.
            Texture2D tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels(canvas);
            tex.Apply();
            return tex;
        }

        /// <summary>粗直线。</summary>
        private static void Line(Color[] canvas, Vector2 a, Vector2 b, float width)
        {
            // Stamps a disc at about two points per pixel of length, so neighbouring discs
            // overlap. A 10-px line gives 20 steps and 21 stamps. A zero-length line still stamps
            // once at a.
            float len = Vector2.Distance(a, b);
            int steps = Mathf.Max(1, Mathf.CeilToInt(len * 2f));
            for (int s = 0; s <= steps; s++)
            {
                Vector2 p = Vector2.Lerp(a, b, (float)s / steps);
                // Offsets go out to the rounded-up width, and the squared check below keeps only
                // those inside a disc of radius width.
                int rad = Mathf.CeilToInt(width);
                for (int oy = -rad; oy <= rad; oy++)
                    for (int ox = -rad; ox <= rad; ox++)
                    {
                        if (ox * ox + oy * oy > width * width) continue;
                        int x = Mathf.RoundToInt(p.x) + ox, y = Mathf.RoundToInt(p.y) + oy;
                        // Stamps are clipped to the canvas and applied only over opaque tile
                        // pixels, so strokes never spill into the transparent corners.
                        if (x >= 0 && x < IconSize && y >= 0 && y < IconSize && canvas[y * IconSize + x].a > 0f)
                            canvas[y * IconSize + x] = new Color(0.95f, 0.95f, 0.95f, 1f);
                    }
            }
        }

        #endregion
    }
}
