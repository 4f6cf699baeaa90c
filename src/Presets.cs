/*
 * Registers a compendium tab that lists discovered items with an attack preset or per-item attack
 * overrides, plus one summons entry, and builds the detail pane for each entry. ReadSteps walks
 * ObjectDB and yields entries. BuildEntryDetail turns an entry into a Section, then draws a title
 * line and either a plain label/value table or a comparison of every preset name. The comparison
 * also gets a stacked per-preset fallback, and PresetTableLayout shows one of the two views
 * depending on the available width. Column widths are pinned with LayoutElements measured from the
 * text's preferred size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Equipment;

// Compendium tab comparing the attack presets of discovered items
internal static class PresetCompendium
{
    /// <summary>
    /// The same tab id is passed to AddTab and to BuildCatalog, so the catalog is built for the tab
    /// being registered.
    /// </summary>
    private const string Tab = "equipment-presets";

    internal static void Register()
    {
        CompendiumHost.AddTab(Tab, "Presets",
            host => CompendiumHost.BuildCatalog(host, Tab, null), null,
            ReadEntries, null, true, ReadSteps);
        CompendiumHost.AddEntryDetail(BookKind.Materials, BuildEntryDetail);
    }

    /// <summary>
    /// A null prefab, or one without ItemDrop shared data, is never known. Otherwise Discovered
    /// decides from whether the local player knows the material and whether the item is ammo.
    /// </summary>
    private static bool Known(GameObject prefab)
    {
        var shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        return shared != null && PresetCatalogRules.Discovered(
            Player.m_localPlayer != null && Player.m_localPlayer.IsKnownMaterial(shared.m_name),
            shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
            || shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);
    }

    /// <summary>
    /// Reads the item's unmodified primary attack through OriginalPrimary. "damage" is always
    /// present, and the attack keys appear only when that attack exists. The caller must pass a
    /// prefab that has an ItemDrop, as BuildEntryDetail does after Known.
    /// </summary>
    private static Dictionary<string, float> ItemValues(GameObject go)
    {
        var data = go.GetComponent<ItemDrop>().m_itemData;
        var attack = AttackOverrides.OriginalPrimary(data.m_shared);
        var result = new Dictionary<string, float> { ["damage"] = data.m_shared.m_damages.GetTotalDamage() };
        if (attack != null)
        {
            result["stamina"] = attack.m_attackStamina;
            result["drawStamina"] = attack.m_drawStaminaDrain;
            result["drawMin"] = attack.m_drawDurationMin;
            result["reload"] = attack.m_reloadTime;
            result["velocity"] = attack.m_projectileVel;
            result["accuracy"] = attack.m_projectileAccuracy;
            var projectile = attack.m_attackProjectile != null ? attack.m_attackProjectile.GetComponent<Projectile>() : null;
            var explosion = projectile != null && projectile.m_spawnOnHit != null
                ? projectile.m_spawnOnHit.GetComponentInChildren<Aoe>() : null;
            // An Aoe under the spawn-on-hit object gives the blast radius and takes precedence.
            // The projectile's own m_aoe is used only when it is above zero, so a projectile with
            // neither has no "blast" key.
            if (explosion != null) result["blast"] = explosion.m_radius;
            else if (projectile != null && projectile.m_aoe > 0f) result["blast"] = projectile.m_aoe;
        }
        return result;
    }

    /// <summary>
    /// When localization is not ready yet, the raw token is returned unchanged.
    /// </summary>
    private static string Loc(string text) => Localization.instance == null ? text : Localization.instance.Localize(text);

    /// <summary>
    /// Drains every step at once and drops the null markers ReadSteps interleaves.
    /// </summary>
    internal static List<BookEntry> ReadEntries() => ReadSteps().Where(e => e != null).ToList();

    /// <summary>
    /// Yields a null before each prefab, so the sequence advances one prefab per step even when
    /// that prefab produces no entry.
    /// </summary>
    private static IEnumerable<BookEntry> ReadSteps()
    {
        var db = ObjectDB.instance;
        // With no ObjectDB items or no local player, the sequence ends empty.
        if (db?.m_items == null || Player.m_localPlayer == null) yield break;
        var equipped = Player.m_localPlayer.GetCurrentWeapon()?.m_dropPrefab;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The equipped weapon's prefab is placed first so it is listed first; the ordinal name set
        // then skips its second occurrence in m_items.
        IEnumerable<GameObject> prefabs = equipped != null
            ? new[] { equipped }.Concat(db.m_items) : db.m_items;
        foreach (var go in prefabs)
        {
            yield return null;
            if (!Known(go) || !seen.Add(go.name)) continue;
            var item = go.GetComponent<ItemDrop>().m_itemData;
            var family = AttackOverrides.Family(item);
            var setting = AttackOverrides.PresetSetting(family);
            // Only bow, crossbow and bomb items that have a preset setting get a family entry. The
            // same item can also get an overrides entry below.
            if (family is PresetFamily.Bow or PresetFamily.Crossbow or PresetFamily.Bomb && setting != null)
                yield return PresetCatalogRules.Entry(family.ToString(), go.name, Loc(item.m_shared.m_name), FamilyName(family), true, false);
            // Override keys are matched to the prefab name ignoring case.
            if (AttackOverrides.ActiveRules.Any(p => string.Equals(p.Key, go.name, StringComparison.OrdinalIgnoreCase)))
                yield return PresetCatalogRules.Entry("overrides", go.name, Loc(item.m_shared.m_name), "Attack overrides", true, false);
        }
        // The summons entry comes once, after all items, and has an empty prefab name.
        if (Summons.Preset != null)
            yield return PresetCatalogRules.Entry("summons", "", "Summons", "Summons", Summons.Learned(Player.m_localPlayer), false);
    }

    /// <summary>
    /// Anything other than Crossbow or Bow maps to "Bombs"; ReadSteps only calls this for the three
    /// preset families.
    /// </summary>
    private static string FamilyName(PresetFamily family) =>
        family == PresetFamily.Crossbow ? "Crossbows" : family == PresetFamily.Bow ? "Bows" : "Bombs";

    /// <summary>
    /// The group strings compared here are the fourth Entry arguments ReadSteps passes. If the data
    /// behind an entry is missing, the method returns without adding anything.
    /// </summary>
    private static void BuildEntryDetail(Transform host, BookEntry entry)
    {
        Section section;
        if (entry.Group == "Summons")
        {
            if (Summons.Preset == null || !Summons.Learned(Player.m_localPlayer)) return;
            section = new Section { Title = entry.Name, Effective = SummonRules.Get(Summons.Preset.Value).Name,
                Authority = Summons.Preset.ServerInEffect ? "Server" : "Local",
                Rows = PresetCatalogRules.Summons(Summons.Preset.Value) };
        }
        else
        {
            var go = ObjectDB.instance?.GetItemPrefab(entry.Prefab);
            if (!Known(go)) return;
            if (entry.Group == "Attack overrides")
            {
                // An empty Effective marks this as an override section, which later selects the
                // simple two-column layout.
                section = new Section { Title = entry.Name, Effective = "",
                    Authority = AttackOverrides.FileServerInEffect ? "Server" : "Local",
                    Rows = PresetCatalogRules.Overrides(AttackOverrides.ActiveRules.FirstOrDefault(p =>
                        string.Equals(p.Key, entry.Prefab, StringComparison.OrdinalIgnoreCase)).Value) };
            }
            else
            {
                var family = AttackOverrides.Family(go.GetComponent<ItemDrop>().m_itemData);
                var setting = AttackOverrides.PresetSetting(family);
                // A family without a preset setting shows no detail.
                if (setting == null) return;
                section = new Section { Title = entry.Name,
                    Effective = AttackPresetRules.Effective(AttackOverrides.Enabled, family, setting.Value).Name,
                    Authority = setting.ServerInEffect ? "Server" : "Local",
                    Rows = PresetCatalogRules.Build(family, AttackOverrides.Enabled ? setting.Value : "Vanilla", ItemValues(go)) };
            }
        }
        var title = Line(host);
        Theme.StyleText(Cell(title, section.Title, Theme.Text, true), TextRole.Body);
        // The authority label is pinned to its measured width so it keeps its size next to the
        // wrapping title.
        var authority = Cell(title, section.Authority, Theme.TextDim);
        Fix(authority, Width(authority));
        if (section.Effective.Length == 0)
        {
            // Index 1 is the single value column; labels wrap and are left unpinned.
            FixColumn(AddRows(host, section.Rows, 0, 1, true)[1]);
            return;
        }
        var body = Column(host, "Presets");
        var bodyLayout = body.gameObject.AddComponent<LayoutElement>();
        // Zero min and preferred width with flexible width 1 make the body follow the space it is
        // given rather than its content. PresetTableLayout compares that width against the table
        // width.
        bodyLayout.minWidth = bodyLayout.preferredWidth = 0;
        bodyLayout.flexibleWidth = 1;
        var comparison = Column(body, "Comparison");
        var names = AttackPresetRules.Names;
        // This is -1 when the effective name is not among Names, and then no header is
        // highlighted.
        var effectiveIndex = Array.IndexOf(names, section.Effective);
        var columns = AddRows(comparison, section.Rows, 0, names.Length, false);
        // The header is created after the rows and moved to the top. Its cells are appended to the
        // column lists so the pinned widths also cover the preset names.
        var header = Line(comparison);
        header.SetAsFirstSibling();
        columns[0].Add(Cell(header, "", Theme.TextDim));
        for (var i = 0; i < names.Length; i++)
            columns[i + 1].Add(Cell(header, names[i], i == effectiveIndex ? Theme.Accent : Theme.TextDim));
        // The spacing passed to TableWidth matches the spacing Line uses between cells.
        var preferredWidths = columns.Select(FixColumn).ToArray();
        var blocks = Column(body, "Preset blocks", Theme.Spacing * 2);
        var stackedValues = new List<TMPro.TMP_Text>();
        for (var i = 0; i < names.Length; i++)
        {
            var block = Column(blocks, names[i]);
            Cell(Line(block), names[i], i == effectiveIndex ? Theme.Accent : Theme.TextDim, true);
            // Each block shows one preset's cells: start i, count 1. Only the value column is
            // kept, and all blocks then share one value width.
            stackedValues.AddRange(AddRows(block, section.Rows, i, 1, true)[1]);
        }
        FixColumn(stackedValues);
        body.gameObject.AddComponent<PresetTableLayout>().Bind(comparison.gameObject, blocks.gameObject, PresetCatalogRules.TableWidth(preferredWidths, Theme.Spacing * 2));
    }

    /// <summary>
    /// Returns count + 1 lists: index 0 holds labels, and index k holds Cells[start + k - 1]. For
    /// example, start 2 with count 1 puts Cells[2] in list 1. Every row's Cells, and Changes when
    /// present, needs at least start + count entries.
    /// </summary>
    private static List<TMPro.TMP_Text>[] AddRows(
        Transform parent, List<PresetCatalogRow> rows, int start, int count, bool wrapLabels)
    {
        var columns = Enumerable.Range(0, count + 1).Select(_ => new List<TMPro.TMP_Text>()).ToArray();
        foreach (var row in rows)
        {
            var line = Line(parent);
            columns[0].Add(Cell(line, row.Label, Theme.Text, wrapLabels));
            for (var i = 0; i < count; i++)
            {
                var value = start + i;
                var text = row.Cells[value];
                if (row.Changes != null) text += "\n" + row.Changes[value];
                // A cell is accented when its absolute index, not its column position, equals the
                // row's InEffectIndex.
                columns[i + 1].Add(Cell(line, text, value == row.InEffectIndex ? Theme.Accent : Theme.Text));
            }
        }
        return columns;
    }

    private static Transform Column(Transform parent, string name, float spacing = 0f)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var group = go.AddComponent<VerticalLayoutGroup>();
        group.spacing = spacing;
        // Children get the full width but keep their own height.
        group.childControlWidth = group.childControlHeight = true;
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;
        return go.transform;
    }

    private static Transform Line(Transform parent)
    {
        var go = new GameObject("Stat", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var group = go.AddComponent<HorizontalLayoutGroup>();
        group.spacing = Theme.Spacing * 2;
        group.childAlignment = TextAnchor.MiddleLeft;
        group.childControlWidth = group.childControlHeight = true;
        // Children are not stretched, so widths set by Fix hold.
        group.childForceExpandWidth = group.childForceExpandHeight = false;
        go.AddComponent<LayoutElement>().minHeight = Theme.ControlHeight;
        return go.transform;
    }

    private static TMPro.TMP_Text Cell(Transform parent, string value, Color color, bool wrap = false)
    {
        var text = UI.Kit.Label(parent, "Value", value ?? "");
        // Rich text is off, so values show literally; a null value becomes empty text.
        text.richText = false;
        text.fontSize = Theme.FontSize;
        text.color = color;
        if (wrap) UI.Kit.WrapText(text);
        else text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        text.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
        return text;
    }

    /// <summary>
    /// Rounds the preferred width up and adds 2, so 57.3 becomes 60.
    /// </summary>
    private static float Width(TMPro.TMP_Text cell) => Mathf.Ceil(cell.GetPreferredValues(cell.text).x) + 2f;

    /// <summary>
    /// Every cell gets the widest cell's width, and that width is returned. An empty list returns 0
    /// and changes nothing.
    /// </summary>
    private static float FixColumn(List<TMPro.TMP_Text> cells)
    {
        if (cells.Count == 0) return 0f;
        var width = cells.Max(Width);
        foreach (var cell in cells) Fix(cell, width);
        return width;
    }

    private static void Fix(TMPro.TMP_Text cell, float width)
    {
        var layout = cell.gameObject.AddComponent<LayoutElement>();
        // Equal min and preferred widths with zero flex keep the layout from growing or shrinking
        // the cell.
        layout.minWidth = layout.preferredWidth = width;
        layout.flexibleWidth = 0f;
    }

    /// <summary>
    /// An empty Effective means there is no preset comparison to draw.
    /// </summary>
    private sealed class Section
    {
        public string Title;
        public string Effective;
        public string Authority;
        public List<PresetCatalogRow> Rows;
    }
}

// Switches between the comparison table and the stacked blocks when the width changes, rather than polling every frame
internal sealed class PresetTableLayout : MonoBehaviour
{
    private GameObject _comparison;
    private GameObject _stacked;
    /// <summary>
    /// The width the host rect must reach to show the comparison table.
    /// </summary>
    private float _comparisonWidth;
    /// <summary>
    /// Prevents starting a second deferred fit while one is pending. It is cleared on disable so a
    /// later enable can queue again.
    /// </summary>
    private bool _queued;

    internal void Bind(GameObject comparison, GameObject stacked, float comparisonWidth)
    {
        _comparison = comparison;
        _stacked = stacked;
        _comparisonWidth = comparisonWidth;
        Fit();
    }

    private bool Fits => ((RectTransform)transform).rect.width >= _comparisonWidth;

    /// <summary>
    /// Rechecks on enable because the size may have changed while the component was disabled.
    /// </summary>
    private void OnEnable() => OnRectTransformDimensionsChange();
    private void OnDisable() => _queued = false;

    private void OnRectTransformDimensionsChange()
    {
        // Nothing happens when unbound, inactive, already queued, or when the visible view already
        // matches the width, such as the comparison shown with the width still at the threshold or
        // above.
        if (_comparison == null || !isActiveAndEnabled || _queued || _comparison.activeSelf == Fits) return;
        _queued = true;
        StartCoroutine(FitAfterLayout());
    }

    /// <summary>
    /// Waits one frame so the layout has settled before measuring again.
    /// </summary>
    private System.Collections.IEnumerator FitAfterLayout() { yield return null; _queued = false; Fit(); }

    private void Fit()
    {
        // Exactly one of the two views stays active.
        var comparison = Fits;
        _comparison.SetActive(comparison);
        _stacked.SetActive(!comparison);
    }
}
