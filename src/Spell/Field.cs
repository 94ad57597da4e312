using System;
using SpellBrigadeHourglassMage.Game;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

internal static class Field
{
    // The game's "dice" material's name.
    public const string DiceName = "Dice_Default";
    // A fade's overlay opacity.
    public const float OverlayFade = 0.5f;

    /// <summary>
    /// The field: a copy of the game's "dice" material when the style setting asks for it (its colour texture blacked out, its emission
    /// texture whitened, so its colour rides on _Emission_Color), else the stock sawblade field.
    /// </summary>
    public static Material Create(string name, int queue)
    {
        // Every style except Swirl tries the dice copy. A missing or unsupported dice material
        // falls back to the sawblade field.
        if (SpellConfig.FieldStyle.Value != FieldStyleMode.Swirl)
        {
            var src = SpellMaterials.FindByName(DiceName);
            if (src != null)
            {
                var m = new Material(src) { name = "HourglassMage_" + name };
                if (!SpellMaterials.Supported(m, name))
                {
                    // The rejected copy is destroyed, so the fallback doesn't leave it behind.
                    UnityEngine.Object.Destroy(m);
                    return SpellMaterials.Energy(name, "SawBlade_Core_Default", queue, out _);
                }
                // HideAndDontSave keeps the copy out of scenes and out of unused-asset unloading,
                // so whoever holds it must destroy it.
                m.hideFlags = HideFlags.HideAndDontSave;
                // With the colour texture black and the emission texture white, _Emission_Color
                // alone sets the look.
                if (m.HasProperty(Props.Id("_Color_Texture"))) m.SetTexture(Props.Id("_Color_Texture"), Texture2D.blackTexture);
                if (m.HasProperty(Props.Id("_Emission_texture"))) m.SetTexture(Props.Id("_Emission_texture"), Texture2D.whiteTexture);
                m.renderQueue = queue;
                return m;
            }
        }
        return SpellMaterials.Energy(name, "SawBlade_Core_Default", queue, out _);
    }

    /// <summary>
    /// The field's second layer, the stock sawblade field; null unless the style setting asks for the dice with the swirl.
    /// </summary>
    public static Material Overlay(string name, int queue)
    {
        if (SpellConfig.FieldStyle.Value != FieldStyleMode.DiceSwirl) return null;
        return SpellMaterials.Energy(name, "SawBlade_Core_Default", queue, out _);
    }

    /// <summary>Sets a field material from a swirl gradient: a dice material takes the first colour normalised, a sawblade field both.</summary>
    public static void SetSwirl(Material m, Rgb c1, Rgb c2, float bright, float fade)
    {
        if (m == null) return;
        // Only the dice copy has _Emission_Color. It uses c1 alone, and c2 is ignored.
        if (m.HasProperty(Props.Id("_Emission_Color")))
        {
            Set(m, (c1.Normalized(1f).R, c1.Normalized(1f).G, c1.Normalized(1f).B), bright, fade);
            return;
        }
        var big = new Color(c1.R, c1.G, c1.B, 1f);
        var small = new Color(c2.R, c2.G, c2.B, 1f);
        SpellMaterials.SetEnergy(m, big, small, bright, fade);
    }

    /// <summary>A field material's parameters (the same as SetSwirl, for code holding the field's primary colour instead of a swirl gradient).</summary>
    public static void Set(Material m, (float, float, float) c, float bright, float fade)
    {
        if (m == null) return;
        if (m.HasProperty(Props.Id("_Emission_Color")))
        {
            // With fade 1 and bright 1, level is 0.95 × (0.85 + 0.15) = 0.95. With bright 2 or
            // more it is 1.0925, and with bright 0 it is 0.8075. Fade scales all of these
            // linearly.
            float level = 0.95f * fade * (0.85f + 0.15f * Mathf.Min(bright, 2f));
            m.SetColor(Props.Id("_Emission_Color"), new Color(c.Item1 * level, c.Item2 * level, c.Item3 * level, 0f));
            return;
        }
        // The large colour is warmed, so (0.5, 0.5, 0.5) becomes (1, 0.65, 0.25).
        var big = new Color(c.Item1 * 2f, c.Item2 * 1.3f, c.Item3 * 0.5f, 1f);
        var small = new Color(c.Item1, c.Item2, c.Item3, 1f);
        SpellMaterials.SetEnergy(m, big, small, bright, fade);
    }
}
