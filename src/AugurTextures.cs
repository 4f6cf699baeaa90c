/*
 * Recolors Augur robe pieces on clients by baking tinted copies of the donor mage textures and
 * swapping them into copied materials. PrepareSet runs first for a caster set. It gathers every
 * color texture of the set's donors, reads each back through a temporary render texture, derives
 * one shared gain from their histograms and bakes all copies into the cache. After that,
 * Configure's Copy calls only fetch finished textures. Configure applies its material swaps only
 * after every lookup succeeds; any failure destroys the copies and leaves the donor look.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CyriBex.Equipment;

public static class AugurTextures
{
    private static readonly AugurTextureCache<Texture2D> Copies = new();
    /// <summary>
    /// Readback results per source texture id. ReleasePixels may null the pixel arrays, while the
    /// histograms stay.
    /// </summary>
    private static readonly Dictionary<int, DonorPixels> Donors = new();
    private static readonly HashSet<string> Prepared = new();
    /// <summary>
    /// PrepareSet rethrows a set's stored error instead of trying to bake that set again.
    /// </summary>
    private static readonly Dictionary<string, Exception> Errors = new();
    private sealed class DonorPixels { internal Color32[] Pixels; internal int[] Histogram; }

    public static void Init() => Ledger.Add("Augur texture copies", () =>
    {
        Copies.Clear(copy => UnityEngine.Object.Destroy(copy));
        Prepared.Clear(); Errors.Clear(); Donors.Clear();
    });

    public static void Configure(ItemDef row, GameObject item,
        ItemDrop.ItemData.SharedData shared)
    {
        if (row.Family != "robe") return;
        // Dedicated servers and devices without graphics cannot read textures back, so pieces
        // silently keep the donor look there.
        if (ZNet.instance != null && ZNet.instance.IsDedicated() ||
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        // Copies and assignments are collected first, so neither the item nor its shared data
        // changes unless the whole recolor succeeds.
        var owned = new List<Material>(); var apply = new List<Action>();
        // The hood swaps no armor material, so it starts as configured. Chest and legs count as
        // configured only once their armor texture is replaced.
        var configured = row.Donor == "HelmetMage";
        try {
            PrepareSet(row);
            if (row.Donor != "HelmetMage") {
                var material = shared.m_armorMaterial;
                // Chest and legs keep their body texture in different properties of the armor
                // material.
                var map = row.Donor == "ArmorMageChest" ? "_ChestTex" : "_LegsTex";
                if (material == null || !material.HasProperty(map))
                    throw new InvalidOperationException($"missing {map}");
                var copy = new Material(material); owned.Add(copy);
                copy.SetTexture(map, Copy(material.GetTexture(map), row.Tint));
                apply.Add(() => shared.m_armorMaterial = copy);
                configured = true;
            }
            var colors = 0;
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) {
                var materials = renderer.sharedMaterials;
                var changed = false;
                for (var i = 0; i < materials.Length; i++) {
                    var material = materials[i]; if (material == null) continue;
                    Material copy = null;
                    foreach (var map in AugurTextureRules.ColorMaps) {
                        if (!material.HasProperty(map) || material.GetTexture(map) == null) continue;
                        // One copy is made per material, lazily at the first color map that is
                        // present, so every map of that material lands on the same copy.
                        if (copy == null) { copy = new Material(material); owned.Add(copy); }
                        copy.SetTexture(map, Copy(material.GetTexture(map), row.Tint));
                    }
                    if (copy == null) continue;
                    materials[i] = copy; changed = true; colors++;
                }
                // sharedMaterials hands back an array copy, so the edited array must be assigned
                // back to take effect.
                if (changed) apply.Add(() => renderer.sharedMaterials = materials);
            }
            // A hood must have replaced at least one renderer material, while chest and legs rely
            // on their armor texture.
            if (!AugurTextureRules.CanApply(configured, row.Donor == "HelmetMage", colors))
                throw new InvalidOperationException("missing color texture");
            // Copies go to the ledger only on success; on failure the catch destroys them instead.
            foreach (var copy in owned) LedgerTrack.Object(copy, "Augur material");
            foreach (var action in apply) action();
        } catch (Exception error) {
            foreach (var copy in owned) UnityEngine.Object.Destroy(copy);
            // Keyed per caster set, so the three pieces of a failed set warn only once.
            MwLog.WarnOnce("Equipment.augur.texture." + row.CasterSet,
                $"Augur {row.CasterSet} texture recolor unavailable; using donor appearance: {error.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Unlike Copy, this builds on a cache miss, using a gain from this one texture's histogram
    /// instead of the set gain.
    /// </summary>
    internal static Texture2D Recolored(Texture source, uint tint)
    {
        if (source == null) throw new InvalidOperationException("missing color texture");
        var id = source.GetInstanceID();
        var copy = Copies.Get(id, tint, () => {
            // A donor whose pixels were released is dropped, so ReadDonor reads the texture back
            // again.
            if (Donors.TryGetValue(id, out var cached) && cached.Pixels == null) Donors.Remove(id);
            var donor = ReadDonor(source);
            return Bake(source, donor.Pixels, tint,
                AugurTextureRules.SetGain(new[] { donor.Histogram }, tint));
        });
        return copy == null ? throw new InvalidOperationException("could not recolor " + source.name, Copies.Failure(id, tint)) : copy;
    }

    private static Texture2D Copy(Texture source, uint tint)
    {
        if (source == null) throw new InvalidOperationException("missing color texture");
        // Copy never bakes. A miss means PrepareSet did not bake this texture, and the throwing
        // builder records that as the key's failure.
        var copy = Copies.Get(source.GetInstanceID(), tint,
            () => throw new InvalidOperationException("unprepared color texture " + source.name));
        return copy == null ? throw new InvalidOperationException("could not copy " + source.name, Copies.Failure(source.GetInstanceID(), tint)) : copy;
    }

    private static void PrepareSet(ItemDef row)
    {
        // Later pieces of a failed set fail at once, with the first error as the inner exception.
        if (Errors.TryGetValue(row.CasterSet, out var error))
            throw new InvalidOperationException("set bake failed", error);
        if (Prepared.Contains(row.CasterSet)) return;
        try {
            // Deduplicates textures that several donors or materials share, so each is measured
            // and baked once per set.
            var sources = new HashSet<Texture>();
            foreach (var set in AugurRules.Definitions.Where(p => p.CasterSet == row.CasterSet)) {
                var donor = ObjectDB.instance.GetItemPrefab(set.Donor);
                if (donor == null) throw new InvalidOperationException("missing donor " + set.Donor);
                var shared = donor.GetComponent<ItemDrop>().m_itemData.m_shared;
                if (set.Donor != "HelmetMage") {
                    var map = set.Donor == "ArmorMageChest" ? "_ChestTex" : "_LegsTex";
                    if (shared.m_armorMaterial == null || !shared.m_armorMaterial.HasProperty(map) ||
                        shared.m_armorMaterial.GetTexture(map) == null)
                        throw new InvalidOperationException("missing " + map);
                    sources.Add(shared.m_armorMaterial.GetTexture(map));
                }
                foreach (var material in donor.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(r => r.sharedMaterials).Where(m => m != null))
                    foreach (var map in AugurTextureRules.ColorMaps)
                        if (material.HasProperty(map) && material.GetTexture(map) != null)
                            sources.Add(material.GetTexture(map));
            }
            var histograms = sources.Select(source => ReadDonor(source).Histogram);
            // One gain for the whole set keeps all its pieces equally bright.
            var gain = AugurTextureRules.SetGain(histograms, row.Tint);
            MwLog.Info($"Augur {row.CasterSet} exposure gain {gain.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}x across {sources.Count} textures" +
                (gain >= 4f ? " (4x cap)" : ""));
            // Baking reuses the pixels already read for the histogram. A texture and tint already
            // in the cache is not baked again.
            foreach (var source in sources)
                if (Copies.Get(source.GetInstanceID(), row.Tint,
                    () => Bake(source, ReadDonor(source).Pixels, row.Tint, gain)) == null)
                    throw new InvalidOperationException("could not bake " + source.name,
                        Copies.Failure(source.GetInstanceID(), row.Tint));
            Prepared.Add(row.CasterSet);
        } catch (Exception failure) {
            // The failure is stored before rethrowing so other pieces of the set fail fast.
            Errors[row.CasterSet] = failure;
            throw;
        } finally {
            ReleasePixels();
        }
    }

    private static void ReleasePixels()
    {
        // Every set uses the same three donors with different tints, so pixels are kept until
        // every set is prepared or failed.
        if (!AugurRules.Definitions.All(row =>
                Prepared.Contains(row.CasterSet) || Errors.ContainsKey(row.CasterSet))) return;
        foreach (var donor in Donors.Values) donor.Pixels = null;
    }

    private static DonorPixels ReadDonor(Texture source)
    {
        var id = source.GetInstanceID();
        if (Donors.TryGetValue(id, out var cached)) return cached;
        var readable = Readback(source);
        try {
            var pixels = readable.GetPixels32();
            var histogram = new int[256];
            foreach (var pixel in pixels)
                if (pixel.a > 0) histogram[AugurTextureRules.Luminance(
                    (uint)pixel.r << 24 | (uint)pixel.g << 16 | (uint)pixel.b << 8)]++;
            cached = new DonorPixels { Pixels = pixels, Histogram = histogram };
            Donors.Add(id, cached);
            return cached;
        } finally {
            UnityEngine.Object.Destroy(readable);
        }
    }

    private static Texture2D Readback(Texture source)
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            throw new InvalidOperationException("no graphics device");
        var previous = RenderTexture.active;
        // The active render texture and the sRGB write flag are global state, and both are
        // restored in finally.
        var sRgb = GL.sRGBWrite;
        RenderTexture temp = null; Texture2D readable = null;
        try {
            temp = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
            Graphics.Blit(source, temp);
            RenderTexture.active = temp;
            readable = new Texture2D(source.width, source.height,
                TextureFormat.RGBA32, true, false) { name = source.name + "_Augur" };
            // ReadPixels reads from the active render texture, which is why temp is made active
            // first.
            readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
            return readable;
        } catch { if (readable != null) UnityEngine.Object.Destroy(readable); throw; }
        finally {
            RenderTexture.active = previous; GL.sRGBWrite = sRgb;
            if (temp != null) RenderTexture.ReleaseTemporary(temp);
        }
    }

    private static Texture2D Bake(Texture source, Color32[] donorPixels, uint tint, float gain)
    {
        Texture2D copy = null;
        try {
            copy = new Texture2D(source.width, source.height,
                TextureFormat.RGBA32, true, false) { name = source.name + "_Augur" };
            // Cloned so the cached donor pixels stay untouched for other tints.
            var pixels = (Color32[])donorPixels.Clone();
            for (var i = 0; i < pixels.Length; i++) {
                var pixel = pixels[i];
                var source32 = (uint)pixel.r << 24 | (uint)pixel.g << 16 | (uint)pixel.b << 8 | pixel.a;
                var color = AugurTextureRules.Recolor(source32, tint, gain);
                pixels[i] = new Color32((byte)(color >> 24), (byte)(color >> 16),
                    (byte)(color >> 8), (byte)color);
            }
            // Sampler settings are copied so the baked texture wraps and filters like its source.
            copy.SetPixels32(pixels); copy.wrapMode = source.wrapMode;
            copy.filterMode = source.filterMode; copy.anisoLevel = source.anisoLevel;
            // Uploads with regenerated mipmaps and marks the texture no longer readable, dropping
            // its CPU-side pixel copy.
            copy.Apply(true, true);
            return copy;
        } catch { if (copy != null) UnityEngine.Object.Destroy(copy); throw; }
    }
}
