using System;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// Corrections to the game's selection answers: the mod's character stands only
/// once it is ready, and a mod skin only while it is usable. Anything else keeps
/// the game's own answer.
/// </summary>
public static class SelectionFix
{
    public static int Character(int field, int answered, bool characterReady) =>
        field == Ids.CharacterId && characterReady ? Ids.CharacterId : answered;

    /// <summary>
    /// The fallback Ids.CharacterId equals the default skin id.
    /// </summary>
    public static int Skin(int field, int answered, int storedSkin, Func<int, bool> usable) =>
        field != Ids.CharacterId ? answered
            : Skins.IsOurs(storedSkin) && usable(storedSkin) ? storedSkin
            : Ids.CharacterId;

    public static bool CharacterAvailable(int character, bool answered, bool characterReady) =>
        character != Ids.CharacterId ? answered : characterReady;

    /// <summary>
    /// A mod skin is never available before the character is ready, whatever the game answers.
    /// </summary>
    public static bool SkinAvailable(int skin, bool answered, bool characterReady, Func<int, bool> usable) =>
        !Skins.IsOurs(skin) ? answered : characterReady && usable(skin);
}
