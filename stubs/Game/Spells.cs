// Stand-in for the game's spell data as the menus and the run read it: one SpellData per spell kind
// (its texts and its configuration), the configuration's prefab container (the spell's prefab per
// element) and icon container (its icon per element). The run part fills the prefab containers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

public class SpellData : UnityEngine.Object
{
    public SpellType Spell;
    public string TitleEntry, DescriptionEntry;
    public SpellConfiguration Configuration;
}

public class SpellConfiguration : UnityEngine.Object
{
    public SpellPrefabContainer PrefabContainer;
    public SpellIconContainer IconContainer;
}

public class SpellPrefabContainer : UnityEngine.Object
{
    public GameObject DefaultPrefab;
    /// <summary>The element prefabs this spell has; an element without one is cast with the default.</summary>
    internal readonly Dictionary<ElementType, GameObject> Prefabs = new();

    /// <summary>The prefab made for <paramref name="element"/>; null when the spell has none for it.</summary>
    public GameObject GetPrefab(ElementType element) => Prefabs.TryGetValue(element, out var p) ? p : null;
}

public class SpellIconContainer : UnityEngine.Object
{
    private static readonly IntPtr NativeMethodInfoPtr_GetIcon = StandInMethodInfo.For(typeof(SpellIconContainer), nameof(GetIcon));

    public Sprite DefaultIcon;
    internal readonly Dictionary<ElementType, Sprite> Icons = new();

    /// <summary>The spell's icon in <paramref name="element"/>, its plain icon when it has none for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetIcon(ElementType element) => Icons.TryGetValue(element, out var icon) ? icon : DefaultIcon;
}

public partial class CharacterInfoDisplay
{
    /// <summary>The data of a spell kind; null for a kind the game has no data for.</summary>
    public static SpellData GetSpellData(SpellType spell) => Spells.Data.TryGetValue(spell, out var d) ? d : null;
}

internal static class Spells
{
    internal static readonly Dictionary<SpellType, SpellData> Data = new();

    /// <summary>One data asset per named spell kind, each with its own containers and plain icon.</summary>
    internal static void Load()
    {
        if (Data.Count > 0) return;
        foreach (var spell in Enum.GetValues<SpellType>())
        {
            if (Data.ContainsKey(spell)) continue;
            var name = spell.ToString();
            var icon = Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f);
            icon.name = name + "_Icon";
            Data[spell] = new SpellData
            {
                name = name + "Data", Spell = spell, TitleEntry = $"Spell_{name}", DescriptionEntry = $"Spell_{name}_Description",
                Configuration = new SpellConfiguration
                {
                    name = name + "Configuration",
                    PrefabContainer = new SpellPrefabContainer { name = name + "Prefabs" },
                    IconContainer = new SpellIconContainer { name = name + "Icons", DefaultIcon = icon },
                },
            };
        }
    }
}
