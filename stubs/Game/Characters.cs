// Stand-in for the game's character data: the character and skin resources (assets the menus, the lobby
// and the run read), their repositories, the starting modifiers, emotes and prestige skins. The vanilla
// characters are ids 0–16 (15 is the IllusionMage, whose first skin 117 the plug-in copies), each with
// its first skin (102 + id) and a prestige skin (302 + id), plus a test character the player never sees.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Runtime;
using Unity.Netcode;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

public class StartingStatModifier : Il2CppSystem.Object
{
    public StatType StatType;
    public float Value;
}

public class UniqueModifier : Il2CppSystem.Object { }

public class EmoteData : Il2CppSystem.Object
{
    public Emote Emote;
    public Sprite Icon;
}

public class EmoteContainer : Il2CppSystem.Object
{
    public Il2Cpp.List<EmoteData> emotes = new();
}

public class CharacterResource : UnityEngine.Object
{
    public CharacterId Id;
    public SkinId DefaultSkin;
    public Il2Cpp.List<CharacterSkinResource> CharacterSkins = new();
    public Il2Cpp.List<UniqueModifier> UniqueModifiers = new();
    public Il2Cpp.List<StartingStatModifier> Modifiers = new();
    public int CharacterSelectionOrder;
    public SpellType InitialSpell;
    public SpellType InitialPrestigeSpell;
    public Sprite MainMenuPortrait, MainMenuLockedPortrait, miniIcon;
    public EmoteContainer EmoteContainer;
    public bool IsComingSoon, Disabled, IsIncludedInDemo;
    internal bool IsTestCharacter;

    /// <summary>The spell a run in <paramref name="skin"/> starts with: prestige skins hold the prestige spell.</summary>
    internal SpellType StartingSpell(SkinId skin) => skin.IsPrestigeSkin() ? InitialPrestigeSpell : InitialSpell;

    internal bool Owns(SkinId skin)
    {
        foreach (var s in CharacterSkins) if (s != null && s.SkinId == skin) return true;
        return false;
    }
}

public class CharacterSkinResource : UnityEngine.Object
{
    private static readonly IntPtr NativeMethodInfoPtr_IsLockedByProgression = StandInMethodInfo.For(typeof(CharacterSkinResource), nameof(IsLockedByProgression));

    /// <summary>The skins unlocked by a character's prestige rather than by playing.</summary>
    public static Il2Cpp.List<SkinId> PrestigeSkins = new();

    public SkinId SkinId;
    public string NameEntry, DescriptionEntry;
    public bool IsIncludedInDemo;
    public NetworkObject GameplayPrefab;
    public Sprite PortraitImage, PortraitLockedImage, GameplayPortrait;

    /// <summary>A prestige skin stays locked until its character has prestiged once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsLockedByProgression()
    {
        if (!PrestigeSkins.Contains(SkinId)) return false;
        var owner = CharacterResourceRepository.OwnerOf(SkinId);
        var player = SingletonPersistent<LocalPlayer>.Instance;
        if (owner == null || player == null) return true;
        return player.GetCharacterRankManager().GetOrCreateProgressForCharacter(owner.Id).Prestige < 1;
    }
}

public static class SkinIdExtensions
{
    public static Il2Cpp.List<SkinId> PrestigeSkins = new();

    internal static bool IsPrestigeSkin(this SkinId skin) => PrestigeSkins.Contains(skin);
}

public static class CharacterResourceRepository
{
    private static readonly IntPtr NativeMethodInfoPtr_Get = StandInMethodInfo.For(typeof(CharacterResourceRepository), nameof(Get), Type.EmptyTypes);
    private static readonly IntPtr NativeMethodInfoPtr_Get_1 = StandInMethodInfo.For(typeof(CharacterResourceRepository), nameof(Get), new[] { typeof(CharacterId) });
    private static readonly IntPtr NativeMethodInfoPtr_GetWithoutTestCharacter = StandInMethodInfo.For(typeof(CharacterResourceRepository), nameof(GetWithoutTestCharacter));

    /// <summary>Null until the game's data is loaded (the first Get).</summary>
    public static Il2Cpp.List<CharacterResource> CharacterResources;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Il2Cpp.List<CharacterResource> Get() => All();

    private static Il2Cpp.List<CharacterResource> All()
    {
        GameData.Load();
        return CharacterResources;
    }

    /// <summary>The characters a player may see, in a list of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Il2Cpp.List<CharacterResource> GetWithoutTestCharacter()
    {
        var list = new Il2Cpp.List<CharacterResource>();
        foreach (var c in All()) if (c != null && !c.IsTestCharacter) list.Add(c);
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CharacterResource Get(CharacterId character)
    {
        foreach (var c in All()) if (c != null && c.Id == character) return c;
        return null;
    }

    /// <summary>The character whose skin list holds <paramref name="skin"/>.</summary>
    internal static CharacterResource OwnerOf(SkinId skin)
    {
        foreach (var c in All()) if (c != null && c.Owns(skin)) return c;
        return null;
    }
}

public static class CharacterSkinResourceRepository
{
    private static readonly IntPtr NativeMethodInfoPtr_Get = StandInMethodInfo.For(typeof(CharacterSkinResourceRepository), nameof(Get), Type.EmptyTypes);
    private static readonly IntPtr NativeMethodInfoPtr_Get_1 = StandInMethodInfo.For(typeof(CharacterSkinResourceRepository), nameof(Get), new[] { typeof(SkinId) });

    /// <summary>Null until the game's data is loaded (the first Get).</summary>
    public static Il2Cpp.List<CharacterSkinResource> CharacterSkinResources;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Il2Cpp.List<CharacterSkinResource> Get()
    {
        GameData.Load();
        return CharacterSkinResources;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CharacterSkinResource Get(SkinId skinId)
    {
        GameData.Load();
        foreach (var s in CharacterSkinResources) if (s != null && s.SkinId == skinId) return s;
        return null;
    }
}

/// <summary>The game's loaded data: the vanilla characters and skins, made once.</summary>
internal static class GameData
{
    internal const int Characters = 17, TestCharacter = 99;
    internal static readonly Il2Cpp.List<CharacterResource> Vanilla = new();
    internal static readonly Il2Cpp.List<CharacterSkinResource> VanillaSkins = new();

    internal static string NameOf(int id) => id == 15 ? "IllusionMage" : id == TestCharacter ? "TestCharacter" : $"Wizard{id:00}";

    /// <summary>A vanilla character or skin id: what the game's own save may hold.</summary>
    internal static bool Known(CharacterId id)
    {
        foreach (var c in Vanilla) if (c.Id == id) return true;
        return false;
    }

    internal static bool Known(SkinId id)
    {
        foreach (var s in VanillaSkins) if (s.SkinId == id) return true;
        return false;
    }

    internal static void Load()
    {
        if (CharacterResourceRepository.CharacterResources != null) return;
        var portrait = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
        var spells = Enum.GetValues<SpellType>();
        for (int id = 0; id <= Characters; id++)
        {
            int c = id < Characters ? id : TestCharacter;
            var res = new CharacterResource
            {
                name = NameOf(c), Id = (CharacterId)c, DefaultSkin = (SkinId)(102 + c), CharacterSelectionOrder = c,
                InitialSpell = c == 15 ? SpellType.Orb : spells[c % spells.Length],
                InitialPrestigeSpell = spells[(c + 3) % spells.Length],
                MainMenuPortrait = portrait, MainMenuLockedPortrait = portrait, miniIcon = portrait,
                EmoteContainer = new EmoteContainer(), IsIncludedInDemo = true, IsTestCharacter = c == TestCharacter,
            };
            for (int e = 1; e <= 8; e++) res.EmoteContainer.emotes.Add(new EmoteData { Emote = (Emote)e, Icon = portrait });
            res.Modifiers.Add(new StartingStatModifier { StatType = (StatType)(c % 7), Value = 1 + c % 3 });
            for (int k = 0; k < 2; k++)
            {
                int skin = 102 + 200 * k + c;
                var s = new CharacterSkinResource
                {
                    name = $"CharacterSkin_{res.name}_{k}", SkinId = (SkinId)skin,
                    NameEntry = $"Skin_{res.name}_{k}", DescriptionEntry = $"Skin_Description_{res.name}_{k}", IsIncludedInDemo = true,
                    GameplayPrefab = Bodies.Prefab($"GameplayPlayer_{res.name}_{skin}", skin),
                    PortraitImage = portrait, PortraitLockedImage = portrait, GameplayPortrait = portrait,
                };
                res.CharacterSkins.Add(s);
                VanillaSkins.Add(s);
            }
            CharacterSkinResource.PrestigeSkins.Add((SkinId)(302 + c));
            SkinIdExtensions.PrestigeSkins.Add((SkinId)(302 + c));
            Vanilla.Add(res);
        }
        var chars = new Il2Cpp.List<CharacterResource>();
        foreach (var c in Vanilla) chars.Add(c);
        var skins = new Il2Cpp.List<CharacterSkinResource>();
        foreach (var s in VanillaSkins) skins.Add(s);
        CharacterSkinResourceRepository.CharacterSkinResources = skins;
        CharacterResourceRepository.CharacterResources = chars;
        Spells.Load();
    }
}
