using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Equipment
{
    /// <summary>
    /// One translucent square beside the hotbar, counting the wielded wand's spell cooldown down.
    ///
    /// Only the wielded weapon is scanned.
    /// </summary>
    public static class CooldownHud
    {
        static bool _live;
        static Runner _runner;

        public static void Init()
        {
            _live = true;
            GameObject host = LedgerTrack.Object(new GameObject("CyriBex.CooldownHud"), "equipment cooldown hud");
            // Retirement clears _live, so a runner that is still alive hides its widget on its
            // next Update.
            Ledger.Add("equipment cooldown hud state", () => { _live = false; _runner = null; });
            // The host survives scene loads, and the widget is rebuilt under whichever hotbar
            // exists.
            UnityEngine.Object.DontDestroyOnLoad(host);
            _runner = host.AddComponent<Runner>();
        }

        sealed class Runner : MonoBehaviour
        {
            RectTransform _widget;
            Image _fill;
            TMP_Text _seconds;
            HotkeyBar _bar;
            /// <summary>
            /// Seconds never returns int.MinValue, so the first Paint after Build always writes the
            /// label.
            /// </summary>
            int _shown = int.MinValue;
            // The frame lookup runs on the first frame and whenever the bar's child count changes,
            // not every frame.
            RectTransform _frame;
            bool _frameCached, _frameFound;
            int _frameChildren = -1;

            void OnDestroy()
            {
                // The widget hangs under the hotbar, not under this host, so it has to be
                // destroyed separately.
                if (_widget != null) UnityEngine.Object.Destroy(_widget.gameObject);
            }

            HotkeyBar CurrentBar()
            {
                Hud hud = Hud.instance;
                GameObject root = hud != null ? hud.m_rootObject : null;
                // When the HUD root goes, the cached bar and frame are dropped so a new HUD is
                // searched from scratch.
                if (root == null) { _bar = null; ForgetFrame(); return null; }
                if (_bar != null) return _bar;
                // true includes inactive children, so a hidden hotbar is still found.
                _bar = root.GetComponentInChildren<HotkeyBar>(true);
                ForgetFrame();
                return _bar;
            }

            void ForgetFrame() { _frame = null; _frameCached = false; _frameFound = false; _frameChildren = -1; }

            void Update()
            {
                if (!_live)
                {
                    if (_widget != null && _widget.gameObject.activeSelf) _widget.gameObject.SetActive(false);
                    return;
                }
                HotkeyBar bar = CurrentBar();
                if (bar == null)
                {
                    // No hotbar: the widget goes with it.
                    if (_widget != null) UnityEngine.Object.Destroy(_widget.gameObject);
                    _widget = null;
                    return;
                }

                // Rebuild when the widget went with an old bar or now sits under a different one.
                if (_widget == null || _widget.parent != bar.transform)
                {
                    if (_widget != null) UnityEngine.Object.Destroy(_widget.gameObject);
                    Build(bar);
                }

                Place(bar);
                Paint();
            }

            void Build(HotkeyBar bar)
            {
                GameObject host = new GameObject("CyriBex.MoveCooldown", typeof(RectTransform));
                host.transform.SetParent(bar.transform, false);
                _widget = (RectTransform)host.transform;
                HudParts.PanelBox(host.transform, Theme.Radius);
                HudParts.HideOnMap(host);

                GameObject fill = new GameObject("Fill", typeof(RectTransform));
                fill.transform.SetParent(host.transform, false);
                // Sibling index 0 draws first, so the fill sits beneath everything else in the
                // box.
                fill.transform.SetSiblingIndex(0);
                RectTransform r = (RectTransform)fill.transform;
                // Inset past the plate: the border keeps its colour around the fill.
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
                r.offsetMin = new Vector2(3f, 3f);
                r.offsetMax = new Vector2(-3f, -3f);
                _fill = fill.AddComponent<Image>();
                _fill.sprite = Shapes.Fill(Theme.Radius);
                _fill.type = Image.Type.Filled;
                _fill.fillMethod = Image.FillMethod.Vertical;
                // Vertical fill from the bottom: full at cast, draining as the cooldown runs out.
                _fill.fillOrigin = (int)Image.OriginVertical.Bottom;
                _fill.color = Theme.AccentSoft;
                _fill.raycastTarget = false;
                Canvas canvas = _fill.canvas;
                // This matches the sprite to the canvas scale: a reference of 100 against a sprite
                // at 200 gives 0.5.
                if (canvas != null && _fill.sprite != null)
                    _fill.pixelsPerUnitMultiplier = canvas.referencePixelsPerUnit / _fill.sprite.pixelsPerUnit;

                _seconds = HudParts.Label(host.transform, "Seconds", "", 16f, 0f);
                _shown = int.MinValue;
                RectTransform tr = _seconds.rectTransform;
                tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
                tr.offsetMin = Vector2.zero; tr.offsetMax = Vector2.zero;

                // The widget starts hidden and Paint shows it only while a cooldown runs.
                host.SetActive(false);
            }

            void Place(HotkeyBar bar)
            {
                // The frame is looked up again only when the child count changed or the cached frame
                // is gone.
                int children = bar.transform.childCount;
                if (CooldownHudRules.SeekHotbarFrame(_frameCached, _frameChildren, children,
                    _frameFound, _frame != null))
                {
                    _frame = bar.transform.Find("CyriBex.HotbarFrame") as RectTransform;
                    _frameFound = _frame != null;
                    _frameCached = true;
                    _frameChildren = children;
                }

                RectTransform frame = _frame;
                RectTransform element = bar.m_elementPrefab != null ? bar.m_elementPrefab.transform as RectTransform : null;

                float x, y, height;
                Vector2 anchorMin, anchorMax;
                if (frame != null)
                {
                    // The frame's right edge is its position plus the share of its width right of
                    // the pivot, then an 8 gap: width 400 with pivot 0.5 at x 0 gives 208.
                    x = frame.localPosition.x + frame.rect.width * (1f - frame.pivot.x) + 8f;
                    y = frame.localPosition.y;
                    height = frame.rect.height;
                    anchorMin = frame.anchorMin;
                    anchorMax = frame.anchorMax;
                }
                else if (element != null)
                {
                    // Without a frame, the row's right edge is worked out from the element and its spacing.
                    Vector2 el = element.rect.size;
                    float step = bar.m_elementSpace;
                    // A row of eight elements: seven steps between the first and last centre, one
                    // element width, and 14 of padding.
                    float rowWidth = 7f * step + el.x + 14f;
                    // 3.5 steps is the row centre from the first element. With step 70 and element
                    // width 70 at pivot 0.5, rowWidth is 574 and x is 245 + 287 + 8 = 540.
                    x = 3.5f * step + (0.5f - element.pivot.x) * el.x + rowWidth * 0.5f + 8f;
                    y = (0.5f - element.pivot.y) * el.y;
                    height = el.y + 14f;
                    anchorMin = element.anchorMin;
                    anchorMax = element.anchorMax;
                }
                else
                {
                    // With neither a frame nor an element prefab, the widget keeps its last
                    // placement.
                    return;
                }

                // The widget sits just right of the hotbar.
                Vector2 pivot = new Vector2(0f, 0.5f);
                Vector2 size = new Vector2(36f, height);
                Vector3 at = new Vector3(x, y, 0f);
                // Each value is written only when it differs, so an unchanged widget is not set
                // again every frame.
                if (_widget.anchorMin != anchorMin) _widget.anchorMin = anchorMin;
                if (_widget.anchorMax != anchorMax) _widget.anchorMax = anchorMax;
                if (_widget.pivot != pivot) _widget.pivot = pivot;
                if (_widget.sizeDelta != size) _widget.sizeDelta = size;
                if (_widget.localPosition != at) _widget.localPosition = at;
            }

            void Paint()
            {
                Player player = Player.m_localPlayer;
                ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
                float total = 0f;
                // total is filled only for a wand; otherwise it stays 0 and Fill returns 0.
                float remaining = WandPrototype.IsWand(weapon) ? WandPrototype.SpellCooldown(player, out total) : 0f;

                // The setting argument is always true here.
                bool show = CooldownHudRules.ShowSpell(true, WandPrototype.IsWand(weapon), remaining);
                if (_widget.gameObject.activeSelf != show) _widget.gameObject.SetActive(show);
                if (!show) return;

                _fill.fillAmount = CooldownHudRules.Fill(remaining, total);
                // The label only changes when the whole second does.
                int whole = CooldownHudRules.Seconds(remaining);
                // The text is only set again when the whole second changes.
                if (whole == _shown) return;
                _shown = whole;
                _seconds.text = CooldownHudRules.Label(whole);
            }
        }
    }

    /// <summary>The pure half of CooldownHud.</summary>
    public static class CooldownHudRules
    {
        // Above this much remaining time the widget shows.
        public const float VisibleAfter = 0.05f;
        /// <summary>
        /// Labels 0 to 32 are built once; longer waits are formatted on demand.
        /// </summary>
        public const int CachedSeconds = 32;

        /// <summary>Wand equipped, option on, shot spent: the only time there is anything to wait for.</summary>
        public static bool ShowSpell(bool settingOn, bool wand, float remaining)
        {
            // At or below 0.05 the widget hides, so a shot that is all but ready never shows "1".
            return settingOn && wand && remaining > VisibleAfter;
        }

        /// <summary>The share of the cooldown still to run: 1 at cast, 0 when ready.</summary>
        public static float Fill(float remaining, float total)
        {
            if (remaining <= 0f || total <= 0f) return 0f;
            float f = remaining / total;
            // Clamped, so a remaining time above total still reads as full.
            return f < 0f ? 0f : f > 1f ? 1f : f;
        }

        /// <summary>Seconds left, rounded UP: it becomes "0" only once the shot is actually ready.</summary>
        public static int Seconds(float remaining)
        {
            // Rounding up: 2.1 shows 3, and 0.01 shows 1.
            return remaining <= 0f ? 0 : (int)Math.Ceiling(remaining);
        }

        static string[] BuildLabels()
        {
            string[] labels = new string[CachedSeconds + 1];
            for (int i = 0; i <= CachedSeconds; i++) labels[i] = i.ToString();
            return labels;
        }

        /// <summary>
        /// Whether the hotbar frame must be looked up again: when it was never looked up, when the
        /// child count changed since, or when a frame that was found has gone.
        /// </summary>
        public static bool SeekHotbarFrame(bool cached, int seenChildren, int children, bool found, bool alive)
        {
            if (!cached || children != seenChildren) return true;
            // A frame that was never found is not sought again until the child count changes.
            return found && !alive;
        }

        /// <summary>Cached labels up to CachedSeconds, ToString past that; negatives read "0".</summary>
        public static string Label(int seconds)
        {
            if (seconds < 0) return Labels[0];
            return seconds <= CachedSeconds ? Labels[seconds] : seconds.ToString();
        }

        static readonly string[] Labels = BuildLabels();
    }
}
