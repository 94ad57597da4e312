// Stand-in for the game's element effects: the executor a hit runs (each base element of the hit's element:
// fire burns, ice chills and, doubled, freezes, acid poisons and, doubled, weakens, dark corrupts, lightning
// chains), the handlers on an enemy that carry them out over time, their visualizers, and the configuration
// asset with the numbers. Elements above 20 (the Elements mod's Earth and Air) are not the game's own.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

public enum FireTheme { FireNormal = 0, FireDouble = 1, FireShockDouble = 2 }

public enum CorruptionElementBehaviour { Hit, OverTimeTick }

public class FireEffectSettings : Il2CppSystem.Object
{
    public int NumberOfBurns = 4;
    public float SecondsBetweenBurns = 0.5f;
    /// <summary>Each burn's share of the hit that set it.</summary>
    internal float BurnDamageFactor = 0.25f;
}

public class IceEffectSettings : Il2CppSystem.Object
{
    public float ChillDuration = 2f;
    internal float ChillAmount = 0.3f;
}

public class IceDoubleEffectSettings : Il2CppSystem.Object
{
    public float FreezeDuration = 1.5f, FreezeImmunityDuration = 3f;
    /// <summary>In percent.</summary>
    public float FreezeChanceBase = 10f;
}

public class AcidEffectSettings : Il2CppSystem.Object
{
    public float AcidDuration = 3f, ResistanceReduction = 0.1f;
    internal float WeakenAmount = 0.3f;
}

public class LightningEffectSettings : Il2CppSystem.Object
{
    public int NumberOfLightningRicochets = 2;
    internal float BounceDamageFactor = 0.5f, BounceRange = 6f;
}

/// <summary>The game's element numbers, one asset.</summary>
public class ElementEffectConfiguration : UnityEngine.Object
{
    internal static ElementEffectConfiguration Current;

    public FireEffectSettings FireEffectConfiguration = new();
    public IceEffectSettings IceEffectConfiguration = new();
    public IceDoubleEffectSettings IceDoubleEffectConfiguration = new();
    public AcidEffectSettings AcidEffectConfiguration = new();
    public LightningEffectSettings LightningEffectConfiguration = new();
}

public class FireEffectConfig : Il2CppSystem.Object
{
    /// <summary>Each burn's damage.</summary>
    internal float Damage { get; }
    public int NumberOfBurns { get; }
    public float SecondsBetweenBurns { get; }
    internal DamageInfo DamageInfo { get; }
    /// <summary>Adds its burns to a burn already running instead of starting over.</summary>
    internal bool Stacks { get; }
    public FireTheme Theme { get; }

    public FireEffectConfig(float damage, int numberOfBurns, float secondsBetweenBurns, DamageInfo damageInfo, bool stacks, FireTheme theme)
    {
        Damage = damage; NumberOfBurns = numberOfBurns; SecondsBetweenBurns = secondsBetweenBurns;
        DamageInfo = damageInfo; Stacks = stacks; Theme = theme;
    }
}

/// <summary>The element handlers of one target.</summary>
public class ElementEffectHandlers : Il2CppSystem.Object
{
    public FireEffectHandler fireEffectHandler;
    public IceEffectHandler iceEffectHandler;
    public AcidEffectHandler acidEffectHandler;
    public DarkEffectHandler darkEffectHandler;
    public LightningEffectHandler lightningEffectHandler;

    internal static ElementEffectHandlers Of(GameObject go) => new()
    {
        fireEffectHandler = go.GetComponentInChildren<FireEffectHandler>(true),
        iceEffectHandler = go.GetComponentInChildren<IceEffectHandler>(true),
        acidEffectHandler = go.GetComponentInChildren<AcidEffectHandler>(true),
        darkEffectHandler = go.GetComponentInChildren<DarkEffectHandler>(true),
        lightningEffectHandler = go.GetComponentInChildren<LightningEffectHandler>(true),
    };
}

/// <summary>A target a lightning chain reached, as its callback sees it.</summary>
public class SpellTarget : Il2CppSystem.Object
{
    public HealthContainer _HealthContainer_k__BackingField;
    public ElementEffectHandlers elementEffectHandlers;
}

public class ElementEffectExecutor : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Execute = StandInMethodInfo.For(typeof(ElementEffectExecutor), nameof(Execute));

    private static readonly string[] BaseNames = { "Fire", "Lightning", "Acid", "Ice", "Dark" };
    public ElementEffectHandlers elementEffectHandlers;

    public ElementEffectExecutor(IntPtr pointer) : base(pointer) { }

    private void Awake() => elementEffectHandlers = ElementEffectHandlers.Of(gameObject);

    /// <summary>The base elements of a game element, read from its name (FireLightning: Fire and Lightning;
    /// IceDouble: Ice, doubled); none for None and for elements that are not the game's.</summary>
    internal static List<(ElementType Element, bool Double)> Parts(ElementType element)
    {
        var parts = new List<(ElementType, bool)>();
        if ((int)element < 1 || (int)element > 20) return parts;
        string name = element.ToString();
        foreach (var b in BaseNames)
            if (name.Contains(b)) parts.Add((Enum.Parse<ElementType>(b), name.Contains("Double")));
        return parts;
    }

    /// <summary>The element whose base elements are <paramref name="a"/> and <paramref name="b"/> (the same twice: its double).</summary>
    internal static ElementType Combine(ElementType a, ElementType b)
    {
        if (a == ElementType.None) return b;
        for (int e = 1; e <= 20; e++)
        {
            var p = Parts((ElementType)e);
            bool match = a == b ? p.Count == 1 && p[0].Element == a && p[0].Double
                : p.Count == 2 && p.Exists(x => x.Element == a) && p.Exists(x => x.Element == b);
            if (match) return (ElementType)e;
        }
        return a;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Execute(float damage, DamageInfo damageInfo, HealthContainer target)
    {
        if (damageInfo == null || target == null || target.CurrentHealth <= 0f) return;
        var h = elementEffectHandlers;
        var cfg = ElementEffectConfiguration.Current;
        if (h == null || cfg == null) return;
        var parts = Parts(damageInfo.Element);
        foreach (var (element, dbl) in parts)
            switch (element)
            {
                case ElementType.Fire:
                    var fire = cfg.FireEffectConfiguration;
                    var theme = dbl ? FireTheme.FireDouble : parts.Exists(p => p.Element == ElementType.Lightning) ? FireTheme.FireShockDouble : FireTheme.FireNormal;
                    h.fireEffectHandler?.Burn(new FireEffectConfig(damage * fire.BurnDamageFactor, fire.NumberOfBurns, fire.SecondsBetweenBurns, damageInfo, false, theme));
                    break;
                case ElementType.Ice:
                    h.iceEffectHandler?.Chill(cfg.IceEffectConfiguration.ChillDuration, cfg.IceEffectConfiguration.ChillAmount, damageInfo, target);
                    var ice = cfg.IceDoubleEffectConfiguration;
                    if (dbl) h.iceEffectHandler?.TryFreeze(ice.FreezeDuration, ice.FreezeImmunityDuration, ice.FreezeChanceBase, target);
                    break;
                case ElementType.Acid:
                    var acid = cfg.AcidEffectConfiguration;
                    h.acidEffectHandler?.Poison(acid.AcidDuration, acid.ResistanceReduction);
                    if (dbl) h.acidEffectHandler?.Weaken(acid.AcidDuration, acid.WeakenAmount);
                    break;
                case ElementType.Dark:
                    h.darkEffectHandler?.Corrupt(dbl ? 2f * damage : damage, damageInfo, CorruptionElementBehaviour.Hit);
                    break;
                case ElementType.Lightning:
                    var bolt = cfg.LightningEffectConfiguration;
                    if (h.lightningEffectHandler == null || LightningEffectHandler.Chaining) break;
                    h.lightningEffectHandler.PlayHitEffect(damageInfo.Element);
                    h.lightningEffectHandler.StartLightningChain(target, damage * bolt.BounceDamageFactor, bolt.NumberOfLightningRicochets + (dbl ? 1 : 0), damageInfo, null);
                    break;
            }
    }
}

/// <summary>Burns: a number of ticks, each taken through RemoveHealth from this handler's own update.</summary>
public class FireEffectHandler : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Burn = StandInMethodInfo.For(typeof(FireEffectHandler), nameof(Burn));
    private static readonly IntPtr NativeMethodInfoPtr_Update = StandInMethodInfo.For(typeof(FireEffectHandler), nameof(Update));

    public FireVisualizer fireVisualizer;
    public float nextTickTime, secondsBetweenTicks;
    private FireEffectConfig _burn;
    private int _burnsLeft;

    public FireEffectHandler(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Burn(FireEffectConfig config)
    {
        if (config == null || config.NumberOfBurns <= 0) return;
        bool burning = _burnsLeft > 0;
        _burnsLeft = config.Stacks && burning ? _burnsLeft + config.NumberOfBurns : config.NumberOfBurns;
        _burn = config;
        secondsBetweenTicks = config.SecondsBetweenBurns;
        if (!burning) nextTickTime = Time.time + secondsBetweenTicks;
        fireVisualizer?.PlayEffect(config.Theme);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (_burnsLeft <= 0 || Time.time < nextTickTime) return;
        nextTickTime += secondsBetweenTicks;
        _burnsLeft--;
        var hc = GetComponentInParent<HealthContainer>();
        if (hc != null) hc.RemoveHealth(_burn.Damage, _burn.DamageInfo, false);
        if (_burnsLeft == 0) fireVisualizer?.StopEffect();
    }
}

public class FireVisualizer : MonoBehaviour
{
    public FireVisualizer(IntPtr pointer) : base(pointer) { }

    public void PlayEffect(FireTheme theme) => GetComponent<ParticleSystem>()?.Play();

    public void StopEffect() => GetComponent<ParticleSystem>()?.Stop();
}

/// <summary>Chill slows the target, a freeze stops it; after a freeze it cannot be frozen for a while.</summary>
public class IceEffectHandler : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_ApplyChill = StandInMethodInfo.For(typeof(IceEffectHandler), nameof(ApplyChill));
    private static readonly IntPtr NativeMethodInfoPtr_Freeze = StandInMethodInfo.For(typeof(IceEffectHandler), nameof(Freeze));

    private float _chill, _chillUntil, _frozenUntil, _immuneUntil;

    public IceEffectHandler(IntPtr pointer) : base(pointer) { }

    /// <summary>What is left of the target's speed: 0 frozen, less while chilled.</summary>
    internal float SpeedFactor => Time.time < _frozenUntil ? 0f : Time.time < _chillUntil ? 1f - _chill : 1f;

    public void Chill(float duration, float chillAmount, DamageInfo damageInfo, HealthContainer healthContainer) => ApplyChill(duration, chillAmount);

    /// <summary><paramref name="chance"/> in percent.</summary>
    public void TryFreeze(float duration, float postFreezeImmunityDuration, float chance, HealthContainer healthContainer)
    {
        if (Time.time >= _immuneUntil && GameRandom.Next() * 100f < chance) Freeze(duration, postFreezeImmunityDuration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyChill(float duration, float chillAmount)
    {
        _chill = Time.time < _chillUntil ? Math.Max(_chill, chillAmount) : chillAmount;
        _chill = Mathf.Clamp01(_chill);
        _chillUntil = Math.Max(_chillUntil, Time.time + duration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Freeze(float duration, float postFreezeImmunityDuration)
    {
        _frozenUntil = Time.time + duration;
        _immuneUntil = _frozenUntil + postFreezeImmunityDuration;
    }
}

/// <summary>Poison makes the target take more damage; weakening makes it deal less.</summary>
public class AcidEffectHandler : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Poison = StandInMethodInfo.For(typeof(AcidEffectHandler), nameof(Poison));
    private static readonly IntPtr NativeMethodInfoPtr_Weaken = StandInMethodInfo.For(typeof(AcidEffectHandler), nameof(Weaken));

    private float _reduction, _poisonUntil, _weaken, _weakUntil;

    public AcidEffectHandler(IntPtr pointer) : base(pointer) { }

    internal float DamageTakenFactor => Time.time < _poisonUntil ? 1f + _reduction : 1f;
    internal float DamageDealtFactor => Time.time < _weakUntil ? 1f - _weaken : 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Poison(float duration, float resistanceReduction)
    {
        _reduction = Time.time < _poisonUntil ? Math.Max(_reduction, resistanceReduction) : resistanceReduction;
        _poisonUntil = Math.Max(_poisonUntil, Time.time + duration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Weaken(float duration, float weakenAmount)
    {
        _weaken = Mathf.Clamp01(Time.time < _weakUntil ? Math.Max(_weaken, weakenAmount) : weakenAmount);
        _weakUntil = Math.Max(_weakUntil, Time.time + duration);
    }
}

public class CorruptionCalculator : Il2CppSystem.Object
{
    public static float CorruptionThreshold = 100f;
    public float CorruptionValue;
}

/// <summary>Dark: hits build corruption; at the threshold the target is corrupted for a while and turns on its
/// own kind, then starts clean. Corruption fades when it is not fed.</summary>
public class DarkEffectHandler : MonoBehaviour
{
    internal const CorruptionState Corrupting = (CorruptionState)1, Corrupted = (CorruptionState)2;
    private const float CorruptedFor = 5f, FadeAfter = 2f, FadePerSecond = 10f;

    public CorruptionCalculator calculator = new();
    private float _lastFed, _corruptedUntil;

    public DarkEffectHandler(IntPtr pointer) : base(pointer) { }

    internal bool IsCorrupted => Time.time < _corruptedUntil;
    private CorruptionVisualizer Visualizer => GetComponentInParent<Enemy>()?.GetComponentInChildren<CorruptionVisualizer>(true);

    public void Corrupt(float damage, DamageInfo damageInfo, CorruptionElementBehaviour behaviour)
    {
        if (IsCorrupted || !(damage > 0f)) return;
        float t = CorruptionCalculator.CorruptionThreshold;
        calculator.CorruptionValue = Math.Min(t, calculator.CorruptionValue + damage * (behaviour == CorruptionElementBehaviour.Hit ? 1f : 0.5f));
        _lastFed = Time.time;
        bool full = calculator.CorruptionValue >= t;
        if (full) _corruptedUntil = Time.time + CorruptedFor;
        var vis = Visualizer;
        vis?.ShowCorruptionFactor(calculator.CorruptionValue / t, full ? Corrupted : Corrupting);
        vis?.PlayHitEffect(damageInfo != null ? damageInfo.Element : ElementType.Dark);
    }

    private void Update()
    {
        float v = calculator.CorruptionValue;
        if (v <= 0f) return;
        if (_corruptedUntil > 0f && !IsCorrupted) { _corruptedUntil = 0f; v = 0f; }
        else if (!IsCorrupted && Time.time - _lastFed > FadeAfter) v = Math.Max(0f, v - FadePerSecond * Time.deltaTime);
        else return;
        calculator.CorruptionValue = v;
        Visualizer?.ShowCorruptionFactor(v / CorruptionCalculator.CorruptionThreshold, v > 0f ? Corrupting : CorruptionState.None);
    }
}

/// <summary>The corruption drawn on the target's renderers (_DarkCorruption in their property blocks).</summary>
public class CorruptionVisualizer : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_ShowCorruptionFactor = StandInMethodInfo.For(typeof(CorruptionVisualizer), nameof(ShowCorruptionFactor));
    private static readonly IntPtr NativeMethodInfoPtr_PlayHitEffect = StandInMethodInfo.For(typeof(CorruptionVisualizer), nameof(PlayHitEffect));
    private static readonly int DarkCorruption = Shader.PropertyToID("_DarkCorruption");

    public CorruptionVisualizer(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowCorruptionFactor(float factor, CorruptionState corruptionState)
    {
        var enemy = GetComponentInParent<Enemy>();
        var root = enemy != null && enemy.visualsRoot != null ? enemy.visualsRoot : transform;
        var block = new MaterialPropertyBlock();
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            r.GetPropertyBlock(block);
            block.SetFloat(DarkCorruption, factor);
            r.SetPropertyBlock(block);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayHitEffect(ElementType elementType) => GetComponent<ParticleSystem>()?.Emit(6);
}

/// <summary>Lightning: chains from the struck target to the nearest ones not yet struck, each bounce a hit of
/// the same damage info through the bounced target's hitbox.</summary>
public class LightningEffectHandler : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_StartLightningChain = StandInMethodInfo.For(typeof(LightningEffectHandler), nameof(StartLightningChain));
    private static readonly IntPtr NativeMethodInfoPtr_PlayHitEffect = StandInMethodInfo.For(typeof(LightningEffectHandler), nameof(PlayHitEffect));

    private static int _chaining;
    /// <summary>A chain is striking: its bounces set off no chains of their own.</summary>
    internal static bool Chaining => _chaining > 0;

    public LightningEffectHandler(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartLightningChain(HealthContainer origin, float damage, int bounces, DamageInfo damageInfo, Il2CppSystem.Action<SpellTarget> onBounce)
    {
        if (origin == null || damageInfo == null) return;
        float range = ElementEffectConfiguration.Current?.LightningEffectConfiguration.BounceRange ?? 6f;
        var struck = new HashSet<IntPtr> { origin.Pointer };
        Vector3 from = origin.transform.position;
        _chaining++;
        try
        {
            for (int i = 0; i < bounces; i++)
            {
                Hitbox next = null;
                float best = range * range;
                foreach (var hb in Hitbox.Active)
                {
                    if (!hb.IsTarget || struck.Contains(hb.HealthContainer.Pointer)) continue;
                    float d = Flat(hb.transform.position - from).sqrMagnitude;
                    if (d < best) { best = d; next = hb; }
                }
                if (next == null) break;
                var hc = next.HealthContainer;
                struck.Add(hc.Pointer);
                hc.GetComponentInChildren<LightningEffectHandler>()?.PlayHitEffect(damageInfo.Element);
                float was = damageInfo.Damage;
                damageInfo.Damage = damage;
                try { next.Hit(damageInfo); }
                finally { damageInfo.Damage = was; }
                onBounce?.Invoke(new SpellTarget { _HealthContainer_k__BackingField = hc, elementEffectHandlers = hc.ElementEffectExecutor?.elementEffectHandlers });
                from = hc.transform.position;
            }
        }
        finally { _chaining--; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayHitEffect(ElementType element) => GetComponent<ParticleSystem>()?.Emit(4);

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
}
