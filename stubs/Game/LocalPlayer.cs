// Stand-in for the game's local player (LocalPlayer, kept across scenes): the character and skins picked,
// rank progress per character, the lobby's covenants, and the game's own save file (JSON in the game
// folder), written from ToSaveData and read back through SetSaveData. The game refuses a save that
// names a character or skin it does not have and starts afresh.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using Il2CppInterop.Runtime.Runtime;
using Il2Cpp = Il2CppSystem.Collections.Generic;

public class CharacterRankProgress : Il2CppSystem.Object
{
    public int CurrentRank = 1;
    public float ProgressTowardsNextRank;
    public int Prestige;
}

public class CharacterRankManager : Il2CppSystem.Object
{
    internal Il2Cpp.Dictionary<CharacterId, CharacterRankProgress> Progress = new();

    public CharacterRankProgress GetOrCreateProgressForCharacter(CharacterId characterId)
    {
        if (!Progress.TryGetValue(characterId, out var p)) Progress[characterId] = p = new CharacterRankProgress();
        return p;
    }
}

public class ModifierSelection : Il2CppSystem.Object
{
    public ModifierIdentifier ModifierIdentifier;
    public int StackNumber;
}

public class CharacterBonusSaveData : Il2CppSystem.Object
{
    public CharacterId TargetCharacterId;
}

/// <summary>What the game writes to its save file.</summary>
public class PlayerSaveData : Il2CppSystem.Object
{
    public CharacterId SelectedCharacter;
    public Il2Cpp.Dictionary<CharacterId, CharacterRankProgress> RankProgressPerCharacter = new();
    public Il2Cpp.Dictionary<CharacterId, SkinId> SelectedSkinPerCharacter = new();
    public Il2Cpp.List<CharacterBonusSaveData> ActiveCharacterBonuses = new();
    public Il2Cpp.List<ModifierSelection> ActiveModifiers = new();
    public bool RunInProgress;

    private sealed class SaveFile
    {
        public int SelectedCharacter { get; set; }
        public Dictionary<int, float[]> Ranks { get; set; } = new();
        public Dictionary<int, int> Skins { get; set; } = new();
        public List<int> Bonuses { get; set; } = new();
        public Dictionary<int, int> Modifiers { get; set; } = new();
        public bool RunInProgress { get; set; }
    }

    internal string ToJson()
    {
        var f = new SaveFile { SelectedCharacter = (int)SelectedCharacter, RunInProgress = RunInProgress };
        foreach (var kv in RankProgressPerCharacter) f.Ranks[(int)kv.Key] = new[] { kv.Value.CurrentRank, kv.Value.ProgressTowardsNextRank, kv.Value.Prestige };
        foreach (var kv in SelectedSkinPerCharacter) f.Skins[(int)kv.Key] = (int)kv.Value;
        foreach (var b in ActiveCharacterBonuses) f.Bonuses.Add((int)b.TargetCharacterId);
        foreach (var m in ActiveModifiers) f.Modifiers[(int)m.ModifierIdentifier] = m.StackNumber;
        return JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Null when the text is no save of this game, or names a character or skin the game lacks.</summary>
    internal static PlayerSaveData FromJson(string json)
    {
        SaveFile f;
        try { f = JsonSerializer.Deserialize<SaveFile>(json); }
        catch (JsonException) { return null; }
        if (f == null) return null;
        var d = new PlayerSaveData { SelectedCharacter = (CharacterId)f.SelectedCharacter, RunInProgress = f.RunInProgress };
        bool known = GameData.Known(d.SelectedCharacter);
        foreach (var (c, r) in f.Ranks)
        {
            known &= GameData.Known((CharacterId)c) && r.Length == 3;
            if (r.Length == 3) d.RankProgressPerCharacter[(CharacterId)c] = new CharacterRankProgress { CurrentRank = (int)r[0], ProgressTowardsNextRank = r[1], Prestige = (int)r[2] };
        }
        foreach (var (c, s) in f.Skins)
        {
            known &= GameData.Known((CharacterId)c) && GameData.Known((SkinId)s);
            d.SelectedSkinPerCharacter[(CharacterId)c] = (SkinId)s;
        }
        foreach (var c in f.Bonuses)
        {
            known &= GameData.Known((CharacterId)c);
            d.ActiveCharacterBonuses.Add(new CharacterBonusSaveData { TargetCharacterId = (CharacterId)c });
        }
        foreach (var (m, n) in f.Modifiers) d.ActiveModifiers.Add(new ModifierSelection { ModifierIdentifier = (ModifierIdentifier)m, StackNumber = n });
        return known ? d : null;
    }
}

public class LocalPlayer : SingletonPersistent<LocalPlayer>
{
    private static readonly IntPtr NativeMethodInfoPtr_IsValidCharacter = StandInMethodInfo.For(typeof(LocalPlayer), nameof(IsValidCharacter));
    private static readonly IntPtr NativeMethodInfoPtr_IsValidSkin = StandInMethodInfo.For(typeof(LocalPlayer), nameof(IsValidSkin));
    private static readonly IntPtr NativeMethodInfoPtr_GetSelectedCharacter = StandInMethodInfo.For(typeof(LocalPlayer), nameof(GetSelectedCharacter));
    private static readonly IntPtr NativeMethodInfoPtr_GetSelectedSkin = StandInMethodInfo.For(typeof(LocalPlayer), nameof(GetSelectedSkin), Type.EmptyTypes);
    private static readonly IntPtr NativeMethodInfoPtr_GetSelectedSkin_1 = StandInMethodInfo.For(typeof(LocalPlayer), nameof(GetSelectedSkin), new[] { typeof(CharacterId) });
    private static readonly IntPtr NativeMethodInfoPtr_SetSelectedCharacter = StandInMethodInfo.For(typeof(LocalPlayer), nameof(SetSelectedCharacter));
    private static readonly IntPtr NativeMethodInfoPtr_ToSaveData = StandInMethodInfo.For(typeof(LocalPlayer), nameof(ToSaveData));
    private static readonly IntPtr NativeMethodInfoPtr_SetSaveData = StandInMethodInfo.For(typeof(LocalPlayer), nameof(SetSaveData));

    /// <summary>The game's save file, in the game folder.</summary>
    internal static string SavePath => Path.Combine(Paths.GameRootPath, "SaveData", "player_save.json");

    /// <summary>The first character a fresh save starts with.</summary>
    private const CharacterId FirstCharacter = (CharacterId)0;

    public CharacterId selectedCharacter = FirstCharacter;
    public Il2Cpp.Dictionary<CharacterId, SkinId> selectedSkinPerCharacter = new();
    private CharacterRankManager _ranks = new();
    private Il2Cpp.List<ModifierSelection> _modifiers = new();
    private Il2Cpp.List<CharacterBonusSaveData> _bonuses = new();
    /// <summary>Set while a run is underway, so a game closed mid-run offers to recover it.</summary>
    internal bool RunInProgress;

    public LocalPlayer(IntPtr pointer) : base(pointer) { }

    protected override void Awake()
    {
        base.Awake();
        if (ReferenceEquals(Instance, this)) Load();
    }

    private void OnApplicationQuit() => Save();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsValidCharacter(CharacterId character) => CharacterResourceRepository.Get(character) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsValidSkin(SkinId skin) => CharacterSkinResourceRepository.Get(skin) != null;

    /// <summary>The stored character when the game knows it, else the first one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CharacterId GetSelectedCharacter() => IsValidCharacter(selectedCharacter) ? selectedCharacter : FirstCharacter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SkinId GetSelectedSkin() => GetSelectedSkin(GetSelectedCharacter());

    /// <summary>The stored skin when it is valid and the character's own, else the character's default.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SkinId GetSelectedSkin(CharacterId character)
    {
        var res = CharacterResourceRepository.Get(character);
        if (res == null) return default;
        return selectedSkinPerCharacter.TryGetValue(character, out var s) && IsValidSkin(s) && res.Owns(s) ? s : res.DefaultSkin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelectedCharacter(CharacterId character)
    {
        if (IsValidCharacter(character)) selectedCharacter = character;
    }

    public CharacterRankManager GetCharacterRankManager() => _ranks;

    public Il2Cpp.List<ModifierSelection> GetActiveModifiers() => _modifiers;

    public void SetActiveModifiers(Il2Cpp.List<ModifierSelection> modifiers) => _modifiers = modifiers ?? new();

    /// <summary>The data to save; its tables are the player's own, as the game hands them out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerSaveData ToSaveData() => new()
    {
        SelectedCharacter = selectedCharacter,
        RankProgressPerCharacter = _ranks.Progress,
        SelectedSkinPerCharacter = selectedSkinPerCharacter,
        ActiveCharacterBonuses = _bonuses,
        ActiveModifiers = _modifiers,
        RunInProgress = RunInProgress,
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSaveData(PlayerSaveData saveData)
    {
        selectedCharacter = saveData.SelectedCharacter;
        _ranks = new CharacterRankManager();
        foreach (var kv in saveData.RankProgressPerCharacter) _ranks.Progress[kv.Key] = kv.Value;
        selectedSkinPerCharacter = new();
        foreach (var kv in saveData.SelectedSkinPerCharacter) selectedSkinPerCharacter[kv.Key] = kv.Value;
        _bonuses = saveData.ActiveCharacterBonuses;
        _modifiers = saveData.ActiveModifiers;
        RunInProgress = saveData.RunInProgress;
    }

    /// <summary>Writes the save file.</summary>
    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
        System.IO.File.WriteAllText(SavePath, ToSaveData().ToJson());
    }

    /// <summary>Reads the save file into the player; a missing or refused file gives a fresh save.</summary>
    internal void Load()
    {
        PlayerSaveData data = null;
        if (System.IO.File.Exists(SavePath))
        {
            data = PlayerSaveData.FromJson(System.IO.File.ReadAllText(SavePath));
            if (data == null) Console.Error.WriteLine($"[game] the save file {SavePath} was refused; starting a new save.");
        }
        SetSaveData(data ?? new PlayerSaveData());
    }
}
