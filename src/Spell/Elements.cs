using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using SpellBrigadeHourglassMage.Game;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// The game's own colours for each element: the combo Orb prefabs' materials for blends, the ThemeResource for single elements. The table's
/// colours are only a fallback for when the game's data can't be read.
/// </summary>
internal static class ElementColorsGame
{
    private static Dictionary<int, string> _modNames;
    private static ThemeResource _theme;
    private static float _nextThemeTry;
    private static readonly Dictionary<int, ElementColors> Cache = new();

    /// <summary>
    /// Results are cached per mask, and a blend calls this again for each of its two sides. A
    /// blend's colours therefore depend on what its sides cached.
    /// </summary>
    public static ElementColors For(ElementType element)
    {
        int mask = (int)element;
        if (Cache.TryGetValue(mask, out var hit)) return hit;

        // Starts true. Only an unread blend before 120 s, or a theme search that found nothing,
        // clears it and so leaves the mask to be tried again.
        bool cache = true;
        ElementColors colours;
        if (mask == 0 || ElementLook.Split(mask) is not null)
        {
            // The Orb's own colours for the mask: the game's combo glow is the blend of its two elements.
            var merged = FromOrb(element, ElementLook.For(mask, null).Name);
            var parts = ElementLook.Split(mask);
            // The designed Earth+Fire gold over the Orb's own reading.
            if (merged is not null && parts is { Item1: 1, Item2: 1 })
                merged = merged with
                {
                    Core1 = new Rgb(2f, 0.9f, 0.1f), Halo = new Rgb(1f, 0.45f, 0.05f), Swirl1 = new Rgb(2.5f, 0.625f, 0.075f),
                    Swirl2 = new Rgb(1.5f, 0.375f, 0.045f), Spark = new Rgb(1.5f, 0.375f, 0.045f), Trail = new Rgb(1.5f, 0.68f, 0.08f),
                };
            // A blend that couldn't be read isn't cached until the game's data arrives: the first check can come at loading before the Orb
            // exists, which would fix every combo at the table's constructed tones for the whole session.
            cache = merged is not null || Time.realtimeSinceStartup > 120f;
            colours = merged ?? ElementLook.For(mask, null);
            if (mask == (int)ElementType.DarkDouble)
            {
                // Fixed dark colours after the game's own DarkDouble Orb/Sawblade materials: the field near-black, the swirl, halo and
                // trail the deep purple rim, the sparks the Sawblade's dark dots.
                colours = new("DarkDouble", new(0.08f, 0.04f, 0.16f), new(0.11f, 0.05f, 0.23f), new(0.66f, 0.30f, 1.38f), new(0.33f, 0.15f, 0.69f),
                    new(0.36f, 0.30f, 0.60f), new(0.33f, 0.15f, 0.69f), new(0.33f, 0.15f, 0.69f));
                // The DarkDouble colours are fixed, so they are cached whether or not the Orb was
                // read.
                cache = true;
                ModLog.Info("Borrowed Time: DarkDouble colours from the vanilla DarkDouble Orb/Sawblade materials (field near-black " +
                    "core, swirl/halo/trail the deep purple rim _OuterColor, sparks the Sawblade's dark dots); the trail itself is the " +
                    "vanilla Sawblade_Dark_double's; no ThemeResource colour.");
            }
            // A pair with the same element twice keeps the colours chosen above.
            if (parts is { } rule && rule.Item1 != rule.Item2)
            {
                // A blend of two different elements is constructed from both sides' own colours, styled by the Orb's glow where there is one.
                var sideA = For((ElementType)rule.Item1);
                var sideB = For((ElementType)rule.Item2);
                var style = merged ?? sideA;
                colours = ElementLook.Combo(element.ToString(), style, sideA, sideB);
                // Logged only when cached, so the retries before the game's data arrives don't
                // repeat it.
                if (cache) ModLog.Info($"Borrowed Time: combo {element}: field from {(merged is not null ? "the vanilla combo Orb glow" : sideA.Name + " (no usable combo glow)")}, swirl from {ElementLook.SwirlHalf(colours, sideA, sideB)}.");
            }
        }
        else
        {
            var themed = Theme(element, out bool found);
            // When no theme was found, the table colour is returned but not cached, so the theme
            // is looked for again.
            cache &= found;
            colours = ElementLook.For(mask, themed);
        }

        if (cache)
        {
            Cache[mask] = colours;
            ModLog.Info($"Borrowed Time: {element} ({mask}) magic colours '{colours.Name}': core {colours.Core1}/{colours.Core2}, swirl " +
                $"{colours.Swirl1}/{colours.Swirl2}, sparks {colours.Spark}, halo {colours.Halo}, trail {colours.Trail}.");
        }
        return colours;
    }

    /// <summary>A game colour as a Unity colour (HDR as given).</summary>
    public static Color ToColor(Rgb c, float a = 1f) => new(c.R, c.G, c.B, a);

    /// <summary>The Orb's own colours for this mask, read from its element prefab: the "Glow" renderer's colour gives the magic, a muzzle
    /// material its sparks; null when the prefab can't be read or its glow is unusable.</summary>
    private static ElementColors FromOrb(ElementType element, string name)
    {
        try
        {
            var data = CharacterInfoDisplay.GetSpellData(SpellType.Primary);
            var container = data?.Configuration?.PrefabContainer;
            var prefab = container?.GetPrefab(element);
            if (prefab == null) return null;

            Rgb? glow = null, muzzle = null;
            string glowFrom = "", muzzleFrom = "";
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var mat = r != null ? r.sharedMaterial : null;
                if (mat == null) continue;
                // _BaseColor wins over _Color, and a material with neither reads as white.
                var c = mat.HasProperty(Props.Id("_BaseColor")) ? mat.GetColor(Props.Id("_BaseColor"))
                    : mat.HasProperty(Props.Id("_Color")) ? mat.GetColor(Props.Id("_Color")) : Color.white;
                // The first renderer named "Glow" wins, including inactive children. A Glow
                // renderer is never taken as the muzzle, even if its material name contains
                // "muzzle".
                if (glow == null && r.gameObject.name == "Glow") { glow = new Rgb(c.r, c.g, c.b); glowFrom = mat.name; }
                else if (muzzle == null && mat.name.IndexOf("muzzle", System.StringComparison.OrdinalIgnoreCase) >= 0)
                { muzzle = new Rgb(c.r, c.g, c.b); muzzleFrom = mat.name; }
            }
            // A missing or unusable glow gives null, so the caller falls back to the table or to
            // the first side's colours.
            if (glow is not Rgb g || !ElementLook.Usable(g)) return null;
            ModLog.Info($"Borrowed Time: {element} colours from the game's '{prefab.name}': glow '{glowFrom}' {glow}, muzzle '{muzzleFrom}' {muzzle}.");
            return ElementLook.FromOrb(name, g, muzzle);
        }
        catch (Exception e)
        {
            ModLog.WarnOnce("bt-orbcol", "Borrowed Time: couldn't read the Orb's element prefabs (" + e.Message + "); using the table.");
            return null;
        }
    }

    /// <summary>The mask's colour from the game's own theme, or null.</summary>
    private static Rgb? Theme(ElementType element, out bool found)
    {
        found = false;
        try
        {
            // Finding ThemeResource costs a full scan of the loaded objects, so the search is rationed.
            if (_theme == null || _theme.WasCollected)
            {
                _theme = null;
                // A refused search leaves found false, so the mask isn't cached and is tried again
                // later.
                if (!Searches.Allow("theme")) return null;
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<ThemeResource>()))
                {
                    _theme = o.TryCast<ThemeResource>();
                    if (_theme != null) break;
                }
            }
            if (_theme == null) return null;
            found = true;
            var c = _theme.GetElementColor(element);
            return new Rgb(c.r, c.g, c.b);
        }
        catch (Exception e)
        {
            ModLog.WarnOnce("bt-theme", "Borrowed Time: no element colour from the game's theme (" + e.Message + ").");
            // A throwing theme counts as found, so the table colour is cached and the failing call
            // isn't repeated for that element.
            found = true;
            return null;
        }
    }
}

/// <summary>
/// The Elements mod, by reflection (no link to its assembly).
/// </summary>
internal static class ElementsMod
{
    private static FieldInfo _bursting;
    private static PropertyInfo _source;
    private static bool _looked, _lookedSource;

    /// <summary>
    /// The damage source the Elements mod says is underway, or null when none: that mod's own DamageSource.Current when the mod's there,
    /// else "Earth burst" while its Earth bursts are going.
    /// </summary>
    public static string SourceNow
    {
        get
        {
            // Looked up once only. If SpellBrigadeElements loads after the first read, it is never
            // seen.
            if (!_lookedSource)
            {
                _lookedSource = true;
                try { _source = Type.GetType("SpellBrigadeElements.DamageSource, SpellBrigadeElements")?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static); }
                catch (Exception) { _source = null; }
            }
            // A null or non-string Current falls back to the Earth-burst check.
            try { return _source?.GetValue(null) as string ?? (Bursting ? "Earth burst" : null); }
            catch (Exception) { return null; }
        }
    }

    public static bool Bursting
    {
        get
        {
            if (!_looked)
            {
                _looked = true;
                try
                {
                    // The first loaded assembly that defines the type is used. As with the source,
                    // the search happens only once.
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var t = a.GetType("SpellBrigadeElements.Game.EarthBursts", false);
                        if (t == null) continue;
                        _bursting = t.GetField("_bursting", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        break;
                    }
                    ModLog.Info(_bursting != null ? "Borrowed Time: the Elements mod's Earth bursts are recognised (no ticks or cogs from a wound's own bursts)." : "Borrowed Time: no Elements mod Earth bursts to watch.");
                }
                catch (Exception e) { ModLog.WarnOnce("bt-elements-burst", "Borrowed Time: couldn't look for the Elements mod's bursts (" + e.Message + ")."); }
            }
            // A missing field, a non-bool value or a failed read all count as not bursting.
            try { return _bursting != null && _bursting.GetValue(null) is bool b && b; }
            catch (Exception) { return false; }
        }
    }
}
