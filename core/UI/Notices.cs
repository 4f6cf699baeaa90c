/*
 * Formats durations for display, shows a short timed message under the open Core panel, and draws
 * an item slot's socket dots. WindowNotice keeps one named label per host and lets a small Fade
 * component hide it once its time is up, then reuses the label for the next notice. SocketDots
 * turns ItemSlots.DotsOf into a row of ring or dot images and caches the item it drew.
 */
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    public static class DurationText
    {
        /// <summary>"4.5 s", "45 s", "2 min 30 s", "1 h 5 min".</summary>
        public static string Format(float seconds)
        {
            if (seconds < 0f) seconds = 0f;
            // Only a fractional value under 10 keeps one decimal, using the current culture's
            // separator: 4.5 gives "4.5 s", and 4.04 rounds to "4 s".
            if (seconds < 10f && seconds != Mathf.Round(seconds)) return seconds.ToString("0.#", CultureInfo.CurrentCulture) + " s";
            // Everything else is rounded to whole seconds first, so 59.6 becomes 60 and reads "1
            // min".
            int total = Mathf.RoundToInt(seconds);
            if (total < 60) return total + " s";
            // 150 gives "2 min 30 s"; a whole number of minutes drops the seconds part.
            if (total < 3600) return total % 60 == 0 ? total / 60 + " min" : total / 60 + " min " + total % 60 + " s";
            // Past an hour the seconds are no longer shown: 3930 is 1 h and 330 s, shown as "1 h 5
            // min".
            int minutes = total % 3600 / 60;
            return minutes == 0 ? total / 3600 + " h" : total / 3600 + " h " + minutes + " min";
        }
    }

    /// <summary>A short notice at the foot of the open Core window, gone after a few seconds.</summary>
    public static class WindowNotice
    {
        private const string Name = "CyriBex.Notice";
        private const float Seconds = 4f;
        /// <summary>The panel of the Core window now open; null when none is.</summary>
        internal static RectTransform Host;

        public static void Show(string text)
        {
            if (Host == null || !Host.gameObject.activeInHierarchy || string.IsNullOrEmpty(text)) return;
            // The label is found by its name, so repeated notices reuse one label per host panel
            // instead of stacking new ones.
            Transform found = Host.Find(Name);
            TMP_Text label = found != null ? found.GetComponent<TMP_Text>() : null;
            if (label == null)
            {
                label = Kit.Label(Host, Name, "");
                label.alignment = TextAlignmentOptions.Center;
                RectTransform rect = label.rectTransform;
                rect.anchorMin = Vector2.zero; rect.anchorMax = new Vector2(1f, 0f);
                // Anchored along the panel's bottom edge and inset 16 at each side; the negative y
                // offsets place it from 6 to 34 units below that edge.
                rect.offsetMin = new Vector2(16f, -34f); rect.offsetMax = new Vector2(-16f, -6f);
                label.gameObject.AddComponent<Fade>();
            }
            label.text = text;
            label.color = Theme.Accent;
            label.gameObject.SetActive(true);
            // Unscaled time keeps the countdown running while game time is paused or scaled; each
            // new notice restarts the four seconds.
            label.GetComponent<Fade>().Until = Time.unscaledTime + Seconds;
        }

        private sealed class Fade : MonoBehaviour
        {
            internal float Until;

            private void Update()
            {
                // Update only runs while the label is active, so a hidden notice does no work
                // until it is shown again.
                if (Time.unscaledTime >= Until) gameObject.SetActive(false);
            }
        }
    }

    /// <summary>The socket dots of an item: a hex colour per socket, null for an empty one, "" for an unknown gem.</summary>
    public readonly struct SocketDotRow
    {
        private readonly string[] _colors;

        public SocketDotRow(int count, string c0, string c1, string c2, string c3, string c4, string c5)
        {
            Count = Mathf.Clamp(count, 0, 6);
            _colors = new[] { c0, c1, c2, c3, c4, c5 };
        }

        public int Count { get; }

        /// <summary>
        /// An out-of-range index, or a default row with no array, reads as null, which is an empty
        /// socket.
        /// </summary>
        public string this[int index] => _colors != null && index >= 0 && index < _colors.Length ? _colors[index] : null;
    }

    /// <summary>Socket dots along the foot of an item slot, redrawn when the slot's item or its sockets change.</summary>
    internal sealed class SocketDots : MonoBehaviour
    {
        private const string RowName = "CyriBex.Sockets";
        internal static readonly HashSet<SocketDots> Live = new HashSet<SocketDots>();
        internal ItemDrop.ItemData Item;
        private bool _drawn;

        private void Awake() => Live.Add(this);
        private void OnDestroy() => Live.Remove(this);

        internal void Show(ItemDrop.ItemData item)
        {
            // Only a different item object redraws here; a socket change on the same item needs a
            // direct call to Draw.
            if (_drawn && ReferenceEquals(item, Item)) return;
            Item = item;
            Draw();
        }

        internal void Draw()
        {
            _drawn = true;
            // The old row is removed first. Drop detaches it at once, so the new row of the same
            // name is the only one that Find sees.
            Kit.Drop(transform.Find(RowName));
            SocketDotRow row = ItemSlots.DotsOf(Item);
            if (row.Count == 0) return;
            RectTransform holder = Kit.Row(transform, RowName, 2f);
            holder.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            holder.anchorMin = Vector2.zero; holder.anchorMax = new Vector2(1f, 0f);
            // A strip 7 units high along the slot's bottom, inset 2 on each side, matching the
            // dots' 7-unit size.
            holder.offsetMin = new Vector2(2f, 2f); holder.offsetMax = new Vector2(-2f, 9f);
            Fill(holder, row);
        }

        internal static void Fill(Transform holder, SocketDotRow row)
        {
            for (int i = 0; i < row.Count; i++)
            {
                string hex = row[i];
                Color color = Theme.TextDim;
                // A null colour draws a Faint ring for an empty socket, and "" stays TextDim for
                // an unknown gem. A hex value is parsed with or without its leading #, falling
                // back to TextDim if parsing fails.
                if (hex == null) color = Theme.Faint;
                else if (hex.Length > 0 && !ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out color)) color = Theme.TextDim;
                // An empty socket is a ring; a filled one a dot in its gem's colour.
                Image dot = Kit.Picture(holder, "Dot", hex == null ? Shapes.Ring(3f, 1f) : Shapes.Fill(3f), color);
                LayoutElement size = dot.gameObject.AddComponent<LayoutElement>();
                size.minWidth = size.preferredWidth = size.minHeight = 7f;
            }
        }
    }
}
