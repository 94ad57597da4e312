using System.Collections.Generic;
using HarmonyLib;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Spell;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// Horatio, the Hourglass Mage. The character and his skins are copies of Eugenie (IllusionMage)
/// with their own id, name and model. Every co-op player needs the mod.
///
/// Several skins may be enabled at once: each is a copy of Eugenie's first skin with its own gameplay
/// prefab, model and NetworkObject GlobalObjectIdHash (see SkinInfo).
/// </summary>
internal static class CharacterSetup
{
    /// <summary>
    /// Set while Ensure runs. Ensure reads CharacterResourceRepository.Get(), which is patched to
    /// call Ensure again, and this flag makes that nested call return false instead of building
    /// twice.
    /// </summary>
    private static bool _building;
    /// <summary>
    /// Set when the donor data is missing or the build throws. Every later Ensure then returns
    /// false without retrying.
    /// </summary>
    private static bool _failed;

    public static CharacterResource Resource { get; private set; }
    public static CharacterSkinResource Skin { get; private set; }     // the first enabled skin's copy
    public static GameObject Prefab { get; private set; }              // that skin's gameplay prefab

    /// <summary>Skins whose config flag is on (Sandglass always counts as on), in catalog order.</summary>
    public static IEnumerable<SkinInfo> EnabledSkins()
    {
        foreach (var info in Skins.All)
            if (ReferenceEquals(info, Skins.Sandglass) || ModConfig.SkinEnabled(info.SkinId))
                yield return info;
    }

    /// <summary>True when the given skin id belongs to one of our built skin resources.</summary>
    public static bool IsOurSkin(int skinId)
    {
        foreach (var (info, _, _) in Built)
            if (info.SkinId == skinId) return true;
        return false;
    }

    /// <summary>The skin resource for a catalog skin id, or null when that skin is not built.</summary>
    public static CharacterSkinResource SkinResource(int skinId)
    {
        foreach (var (info, skin, _) in Built)
            if (info.SkinId == skinId) return skin;
        return null;
    }

    public static CharacterId Id => (CharacterId)Ids.CharacterId;
    public static SkinId SkinIdValue => (SkinId)Ids.SkinId;

    /// <summary>
    /// Build the character once the game's data is loaded. Returns true when Horatio exists.
    /// </summary>
    public static bool Ensure()
    {
        // Resource and Skin are assigned only after every skin is built, so this fast path never
        // sees a half-built character.
        if (Resource != null && Skin != null) return true;
        if (_building || _failed) return false;
        _building = true;
        try
        {
            var all = CharacterResourceRepository.CharacterResources ?? CharacterResourceRepository.Get();
            var allSkins = CharacterSkinResourceRepository.CharacterSkinResources ?? CharacterSkinResourceRepository.Get();
            // Null lists mean the game's data is not loaded yet. This is not marked as a failure,
            // so a later call tries again.
            if (all is null || allSkins is null) return false;

            CharacterResource donor = null;
            // There is no break, so if the id appears more than once the last entry wins.
            foreach (var c in all)
                if (c != null && c.Id == (CharacterId)Ids.DonorCharacterId) donor = c;
            CharacterSkinResource donorSkin = null;
            foreach (var s in allSkins)                        // Eugenie's first skin — every enabled
                if (s != null && s.SkinId == (SkinId)Ids.DonorSkinId) donorSkin = s;  // skin is a copy of it

            // BuildPrefab copies the donor skin's GameplayPrefab, so a skin without one cannot be
            // used.
            if (donor == null || donorSkin == null || donorSkin.GameplayPrefab == null)
            {
                ModLog.Error("Eugenie (IllusionMage) or her first skin was not found in the game's data; "
                             + "the Hourglass Mage is not added.");
                _failed = true;
                return false;
            }

            var portrait = TextureFiles.Sprite("Portrait.png");
            var portraitLocked = TextureFiles.Sprite("PortraitLocked.png");
            var gameplayPortrait = TextureFiles.Sprite("PortraitGameplay.png");
            // Entries are in catalog order, so index 0 is the first enabled skin. EnabledSkins
            // yields Sandglass whatever the config says, so the list has an entry as long as
            // Sandglass is in Skins.All.
            var builtSkins = new List<(SkinInfo, CharacterSkinResource, GameObject)>();
            foreach (var info in EnabledSkins())
            {
                ModLog.Step("CharacterSetup: building prefab " + info.Key);
                var prefab = BuildPrefab(donorSkin.GameplayPrefab.gameObject, info);
                ModLog.Step("CharacterSetup: skin resource " + info.Key);
                // The copy gets its own fields, so the game's Eugenie skin keeps its id, prefab
                // and portraits.
                var skin = Object.Instantiate(donorSkin);
                skin.name = "CharacterSkin_HourglassMage_" + info.Index;
                // Nothing in the game's loaded assets refers to this runtime copy, so this flag
                // keeps Unity's unused-asset unloading from dropping it.
                skin.hideFlags = HideFlags.DontUnloadUnusedAsset;
                skin.SkinId = (SkinId)info.SkinId;
                skin.NameEntry = info.NameKey;
                skin.DescriptionEntry = info.DescriptionKey;
                skin.IsIncludedInDemo = true;
                skin.GameplayPrefab = prefab.GetComponent<Unity.Netcode.NetworkObject>();
                // The portrait is taken from the skin's own file first, then the shared pack
                // image, and otherwise the donor's image is kept.
                skin.PortraitImage = TextureFiles.Sprite(info.PortraitFile) ?? portrait ?? skin.PortraitImage;
                skin.PortraitLockedImage = TextureFiles.Sprite(info.PortraitLockedFile) ?? portraitLocked ?? skin.PortraitLockedImage;
                skin.GameplayPortrait = TextureFiles.Sprite(info.PortraitGameplayFile) ?? gameplayPortrait ?? skin.GameplayPortrait;
                builtSkins.Add((info, skin, prefab));
            }

            ModLog.Step("CharacterSetup: character resource");
            // The copy starts with all of Eugenie's fields; only those set below differ.
            var res = Object.Instantiate(donor);
            res.name = "HourglassMage";
            res.hideFlags = HideFlags.DontUnloadUnusedAsset;
            res.Id = Id;
            res.DefaultSkin = SkinIdValue;
            // These are new lists, so the character offers only our skins and none of the donor's
            // modifiers.
            res.CharacterSkins = new Il2CppSystem.Collections.Generic.List<CharacterSkinResource>();
            foreach (var (_, skin, _) in builtSkins) res.CharacterSkins.Add(skin);
            res.UniqueModifiers = new Il2CppSystem.Collections.Generic.List<UniqueModifier>();
            res.Modifiers = new Il2CppSystem.Collections.Generic.List<StartingStatModifier>();
            // A value within 0.0001 of zero means no passive, and then no modifier is added.
            if (System.Math.Abs(ModConfig.PassiveValue.Value) > 0.0001f)
            {
                var passive = new StartingStatModifier();
                passive.StatType = ModConfig.PassiveStat.Value;
                passive.Value = ModConfig.PassiveValue.Value;
                res.Modifiers.Add(passive);
            }
            ModLog.Info("Horatio passive: " + (res.Modifiers.Count > 0
                        ? $"{ModConfig.PassiveStat.Value} {ModConfig.PassiveValue.Value:+0.##;-0.##}" : "none") + ".");
            res.CharacterSelectionOrder = 18;
            // Without an opening spell from BorrowedTime, the donor's initial spell stays.
            if (BorrowedTime.InitialSpell is { } opening) res.InitialSpell = opening;
            res.InitialPrestigeSpell = (SpellType)SkinUnlocks.PrestigeSpell;   // the prestige skin starts with it
            if (portrait != null) res.MainMenuPortrait = portrait;
            if (portraitLocked != null) res.MainMenuLockedPortrait = portraitLocked;
            var miniIcon = TextureFiles.Sprite("TraitIcon.png");
            if (miniIcon != null) res.miniIcon = miniIcon;
            SetEmotes(res);
            res.IsComingSoon = false;
            res.Disabled = false;
            res.IsIncludedInDemo = true;

            // Order matters. AddTo iterates Built and returns early while Resource or Skin is
            // null, and RegisterPrestigeSkin checks Built through IsOurSkin.
            Built.Clear();
            foreach (var b in builtSkins) Built.Add(b);
            Prefab = builtSkins[0].Item3;
            Skin = builtSkins[0].Item2;
            Resource = res;
            // This puts the copies into the same lists read at the start, which may already be
            // cached by the repositories.
            AddTo(all, allSkins);
            RegisterPrestigeSkin();
            BuiltSkins = string.Join(", ", builtSkins.ConvertAll(b => $"{b.Item1.Key} {b.Item1.SkinId}"));
            ModLog.Info($"{Texts.Name} added: CharacterId {Ids.CharacterId}, skins {BuiltSkins}, "
                        + $"initial spell {res.InitialSpell}, prestige spell {res.InitialPrestigeSpell}. "
                        + "Every co-op player needs this mod.");
            return true;
        }
        catch (System.Exception e)
        {
            // A failure before Resource is set leaves the character absent for the whole session.
            _failed = true;
            ModLog.Error($"Could not create the Hourglass Mage: {e}");
            return false;
        }
        finally
        {
            // This runs on every exit, including the early returns, so a retry after missing data
            // is still possible.
            _building = false;
        }
    }

    /// <summary>Keep the game's usual emote wheel but put the mage's own expressions in their slots:
    /// emote 1 (happy) and emote 7 (excited) come from the character pack. A new container is set on
    /// our copy only.</summary>
    private static void SetEmotes(CharacterResource res)
    {
        var own = new (int Emote, string File)[] { (1, "EmoteHappy.png"), (7, "EmoteExcited.png") };
        var old = res.EmoteContainer?.emotes;
        // If the donor has no emote container, the copy keeps it unchanged.
        if (old is null) return;
        // New EmoteData entries go into a new container, so the donor's emote entries are never
        // modified.
        var list = new Il2CppSystem.Collections.Generic.List<EmoteData>();
        var replaced = 0;
        for (int i = 0; i < old.Count; i++)
        {
            var e = old[i];
            // Null entries are dropped from the copy.
            if (e is null) continue;
            var keep = e.Icon;
            foreach (var (emote, file) in own)
                if ((int)e.Emote == emote)
                {
                    var sprite = TextureFiles.Sprite(file);
                    // If an expression file is missing, the original icon stays, and the count
                    // includes only real swaps.
                    if (sprite is not null) { keep = sprite; replaced++; }
                }
            list.Add(new EmoteData { Emote = e.Emote, Icon = keep });
        }
        res.EmoteContainer = new EmoteContainer { emotes = list };
        ModLog.Info($"Emotes: {replaced} of {list.Count} are Horatio's own.");
    }

    /// <summary>
    /// A copy of the donor gameplay prefab under a disabled holder, with its own model and network
    /// hash, so its skin shows up in gameplay, the lobby and on other players.
    /// </summary>
    private static GameObject BuildPrefab(GameObject donor, SkinInfo info)
    {
        var holder = new GameObject("HourglassMage_PrefabHolder_" + info.Key);
        // The holder is inactive before Instantiate, so the copy's components do not wake up; it
        // stays a template that is never spawned here.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        // The holder is hidden from the hierarchy and not saved.
        holder.hideFlags = HideFlags.HideAndDontSave;
        var prefab = Object.Instantiate(donor, holder.transform);
        prefab.name = info.PrefabName;
        var body = ModelAssets.FindBody(prefab);
        if (body == null)
            ModLog.Error("The gameplay prefab has no body renderer; the Hourglass Mage looks like Eugenie in runs.");
        else
            ModelAssets.ApplyModel(body, "gameplay prefab " + info.Key, info);
        // Netcode matches network prefabs by GlobalObjectIdHash. The value comes from HashSeed
        // alone, so every player with the mod must get the same hash for the same skin, and it
        // must differ from the donor's.
        prefab.GetComponent<Unity.Netcode.NetworkObject>().GlobalObjectIdHash = Ids.Fnv1a(info.HashSeed);
        return prefab;
    }

    // Every built skin resource rides along with the character copy.
    public static void AddTo(Il2CppSystem.Collections.Generic.List<CharacterResource> chars,
                             Il2CppSystem.Collections.Generic.List<CharacterSkinResource> skins)
    {
        // Until Ensure has finished, this does nothing. Either list may be null to skip it.
        if (Resource == null || Skin == null) return;
        // Repository postfixes call this on every read, so the membership checks keep entries from
        // being added twice.
        if (chars != null && !Contains(chars, Resource)) chars.Add(Resource);
        if (skins != null)
            foreach (var (_, skin, _) in Built)
                if (!Contains(skins, skin)) skins.Add(skin);
    }

    private static bool Contains<T>(Il2CppSystem.Collections.Generic.List<T> list, T item) where T : UnityEngine.Object
    {
        foreach (var entry in list)
            if (entry is not null && entry.Pointer == item.Pointer) return true;
        return false;
    }

    /// <summary>Skin 1003 is registered as one of the game's prestige skins; it starts with the
    /// character's prestige spell.</summary>
    private static void RegisterPrestigeSkin()
    {
        // The prestige skin is only registered when that skin was enabled and built.
        if (!IsOurSkin(Ids.CuckooSkinId)) return;
        try
        {
            var skin = (SkinId)Ids.CuckooSkinId;
            var ids = SkinIdExtensions.PrestigeSkins;
            // The Contains checks keep repeated registration from adding duplicate ids.
            if (ids != null && !ids.Contains(skin)) ids.Add(skin);
            var skins = CharacterSkinResource.PrestigeSkins;
            if (skins != null && !skins.Contains(skin)) skins.Add(skin);
            ModLog.Info($"Skin {Ids.CuckooSkinId} registered as {Texts.Name}'s prestige skin " +
                        $"(starts with {(SpellType)SkinUnlocks.PrestigeSpell}).");
        }
        catch (System.Exception e) { ModLog.Error($"Could not register the prestige skin: {e}"); }
    }

    public static bool IsOurs(CharacterResource r) => r != null && (int)r.Id == Ids.CharacterId;

    /// <summary>Debug: the skins that were built.</summary>
    public static string BuiltSkins = "";

    /// <summary>Debug: every skin the mod built (skin, its resource copy, its gameplay prefab).</summary>
    public static readonly List<(SkinInfo, CharacterSkinResource, GameObject)> Built = new();
}

/// <summary>
/// Adds the character and its skins to the game's repository reads.
/// </summary>
[HarmonyPatch]
internal static class RepositoryPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterResourceRepository), "Get", new System.Type[] { })]
    private static void GetAll(Il2CppSystem.Collections.Generic.List<CharacterResource> __result)
    {
        // Reading all characters also pushes our skins into the cached skin list.
        if (CharacterSetup.Ensure()) CharacterSetup.AddTo(__result, CharacterSkinResourceRepository.CharacterSkinResources);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterResourceRepository), nameof(CharacterResourceRepository.GetWithoutTestCharacter))]
    private static void GetWithoutTest(Il2CppSystem.Collections.Generic.List<CharacterResource> __result)
    {
        // Null leaves the skins alone.
        if (CharacterSetup.Ensure()) CharacterSetup.AddTo(__result, null);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterResourceRepository), "Get", new System.Type[] { typeof(CharacterId) })]
    private static void GetOne(CharacterId character, ref CharacterResource __result)
    {
        // This only fills a null result for our id, so the game's own lookups are never replaced.
        if (__result != null || (int)character != Ids.CharacterId) return;
        if (CharacterSetup.Ensure()) __result = CharacterSetup.Resource;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterSkinResourceRepository), "Get", new System.Type[] { })]
    private static void GetAllSkins(Il2CppSystem.Collections.Generic.List<CharacterSkinResource> __result)
    {
        if (CharacterSetup.Ensure()) CharacterSetup.AddTo(null, __result);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterSkinResourceRepository), "Get", new System.Type[] { typeof(SkinId) })]
    private static void GetOneSkin(SkinId skinId, ref CharacterSkinResource __result)
    {
        // SkinResource returns null for a catalog skin that was not built, so that lookup stays
        // null.
        if (__result != null || !Core.Skins.IsOurs((int)skinId)) return;
        if (CharacterSetup.Ensure()) __result = CharacterSetup.SkinResource((int)skinId);
    }
}
