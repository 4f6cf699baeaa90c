/*
 * Holds the pixel math and result cache behind the Augur recolor: a cache per source and tint that
 * remembers failures, an integer luma, an exposure gain computed from luminance histograms, and a
 * per-pixel tint. After a failed build the cache stores null, so each key is built at most once
 * until Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Equipment {
	/// <summary>Source/tint result cache that also records build failures.</summary>
	public sealed class AugurTextureCache<T> where T : class {
		readonly Dictionary<(int, uint), T> copies = new Dictionary<(int, uint), T>(); readonly Dictionary<(int, uint), Exception> errors = new Dictionary<(int, uint), Exception>();
		public Exception Failure(int source, uint tint) => errors.TryGetValue((source, tint), out var exception) ? exception : null;
		public T Get(int source, uint tint, Func<T> build) { var key = (source, tint); if (copies.TryGetValue(key, out var cached)) return cached; try { cached = build(); } catch (Exception exception) { errors[key] = exception; cached = null; } copies.Add(key, cached); return cached; }
		/// <summary>
		/// release runs for every non-null copy, and the finally empties both maps even if release
		/// throws.
		/// </summary>
		public void Clear(Action<T> release) { try { foreach (var texture in copies.Values) if (texture != null) release(texture); } finally { copies.Clear(); errors.Clear(); } }
	}

	public static class AugurTextureRules {
		public static readonly IReadOnlyList<string> ColorMaps = Array.AsReadOnly(new[] { "_MainTex", "_BaseMap", "_ChestTex", "_LegsTex" });
		/// <summary>Integer luma approximating 0.2126R + 0.7152G + 0.0722B for an RGBA32 pixel.</summary>
		public static int Luminance(uint pixel) => (int)(((pixel >> 24 & 255) * 54 + (pixel >> 16 & 255) * 183 + (pixel >> 8 & 255) * 19 + 128) / 256);
		/// <summary>Gain from the median of each histogram's 95th-percentile luminance, scaled by the tint's luminance and capped at 4.</summary>
		public static float SetGain(IEnumerable<int[]> histograms) => SetGain(histograms, uint.MaxValue);
		public static float SetGain(IEnumerable<int[]> histograms, uint tint) {
			var selected = new List<int>();
			foreach (var histogram in histograms) {
				if (histogram == null || histogram.Length != 256 || histogram.Any(x => x < 0)) throw new ArgumentException("Invalid luminance histogram");
				// The 95th-percentile rank rounds up, so 1000 counted pixels give rank 950. The
				// first bin whose running total reaches it is taken, and bin 0 is never selected.
				var count = histogram.Sum(x => (long)x); if (count == 0) continue; var rank = (long)Math.Ceiling(count * .95); long seen = 0;
				for (var i = 0; i < histogram.Length; i++) { seen += histogram[i]; if (seen < rank) continue; if (i > 0) selected.Add(i); break; }
			}
			if (selected.Count == 0) return 1f;
			selected.Sort();
			// Takes the median, averaging the two middle values. For example, 40, 60, 80, 100
			// gives (60+80)/2 = 70.
			var neutral = (selected[(selected.Count - 1) / 2] + selected[selected.Count / 2]) / 2f;
			neutral *= Luminance(tint) / 255f;
			// A white tint has luma 255 and leaves neutral unchanged, so neutral 70 gives about
			// 3.64. Any neutral below 63.75 hits the cap of 4.
			return Math.Min(4f, 255f / Math.Max(1f, neutral));
		}
		public static bool CanApply(bool bodyReady, bool helmet, int rendererCopies) => bodyReady && (!helmet || rendererCopies > 0);
		public static uint Recolor(uint pixel, uint tint, float gain = 1f) {
			var light = (uint)Math.Min(255, Math.Round(Luminance(pixel) * gain));
			uint Channel(int shift) => (((tint >> shift & 255) * light + 127) / 255) & 255;
			// Each channel is tint channel times boosted light over 255, rounded. Alpha passes
			// through from the source.
			return Channel(24) << 24 | Channel(16) << 16 | Channel(8) << 8 | (pixel & 0xFF);
		}
	}
}
