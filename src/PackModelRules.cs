/*
 * Stateless rules for showing a pack model on a character: they map a pack item to its model,
 * decide whether to keep, remove or re-attach the shown model, and compute where to place it. Fit
 * adds the FitTable rows that apply to the body, the pack, a chest piece and a cape. HarnessDepth
 * adds a depth that fades toward both ends of a run. Callers pass in every input these rules need.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;
using static CyriBex.Equipment.PackModelRules;

namespace CyriBex.Equipment;

public static class PackModelRules
{
    public readonly struct Offset
    {
        public readonly float X, Y, Z, Pitch, Yaw, Roll;
        public Offset(float x, float y, float z, float pitch = 0, float yaw = 0, float roll = 0)
        { X = x; Y = y; Z = z; Pitch = pitch; Yaw = yaw; Roll = roll; }
        public Vector3 Position => new Vector3(X, Y, Z);
        public Quaternion Rotation => Quaternion.Euler(Pitch, Yaw, Roll);
        /// <summary>
        /// Compares exact float values with no tolerance, so any tiny difference counts as a
        /// mismatch.
        /// </summary>
        public bool Same(Offset other) => X == other.X && Y == other.Y && Z == other.Z &&
                                          Pitch == other.Pitch && Yaw == other.Yaw && Roll == other.Roll;
        /// <summary>
        /// Adds each field on its own, so the angles add as Euler degrees.
        /// </summary>
        public static Offset operator +(Offset a, Offset b) =>
            new Offset(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.Pitch + b.Pitch, a.Yaw + b.Yaw, a.Roll + b.Roll);
    }

    public enum CarrySlot { Shield, TwoHand, Bow, Tool, Atgeir, Melee }
    public enum Change { Keep, Remove, Attach }
    public enum FitKind { Body, Pack, Chest, Cape }
    public readonly struct FitRow
    {
        public readonly FitKind Kind; public readonly string Name; public readonly Offset Offset;
        public FitRow(FitKind kind, string name, Offset offset) { Kind = kind; Name = name; Offset = offset; }
    }

    public static readonly FitRow[] FitTable =
    {
        new FitRow(FitKind.Body, "0", new Offset(0f, -0.100f, -0.005f)),
        new FitRow(FitKind.Body, "1", new Offset(0f, -0.105f, +0.005f)),
        new FitRow(FitKind.Pack, "MW_BackpackHide", new Offset(0f, 0f, 0f)),
        new FitRow(FitKind.Pack, "MW_BackpackTroll", new Offset(0f, -0.005f, 0f)),
        new FitRow(FitKind.Pack, "MW_BackpackLox", new Offset(0f, -0.010f, 0f)),
        new FitRow(FitKind.Chest, "chest", new Offset(0f, 0f, -0.035f)),
        new FitRow(FitKind.Cape, "cape", new Offset(0f, 0.005f, -0.080f)),
    };

    public static string Model(string item)
    {
        switch (item)
        {
            case "MW_BackpackHide": return "MW_PackHide";
            case "MW_BackpackTroll": return "MW_PackTroll";
            case "MW_BackpackLox": return "MW_PackLox";
            default: return null;
        }
    }

    /// <summary>
    /// Returns true only when all five flags hold.
    /// </summary>
    public static bool MayCarry(bool attached, bool active, bool rendererEnabled, bool visible, bool shaderSupported)
    {
        return attached && active && rendererEnabled && visible && shaderSupported;
    }

    public static string PreviewPack(string prefab, bool equipped) => equipped && Model(prefab) != null ? prefab : null;

    /// <summary>
    /// If the wanted pack has no model or is not available, a live model is removed. Otherwise the
    /// model is kept only if it is alive, on the same parent, the same pack and still fits. For
    /// example, wanting MW_BackpackLox while MW_BackpackHide is shown gives Attach.
    /// </summary>
    public static Change Decide(string wanted, string current, bool alive, bool sameParent,
                                bool available, bool fitMatches)
    {
        if (Model(wanted) == null || !available) return alive ? Change.Remove : Change.Keep;
        return alive && sameParent && wanted == current && fitMatches ? Change.Keep : Change.Attach;
    }

    /// <summary>
    /// For example, 1.0 / 0.5 gives 2. A bone scale of zero gives infinity or NaN under float
    /// division.
    /// </summary>
    public static float BoneScale(float characterScale, float boneScale)
    {
        return characterScale / boneScale;
    }

    /// <summary>
    /// Any model index other than 1 uses body row "0". For example, MW_BackpackTroll on body 1 with
    /// a chest and no cape gives y -0.105-0.005 = -0.110 and z 0.005-0.035 = -0.030. A pack with no
    /// model gives a zero offset.
    /// </summary>
    public static Offset Fit(string pack, int modelIndex, bool chest, bool cape)
    {
        if (Model(pack) == null) return default(Offset);
        var body = modelIndex == 1 ? "1" : "0";
        var sum = default(Offset);
        foreach (var row in FitTable)
        {
            if (row.Kind == FitKind.Body && row.Name == body) sum = sum + row.Offset;
            else if (row.Kind == FitKind.Pack && row.Name == pack) sum = sum + row.Offset;
            else if (row.Kind == FitKind.Chest && chest) sum = sum + row.Offset;
            else if (row.Kind == FitKind.Cape && cape) sum = sum + row.Offset;
        }
        return sum;
    }

    public static float HarnessDepth(float run, bool chest, bool cape)
    {
        // The weight rises from 0 at either end of the run to 1 between 1/9 and 8/9. Outside 0 to
        // 1 it clamps to 0. For example, a run of 0.05 with both a cape and a chest gives 0.45 ×
        // 0.13 = 0.0585.
        return Math.Max(0f, Math.Min(1f, Math.Min(run, 1f - run) * 9f)) * ((cape ? 0.080f : 0f) + (chest ? 0.050f : 0f));
    }
}
