using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HomesteadPack
{
    // ===================================================================
    // A digital clock on the HUD: time, phase of the day, day number, a
    // sun/moon icon and an hour strip with a marker. It sits either under
    // the minimap or in the top-right corner of the HUD root.
    // ===================================================================
    internal sealed class ClockHud : MonoBehaviour
    {
        // ----- artwork -----------------------------------------------------
        private static Sprite _frame;
        private static Sprite _stripSprite;
        private static Sprite _markerSprite;
        private static Sprite _glowSprite;
        /// index 0-4: the sun in each of its five colour states;
        /// index 5-12: the moon in each of its eight phases.
        private static Sprite[] _icons;

        private RectTransform _root;
        private RectTransform _parentRt;
        private CanvasGroup _group;
        private Image _bg, _icon, _iconNext, _glow, _strip, _marker;
        private float _nextVisual;
        private RectTransform _markerRt, _stripRt;
        private TMP_Text _time, _phase, _day;
        private bool _built;

        // ----- status-effect bar ---------------------------------------------
        // In the top-right corner the clock shares space with the status-effect bar.
        // While the clock is visible the bar is moved down by the clock's height plus
        // a gap; it is put back whenever the clock hides or is removed.
        private Vector2 _statusBase;          // StatusEffectList anchoredPosition before the shift
        private bool _statusBaseKnown;
        private bool _statusShifted;          // true while the bar is currently moved by us
        private RectTransform _statusTarget;  // whose base we captured (detect a different hud root)
        private Vector2 _statusSet;           // exactly what we wrote, to tell change apart from Valheim writing
        private readonly Vector3[] _corners = new Vector3[4];

        private static readonly Color Gold = new Color(0.96f, 0.78f, 0.42f, 1f);
        private static readonly Color GoldDim = new Color(0.78f, 0.64f, 0.38f, 1f);
        private static readonly Color Soft = new Color(0.92f, 0.88f, 0.8f, 1f);
        private static readonly Vector2 TL = new Vector2(0f, 1f);
        private static readonly Vector2 TR = new Vector2(1f, 1f);

        // ------------------------------------------------------------------

        // Config-driven layout is rebuilt whenever any layout setting changes
        // (detected by a global version counter bumped on a config change).
        private static int _cfgVersion;
        internal static void MarkDirty() { _cfgVersion++; }

        private string _builtAnchor;     // style the object was built for (rebuild on switch)
        private int _lastMinute = -1;
        private int _layoutVersion = -1;

        /// <summary>
        /// Any exception logs one warning and then disables the component, so a persistent fault
        /// does not log every frame. Disabling also runs OnDisable, which puts the status bar back.
        /// </summary>
        private void Update()
        {
            try
            {
                // Retried every frame until the minimap and the HUD both exist; nothing else runs
                // before the build succeeds.
                if (!_built)
                    TryBuild();
                if (!_built)
                    return;
                UpdateVisibilityAndText();
            }
            catch (Exception e)
            {
                HomesteadPlugin.Log.LogWarning("Clock: " + e.Message);
                enabled = false;
            }
        }

        // LateUpdate, not Update, so the clock follows the minimap panel's
        // position in the same frame.
        private void LateUpdate()
        {
            // Positioning is skipped while the clock is hidden, so a hidden clock keeps its last
            // position.
            if (!_built || !_root.gameObject.activeSelf)
                return;
            // Positioning errors are swallowed here, unlike in Update, so they never disable the
            // clock.
            try { Position(); } catch { }
        }

        // Whatever we shifted must come back when the clock is disabled or removed.
        private void OnDisable() { RestoreStatusEffects(); }

        /// <summary>
        /// The root is parented under the HUD root or the minimap's parent, not under this object,
        /// so destroying the component would leave it behind unless it is destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            RestoreStatusEffects();
            if (_root != null)
                Destroy(_root.gameObject);
        }

        // ---------------- construction ----------------
        // Built under the HUD root (top-right style) or under the minimap panel's
        // parent, once both the minimap and the HUD exist.

        private void TryBuild()
        {
            Minimap mm = Minimap.instance;
            Hud hud = Hud.instance;
            // The biome label is needed as the font template for the three texts.
            if (mm == null || hud == null || mm.m_smallRoot == null || mm.m_biomeNameSmall == null)
                return;

            EnsureSprites();

            // The texts reuse the font and material of the minimap's biome label.

            Transform parent = HomesteadPlugin.ClockAnchor.Value == "ScreenTopRight" && hud.m_rootObject != null
                ? hud.m_rootObject.transform
                : mm.m_smallRoot.transform.parent;
            if (parent == null)
                parent = hud.transform;
            _parentRt = parent as RectTransform;
            if (_parentRt == null)
            {
                HomesteadPlugin.Log.LogWarning("Clock: parent is not a RectTransform, clock disabled");
                enabled = false;
                return;
            }

            var go = new GameObject("HomesteadClock", typeof(RectTransform), typeof(CanvasGroup));
            go.layer = parent.gameObject.layer;
            _root = (RectTransform)go.transform;
            _root.SetParent(parent, false);
            // Last sibling draws after, and so above, the other children of the parent.
            _root.SetAsLastSibling();

            _group = go.GetComponent<CanvasGroup>();
            // The clock never takes clicks or focus from the HUD under it.
            _group.blocksRaycasts = false;
            _group.interactable = false;

            _bg = NewImage("Bg", _root);
            _glow = NewImage("IconGlow", _root);
            _icon = NewImage("Icon", _root);
            _iconNext = NewImage("IconNext", _root);         // the next state, cross-faded as time goes on
            _strip = NewImage("Strip", _root);
            _stripRt = _strip.rectTransform;
            _marker = NewImage("Marker", _root);
            _markerRt = _marker.rectTransform;
            _time = NewText("Time", _root, mm.m_biomeNameSmall, TextAlignmentOptions.MidlineLeft);
            _phase = NewText("Phase", _root, mm.m_biomeNameSmall, TextAlignmentOptions.MidlineRight);
            _day = NewText("Day", _root, mm.m_biomeNameSmall, TextAlignmentOptions.MidlineRight);

            _built = true;
            _builtAnchor = HomesteadPlugin.ClockAnchor.Value;
            // -1 differs from any version count, so the layout is applied on the first visible
            // update.
            _layoutVersion = -1;
            HomesteadPlugin.Log.LogInfo("Clock built under '" + parent.name
                + "' (anchor: " + HomesteadPlugin.ClockAnchor.Value
                + ", font: " + mm.m_biomeNameSmall.font?.name + ")");
        }

        private static Image NewImage(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            return img;
        }

        private static TMP_Text NewText(string name, Transform parent, TMP_Text template,
            TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            t.font = template.font;
            t.fontSharedMaterial = template.fontSharedMaterial;
            t.fontStyle = template.fontStyle;
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            // Texts are shown literally; tags in the strings are not parsed.
            t.richText = false;
            return t;
        }

        private void ApplyLayout()
        {
            // Resetting the minute makes the next update rewrite all three texts with the new
            // sizes and visibility.
            _layoutVersion = _cfgVersion;
            _lastMinute = -1;

            float w = HomesteadPlugin.ClockWidth.Value;
            float h = HomesteadPlugin.ClockHeight.Value;
            float scale = HomesteadPlugin.ClockScale.Value;

            bool topRight = HomesteadPlugin.ClockAnchor.Value == "ScreenTopRight";

            // The anchors and pivot follow the chosen style: the top-right corner of the
            // HUD root, or centred under the minimap.
            _root.anchorMin = _root.anchorMax = topRight ? new Vector2(1f, 1f) : new Vector2(0.5f, 0.5f);
            _root.pivot = topRight ? new Vector2(1f, 1f) : new Vector2(0.5f, 1f);
            _root.sizeDelta = new Vector2(w, h);
            _root.localScale = Vector3.one * scale;

            // Background: the frame sprite, sliced so its corners keep their size.
            Stretch(_bg.rectTransform);
            _bg.sprite = _frame;
            _bg.type = Image.Type.Sliced;
            _bg.color = new Color(1f, 1f, 1f, HomesteadPlugin.ClockBackgroundOpacity.Value);

            // ---- vertical layout ----
            //   text row   icon, time, phase / day
            //   strip      hour scale with a marker along the bottom edge
            bool showStrip = HomesteadPlugin.ClockShowStrip.Value;
            const float stripH = 6f;
            const float top    = -5f;        // top margin of the text row
            // With h = 50 and the strip shown, the row is 50 - 20 = 30 px; without it, 40 px. It
            // never goes below 14 px.
            float textRowH = h - (showStrip ? stripH + 14f : 10f);
            if (textRowH < 14f) textRowH = 14f;
            // Vertical centre of the text row; for a 30 px row this is -5 - 15 = -20.
            float textRowY = top - textRowH * 0.5f;

            // ---- icon ----
            float iconSize = Mathf.Min(textRowH, 38f);
            bool showIcon = HomesteadPlugin.ClockShowIcon.Value;
            _icon.gameObject.SetActive(showIcon);
            _iconNext.gameObject.SetActive(showIcon);
            _glow.gameObject.SetActive(showIcon);
            // The icon is centred 8 px plus half its size from the left edge, on the row's centre
            // line.
            var iconPos = new Vector2(8f + iconSize * 0.5f, textRowY);
            Place(_icon.rectTransform, iconPos, new Vector2(iconSize, iconSize), new Vector2(0.5f, 0.5f), TL);
            Place(_iconNext.rectTransform, iconPos, new Vector2(iconSize, iconSize), new Vector2(0.5f, 0.5f), TL);
            // The glow is 1.7 times the icon, so it shows as a halo around it.
            Place(_glow.rectTransform, iconPos, new Vector2(iconSize * 1.7f, iconSize * 1.7f), new Vector2(0.5f, 0.5f), TL);
            _glow.sprite = _glowSprite;
            _icon.sprite = _icons[0];
            _iconNext.sprite = _icons[0];
            _nextVisual = 0f;            // force a repaint on the first Update

            float textLeftPadded = 8f + (showIcon ? iconSize + 6f : 0f);
            int timeFont  = HomesteadPlugin.ClockTimeFontSize.Value;
            int smallFont = HomesteadPlugin.ClockInfoFontSize.Value;

            _time.fontSize = timeFont;
            _time.color = Gold;
            // The time box is 3.2 font sizes wide; at size 20 that is 64 px.
            Place(_time.rectTransform, new Vector2(textLeftPadded, textRowY), new Vector2(timeFont * 3.2f, textRowH), new Vector2(0f, 0.5f), TL);

            // Phase and day are right-aligned: stacked when both are shown, otherwise
            // the shown one takes the whole row.
            bool showPhase = HomesteadPlugin.ClockShowPhase.Value;
            bool showDay   = HomesteadPlugin.ClockShowDay.Value;

            // Room left for phase and day. Example: w = 200, icon 30 px, time font 20 gives 200 -
            // 44 - 64 - 8 = 84 px. It is never narrower than 30 px.
            float textW  = w - textLeftPadded - timeFont * 3.2f - 8f;
            if (textW < 30f) textW = 30f;

            _phase.fontSize = smallFont;
            _phase.color = Soft;
            // Two points smaller than the phase, but never below 6.
            _day.fontSize = Mathf.Max(6, smallFont - 2);
            _day.color = GoldDim;

            _phase.gameObject.SetActive(showPhase);
            _day.gameObject.SetActive(showDay);

            if (showPhase && showDay)
            {
                // Stacked: the phase is centred 28% and the day 74% of the way down the text row,
                // each half a row high.
                Place(_phase.rectTransform, new Vector2(-8f, top - textRowH * 0.28f),
                    new Vector2(textW, textRowH * 0.5f), new Vector2(1f, 0.5f), TR);
                Place(_day.rectTransform, new Vector2(-8f, top - textRowH * 0.74f),
                    new Vector2(textW, textRowH * 0.5f), new Vector2(1f, 0.5f), TR);
            }
            else
            {
                Place(_phase.rectTransform, new Vector2(-8f, textRowY),
                    new Vector2(textW, textRowH), new Vector2(1f, 0.5f), TR);
                Place(_day.rectTransform, new Vector2(-8f, textRowY),
                    new Vector2(textW, textRowH), new Vector2(1f, 0.5f), TR);
            }

            _strip.gameObject.SetActive(showStrip);
            _marker.gameObject.SetActive(showStrip);
            if (showStrip)
            {
                float innerW = w - 16f;                                    // 8 px margin each side
                // The strip's centre sits 7 px above the clock's bottom edge, with its left edge
                // at the 8 px margin.
                Place(_stripRt, new Vector2(8f, -(h - 7f)), new Vector2(innerW, stripH), new Vector2(0f, 0.5f), TL);
                _strip.sprite = _stripSprite;
                _strip.color = Color.white;
                // The marker sits 6 px above the strip's centre line. Its x is only a start value;
                // it is rewritten every frame from the day fraction.
                Place(_markerRt, new Vector2(8f, -(h - 7f) + stripH * 0.5f + 3f), new Vector2(9f, 7f), new Vector2(0.5f, 0.5f), TL);
                _marker.sprite = _markerSprite;
                _marker.color = Color.white;
            }
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        private static void Place(RectTransform rt, Vector2 pos, Vector2 size, Vector2 pivot, Vector2 anchor)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        private void Position()
        {
            float offX = HomesteadPlugin.ClockOffsetX.Value;
            float offY = HomesteadPlugin.ClockOffsetY.Value;

            // Top-right style: a fixed 8 px inset from the corner plus the user offsets.
            if (HomesteadPlugin.ClockAnchor.Value == "ScreenTopRight")
            {
                // The root's anchor and pivot are both its top-right corner here, so this is an
                // inset from the parent's corner.
                _root.anchoredPosition = new Vector2(-8f + offX, -8f + offY);
                return;
            }

            Minimap mm = Minimap.instance;
            var mmRt = mm != null ? mm.m_smallRoot.transform as RectTransform : null;
            if (mmRt == null)
                return;   // minimap not built yet, keep the last position

            mmRt.GetWorldCorners(_corners);
            // Corners 0 and 3 are the bottom-left and bottom-right, so this is the midpoint of the
            // minimap's bottom edge. The clock's top-centre pivot hangs from it.
            Vector3 top = (_corners[0] + _corners[3]) * 0.5f;
            // localPosition is relative to the clock's parent, so the point is converted into
            // _parentRt's space.
            Vector3 local = _parentRt.InverseTransformPoint(top);
            _root.localPosition = new Vector3(local.x + offX, local.y + offY, 0f);
        }

        private void UpdateVisibilityAndText()
        {
            Hud hud = Hud.instance;
            Minimap mm = Minimap.instance;
            EnvMan env = EnvMan.instance;

            // Shown in the world with the HUD visible and the small minimap mode;
            // hidden with the large map open, with the HUD hidden, and outside a game.
            bool show = HomesteadPlugin.ClockEnabled.Value &&
                        Player.m_localPlayer != null &&
                        hud != null && hud.IsVisible() && !hud.m_userHidden &&
                        mm != null && mm.m_mode == Minimap.MapMode.Small && !Minimap.IsOpen() &&
                        env != null &&
                        ZNet.instance != null;    // not in the start menu

            // SetActive is called only on a change, not every frame.
            if (_root.gameObject.activeSelf != show)
                _root.gameObject.SetActive(show);

            // Runs even when hidden, so the bar returns in the same frame the clock hides.
            ShiftStatusEffects(show);

            if (!show)
                return;

            // Returning here leaves _built false, so the next Update builds a new clock under the
            // parent that fits the new style.
            if (_builtAnchor != HomesteadPlugin.ClockAnchor.Value)
            {
                // The anchor style changed while the game is running: rebuild the whole
                // clock from scratch under the new parent instead of only moving it.
                UnityEngine.Object.Destroy(_root.gameObject);
                _built = false;
                return;
            }
            if (_layoutVersion != _cfgVersion)
                ApplyLayout();

            float dayFrac = env.GetDayFraction();
            // One day fraction maps to a minute of 0 to 1439; 0.5 gives 720, which is 12:00. The
            // clamp keeps a fraction of exactly 1 from giving 24:00.
            int minute = Mathf.Clamp(Mathf.FloorToInt(dayFrac * 24f * 60f), 0, 24 * 60 - 1);
            // Texts are rewritten only when the minute changes, not every frame.
            if (minute != _lastMinute)
            {
                _lastMinute = minute;
                int h = minute / 60, m = minute % 60;
                _time.text = h.ToString("00") + ":" + m.ToString("00");

                bool uk = UseUkrainian();
                _phase.text = (uk ? Strings.PhasesUk : Strings.PhasesEn)[PhaseIndex(h)];
                _day.text = string.Format(uk ? "День {0}" : "Day {0}", env.GetDay());
            }

            // Animated part, about fifteen times a second: the colour of the time of day
            // and the cross-fade between icon states.
            if (Time.unscaledTime >= _nextVisual)
            {
                // Unscaled time keeps the animation running when the game's time scale changes.
                _nextVisual = Time.unscaledTime + 0.066f;

                // Hours from 0 up to 24; 0.25 of the day is 6.0.
                float hour = dayFrac * 24f;
                Color accent = ClockArt.AccentAt(hour);
                _phase.color = Color.Lerp(Soft, accent, 0.85f);
                _time.color = Color.Lerp(Gold, accent, 0.3f);
                _day.color = Color.Lerp(GoldDim, accent, 0.25f);
                _bg.color = new Color(Mathf.Lerp(1f, accent.r, 0.22f), Mathf.Lerp(1f, accent.g, 0.22f),
                    Mathf.Lerp(1f, accent.b, 0.22f), HomesteadPlugin.ClockBackgroundOpacity.Value);

                _glow.color = new Color(accent.r, accent.g, accent.b, 0.30f);
                if (_marker.gameObject.activeSelf)
                    _marker.color = Color.Lerp(Color.white, accent, 0.5f);

                // which sun/moon state is up now, and how far along the next one's fade is
                int cur, next;
                float fade;
                ClockArt.IconAt(hour, env.GetDay(), out cur, out next, out fade);
                if (_icon.gameObject.activeSelf)
                {
                    _icon.sprite = _icons[cur];
                    _iconNext.sprite = _icons[next];
                    // The current icon fades out as the next one fades in, so the two alphas
                    // always add up to 1.
                    _icon.color = new Color(1f, 1f, 1f, cur == next ? 1f : 1f - fade);
                    _iconNext.color = new Color(1f, 1f, 1f, cur == next ? 0f : fade);
                    _iconNext.enabled = cur != next;   // one sprite is enough while no fade is in progress
                }
            }

            if (_marker.gameObject.activeSelf)
            {
                float stripW = _stripRt.sizeDelta.x;
                var mp = _markerRt.anchoredPosition;
                // Runs every frame, outside the throttle, so the marker moves smoothly. With a 184
                // px strip at x = 8, a quarter day puts it at 8 + 46 = 54.
                mp.x = _stripRt.anchoredPosition.x + dayFrac * stripW;
                _markerRt.anchoredPosition = mp;
            }
        }

        // ===================================================================
        // Pushing the status-effect bar out of the way.
        // ===================================================================

        /// <summary>
        /// Moves the status-effect bar down by the clock's scaled height plus the
        /// configured gap while the clock is visible, and restores it otherwise.
        /// </summary>
        private void ShiftStatusEffects(bool clockVisible)
        {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_statusEffectListRoot == null)
                return;
            RectTransform rt = hud.m_statusEffectListRoot;

            // a different status bar object: start over with its own base position
            if (_statusTarget != rt)
            {
                _statusTarget = rt;
                _statusBaseKnown = false;
                _statusShifted = false;
            }

            // something else moved the bar while we were holding it elsewhere:
            // what it is now is the new base
            if (_statusShifted && (rt.anchoredPosition - _statusSet).sqrMagnitude > 0.01f)
            {
                _statusShifted = false;
                _statusBaseKnown = false;
            }

            // The base is captured only while unshifted, so a shifted position is never taken as
            // the base.
            if (!_statusShifted && !_statusBaseKnown)
            {
                _statusBase = rt.anchoredPosition;
                _statusBaseKnown = true;
            }

            bool shift = clockVisible && HomesteadPlugin.ClockShiftStatusEffects.Value;
            if (shift)
            {
                // Example: height 50 at scale 1.2 with a 4 px gap moves the bar 64 px down.
                float drop = HomesteadPlugin.ClockHeight.Value * HomesteadPlugin.ClockScale.Value
                             + HomesteadPlugin.ClockStatusEffectGap.Value;
                _statusSet = _statusBase + new Vector2(0f, -drop);
                // Written only when it differs, so the bar is not touched every frame.
                if ((rt.anchoredPosition - _statusSet).sqrMagnitude > 0.0001f)
                    rt.anchoredPosition = _statusSet;
                _statusShifted = true;
            }
            else
            {
                RestoreStatusEffects();
            }
        }

        private void RestoreStatusEffects()
        {
            // Restores only if the bar is still where we left it; otherwise the other writer's
            // position stands.
            if (_statusShifted && _statusTarget != null
                && (_statusTarget.anchoredPosition - _statusSet).sqrMagnitude <= 0.01f)
                _statusTarget.anchoredPosition = _statusBase;   // only while it is still where we put it
            // The base is forgotten so the next shift captures the bar's position at that moment.
            _statusShifted = false;
            _statusBaseKnown = false;
        }

        // ---------------- helpers ----------------

        private static bool UseUkrainian()
        {
            string pref = HomesteadPlugin.ClockLanguage.Value;
            if (pref == "Ukrainian") return true;
            if (pref == "English") return false;
            // A failing language lookup falls back to English.
            try
            {
                return Localization.instance != null
                       && Localization.instance.GetSelectedLanguage() == "Ukrainian";
            }
            catch { return false; }
        }

        /// <summary>Index into the phase name tables for the given hour.</summary>
        internal static int PhaseIndex(int hour)
        {
            if (hour >= 23 || hour < 1)  return 0;   // 23-01
            if (hour < 5)  return 1;   // 01-05
            if (hour < 7)  return 2;   // 05-07
            if (hour < 11) return 3;   // 07-11
            if (hour < 14) return 4;   // 11-14
            if (hour < 17) return 5;   // 14-17
            if (hour < 19) return 6;   // 17-19
            if (hour < 21) return 7;   // 19-21
            return 1;                   // 21-23
        }

        private static void EnsureSprites()
        {
            // The sprites are static and painted once, shared by every clock instance, and kept
            // after a clock is destroyed.
            if (_icons != null)
                return;

            // the sun in every colour state, then the moon in every phase
            _icons = new Sprite[ClockArt.IconCount];
            for (int s = 0; s < ClockArt.SunIcons; s++)
                _icons[s] = ClockArt.PaintSunState(s).ToSprite();
            for (int p = 0; p < ClockArt.MoonIcons; p++)
                _icons[ClockArt.SunIcons + p] = ClockArt.PaintMoonPhase(p).ToSprite();
            _glowSprite = ClockArt.PaintGlow().ToSprite();
            _frame = ClockArt.PaintFrame().ToSprite(new Vector4(9f, 9f, 9f, 9f));   // keep the frame corners square at any size
            _stripSprite = ClockArt.PaintStrip().ToSprite();
            _markerSprite = ClockArt.PaintMarker().ToSprite();
        }
    }

    /// <summary>Attaches the clock component to the game's Hud when the Hud wakes up.</summary>
    [HarmonyPatch(typeof(Hud), "Awake")]
    static class Hud_Awake_Clock_Patch
    {
        static void Postfix(Hud __instance)
        {
            // Prevents a second clock on the same Hud.
            if (__instance.GetComponent<ClockHud>() == null)
                __instance.gameObject.AddComponent<ClockHud>();
        }
    }
}
