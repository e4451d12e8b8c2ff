/*
 * Maps each value of the AuditFlag enum to the default short code and display name a registry uses
 * for that verdict tag, and to a prose description passed through Localizable.Text. All is filled
 * from the enum's declared values, so a value added to the enum appears there even before these
 * switches know it. Each of the three switches falls back to the enum name for such a value. The
 * clear tag has only a code constant, with no AuditFlag value of its own.
 */
using System;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetAudit;

/// <summary>
/// The registry's workflow tags that mean verdicts, with the codes and names a registry uses for
/// them by default.
/// </summary>
public static class AuditFlags
{
    /// <summary>The clear tag.</summary>
    public const string ClearedCode = "CLR";

    /// <summary>Every flag the checks can put on an item.</summary>
    public static readonly AuditFlag[] All = (AuditFlag[])Enum.GetValues(typeof(AuditFlag));

    /// <summary>
    /// Several codes are not abbreviations of their flag's name: DetachedParts gives "GEO" and
    /// RootTransform gives "RRT". An unlisted value gets its enum name upper-cased, so a value
    /// named Extra would give "EXTRA" rather than a three-letter code.
    /// </summary>
    public static string DefaultCode(AuditFlag flag) => flag switch
    {
        AuditFlag.AuditPending => "AUD",
        AuditFlag.Broken => "BRK",
        AuditFlag.PivotOff => "PIV",
        AuditFlag.RootTransform => "RRT",
        AuditFlag.DetachedParts => "GEO",
        AuditFlag.MaterialErrors => "MAT",
        AuditFlag.TextureSize => "TEX",
        AuditFlag.SizeOutlier => "SIZ",
        AuditFlag.MaterialCount => "MCT",
        AuditFlag.Thumbnail => "TMB",
        AuditFlag.Attribution => "ATT",
        _ => flag.ToString().ToUpperInvariant()
    };

    /// <summary>
    /// Unlike Describe, these names are returned as plain strings, not through Localizable.Text. An
    /// unlisted value gets its enum name unchanged.
    /// </summary>
    public static string DefaultName(AuditFlag flag) => flag switch
    {
        AuditFlag.AuditPending => "Audited -needs review",
        AuditFlag.Broken => "Broken Asset",
        AuditFlag.PivotOff => "Pivot Off",
        AuditFlag.RootTransform => "Root Transform Not Clean",
        AuditFlag.DetachedParts => "Detached Parts",
        AuditFlag.MaterialErrors => "Material Errors",
        AuditFlag.TextureSize => "Texture Over 1024",
        AuditFlag.SizeOutlier => "Size Outlier",
        AuditFlag.MaterialCount => "Material Count",
        AuditFlag.Thumbnail => "Thumbnail",
        AuditFlag.Attribution => "No Attribution",
        _ => flag.ToString()
    };

    /// <summary>What a flag means, in prose.</summary>
    public static string Describe(AuditFlag flag) => flag switch
    {
        AuditFlag.AuditPending => Localizable.Text("Passed: check by eye, then clear"),
        AuditFlag.Broken => Localizable.Text("Broken: won't show in the app"),
        AuditFlag.PivotOff => Localizable.Text("Pivot not at the centre or grip"),
        AuditFlag.RootTransform => Localizable.Text("Root turned or offset, or mirrored"),
        AuditFlag.DetachedParts => Localizable.Text("Detached parts"),
        AuditFlag.MaterialErrors => Localizable.Text("Material errors"),
        AuditFlag.TextureSize => Localizable.Text("Texture larger than 1024"),
        AuditFlag.SizeOutlier => Localizable.Text("Size far from others of its form"),
        AuditFlag.MaterialCount => Localizable.Text("One material, or more than four"),
        AuditFlag.Thumbnail => Localizable.Text("Thumbnail missing or too small"),
        AuditFlag.Attribution => Localizable.Text("No attribution or licence"),
        _ => flag.ToString()
    };
}
