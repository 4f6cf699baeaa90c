/*
 * Sets icons for equipment item drops and moves the icon baker off its fixed render layer. Food
 * first tries a bundled sprite. Every other family except robe and spellbook is baked by IconBake
 * at 64 pixels. Robes and spellbooks take the donor sprite, recoloured on the CPU with the row's
 * tint. The Harmony patches rewrite IconBake's Render and CopyVisual so that their layer-31
 * constants become calls to Layer, Mask and InverseMask. Those read a layer that Prepare picks
 * lazily. Init registers a Ledger entry that resets the chosen layer, scene and flags.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    public static class EquipmentIcons
    {
        /// <summary>
        /// -1 means no layer has been chosen yet or none was free. The prefix on Render lets the
        /// original run only when Prepare leaves this at 0 or above.
        /// </summary>
        static int layer = -1;
        /// <summary>
        /// Scene for which the layer was last chosen, so a new ZNetScene.instance triggers a fresh
        /// scan.
        /// </summary>
        static ZNetScene scene;
        /// <summary>
        /// inspected records that the scan has run. warned limits the "no free layer" debug message
        /// to once until the Ledger reset clears both.
        /// </summary>
        static bool inspected, warned;

        public static void Init()
        {
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.icons"), typeof(Patches),
                "equipment icon layer");
            // Clearing all four fields makes the next Prepare rescan layers for whatever scene
            // exists then.
            Ledger.Add("equipment icon layer",
                delegate { scene = null; layer = -1; inspected = warned = false; });
        }

        public static void Request(ItemDef row, ItemDrop drop, Sprite fallback)
        {
            // While the module is off, the drop keeps whatever icon it already had.
            if (TranspileGuard.Off(typeof(EquipmentIcons))) return;
            // If food has no bundled sprite or the drop is null, it falls through to the bake path
            // below, because "food" is neither robe nor spellbook.
            if (row.Family == "food")
            {
                Sprite bundled = EmberArrow.LoadIcon(row.Prefab);
                if (bundled != null && drop != null)
                {
                    drop.m_itemData.m_shared.m_icons = new Sprite[] { bundled };
                    return;
                }
            }
            if (row.Family != "robe" && row.Family != "spellbook")
            {
                // The callback replaces the icon only when both the drop and the baked sprite are
                // non-null, so a null bake result leaves the existing icon in place.
                IconBake.Request(row.Prefab, 64, fallback, delegate(Sprite icon)
                {
                    if (drop != null && icon != null) drop.m_itemData.m_shared.m_icons = new Sprite[] { icon };
                });
                return;
            }
            // A failed bake keeps the donor icon.
            if (fallback == null || drop == null) return;
            // The plain donor sprite is assigned before any GPU work, so an early return or
            // exception below still leaves a usable icon.
            drop.m_itemData.m_shared.m_icons = new Sprite[] { fallback };
            // Keep the readable donor icon on headless/null-backend hosts.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            Texture2D source = null;
            // The active render texture and sRGB write state are captured here so the finally
            // block can restore them whatever happens.
            RenderTexture previous = RenderTexture.active;
            bool previousSrgb = GL.sRGBWrite;
            RenderTexture copy = null;
            try
            {
                Rect r = fallback.textureRect;
                Texture2D tex = fallback.texture;
                // The temporary target matches the whole source texture, not just the sprite,
                // because the sprite's textureRect may be one region of a larger atlas.
                copy = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // sRGB writes are enabled only when the project uses linear colour space and the
                // texture holds sRGB data.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && tex.isDataSRGB;
                // Blitting to a render texture and reading it back with ReadPixels gets the pixels
                // without needing the source texture to be CPU-readable.
                Graphics.Blit(tex, copy);
                RenderTexture.active = copy;
                source = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, true);
                source.wrapMode = TextureWrapMode.Clamp;
                source.filterMode = FilterMode.Trilinear;
                // Copies the sprite's rect from the active render texture into the new texture's
                // origin.
                source.ReadPixels(r, 0, 0);
                Color32[] pixels = source.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 pixel = pixels[i];
                    // Packs the pixel as 0xRRGGBBAA for Recolor; for example r=255, g=128, b=0,
                    // a=255 becomes 0xFF8000FF. The result is unpacked back into RGB, and the
                    // original alpha is kept regardless of what Recolor returns.
                    uint rgba = AugurTextureRules.Recolor((uint)pixel.r << 24 |
                        (uint)pixel.g << 16 | (uint)pixel.b << 8 | pixel.a, row.Tint, 1f);
                    pixels[i] = new Color32((byte)(rgba >> 24), (byte)(rgba >> 16),
                        (byte)(rgba >> 8), pixel.a);
                }
                source.SetPixels32(pixels);
                // Regenerates mipmaps and drops the CPU copy, so later code cannot read these
                // pixels back.
                source.Apply(true, true);
                // The pivot is centred and the donor's pixelsPerUnit is kept, so the new sprite
                // has the same world size as the donor.
                Sprite icon = Sprite.Create(source,
                    new Rect(0, 0, source.width, source.height), new Vector2(0.5f, 0.5f),
                    fallback.pixelsPerUnit);
                LedgerTrack.Object(source, "equipment donor icon texture");
                LedgerTrack.Object(icon, "equipment donor icon");
                drop.m_itemData.m_shared.m_icons = new Sprite[] { icon };
                // The texture now belongs to the sprite and the Ledger, so it is nulled to stop
                // the finally block from destroying it.
                source = null;
            }
            catch (Exception e)
            {
                // Warns once per prefab; the donor sprite assigned above stays as the icon.
                MwLog.WarnOnce("Equipment.donor.icon." + row.Prefab,
                    "Equipment icon uses donor sprite: " + e.Message);
            }
            finally
            {
                // Only a texture left over from a failed attempt is destroyed here.
                if (source != null) UnityEngine.Object.Destroy(source);
                RenderTexture.active = previous;
                GL.sRGBWrite = previousSrgb;
                if (copy != null) RenderTexture.ReleaseTemporary(copy);
            }
        }

        /// <summary>
        /// Layer, Mask and InverseMask are called by the rewritten IL in place of constants; for
        /// layer 8 they return 8, 256 and -257.
        /// </summary>
        static int Layer() { return layer; }
        static int Mask() { return 1 << layer; }
        static int InverseMask() { return ~(1 << layer); }

        static bool Prepare()
        {
            // Rescans on the first call or after the scene instance changes.
            if (!inspected || scene != ZNetScene.instance)
            {
                inspected = true; scene = ZNetScene.instance;
                // Collects the layer of every Transform, inactive ones included, so a layer that
                // is in use but unnamed is still treated as taken.
                var occupied = new HashSet<int>(UnityEngine.Object.FindObjectsByType<Transform>(
                        FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .Select(t => t.gameObject.layer));
                // A layer is excluded if it has a name or any object sits on it.
                layer = IconLayerRules.FreeLayer(i => !string.IsNullOrEmpty(LayerMask.LayerToName(i)) || occupied.Contains(i));
            }
            if (layer >= 0) return true;
            if (!warned) { warned = true; MwLog.Debug("Icon bake: every user layer is named or occupied; retaining donor icons."); }
            return false;
        }

        static class Patches
        {
            /// <summary>
            /// Honouring __runOriginal keeps Render skipped when an earlier prefix already
            /// cancelled it. Returning false also skips Render when no free layer exists, so the
            /// donor icons stay.
            /// </summary>
            [HarmonyPatch(typeof(IconBake), "Render"), HarmonyPrefix]
            static bool Render(bool __runOriginal = true)
            {
                return __runOriginal && EquipmentIcons.Prepare();
            }

            [HarmonyPatch(typeof(IconBake), "Render"), HarmonyTranspiler]
            static IEnumerable<CodeInstruction> RenderLayer(IEnumerable<CodeInstruction> instructions)
            {
                // Render is checked for one load of the constant 31, two mask loads and one
                // inverse-mask load before it is rewritten.
                return TranspileGuard.Required(typeof(EquipmentIcons), instructions, code => Rewrite(code, 2, 1));
            }

            [HarmonyPatch(typeof(IconBake), "CopyVisual"), HarmonyTranspiler]
            static IEnumerable<CodeInstruction> VisualLayer(IEnumerable<CodeInstruction> instructions)
            {
                // CopyVisual is checked only for the layer constant; it uses no masks.
                return TranspileGuard.Required(typeof(EquipmentIcons), instructions, code => Rewrite(code, 0, 0));
            }

            static List<CodeInstruction> Rewrite(List<CodeInstruction> instructions, int masks, int inverses)
            {
                // int.MinValue is the bit pattern of 1 << 31 and int.MaxValue is ~(1 << 31). These
                // are the mask forms of layer 31 that ReplaceLayer redirects to Mask and
                // InverseMask.
                TranspileGuard.RequireSites(instructions,
                    i => i.LoadsConstant(31), 1, "Icon layer");
                TranspileGuard.RequireSites(instructions,
                    i => i.LoadsConstant(int.MinValue), masks, "Icon mask");
                TranspileGuard.RequireSites(instructions,
                    i => i.LoadsConstant(int.MaxValue), inverses, "Icon inverse mask");
                return IconLayerRules.ReplaceLayer(instructions,
                    AccessTools.Method(typeof(EquipmentIcons), "Layer"),
                    AccessTools.Method(typeof(EquipmentIcons), "Mask"),
                    AccessTools.Method(typeof(EquipmentIcons), "InverseMask")).ToList();
            }
        }
    }
}
