using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// One body the mod offers: its ids, asset files and display text.
/// </summary>
public sealed class SkinInfo
{
    /// <summary>
    /// Must be unique: ById returns the first match.
    /// </summary>
    public int SkinId { get; init; }

    /// <summary>The body's position among the mod's skins; 0 is the default body.</summary>
    public int Index { get; init; }

    /// <summary>
    /// Only bodies with Index above 0 use it, in their portrait file names.
    /// </summary>
    public string Key { get; init; } = "";
    public string PrefabName { get; init; } = "";

    /// <summary>Index 0's art has no suffix; every later skin's own file takes its key.</summary>
    public string PortraitFile => Index == 0 ? "Portrait.png" : $"Portrait_{Key}.png";
    public string PortraitLockedFile => Index == 0 ? "PortraitLocked.png" : $"PortraitLocked_{Key}.png";
    public string PortraitGameplayFile => Index == 0 ? "PortraitGameplay.png" : $"PortraitGameplay_{Key}.png";

    /// <summary>Mesh, animation and texture files for this body.</summary>
    public string MeshFile { get; init; } = "";
    public string AnimFile { get; init; } = "";
    public string TextureFile { get; init; } = "";

    /// <summary>Separate clock hands: mesh, texture and layout sidecar. Null means no hands.</summary>
    public string? HandsMesh { get; init; }
    public string? HandsTexture { get; init; }
    public string? HandsLayout { get; init; }

    /// <summary>The candle's flame: layout sidecar and frame sheet. Null means no flame.</summary>
    public string? FlameLayout { get; init; }
    public string? FlameTexture { get; init; }

    /// <summary>The cuckoo's bird: mesh, texture and layout sidecar. Null means no bird.</summary>
    public string? BirdMesh { get; init; }
    public string? BirdTexture { get; init; }
    public string? BirdLayout { get; init; }

    /// <summary>Localisation keys for the name and the description.</summary>
    public string NameKey => $"Skin_HourglassMage_{Index}";
    public string DescriptionKey => $"Skin_Description_HourglassMage_{Index}";

    public string Name { get; init; } = "";
    public string Description { get; init; } = "";

    /// <summary>Seed for this body's own prefab hash.</summary>
    public string HashSeed => Ids.HashSeedFor(PrefabName);

    /// <summary>Scale applied to the model; 1.0 is the default size.</summary>
    public float ModelScale { get; init; } = 1.0f;
}

/// <summary>
/// The four bodies, with fixed ids and indices.
/// </summary>
public static class Skins
{
    /// <summary>
    /// Uses Ids.PrefabName, so its HashSeed equals Ids.HashSeed.
    /// </summary>
    public static readonly SkinInfo Sandglass = new()
    {
        SkinId = Ids.SkinId,
        Key = "Sandglass",
        Index = 0,
        PrefabName = Ids.PrefabName,
        MeshFile = "HourglassMage_own.hgm",
        AnimFile = "HourglassMage.hga",
        TextureFile = "HourglassMage.png",
        Name = "Sandglass",
        Description = "Every grain counts.",
    };

    /// <summary>
    /// The only body scaled below 1.0.
    /// </summary>
    public static readonly SkinInfo PocketWatch = new()
    {
        SkinId = Ids.PocketWatchSkinId,
        Key = "PocketWatch",
        Index = 1,
        PrefabName = "GameplayPlayer_HourglassMage_Skin1",
        MeshFile = "HourglassMage_PocketWatch.hgm",
        AnimFile = "HourglassMage_PocketWatch.hga",
        TextureFile = "HourglassMage_PocketWatch.png",
        HandsMesh = "PocketWatchHands.hgm",
        HandsTexture = "PocketWatchHands.png",
        HandsLayout = "PocketWatchHands.json",
        Name = "Pocket Watch",
        Description = "Always exactly on time. Rarely early.",
        ModelScale = 0.9f,
    };

    /// <summary>
    /// Has a flame but no hands. Cuckoo has hands and a bird.
    /// </summary>
    public static readonly SkinInfo CandleClock = new()
    {
        SkinId = Ids.CandleSkinId,
        Key = "Candle",
        Index = 2,
        PrefabName = "GameplayPlayer_HourglassMage_Skin2",
        MeshFile = "HourglassMage_Candle.hgm",
        AnimFile = "HourglassMage_Candle.hga",
        TextureFile = "HourglassMage_Candle.png",
        FlameLayout = "CandleFlame.json",
        FlameTexture = "FlameSheet.png",
        Name = "Candle Clock",
        Description = "Burns one hour per ring. Mind the drips.",
    };

    public static readonly SkinInfo Cuckoo = new()
    {
        SkinId = Ids.CuckooSkinId,
        Key = "Cuckoo",
        Index = 3,
        PrefabName = "GameplayPlayer_HourglassMage_Skin3",
        MeshFile = "HourglassMage_Cuckoo.hgm",
        AnimFile = "HourglassMage_Cuckoo.hga",
        TextureFile = "HourglassMage_Cuckoo.png",
        HandsMesh = "CuckooHands.hgm",
        HandsTexture = "CuckooHands.png",
        HandsLayout = "CuckooHands.json",
        BirdMesh = "CuckooBird.hgm",
        BirdTexture = "CuckooBird.png",
        BirdLayout = "CuckooBird.json",
        Name = "Cuckoo Clock",
        Description = "Black Forest oak. Calls on the hour.",
    };

    /// <summary>Every body the mod offers, in order.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<SkinInfo> All =
        new[] { Sandglass, PocketWatch, CandleClock, Cuckoo };

    public static SkinInfo? ById(int skinId)
    {
        // A linear scan over four bodies. Returns null for ids that are not ours.
        foreach (var s in All) if (s.SkinId == skinId) return s;
        return null;
    }

    /// <summary>
    /// Also gates Restore, SelectionFix and SkinUnlocks.Wearable.
    /// </summary>
    public static bool IsOurs(int skinId) => ById(skinId) != null;

    /// <summary>
    /// The skin to restore from a save: a saved mod skin that is still enabled,
    /// otherwise the default body.
    /// </summary>
    public static int Restore(int saved, Func<int, bool> enabled) =>
        saved == Ids.SkinId || !IsOurs(saved) || !enabled(saved) ? Ids.SkinId : saved;
}
