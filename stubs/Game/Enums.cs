// Stand-in for the game's id enums that the plug-in casts and compares: characters, skins, elements,
// covenants (modifiers), spell variants, damage popups, corruption states, stores, emotes. Their values
// are the game's numbers; the plug-in names only the members declared here.

/// <summary>The vanilla characters are 0–16; the plug-in's character is 1000.</summary>
public enum CharacterId { }

/// <summary>Skins: vanilla ones below 1000 (a character's first is 102 + its id), the plug-in's 1000–1003.</summary>
public enum SkinId { }

/// <summary>A spell's element: the five base elements, their pairs (ids 1–20) and Earth and Air with
/// theirs (101–115); None is the plain spell.</summary>
public enum ElementType
{
    None = 0,
    Fire = 1, FireDouble = 2, Lightning = 3, LightningDouble = 4, FireLightning = 5,
    Acid = 6, AcidDouble = 7, AcidFire = 8, AcidLightning = 9,
    Ice = 10, IceDouble = 11, FireIce = 12, AcidIce = 13, IceLightning = 14,
    Dark = 15, DarkDouble = 16, DarkFire = 17, DarkLightning = 18, AcidDark = 19, DarkIce = 20,
    Earth = 101, EarthDouble = 102, Air = 103, AirDouble = 104,
    EarthFire = 105, EarthLightning = 106, EarthAcid = 107, EarthIce = 108, EarthDark = 109,
    AirFire = 110, AirLightning = 111, AirAcid = 112, AirIce = 113, AirDark = 114, EarthAir = 115,
}

/// <summary>The covenants a lobby sets for a run.</summary>
public enum ModifierIdentifier { Abstinence = 1 }

/// <summary>A spell's upgrades, by number (the plug-in's red upgrades are 204–207).</summary>
public enum SpellVariant { }

public enum DamagePopupType { Normal = 0 }

public enum CorruptionState { None = 0 }

public enum StoreType { Normal, Red }

/// <summary>The emote wheel's slots, by number.</summary>
public enum Emote { }
