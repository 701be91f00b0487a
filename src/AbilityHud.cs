/*
 * Draws a screen-space overlay in the lower-right corner that shows the local player's god powers
 * as slots around a central medallion. A static Tick creates or destroys one persistent instance
 * as the setting changes. Each frame, Update calls Step. Step checks that the game UI is visible
 * and refills the shared form and slot lists through AbilityForms.Build. It then runs Bind,
 * Arrange, the per-slot and medallion updates and the hover tooltip, in that order. Views are
 * built once and reused, and most setters compare against cached values so that quiet frames touch
 * little. Decorative effects refresh at most forty times a second through a shared flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// A MonoBehaviour of which only one copy is kept at a time, in the static instance field.
    /// </summary>
    internal sealed class AbilityHud : MonoBehaviour
    {
        /// <summary>
        /// The key-hint strip under or above a slot. Pictures and Texts are pools that grow on
        /// demand and are hidden and reused on each rebuild. Keys and Hold record the input last
        /// built, so BuildChip runs only when they change. Words holds the spelled-out form that
        /// the tooltip shows.
        /// </summary>
        private sealed class Chip
        {
            public RectTransform Rect;
            public CanvasGroup Group;
            public Image Back, Edge, HoldBadge;
            public readonly List<Image> Pictures = new List<Image>();
            public readonly List<TextMeshProUGUI> Texts = new List<TextMeshProUGUI>();
            public string Keys;
            public bool Hold;
            public string Words;
        }

        private sealed class SlotView
        {
            public RectTransform Root;
            public CanvasGroup Group;
            /// <summary>
            /// Sibling order set in NewSlot decides draw order, so these are listed by role, not by
            /// layer.
            /// </summary>
            public Image Glow, Aura, Runes, Back, Icon, Shade, Frame, BadgeBack, BadgeIcon;
            public readonly Image[] Pips = new Image[3];
            public readonly Image[] Motes = new Image[SlotMotes];
            /// <summary>
            /// For the Magic style, the unscaled time at which each bolt-arc mote is next rerolled.
            /// </summary>
            public readonly float[] MoteNext = new float[SlotMotes];
            public TextMeshProUGUI Count;
            public Chip Chip;
            public string Id;
            public string Name;
            /// <summary>
            /// -9 never matches a theme style, so the next UpdateSlot always reassigns every
            /// sprite; Arrange and Bind write -9 again to force that.
            /// </summary>
            public int Style = -9;
            public int IconStyle = -9;
            /// <summary>
            /// The last icon value applied, compared with slot.Icon to detect a changed picture.
            /// </summary>
            public HudPaint.G ShownIcon;
            public int Shape = -1;
            public HudKind Kind;
            /// <summary>
            /// Cast from -1 so that it matches no real need, forcing the badge sprite to be picked
            /// the first time a need is shown.
            /// </summary>
            public HudNeed Need = (HudNeed)(-1);
            /// <summary>
            /// Goes from 0 to 1 while the slot cools; it slides the countdown text down and dims a
            /// crown's aura and runes.
            /// </summary>
            public float Shelf;
            public float Size = 1f;
            public float TargetSize = 1f;
            public Vector2 Pos;
            public Vector2 Target;
            /// <summary>
            /// Entrance progress. It rises by dt / 0.3, so it goes from 0 to 1 in 0.3 s, and a
            /// negative start delays the scale-in.
            /// </summary>
            public float Appear = 1f;
            public float Punch;
            public float Wobble;
            /// <summary>
            /// The largest remaining time seen while the slot reports no total, used as the
            /// denominator of the cooldown wedge.
            /// </summary>
            public float Peak;
            public float Hover;
            public float Burst;
            public bool WasCooling;
            public bool WasActive;
            public bool HadIcon;
            public bool MotesOn;
            public bool Placed;
            public bool Rotated;
            /// <summary>
            /// The last string given to Count; it is compared by reference, so cached strings match
            /// cheaply.
            /// </summary>
            public string Shown;
            /// <summary>
            /// The slot data from the most recent update, read later by the tooltip.
            /// </summary>
            public HudSlot Last;
        }

        private sealed class MedallionView
        {
            public RectTransform Root;
            public Image Backdrop, Halo, Back, Emblem, Track, Resource, Frame;
            public readonly Image[] Motes = new Image[MedallionMotes];
            public readonly float[] MoteNext = new float[MedallionMotes];
            public TextMeshProUGUI Name, Status;
            public float Punch;
            public float Hover;
            /// <summary>
            /// Unscaled times for the bursty Magic and Spark motes: when the next burst starts and
            /// when the current one ends.
            /// </summary>
            public float NextBurst;
            public float BurstUntil;
            public string Shown;
        }

        /// <summary>
        /// Formatted-string caches keyed by whole numbers, so per-frame labels allocate only the
        /// first time a value appears; none of these four is cleared in this code.
        /// </summary>
        private static readonly Dictionary<int, string> seconds = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> meters = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> percents = new Dictionary<int, string>();
        /// <summary>
        /// Unlike the others, this cache is emptied once a second by BoundKey, so a rebound key
        /// shows up within about a second.
        /// </summary>
        private static readonly Dictionary<string, string> boundKeys = new Dictionary<string, string>();
        private static readonly Dictionary<int, string> secondLabels = new Dictionary<int, string>();
        private static float boundKeysAt;
        private static AbilityHud instance;

        private const int SlotMotes = 4;
        private const int MedallionMotes = 6;

        /// <summary>
        /// Values compared with HudTheme.Style; any style other than these three falls into the
        /// spark-like default branches.
        /// </summary>
        private const int Organic = 0;
        private const int Magic = 1;
        private const int Bifrost = 2;
        private const int Spark = 3;

        private static readonly Color Parchment = new Color(1f, 0.91f, 0.74f, 1f);
        private static readonly Color Iron = new Color(0.62f, 0.6f, 0.57f, 0.9f);
        /// <summary>
        /// A distinct string instance. Because Shown fields are compared with ReferenceEquals,
        /// storing it makes the next text always count as new, even when that text is null.
        /// </summary>
        private static readonly string Unset = new string('?', 1);

        internal static bool Replacing
        {
            // True only while an instance exists and the enable setting is on.
            get { return instance != null && Plugin.AbilityHudEnabled != null && Plugin.AbilityHudEnabled.Value; }
        }

        /// <summary>
        /// Meant to be called repeatedly. It does nothing while headless or before the setting is
        /// bound, and destroys the instance when the setting is off. Otherwise it creates one
        /// lazily and marks it DontDestroyOnLoad, so it survives scene loads.
        /// </summary>
        public static void Tick()
        {
            if (Plugin.AbilityHudEnabled == null || Plugin.Headless) return;
            if (!Plugin.AbilityHudEnabled.Value)
            {
                if (instance != null) { Destroy(instance.gameObject); instance = null; }
                return;
            }
            if (instance == null)
            {
                GameObject go = new GameObject("LAD_AbilityHud");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<AbilityHud>();
            }
        }

        internal static string Seconds(float value)
        {
            // Rounds up, so 0.2 s left shows "1" rather than "0". From 60 on it switches to m:ss;
            // for example 125.3 becomes 126, which gives "2:06".
            int whole = Mathf.CeilToInt(value);
            string cached;
            if (seconds.TryGetValue(whole, out cached)) return cached;
            string formatted = whole >= 60
                ? (whole / 60) + ":" + (whole % 60).ToString("00")
                : whole.ToString();
            // Each whole second is formatted once; callers get the same instance back, which the
            // reference checks in UpdateSlot and UpdateTip depend on.
            seconds[whole] = formatted;
            return formatted;
        }

        /// <summary>
        /// Caches the localized seconds label per value, just as Meters does for distances.
        /// </summary>
        internal static string SecondsLabel(int value)
        {
            string cached;
            if (secondLabels.TryGetValue(value, out cached)) return cached;
            string made = Loc.T("lad_hud_seconds", value);
            secondLabels[value] = made;
            return made;
        }

        internal static string Meters(int value)
        {
            string cached;
            if (meters.TryGetValue(value, out cached)) return cached;
            string made = Loc.T("lad_hud_meters", value);
            meters[value] = made;
            return made;
        }

        internal static string Percent(float part)
        {
            // Rounds to whole percent; for example 0.456 gives 46 and "46%".
            int key = Mathf.RoundToInt(part * 100f);
            string cached;
            if (percents.TryGetValue(key, out cached)) return cached;
            string made = key + "%";
            percents[key] = made;
            return made;
        }

        /// <summary>
        /// Turns a config shortcut into compact key text. Mouse buttons and Space become brace
        /// tokens that BuildChip draws as pictures.
        /// </summary>
        internal static string KeyText(KeyboardShortcut key)
        {
            string text;
            switch (key.MainKey)
            {
                // With no main key the result is empty, and the modifiers are skipped as well.
                case KeyCode.None: return "";
                case KeyCode.Mouse0: text = "{lmb}"; break;
                case KeyCode.Mouse1: text = "{rmb}"; break;
                case KeyCode.Mouse2: text = "{mmb}"; break;
                case KeyCode.LeftShift:
                case KeyCode.RightShift: text = "Shift"; break;
                case KeyCode.LeftControl:
                case KeyCode.RightControl: text = "Ctrl"; break;
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt: text = "Alt"; break;
                case KeyCode.Space: text = "{jump}"; break;
                default:
                    text = key.MainKey.ToString();
                    // Strips the KeyCode prefixes: Alpha3 gives "3" and Keypad5 gives "Num5".
                    if (text.StartsWith("Alpha")) text = text.Substring(5);
                    else if (text.StartsWith("Keypad")) text = "Num" + text.Substring(6);
                    break;
            }
            // Each modifier is put in front of the text built so far, so the last modifier ends up
            // leftmost. For example, Ctrl then Shift with Q gives "Shift+Ctrl+Q".
            foreach (KeyCode modifier in key.Modifiers)
                text = (modifier == KeyCode.RightShift || modifier == KeyCode.LeftShift ? "Shift+"
                    : modifier == KeyCode.RightControl || modifier == KeyCode.LeftControl ? "Ctrl+"
                    : modifier == KeyCode.RightAlt || modifier == KeyCode.LeftAlt ? "Alt+"
                    : modifier + "+") + text;
            return text;
        }

        /// <summary>
        /// Asks the game for the localized binding text of a named button. It keeps that text only
        /// if it is non-empty and at most six characters, which keeps the chip narrow; otherwise,
        /// or if the lookup throws, it uses the fallback.
        /// </summary>
        internal static string BoundKey(string button, string fallback)
        {
            // Drops the whole cache once a second of scaled game time, so changes to bindings are
            // picked up without querying on every call.
            if (Time.time >= boundKeysAt) { boundKeysAt = Time.time + 1f; boundKeys.Clear(); }
            string cached;
            if (boundKeys.TryGetValue(button, out cached)) return cached;
            string found = fallback;
            try
            {
                if (ZInput.instance != null && Localization.instance != null)
                {
                    string s = Localization.instance.Localize(ZInput.instance.GetBoundKeyString(button, false));
                    if (!string.IsNullOrEmpty(s) && s.Length <= 6) found = s;
                }
            }
            catch { }
            boundKeys[button] = found;
            return found;
        }

        /// <summary>
        /// Only grows; views past the current slot count are hidden and reused later.
        /// </summary>
        private readonly List<SlotView> views = new List<SlotView>();
        private readonly HudForm form = new HudForm();
        /// <summary>
        /// Refilled by AbilityForms.Build every visible frame; index i pairs with views[i] for i
        /// below boundCount.
        /// </summary>
        private readonly List<HudSlot> slots = new List<HudSlot>();
        /// <summary>
        /// Sixteen entries, matching the cap Bind applies to the slot count.
        /// </summary>
        private readonly string[] boundIds = new string[16];
        /// <summary>
        /// Starts at -1 so that the first Bind never takes the unchanged path.
        /// </summary>
        private int boundCount = -1;

        private Canvas canvas;
        private CanvasGroup group;
        private RectTransform root;
        private MedallionView medallion;
        private RectTransform tip;
        private Image tipBack, tipEdge;
        private TextMeshProUGUI tipTitle, tipBody;
        private TMP_FontAsset font;
        private Material fontMaterial;
        private bool built;
        private string boundForm;
        private HudTheme boundTheme;
        private HudPaint.G boundEmblem;
        /// <summary>
        /// -2 means no tooltip, -1 means the medallion and 0 or more is a slot index.
        /// </summary>
        private int tipOwner = -2;
        /// <summary>
        /// The status code the tooltip was last built for (see UpdateTip); int.MinValue matches no
        /// real code.
        /// </summary>
        private int tipState = int.MinValue;
        private string tipStatus;
        private bool anyActive;
        /// <summary>
        /// True on frames that are allowed to refresh decorative effects; Step sets it at most 40
        /// times a second.
        /// </summary>
        private bool fxTick;
        private float nextFx;
        /// <summary>
        /// A fixed seed, so the random effect timing repeats the same way each session.
        /// </summary>
        private readonly System.Random random = new System.Random(4242);

        /// <summary>
        /// The canvas starts disabled and fully transparent, and the group neither takes input nor
        /// blocks raycasts, so the overlay never catches clicks.
        /// </summary>
        private void Awake()
        {
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5;
            canvas.enabled = false;
            group = gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            group.alpha = 0f;

            root = NewRect("root", transform);
            // The root is anchored and pivoted at the bottom-right corner, so child positions use
            // negative x to sit left of it.
            root.anchorMin = root.anchorMax = new Vector2(1f, 0f);
            root.pivot = new Vector2(1f, 0f);
            root.sizeDelta = new Vector2(560f, 260f);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Any exception is logged once, using the failed flag, and hides the canvas. Step runs
        /// again next frame and turns the canvas back on if it gets that far.
        /// </summary>
        private void Update()
        {
            try { Step(); }
            catch (Exception e)
            {
                if (!failed) { failed = true; Plugin.Log("Ability HUD: " + e); }
                if (canvas != null) canvas.enabled = false;
            }
        }

        private bool failed;
        private float alpha;
        private float lift;
        private float liftTarget;
        private float nextLift;
        private float nextScale;

        // The root keeps these HUD pixels clear of Valheim's keyboard-hint boxes, which the game
        // draws in the same lower-right corner.
        private KeyHints hints;
        /// <summary>
        /// Cached for the current KeyHints instance and rebuilt only when that instance changes.
        /// </summary>
        private GameObject[] hintPanels;
        private Canvas hintCanvas;
        /// <summary>
        /// A shared buffer for GetWorldCorners, so the checks do not allocate.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Every quarter second of unscaled time, finds the highest top edge among active hint
        /// panels in the right 40% and bottom half of the screen. It converts that edge into canvas
        /// units as the lift target, then eases lift toward the target every frame.
        /// </summary>
        private void UpdateLift(float dt)
        {
            if (Time.unscaledTime >= nextLift)
            {
                nextLift = Time.unscaledTime + 0.25f;
                liftTarget = 0f;
                KeyHints h = KeyHints.instance;
                if (Plugin.AbilityHudAvoidHints.Value && h != null)
                {
                    if (!ReferenceEquals(h, hints))
                    {
                        hints = h;
                        hintPanels = new[] { h.m_combatHints, h.m_buildHints, h.m_fishingHints };
                        hintCanvas = h.GetComponentInParent<Canvas>();
                    }
                    // A screen-space overlay canvas needs a null camera for WorldToScreenPoint;
                    // other render modes use the canvas's camera.
                    Camera cam = hintCanvas != null && hintCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                        ? hintCanvas.worldCamera : null;
                    float top = 0f;
                    foreach (GameObject panel in hintPanels)
                    {
                        if (panel == null || !panel.activeInHierarchy) continue;
                        RectTransform rt = panel.transform as RectTransform;
                        if (rt == null) continue;
                        rt.GetWorldCorners(corners);
                        // corners[2] is the top-right corner, so c.y is the panel's top edge in
                        // pixels.
                        Vector2 c = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                        if (c.x > Screen.width * 0.6f && c.y < Screen.height * 0.5f) top = Mathf.Max(top, c.y);
                    }
                    if (top > 0f && canvas.scaleFactor > 0f)
                        liftTarget = Mathf.Max(0f, (top + 8f) / canvas.scaleFactor - 6f);
                }
            }
            // The blend factor uses a rate of 10 per second, so the easing looks the same at any
            // frame rate.
            lift = Mathf.Lerp(lift, liftTarget, 1f - Mathf.Exp(-dt * 10f));
            // X is negated because the root hangs from the right edge, so a positive setting moves
            // the overlay left.
            Vector2 anchored = new Vector2(-Plugin.AbilityHudOffsetX.Value, Plugin.AbilityHudOffsetY.Value + lift);
            if ((root.anchoredPosition - anchored).sqrMagnitude > 0.01f) root.anchoredPosition = anchored;
        }

        /// <summary>
        /// Recomputed once a second: screen height relative to 1080, times the game's GuiScale
        /// preference clamped to 0.5–2, times the configured scale clamped to 0.4–2.5. At 1440 px
        /// with both at 1, the factor is about 1.333.
        /// </summary>
        private void UpdateScale()
        {
            if (Time.unscaledTime < nextScale) return;
            nextScale = Time.unscaledTime + 1f;
            float gui = Mathf.Clamp(PlayerPrefs.GetFloat("GuiScale", 1f), 0.5f, 2f);
            float target = Screen.height / 1080f * gui * Mathf.Clamp(Plugin.AbilityHudScale.Value, 0.4f, 2.5f);
            if (!Mathf.Approximately(canvas.scaleFactor, target)) canvas.scaleFactor = target;
        }

        private void Step()
        {
            Player player = Player.m_localPlayer;
            // The && chain stops at the first failure, so EnsureBuilt and AbilityForms.Build run
            // only once the game UI is known to be showing; Build also refills form and slots.
            bool visible = player != null && !player.IsDead()
                && Hud.instance != null && !Hud.IsUserHidden()
                && Hud.instance.m_rootObject != null && Hud.instance.m_rootObject.activeSelf
                && !Menu.IsVisible() && !Minimap.IsOpen() && !TextInput.IsVisible() && !StoreGui.IsVisible()
                && EnsureBuilt()
                && AbilityForms.Build(player, CooldownHud.CurrentGod, form, slots);

            if (visible)
            {
                // Sprites for the theme are requested each visible frame. The overlay stays hidden
                // until HudSprites.Ready reports them loaded, while Pump runs every frame either
                // way.
                HudSprites.Prepare(form.Theme.Style);
                HudSprites.Active = form.Theme.Style;
                visible = HudSprites.Ready(form.Theme.Style);
            }
            HudSprites.Pump();

            float dt = Time.unscaledDeltaTime;
            // Fades at 6 per second, so a full fade in or out takes about a sixth of a second.
            alpha = Mathf.MoveTowards(alpha, visible ? 1f : 0f, dt * 6f);
            if (alpha <= 0f)
            {
                if (canvas.enabled) canvas.enabled = false;
                return;
            }
            if (!canvas.enabled) canvas.enabled = true;
            group.alpha = alpha;
            // While fading out, the last picture is kept unchanged rather than updated from data
            // that may not be valid.
            if (!built || !visible) return;

            UpdateScale();
            UpdateLift(dt);
            // Bind must come before Arrange and the slot loop, since both read boundCount and
            // views that Bind keeps in step with slots.
            Bind();
            float now = Time.unscaledTime;
            fxTick = now >= nextFx;
            if (fxTick) nextFx = now + 1f / 40f;
            // Cleared here, set by UpdateSlot for any active slot and read by UpdateMedallion
            // afterward, so this order matters.
            anyActive = false;
            // Arrange sets the targets that UpdateSlot then eases each view toward.
            Arrange();
            for (int i = 0; i < boundCount; i++) UpdateSlot(views[i], slots[i], dt, now);
            UpdateMedallion(dt, now);
            UpdateTip();
        }

        /// <summary>
        /// A slot counts as cooling only with more than 0.05 s left and while not active, so tiny
        /// leftovers and running powers show no cooldown.
        /// </summary>
        private static bool Cooling(HudSlot slot) { return slot.Left > 0.05f && !slot.Active; }

        /// <summary>
        /// Gives each bound slot a target spot and size. Up to three ultimates take crown spots;
        /// the rest become utility. Ready main slots beyond four become utility, utility beyond
        /// three falls back to main, and main slots that are cooling or past four go to the shelf.
        /// For example, six ready main slots fill the row with four and put the fifth and sixth in
        /// utility column spots 0 and 1.
        /// </summary>
        private void Arrange()
        {
            int crowns = 0, i;
            for (i = 0; i < boundCount; i++) if (slots[i].Kind == HudKind.Ultimate) crowns++;
            // The crown count passed to HudLayout.Crown is capped at three, the same cap the loop
            // applies through next.
            crowns = Mathf.Min(crowns, 3);
            int main = 0, shelf = 0, utility = 0, next = 0;
            for (i = 0; i < boundCount; i++)
            {
                SlotView v = views[i];
                HudSlot slot = slots[i];
                bool cool = Cooling(slot);
                HudKind kind = slot.Kind;
                if (kind == HudKind.Ultimate && next >= 3) kind = HudKind.Utility;
                if (kind == HudKind.Main && !cool && main >= 4) kind = HudKind.Utility;
                if (kind == HudKind.Utility && utility >= 3) kind = HudKind.Main;
                if (kind == HudKind.Ultimate)
                {
                    HudLayout.Crown(next++, crowns, out float x, out float y);
                    v.Target = new Vector2(x, y);
                    v.TargetSize = cool ? 0.64f : 0.84f;
                }
                else if (kind == HudKind.Utility)
                {
                    HudLayout.Column(utility++, out float x, out float y);
                    v.Target = new Vector2(x, y);
                    v.TargetSize = cool ? 0.56f : 0.76f;
                }
                else if (!cool && main < 4)
                {
                    HudLayout.Row(main++, out float x, out float y);
                    v.Target = new Vector2(x, y);
                    v.TargetSize = 1f;
                }
                else
                {
                    HudLayout.Shelf(shelf++, out float x, out float y);
                    v.Target = new Vector2(x, y);
                    v.TargetSize = 0.56f;
                }
                // A role change resets Style, so UpdateSlot reassigns the sprites; ultimates use a
                // different frame and shape.
                if (kind != v.Kind) { v.Kind = kind; v.Style = -9; }
                // A view's first placement snaps to its target instead of sliding in from its old
                // position.
                if (!v.Placed) { v.Pos = v.Target; v.Size = v.TargetSize; v.Placed = true; }
            }
        }

        /// <summary>
        /// Matches views to the current form and slot list. The medallion is rebound when the form
        /// id, the theme reference or the emblem changes. If the ids match one for one, nothing
        /// else happens. Otherwise views are added, extras are hidden, and changed or newly shown
        /// views are reset to play their entrance again.
        /// </summary>
        private void Bind()
        {
            int count = Mathf.Min(slots.Count, 16);
            bool formChanged = form.Id != boundForm;
            bool same = !formChanged && count == boundCount;
            for (int i = 0; same && i < count; i++) same = slots[i].Id == boundIds[i];

            if (formChanged || !ReferenceEquals(form.Theme, boundTheme) || form.Emblem != boundEmblem) BindMedallion(formChanged);
            if (same) return;

            while (views.Count < count) views.Add(NewSlot(views.Count));
            for (int i = 0; i < views.Count; i++)
            {
                SlotView v = views[i];
                if (i >= count) { if (v.Root.gameObject.activeSelf) v.Root.gameObject.SetActive(false); v.Id = null; continue; }
                HudSlot slot = slots[i];
                // The non-short-circuit | evaluates both sides; a view is fresh if its id differs
                // or the whole form changed.
                bool fresh = v.Id != slot.Id | formChanged;
                if (!v.Root.gameObject.activeSelf) { v.Root.gameObject.SetActive(true); fresh = true; }
                if (fresh)
                {
                    // Staggers entrances: slot 3 starts at -0.135, which takes about 0.04 s to
                    // climb back to 0 before its scale-in begins.
                    v.Appear = -i * 0.045f;
                    v.Id = slot.Id;
                    v.Name = Loc.T("lad_hud_a_" + slot.Id);
                    v.Shape = HudLayout.ShapeOf(slot.Id);
                    v.Kind = slot.Kind;
                    v.Shelf = Cooling(slot) ? 1f : 0f;
                    v.Style = -9;
                    v.WasCooling = Cooling(slot);
                    v.WasActive = false;
                    v.Peak = 0f;
                    v.HadIcon = false;
                    v.Placed = false;
                    // Stores the Unset sentinel so the count text is rewritten even if the next
                    // text is null.
                    v.Shown = Unset;
                    v.Last = new HudSlot();
                }
                boundIds[i] = slot.Id;
            }
            boundCount = count;
            boundForm = form.Id;
            // Forces the tooltip to rebuild, since the slot at a given index may now be a
            // different power.
            tipOwner = -2;
        }

        /// <summary>
        /// Reassigns every medallion sprite and colour for the current theme and emblem. It also
        /// gives the emblem a punch and resets Shown so the status line is rewritten.
        /// </summary>
        private void BindMedallion(bool formChanged)
        {
            MedallionView m = medallion;
            HudTheme theme = form.Theme;
            m.Emblem.sprite = HudSprites.Glyph(form.Emblem, theme.Style);
            m.Frame.sprite = HudSprites.MedallionFrame(theme.Style);
            m.Back.sprite = HudSprites.MedallionBack(theme.Style);
            m.Halo.sprite = HudSprites.Glow;
            m.Backdrop.sprite = HudSprites.Glow;
            m.Track.sprite = HudSprites.ThickRing;
            m.Resource.sprite = HudSprites.ThickRing;
            tipBack.sprite = HudSprites.Panel;
            tipEdge.sprite = HudSprites.PanelEdge;
            m.Track.color = new Color(0f, 0f, 0f, 0.5f);
            m.Resource.color = theme.Accent;
            m.Name.color = Parchment;
            m.Name.text = Loc.T("lad_hud_f_" + form.Id);
            m.Punch = 1f;
            for (int i = 0; i < MedallionMotes; i++)
                m.Motes[i].sprite = MoteSprite(theme.Style, i, true);
            boundTheme = theme;
            boundEmblem = form.Emblem;
            m.Shown = Unset;
        }

        private void UpdateMedallion(float dt, float now)
        {
            MedallionView m = medallion;
            HudTheme theme = form.Theme;

            if (fxTick)
            {
                // The halo alpha breathes between about 0.13 and 0.27, plus up to 0.2 while
                // hovered and 0.1 while any slot is active.
                float beat = 0.2f + 0.07f * Mathf.Sin(now * 1.6f);
                m.Halo.color = new Color(theme.Accent.r, theme.Accent.g, theme.Accent.b,
                    beat + 0.2f * m.Hover + (anyActive ? 0.1f : 0f));
            }

            // A negative Resource means the form has none, and the track and fill ring are hidden.
            bool resource = form.Resource >= 0f;
            if (m.Track.enabled != resource) { m.Track.enabled = resource; m.Resource.enabled = resource; }
            if (resource)
            {
                m.Resource.fillAmount = Mathf.Clamp01(form.Resource);
                bool low = form.Resource < 0.25f;
                // Below 25% the fill colour swings between the accent and red, cycling at about
                // 1.4 Hz.
                m.Resource.color = low
                    ? Color.Lerp(theme.Accent, new Color(1f, 0.3f, 0.25f),
                        0.5f + 0.5f * Mathf.Sin(now * 9f))
                    : theme.Accent;
            }

            string status = form.Status;
            // Compares by reference, so the text mesh is touched only when the form gives a
            // different string instance.
            if (!ReferenceEquals(status, m.Shown))
            {
                m.Shown = status;
                m.Status.text = status ?? "";
                m.Status.enabled = status != null;
            }

            // The punch decays over a third of a second, and the emblem scale follows its eased
            // value.
            m.Punch = Mathf.MoveTowards(m.Punch, 0f, dt * 3f);
            SetScale(m.Emblem.rectTransform, 1f + 0.12f * EaseOut(m.Punch) + 0.05f * m.Hover);
            SetScale(m.Root, 1f + 0.03f * m.Hover);

            if (fxTick) MedallionMotesUpdate(m, theme, now);
        }

        /// <summary>
        /// Moves the medallion's motes by theme style. Magic and Spark show motes only during
        /// bursts: every 0.8–1.6 s lasting 0.6 s when busy, and every 3–6 s lasting 0.35 s when
        /// idle. Magic shows three motes when busy and two when idle; the other styles show all six
        /// when busy and three when idle.
        /// </summary>
        private void MedallionMotesUpdate(MedallionView m, HudTheme theme, float now)
        {
            // Busy means the form has a resource, some slot is active, or the form id is
            // "thor_charged".
            bool busy = form.Resource >= 0f || anyActive || form.Id == "thor_charged";

            if (theme.Style == Magic || theme.Style == Spark)
            {
                if (now >= m.NextBurst)
                {
                    m.BurstUntil = now + (busy ? 0.6f : 0.35f);
                    m.NextBurst = now + (busy ? 0.8f + (float)random.NextDouble() * 0.8f
                        : 3f + (float)random.NextDouble() * 3f);
                }
            }
            int count = (theme.Style == Magic || theme.Style == Spark) && now >= m.BurstUntil ? 0
                : theme.Style == Magic ? (busy ? 3 : 2)
                : busy ? MedallionMotes : 3;

            for (int k = 0; k < MedallionMotes; k++)
            {
                Image mote = m.Motes[k];
                bool shown = k < count;
                if (mote.enabled != shown) mote.enabled = shown;
                if (!shown) continue;
                RectTransform rt = mote.rectTransform;
                // Offsets each mote's phase so the motes do not move in step.
                float phase = k * 1.618f;

                if (theme.Style == Magic)
                {
                    // Magic motes are not animated smoothly. Every 0.05–0.12 s each one is
                    // rerolled with a random bolt-arc sprite, rotation, size and brightness.
                    if (now < m.MoteNext[k]) continue;
                    m.MoteNext[k] = now + 0.05f + (float)random.NextDouble() * 0.07f;
                    mote.sprite = HudSprites.BoltArc(random.Next(4));
                    SetRotation(rt, (float)random.NextDouble() * 360f);
                    float span = 136f * (0.95f + (float)random.NextDouble() * 0.15f);
                    rt.sizeDelta = new Vector2(span, span);
                    mote.color = new Color(1f, 0.93f, 0.7f, 0.55f + (float)random.NextDouble() * 0.45f);
                    rt.anchoredPosition = Vector2.zero;
                }
                else if (theme.Style == Organic)
                {
                    // Organic motes rise from y -40 to 70 over each cycle, alternating left and
                    // right of centre. Alpha follows sin(cycle·π), so each fades in and out.
                    float cycle = Frac(now * (busy ? 0.45f : 0.22f) + phase);
                    float x = (k % 2 == 0 ? -1f : 1f) * (36f + 12f * Frac(phase * 3.7f));
                    rt.anchoredPosition = new Vector2(x + Mathf.Sin(now * 2f + phase * 5f) * 5f,
                        -40f + cycle * 110f);
                    float size = (k % 2 == 0 ? 9f : 13f) + 5f * Frac(phase * 2.3f);
                    rt.sizeDelta = new Vector2(size, size);
                    SetRotation(rt, now * 40f + k * 30f);
                    mote.color = new Color(0.86f, 0.95f, 1f, Mathf.Sin(cycle * Mathf.PI) * 0.85f);
                }
                else if (theme.Style == Bifrost)
                {
                    // Bifrost motes orbit 60° apart on a slightly flattened ring, faster when
                    // busy.
                    float angle = (now * (busy ? 60f : 24f) + k * 60f) * Mathf.Deg2Rad;
                    float radius = 72f + 8f * Mathf.Sin(now * 1.3f + phase);
                    rt.anchoredPosition = new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius * 0.9f);
                    float size = k % 3 == 0 ? 15f : 18f;
                    rt.sizeDelta = new Vector2(size, size);
                    Color runestone = k % 3 == 0 ? new Color(1f, 0.82f, 0.4f) : new Color(0.85f, 1f, 0.5f);
                    runestone.a = 0.35f + 0.55f * (0.5f + 0.5f * Mathf.Sin(now * 4f + phase * 7f));
                    mote.color = runestone;
                }
                else
                {
                    // The spark default throws motes along a parabola, y = 20 + 70c - 40c², fading
                    // as c goes to 1.
                    float cycle = Frac(now * 1.6f + phase);
                    float x = (Frac(phase * 5.3f) - 0.5f) * 90f;
                    rt.anchoredPosition = new Vector2(x * cycle, 20f + cycle * 70f - cycle * cycle * 40f);
                    rt.sizeDelta = new Vector2(12f, 12f);
                    mote.color = new Color(1f, 0.7f, 0.3f, (1f - cycle) * 0.9f);
                }
            }
        }

        /// <summary>
        /// Brings one slot view up to date from its data each frame. In order, it restyles if
        /// needed, works out the cooldown wedge, starts ready or active effects, and refreshes the
        /// icon, chip, badge, shade and colours. After the crown, glow and mote effects it sets the
        /// count text and charge pips, then eases position, scale, wobble and chip fade. Last of
        /// all it stores the slot for the tooltip.
        /// </summary>
        private void UpdateSlot(SlotView v, HudSlot slot, float dt, float now)
        {
            HudTheme theme = form.Theme;
            int c = theme.Style;
            Color accent = slot.Tinted ? slot.Tint : theme.Accent;

            // Runs when Style was reset to -9 or the theme style changed. Crowns use shape 0 with
            // the gilded frame and runes, and their key chip sits above the slot (+40) instead of
            // below (-42).
            if (v.Style != c)
            {
                v.Style = c;
                bool crown = v.Kind == HudKind.Ultimate;
                int shape = crown ? 0 : v.Shape;
                v.Back.sprite = HudSprites.SlotBack(shape, c);
                v.Shade.sprite = v.Back.sprite;
                v.Frame.sprite = crown ? HudSprites.GildedFrame(c) : HudSprites.SlotFrame(shape, c);
                v.Aura.enabled = crown;
                v.Runes.enabled = crown;
                v.Glow.sprite = HudSprites.Glow;
                v.Aura.sprite = HudSprites.Glow;
                v.Runes.sprite = HudSprites.RuneRing;
                v.BadgeBack.sprite = HudSprites.Disc;
                v.Need = (HudNeed)(-1);
                for (int p = 0; p < 3; p++) v.Pips[p].sprite = HudSprites.Disc;
                v.Chip.Back.sprite = HudSprites.Panel;
                v.Chip.Edge.sprite = HudSprites.PanelEdge;
                v.Chip.HoldBadge.sprite = HudSprites.Glyph(HudPaint.G.Hold, -1);
                v.Chip.Rect.anchoredPosition = new Vector2(0f, crown ? 40f : -42f);
                for (int k = 0; k < SlotMotes; k++) v.Motes[k].sprite = MoteSprite(c, k, false);
                v.HadIcon = false;
                // Clearing Keys makes the chip rebuild below, so it picks up the new theme's
                // hold-badge colour.
                v.Chip.Keys = null;
            }

            float total = slot.Total;
            // Without a reported total, the largest remaining time seen serves as one. For
            // example, 8 s then 7.5 s left gives a peak of 8 and a wedge of 0.9375.
            if (slot.Left <= 0f) v.Peak = 0f;
            else if (total <= 0f) { v.Peak = Mathf.Max(v.Peak, slot.Left); total = v.Peak; }

            bool cooling = Cooling(slot);
            float wedge = cooling && total > 0f ? Mathf.Clamp01(slot.Left / total) : 0f;

            // Fires on the frame cooling ends, but only after the entrance has finished and not
            // while the slot is locked.
            if (v.WasCooling && !cooling && !slot.Locked && v.Appear >= 1f)
            {
                // The exact frame a charge turns over: one slot hits, not the whole ring.
                v.Punch = 1f;
                v.Wobble = 1f;
                v.Burst = 0.55f;
            }
            if (slot.Active && !v.WasActive && v.Appear >= 1f) { v.Punch = 1f; v.Burst = 0.6f; }
            v.WasCooling = cooling;
            v.WasActive = slot.Active;
            if (slot.Active) anyActive = true;

            // Tinted icons use style -1 and are coloured from the tint below rather than by the
            // theme.
            int iconStyle = slot.Tinted ? -1 : c;
            if (!v.HadIcon || slot.Icon != v.ShownIcon || iconStyle != v.IconStyle)
            {
                // The punch plays only when the icon changes after one was already shown, not on
                // the first assignment.
                if (v.HadIcon && slot.Icon != v.ShownIcon) v.Punch = 1f;
                v.Icon.sprite = HudSprites.Glyph(slot.Icon, iconStyle);
                v.ShownIcon = slot.Icon;
                v.IconStyle = iconStyle;
                v.HadIcon = true;
            }
            if (slot.Keys != v.Chip.Keys || slot.Hold != v.Chip.Hold) BuildChip(v.Chip, slot.Keys, slot.Hold);
            UpdateBadge(v, slot, cooling, now);

            bool locked = slot.Locked && !slot.Active;
            bool shadeOn = wedge > 0f | locked;
            if (v.Shade.enabled != shadeOn) v.Shade.enabled = shadeOn;
            // The fill follows the effects tick, but is also set at once while it still reads full
            // and the slot is not locked. A cooldown that has just started then shows its real
            // wedge instead of a full shade.
            if (shadeOn && (fxTick || (v.Shade.fillAmount >= 0.999f && !locked)))
            {
                v.Shade.fillAmount = locked ? 1f : wedge;
                v.Shade.color = new Color(0f, 0f, 0f, locked ? 0.5f : 0.62f);
            }
            // Tinted icons take the tint, darkened to 50% when locked and 70% when cooling; the
            // others are white, grey 0.7 when cooling and 0.5 when locked.
            v.Icon.color = slot.Tinted
                ? locked ? new Color(accent.r * 0.5f, accent.g * 0.5f, accent.b * 0.5f, 0.55f)
                : cooling ? new Color(accent.r * 0.7f, accent.g * 0.7f, accent.b * 0.7f, 0.85f) : accent
                : locked ? new Color(0.5f, 0.5f, 0.5f, 0.55f)
                : cooling ? new Color(0.7f, 0.7f, 0.7f, 0.9f) : Color.white;
            float frame = locked ? 0.6f : 1f;
            v.Frame.color = new Color(frame, frame, frame, 1f);

            // Shelf reaches its end in 0.2 s.
            v.Shelf = Mathf.MoveTowards(v.Shelf, cooling ? 1f : 0f, dt * 5f);

            if (v.Kind == HudKind.Ultimate && fxTick)
            {
                // The crown aura and runes fade toward dim as Shelf rises, and grow brighter and
                // spin faster while active. Target.x offsets the pulse so the crowns do not beat
                // together.
                float gold = 1f - v.Shelf;
                Color gilt = new Color(1f, 0.78f, 0.32f);
                v.Aura.color = new Color(gilt.r, gilt.g, gilt.b,
                    (0.18f + 0.12f * Mathf.Sin(now * 2.2f + v.Target.x)) * (0.25f + 0.75f * gold)
                    + (slot.Active ? 0.25f : 0f));
                SetScale(v.Aura.rectTransform, 1f + 0.05f * Mathf.Sin(now * 2.2f + v.Target.x));
                v.Runes.color = new Color(1f, 0.86f, 0.5f, 0.3f + 0.55f * gold);
                SetRotation(v.Runes.rectTransform, now * (slot.Active ? 40f : 9f));
            }

            bool glowOn = slot.Active || v.Hover > 0.01f || v.Burst > 0f;
            if (v.Glow.enabled != glowOn) v.Glow.enabled = glowOn;
            if (glowOn && fxTick)
            {
                float glow = slot.Active ? 0.42f + 0.2f * Mathf.Sin(now * 5f) : 0f;
                // Glow uses the largest of the active pulse, the hover glow and the burst. A fresh
                // burst of 0.55 gives alpha 0.66.
                glow = Mathf.Max(glow, Mathf.Max(0.28f * v.Hover, v.Burst * 1.2f));
                v.Glow.color = new Color(accent.r, accent.g, accent.b, glow);
                SetScale(v.Glow.rectTransform, 1f + 0.35f * v.Burst);
            }

            if (fxTick) SlotMotesUpdate(v, (slot.Active || v.Burst > 0f) && !cooling, c, accent, now);
            // Burst falls by 1 per second, so the effects of a 0.6 s burst last that long.
            v.Burst = Mathf.Max(0f, v.Burst - dt);

            // Text the slot supplies wins; otherwise a cooling slot shows its rounded-up seconds
            // from the cache, and the reference check below skips unchanged values.
            string text = slot.Text ?? (cooling ? Seconds(slot.Left) : null);
            if (!ReferenceEquals(text, v.Shown))
            {
                v.Shown = text;
                v.Count.text = text ?? "";
                v.Count.enabled = text != null;
            }
            if (v.Count.enabled)
            {
                // The inverse scale keeps numbers legible on small slots: at size 0.56 the text
                // grows by about 1.43, capped at 1.6.
                SetScale(v.Count.rectTransform, Mathf.Clamp(0.8f / Mathf.Max(0.3f, v.Size), 1f, 1.6f));
                Vector2 at = new Vector2(0f, -45f * v.Shelf);
                if ((v.Count.rectTransform.anchoredPosition - at).sqrMagnitude > 0.01f)
                    v.Count.rectTransform.anchoredPosition = at;
            }

            // Up to three pips, centred under the icon 9 units apart. With three, they sit at x
            // -9, 0 and 9, and those below the current charge count are lit.
            int marks = Mathf.Clamp(slot.MaxCharges, 0, 3);
            for (int p = 0; p < 3; p++)
            {
                Image pip = v.Pips[p];
                bool shown = p < marks;
                if (pip.enabled != shown) pip.enabled = shown;
                if (shown)
                {
                    pip.rectTransform.anchoredPosition = new Vector2((p - (marks - 1) * 0.5f) * 9f, -24f);
                    pip.color = p < slot.Charges
                        ? Color.Lerp(accent, Color.white, 0.25f)
                        : new Color(0.08f, 0.06f, 0.05f, 0.9f);
                }
            }

            // Rate 11 per second, frame-rate independent, shared by the position and size easing.
            float blend = 1f - Mathf.Exp(-dt * 11f);
            v.Pos = Vector2.Lerp(v.Pos, v.Target, blend);
            v.Size = Mathf.Lerp(v.Size, v.TargetSize, blend);
            if ((v.Root.anchoredPosition - v.Pos).sqrMagnitude > 0.01f) v.Root.anchoredPosition = v.Pos;

            float s = v.Size;
            if (v.Appear < 1f)
            {
                v.Appear += dt / 0.3f;
                float t = Mathf.Clamp01(v.Appear);
                // BackOut overshoots, so a new slot swells to about 110% before settling at full
                // size.
                s *= BackOut(t);
                v.Group.alpha = t;
            }
            else if (v.Group.alpha < 1f)
            {
                v.Group.alpha = 1f;
            }
            s *= 1f + 0.08f * v.Hover;
            SetScale(v.Root, s);

            // The wobble decays over about 0.56 s as a shrinking oscillation of up to 9°. Rotated
            // makes sure one last pass resets the angle to 0.
            if (v.Wobble > 0f || v.Rotated)
            {
                v.Wobble = Mathf.MoveTowards(v.Wobble, 0f, dt * 1.8f);
                SetRotation(v.Root, v.Wobble > 0f ? Mathf.Sin((1f - v.Wobble) * 22f) * 9f * v.Wobble : 0f);
                v.Rotated = v.Wobble > 0f;
            }

            // The punch lasts a quarter second and scales the icon by up to 28%.
            v.Punch = Mathf.MoveTowards(v.Punch, 0f, dt * 4f);
            SetScale(v.Icon.rectTransform, 1f + 0.28f * EaseOut(v.Punch));

            // The key chip fades out while cooling and back in when ready, at 6 per second.
            float chipAlpha = Mathf.MoveTowards(v.Chip.Group.alpha, cooling ? 0f : 1f, dt * 6f);
            if (!Mathf.Approximately(chipAlpha, v.Chip.Group.alpha)) v.Chip.Group.alpha = chipAlpha;

            v.Last = slot;
        }

        /// <summary>
        /// Animates a slot's motes while it is active or bursting and not cooling. Once off, it
        /// returns at once after the single pass that hides them. Magic uses only the first three
        /// motes.
        /// </summary>
        private void SlotMotesUpdate(SlotView v, bool on, int style, Color accent, float now)
        {
            if (!on && !v.MotesOn) return;
            v.MotesOn = on;
            for (int k = 0; k < SlotMotes; k++)
            {
                Image mote = v.Motes[k];
                bool shown = on && !(style == Magic && k >= 3);
                if (mote.enabled != shown) mote.enabled = shown;
                if (!shown) continue;
                RectTransform rt = mote.rectTransform;
                // Target.x is added to the phase so neighbouring slots run out of step.
                float phase = k * 1.618f + v.Target.x * 0.01f;

                if (style == Magic)
                {
                    // As on the medallion, Magic motes are rerolled every 0.05–0.13 s instead of
                    // moving.
                    if (now < v.MoteNext[k]) continue;
                    v.MoteNext[k] = now + 0.05f + (float)random.NextDouble() * 0.08f;
                    mote.sprite = HudSprites.BoltArc(random.Next(4));
                    SetRotation(rt, (float)random.NextDouble() * 360f);
                    float span = 74f * (1.05f + (float)random.NextDouble() * 0.2f);
                    rt.sizeDelta = new Vector2(span, span);
                    mote.color = new Color(1f, 0.94f, 0.72f, 0.6f + (float)random.NextDouble() * 0.4f);
                }
                else if (style == Organic)
                {
                    float cycle = Frac(now * 0.9f + phase);
                    rt.anchoredPosition = new Vector2((k - 1.5f) * 11f + Mathf.Sin(now * 3f + phase * 4f) * 5f,
                        -16f + cycle * 56f);
                    float size = (k % 2 == 0 ? 8f : 12f) + 4f * Frac(phase * 2.1f);
                    rt.sizeDelta = new Vector2(size, size);
                    SetRotation(rt, now * 60f + k * 40f);
                    mote.color = new Color(0.88f, 0.96f, 1f, Mathf.Sin(cycle * Mathf.PI) * 0.95f);
                }
                else if (style == Bifrost)
                {
                    // Bifrost motes circle at about 38 units, 90° apart, each turned to face along
                    // the orbit.
                    float angle = (now * 110f + k * 90f) * Mathf.Deg2Rad;
                    float radius = 38f + 3f * Mathf.Sin(now * 3f + phase);
                    rt.anchoredPosition = new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
                    SetRotation(rt, angle * Mathf.Rad2Deg + 90f);
                    float size = k % 2 == 0 ? 16f : 13f;
                    rt.sizeDelta = new Vector2(size, size);
                    mote.color = k % 2 == 0 ? new Color(0.62f, 0.88f, 0.34f, 0.95f) : new Color(1f, 0.82f, 0.42f, 0.95f);
                }
                else
                {
                    // The spark default arcs a mote up and out along 10 + 40c - 26c², fading as it
                    // goes.
                    float cycle = Frac(now * 1.8f + phase);
                    float x = (Frac(phase * 5.3f) - 0.5f) * 60f;
                    rt.anchoredPosition = new Vector2(x * cycle, 10f + cycle * 40f - cycle * cycle * 26f);
                    rt.sizeDelta = new Vector2(10f, 10f);
                    mote.color = new Color(1f, 0.72f, 0.3f, (1f - cycle) * 0.95f);
                }
            }
        }

        /// <summary>
        /// Picks the starting sprite per style and mote index; the medallion variant differs only
        /// for Bifrost.
        /// </summary>
        private static Sprite MoteSprite(int style, int k, bool medallion)
        {
            switch (style)
            {
                case Organic: return HudSprites.Mote(k % 2 == 0 ? HudPaint.G.Leaf : HudPaint.G.MoteLeaf);
                case Magic: return HudSprites.BoltArc(k % 4);
                case Bifrost:
                    if (medallion) return k % 3 == 0 ? HudSprites.Mote(HudPaint.G.Fehu) : HudSprites.Glow;
                    return HudSprites.Mote(k % 2 == 0 ? HudPaint.G.MoteLeaf : k == 1 ? HudPaint.G.Gilt : HudPaint.G.Star);
                default: return HudSprites.Glow;
            }
        }

        /// <summary>
        /// Shows the red requirement badge only when the slot names a need, reports it missing, and
        /// is not cooling. The glyph is swapped only when the need changes, and the back pulses
        /// between 0.4 and 1.0 of its red.
        /// </summary>
        private void UpdateBadge(SlotView v, HudSlot slot, bool cooling, float now)
        {
            bool need = slot.Need != HudNeed.None && slot.NeedMissing && !cooling;
            if (need && v.Need != slot.Need)
            {
                v.Need = slot.Need;
                v.BadgeIcon.sprite = HudSprites.Glyph(NeedPicture(slot.Need), -1);
            }
            if (v.BadgeBack.enabled != need) { v.BadgeBack.enabled = need; v.BadgeIcon.enabled = need; }
            if (need)
            {
                float pulse = 0.7f + 0.3f * Mathf.Sin(now * 6f);
                v.BadgeBack.color = new Color(0.55f * pulse, 0.08f, 0.06f, 0.95f);
                v.BadgeIcon.color = new Color(1f, 0.86f, 0.8f, 1f);
            }
        }

        /// <summary>
        /// Maps each requirement to a glyph; any other need falls back to Move.
        /// </summary>
        internal static HudPaint.G NeedPicture(HudNeed need)
        {
            switch (need)
            {
                case HudNeed.NoShield: return HudPaint.G.NoShield;
                case HudNeed.Wet: return HudPaint.G.Drop;
                case HudNeed.Sea: return HudPaint.G.Wave;
                case HudNeed.Sky: return HudPaint.G.Cloud;
                case HudNeed.Cane: return HudPaint.G.Cane;
                case HudNeed.Hammer: return HudPaint.G.Thor;
                case HudNeed.Mjolnir: return HudPaint.G.Thor;
                case HudNeed.Charged: return HudPaint.G.SkyBeam;
                case HudNeed.Bare: return HudPaint.G.Fists;
                case HudNeed.Bow: return HudPaint.G.Bow;
                case HudNeed.Knife: return HudPaint.G.Knife;
                case HudNeed.Bark: return HudPaint.G.Dagger;
                default: return HudPaint.G.Move;
            }
        }

        /// <summary>
        /// Finds what the mouse is over and shows a tooltip for it. Hit tests run only while the
        /// cursor is visible or unlocked. The medallion takes priority, then the first slot that
        /// contains the point; a null camera suits this overlay canvas.
        /// </summary>
        private void UpdateTip()
        {
            int owner = -2;
            if (Cursor.visible || Cursor.lockState == CursorLockMode.None)
            {
                Vector2 mouse = Input.mousePosition;
                if (RectTransformUtility.RectangleContainsScreenPoint(medallion.Back.rectTransform, mouse, null)) owner = -1;
                for (int i = 0; owner == -2 && i < boundCount; i++)
                    if (RectTransformUtility.RectangleContainsScreenPoint(views[i].Back.rectTransform, mouse, null)) owner = i;
            }
            float dt = Time.unscaledDeltaTime;
            // Hover values ease at 8 per second and feed the scale and glow effects.
            medallion.Hover = Mathf.MoveTowards(medallion.Hover, owner == -1 ? 1f : 0f, dt * 8f);
            for (int i = 0; i < boundCount; i++) views[i].Hover = Mathf.MoveTowards(views[i].Hover, owner == i ? 1f : 0f, dt * 8f);

            if (owner == -2) { if (tip.gameObject.activeSelf) tip.gameObject.SetActive(false); tipOwner = -2; return; }

            string status;
            Vector2 at;
            if (owner == -1)
            {
                status = form.Status;
                at = new Vector2(-146f, 29f);
            }
            else
            {
                SlotView v = views[owner];
                HudSlot last = v.Last;
                // Status code: -1 active, -2 locked, a positive whole number of seconds left, or 0
                // when ready. Because the seconds are rounded up, the tooltip rebuilds at most
                // once a second while counting.
                int state = last.Active ? -1
                    : last.Locked ? -2
                    : last.Left > 0.05f ? Mathf.CeilToInt(last.Left) : 0;
                if (owner == tipOwner && state == tipState) return;
                tipState = state;
                status = state == -1 ? Loc.T("lad_hud_working") : state == -2 ? Loc.T("lad_hud_locked")
                    : state > 0 ? Loc.T("lad_hud_recharge", Seconds(last.Left)) : Loc.T("lad_hud_ready");
                // The tip sits just above the slot, allowing for the slot's current size: 37 units
                // times Size, plus 6.
                at = v.Pos + new Vector2(0f, 37f * v.Size + 6f);
            }

            // On the medallion path this stops rebuilds while the form returns the same status
            // instance.
            if (owner == tipOwner && ReferenceEquals(status, tipStatus)) return;
            if (owner != tipOwner || status != tipStatus)
            {
                tipOwner = owner;
                tipStatus = status;
                HudTheme theme = form.Theme;
                if (owner == -1)
                {
                    // The title comes from the god name in lower case; a null god yields the key
                    // with an empty name.
                    tipTitle.text = Loc.T("lad_god_" + (form.God ?? "").ToLowerInvariant());
                    tipBody.text = medallion.Name.text + (status != null ? "\n" + status : "");
                }
                else
                {
                    SlotView v = views[owner];
                    string need = v.Last.Need != HudNeed.None
                        ? "\n" + Loc.T("lad_hud_need") + " " + Loc.T("lad_hud_n_" + v.Last.Need.ToString().ToLowerInvariant()) : "";
                    tipTitle.text = v.Name;
                    tipBody.text = v.Chip.Words + need + "\n" + status;
                }
                tipTitle.color = Color.Lerp(theme.Accent, Parchment, 0.5f);
                tipBack.color = new Color(0.12f, 0.08f, 0.05f, 0.96f);
                tipEdge.color = Iron;
                // The tip is sized from the text's preferred size, with 13 units of margin each
                // side and 20 vertically.
                Vector2 size0 = tipTitle.GetPreferredValues(tipTitle.text);
                Vector2 size1 = tipBody.GetPreferredValues(tipBody.text);
                float width = Mathf.Max(size0.x, size1.x) + 26f;
                float height = size0.y + size1.y + 20f;
                tip.sizeDelta = new Vector2(width, height);
                tipTitle.rectTransform.anchoredPosition = new Vector2(13f, -9f);
                tipTitle.rectTransform.sizeDelta = new Vector2(width - 26f, size0.y);
                tipBody.rectTransform.anchoredPosition = new Vector2(13f, -11f - size0.y);
                tipBody.rectTransform.sizeDelta = new Vector2(width - 26f, size1.y);
                // The pivot is centred horizontally, so this keeps the tip's right edge at least 4
                // units inside the root's right edge. A 200-wide tip gets x of at most -104.
                at.x = Mathf.Min(at.x, -width * 0.5f - 4f);
                tip.anchoredPosition = at;
                if (!tip.gameObject.activeSelf) tip.gameObject.SetActive(true);
                // Moving it to last sibling draws it above slots added later.
                tip.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Builds the fixed parts once the game's health text font exists, and returns false until
        /// then so Step stays hidden. The font's material is copied before an outline and drop
        /// shadow are added. Slot views are built later, in Bind.
        /// </summary>
        private bool EnsureBuilt()
        {
            if (built) return true;
            if (Hud.instance == null || Hud.instance.m_healthText == null || Hud.instance.m_healthText.font == null) return false;
            font = Hud.instance.m_healthText.font;
            fontMaterial = new Material(font.material);
            fontMaterial.EnableKeyword("OUTLINE_ON");
            fontMaterial.SetFloat("_OutlineWidth", 0.24f);
            fontMaterial.SetColor("_OutlineColor", new Color(0.06f, 0.035f, 0.02f, 0.95f));
            fontMaterial.EnableKeyword("UNDERLAY_ON");
            fontMaterial.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.6f));
            fontMaterial.SetFloat("_UnderlayOffsetX", 0.5f);
            fontMaterial.SetFloat("_UnderlayOffsetY", -0.5f);
            fontMaterial.SetFloat("_UnderlaySoftness", 0.4f);
            fontMaterial.SetFloat("_UnderlayDilate", 0.2f);
            medallion = NewMedallion();
            BuildTip();
            built = true;
            return true;
        }

        private MedallionView NewMedallion()
        {
            MedallionView m = new MedallionView();
            m.Backdrop = NewImage("backdrop", root, HudSprites.Glow, 10f);
            m.Backdrop.preserveAspect = false;
            // A large dim glow behind the whole overlay, stretched without keeping its aspect so
            // it covers the slot area.
            Place(m.Backdrop.rectTransform, -250f, 110f, 800f, 380f, new Vector2(0.5f, 0.5f));
            m.Backdrop.color = new Color(0f, 0f, 0f, 0.5f);

            m.Root = NewRect("medallion", root);
            m.Root.anchoredPosition = new Vector2(-146f, 92f);
            // A nested Canvas gives the medallion its own draw batch. Children are drawn in
            // creation order, so halo, back, emblem, track, fill, frame and then motes stack
            // upward.
            m.Root.gameObject.AddComponent<Canvas>();
            m.Halo = NewImage("halo", m.Root, HudSprites.Glow, 210f);
            m.Back = NewImage("back", m.Root, null, 136f);
            m.Emblem = NewImage("emblem", m.Root, null, 58f);
            m.Track = NewImage("track", m.Root, HudSprites.ThickRing, 100f);
            m.Resource = NewImage("resource", m.Root, HudSprites.ThickRing, 100f);
            Radial(m.Resource, true);
            m.Frame = NewImage("frame", m.Root, null, 136f);
            for (int k = 0; k < MedallionMotes; k++)
            {
                m.Motes[k] = NewImage("mote" + k, m.Root, null, 12f);
                m.Motes[k].enabled = false;
            }

            // The name and status labels hang off the root, not the medallion, so hover and punch
            // scaling leave them in place.
            m.Name = NewText("name", root, 20f, TextAlignmentOptions.Center);
            m.Name.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
            m.Name.characterSpacing = 4f;
            Place(m.Name.rectTransform, -146f, 11f, 220f, 26f, new Vector2(0.5f, 0.5f));

            m.Status = NewText("status", root, 18f, TextAlignmentOptions.Center);
            m.Status.fontStyle = FontStyles.Bold;
            m.Status.color = Parchment;
            Place(m.Status.rectTransform, -146f, 56f, 200f, 24f, new Vector2(0.5f, 0.5f));
            m.Status.enabled = false;
            return m;
        }

        /// <summary>
        /// Creates one slot's images in draw order, from the aura behind up to the badge and chip
        /// on top. It starts inactive until Bind shows it, and the nested Canvas keeps each slot's
        /// redraws apart.
        /// </summary>
        private SlotView NewSlot(int index)
        {
            SlotView v = new SlotView();
            v.Root = NewRect("slot" + index, root);
            v.Root.sizeDelta = new Vector2(74f, 74f);
            v.Group = v.Root.gameObject.AddComponent<CanvasGroup>();
            v.Group.interactable = false;
            v.Group.blocksRaycasts = false;
            v.Root.gameObject.AddComponent<Canvas>();

            v.Aura = NewImage("aura", v.Root, HudSprites.Glow, 140.6f);
            v.Aura.enabled = false;
            v.Runes = NewImage("runes", v.Root, HudSprites.RuneRing, 105.08f);
            v.Runes.enabled = false;
            v.Glow = NewImage("glow", v.Root, HudSprites.Glow, 124f);
            v.Glow.enabled = false;
            v.Back = NewImage("back", v.Root, null, 74f);
            v.Icon = NewImage("icon", v.Root, null, 38f);
            v.Shade = NewImage("shade", v.Root, null, 74f);
            Radial(v.Shade, false);
            v.Shade.enabled = false;
            v.Frame = NewImage("frame", v.Root, null, 74f);
            for (int p = 0; p < 3; p++)
            {
                v.Pips[p] = NewImage("charge" + p, v.Root, HudSprites.Disc, 9f);
                v.Pips[p].enabled = false;
            }
            for (int k = 0; k < SlotMotes; k++)
            {
                v.Motes[k] = NewImage("mote" + k, v.Root, null, 12f);
                v.Motes[k].enabled = false;
            }

            v.Count = NewText("count", v.Root, 22f, TextAlignmentOptions.Center);
            v.Count.fontStyle = FontStyles.Bold;
            v.Count.color = Parchment;
            v.Count.rectTransform.sizeDelta = new Vector2(74f, 30f);
            v.Count.enabled = false;

            v.BadgeBack = NewImage("need", v.Root, HudSprites.Disc, 23f);
            v.BadgeBack.rectTransform.anchoredPosition = new Vector2(23f, 19f);
            v.BadgeIcon = NewImage("needIcon", v.Root, null, 16.1f);
            v.BadgeIcon.rectTransform.anchoredPosition = new Vector2(23f, 19f);
            v.BadgeBack.enabled = v.BadgeIcon.enabled = false;

            v.Chip = NewChip(v.Root);
            v.Root.gameObject.SetActive(false);
            return v;
        }

        /// <summary>
        /// Creates an empty chip with a sliced panel back and a stretched edge; its key pictures
        /// and labels are added later by BuildChip.
        /// </summary>
        private Chip NewChip(Transform parent)
        {
            Chip chip = new Chip();
            chip.Rect = NewRect("keys", parent);
            chip.Rect.anchorMin = chip.Rect.anchorMax = new Vector2(0.5f, 0.5f);
            chip.Rect.anchoredPosition = new Vector2(0f, -42f);
            chip.Group = chip.Rect.gameObject.AddComponent<CanvasGroup>();
            chip.Group.interactable = false;
            chip.Group.blocksRaycasts = false;

            chip.Back = chip.Rect.gameObject.AddComponent<Image>();
            chip.Back.sprite = HudSprites.Panel;
            chip.Back.type = Image.Type.Sliced;
            chip.Back.raycastTarget = false;
            chip.Back.color = new Color(0.16f, 0.1f, 0.06f, 0.95f);

            chip.Edge = NewImage("edge", chip.Rect, HudSprites.PanelEdge, 10f);
            chip.Edge.type = Image.Type.Sliced;
            chip.Edge.preserveAspect = false;
            chip.Edge.color = Iron;
            RectTransform edge = chip.Edge.rectTransform;
            edge.anchorMin = Vector2.zero;
            edge.anchorMax = Vector2.one;
            edge.sizeDelta = Vector2.zero;

            chip.HoldBadge = NewImage("hold", chip.Rect, HudSprites.Glyph(HudPaint.G.Hold, -1), 17f);
            chip.HoldBadge.enabled = false;
            return chip;
        }

        /// <summary>
        /// Lays out a key string left to right. A {token} becomes a 24-unit picture that advances
        /// the cursor by 26. Plain runs become labels as wide as their text, at least 11, plus a
        /// 2-unit gap. An unclosed brace stops the parse. Words collects the spelled-out parts
        /// joined with " + ".
        /// </summary>
        private void BuildChip(Chip chip, string keys, bool hold)
        {
            chip.Keys = keys;
            chip.Hold = hold;
            foreach (Image picture in chip.Pictures) picture.enabled = false;
            foreach (TextMeshProUGUI label in chip.Texts) label.enabled = false;

            // Falls back to the last bound theme when the form has none.
            HudTheme theme = form.Theme ?? boundTheme;
            int pictures = 0, texts = 0;
            float x = 7f;
            StringBuilder words = new StringBuilder();
            string text = keys ?? "";
            int at = 0;
            Vector2 left = new Vector2(0f, 0.5f);

            while (at < text.Length)
            {
                if (words.Length > 0) words.Append(" + ");
                if (text[at] == '{')
                {
                    int close = text.IndexOf('}', at);
                    if (close < 0) break;
                    string token = text.Substring(at + 1, close - at - 1);
                    at = close + 1;
                    HudPaint.G glyph;
                    switch (token)
                    {
                        case "lmb": glyph = HudPaint.G.MouseL; break;
                        case "rmb": glyph = HudPaint.G.MouseR; break;
                        case "mmb": glyph = HudPaint.G.MouseM; break;
                        case "block": glyph = HudPaint.G.Shield; break;
                        case "jump": glyph = HudPaint.G.Jump; break;
                        case "jump2": glyph = HudPaint.G.Jump2; break;
                        case "crouch": glyph = HudPaint.G.Crouch; break;
                        case "run": glyph = HudPaint.G.Run; break;
                        default: glyph = HudPaint.G.Move; break;
                    }
                    words.Append(Loc.T("lad_hud_k_" + token));
                    // Grows the picture pool only when every existing picture is in use.
                    if (pictures == chip.Pictures.Count) chip.Pictures.Add(NewImage("key", chip.Rect, null, 24f));
                    Image picture = chip.Pictures[pictures++];
                    picture.sprite = HudSprites.Glyph(glyph, -1);
                    picture.color = Parchment;
                    picture.rectTransform.anchorMin = picture.rectTransform.anchorMax = left;
                    picture.rectTransform.anchoredPosition = new Vector2(x + 12f, 0f);
                    picture.enabled = true;
                    x += 26f;
                }
                else
                {
                    int open = text.IndexOf('{', at);
                    if (open < 0) open = text.Length;
                    string part = text.Substring(at, open - at);
                    at = open;
                    words.Append(part);
                    if (texts == chip.Texts.Count)
                    {
                        TextMeshProUGUI made = NewText("key", chip.Rect, 19f, TextAlignmentOptions.Center);
                        made.fontStyle = FontStyles.Bold;
                        chip.Texts.Add(made);
                    }
                    TextMeshProUGUI label = chip.Texts[texts++];
                    label.text = part;
                    label.color = Parchment;
                    float width = Mathf.Max(11f, label.GetPreferredValues(part).x);
                    label.rectTransform.anchorMin = label.rectTransform.anchorMax = left;
                    label.rectTransform.sizeDelta = new Vector2(width + 2f, 28f);
                    label.rectTransform.anchoredPosition = new Vector2(x + width * 0.5f, 0f);
                    label.enabled = true;
                    x += width + 2f;
                }
            }

            // The hold badge follows the keys and adds "(hold)" to Words.
            if (hold)
            {
                if (words.Length > 0) words.Append(' ');
                words.Append('(').Append(Loc.T("lad_hud_k_hold")).Append(')');
                chip.HoldBadge.rectTransform.anchorMin = chip.HoldBadge.rectTransform.anchorMax = left;
                chip.HoldBadge.rectTransform.anchoredPosition = new Vector2(x + 8f, 0f);
                x += 18f;
            }
            chip.HoldBadge.enabled = hold;
            if (theme != null) chip.HoldBadge.color = theme.Accent;

            bool any = pictures + texts > 0 | hold;
            chip.Back.enabled = any;
            chip.Edge.enabled = any;
            // Chips wider than 68 units are scaled down to fit. For example, a width of 100 gets a
            // scale of 0.68.
            float total = any ? x + 5f : 0f;
            chip.Rect.sizeDelta = new Vector2(total, 28f);
            SetScale(chip.Rect, total > 68f ? 68f / total : 1f);
            chip.Words = words.ToString();
        }

        /// <summary>
        /// The tip is anchored at the root's corner with a bottom-centre pivot, so UpdateTip places
        /// it by its bottom middle. Title and body hang from the top-left.
        /// </summary>
        private void BuildTip()
        {
            tip = NewRect("tip", root);
            tip.anchorMin = tip.anchorMax = new Vector2(1f, 0f);
            tip.pivot = new Vector2(0.5f, 0f);

            tipBack = tip.gameObject.AddComponent<Image>();
            tipBack.sprite = HudSprites.Panel;
            tipBack.type = Image.Type.Sliced;
            tipBack.raycastTarget = false;

            tipEdge = NewImage("edge", tip, HudSprites.PanelEdge, 10f);
            tipEdge.type = Image.Type.Sliced;
            tipEdge.preserveAspect = false;
            tipEdge.rectTransform.anchorMin = Vector2.zero;
            tipEdge.rectTransform.anchorMax = Vector2.one;
            tipEdge.rectTransform.sizeDelta = Vector2.zero;

            tipTitle = NewText("title", tip, 19f, TextAlignmentOptions.TopLeft);
            tipTitle.fontStyle = FontStyles.Bold;
            tipBody = NewText("body", tip, 16f, TextAlignmentOptions.TopLeft);
            tipBody.color = Parchment;
            foreach (TextMeshProUGUI text in new[] { tipTitle, tipBody })
            {
                RectTransform rt = text.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
            }
            tip.gameObject.SetActive(false);
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            // Layer 5 is Unity's built-in UI layer; children default to bottom-right anchors and a
            // centred pivot.
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            return rt;
        }

        /// <summary>
        /// Square images that ignore raycasts and keep their aspect; callers turn that off for
        /// stretched panels.
        /// </summary>
        private static Image NewImage(string name, Transform parent, Sprite sprite, float size)
        {
            RectTransform rt = NewRect(name, parent);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            image.preserveAspect = true;
            return image;
        }

        /// <summary>
        /// Rich text is off, so key strings and names are shown literally, and wrapping is off so
        /// the measured widths hold.
        /// </summary>
        private TextMeshProUGUI NewText(string name, Transform parent, float size, TextAlignmentOptions align)
        {
            RectTransform rt = NewRect(name, parent);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            TextMeshProUGUI text = rt.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = font;
            text.fontSharedMaterial = fontMaterial;
            text.fontSize = size;
            text.alignment = align;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.richText = false;
            text.color = Color.white;
            return text;
        }

        /// <summary>
        /// Positions a rect relative to the root's bottom-right corner with the given size and
        /// pivot.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float w, float h, Vector2 pivot)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = pivot;
            rect.sizeDelta = new Vector2(w, h);
            rect.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// A 360° fill starting at the top; the resource ring fills clockwise and the slot shade
        /// counter-clockwise.
        /// </summary>
        private static void Radial(Image image, bool clockwise)
        {
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Radial360;
            image.fillOrigin = (int)Image.Origin360.Top;
            image.fillClockwise = clockwise;
            image.fillAmount = 1f;
        }

        private static void SetScale(Transform t, float s)
        {
            // Skips changes below 0.0005 so idle frames do not touch the transform; only x is
            // compared since scale is always uniform.
            if (Mathf.Abs(t.localScale.x - s) > 0.0005f) t.localScale = new Vector3(s, s, 1f);
        }

        private static void SetRotation(Transform t, float degrees)
        {
            // DeltaAngle compares the wrapped angle, so 359° and -1° count as equal.
            if (Mathf.Abs(Mathf.DeltaAngle(t.localEulerAngles.z, degrees)) > 0.05f)
                t.localRotation = Quaternion.Euler(0f, 0f, degrees);
        }

        private static float Frac(float v) { return v - Mathf.Floor(v); }

        /// <summary>
        /// Cubic ease-out: fast start, gentle landing, 0 at t = 0 and 1 at t = 1.
        /// </summary>
        private static float EaseOut(float t) { return 1f - (1f - t) * (1f - t) * (1f - t); }

        /// <summary>
        /// A back ease-out that is 0 at t = 0 and 1 at t = 1, and overshoots to about 1.10 near t ≈
        /// 0.58.
        /// </summary>
        private static float BackOut(float t)
        {
            float u = t - 1f;
            return 1f + 2.70158f * u * u * u + 1.70158f * u * u;
        }
    }
}
