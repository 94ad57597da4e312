// Stand-in for the game's enemies: the live list, slow-down stacks per owner that really slow movement and
// attacks, walking in on the nearest player (or, corrupted, on the nearest other enemy) and hitting on contact,
// the shooters' plain and homing projectiles, death and its experience; the petrified enemies and breakable
// props that stand as structures, and the hunt targets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FMODUnity;
using Il2CppInterop.Runtime.Runtime;
using Unity.Netcode;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

/// <summary>A networked part that slows down: one stack per owner, the strongest one counts, less what the
/// part resists.</summary>
public class NetworkBehaviourWithSlowDown : NetworkBehaviour
{
    private Dictionary<IntPtr, float> _stacks = new();
    /// <summary>The share of a slow this part shrugs off (bosses resist).</summary>
    internal float SlowResistance;

    public NetworkBehaviourWithSlowDown(IntPtr pointer) : base(pointer) { }

    internal override void ResetEngineState() { base.ResetEngineState(); _stacks = new(); }

    public void AddOrUpdateSlowDownStack(Il2CppSystem.Object owner, float slowFactor)
    {
        if (owner != null) _stacks[owner.Pointer] = slowFactor;
    }

    public void RemoveSlowDownStack(Il2CppSystem.Object owner)
    {
        if (owner != null) _stacks.Remove(owner.Pointer);
    }

    /// <summary>What is left of its speed (1 unslowed): the strongest slow stack, then the ice on it.</summary>
    internal float Pace
    {
        get
        {
            float m = 1f;
            foreach (var f in _stacks.Values) m = Math.Min(m, 1f - Math.Clamp((1f - SlowResistance) * f, 0f, 0.99f));
            var ice = GetComponentInChildren<IceEffectHandler>();
            return m * (ice != null ? ice.SpeedFactor : 1f);
        }
    }
}

public class Enemy : NetworkBehaviourWithSlowDown
{
    private static readonly int HitFlash = Shader.PropertyToID("_HitFlash");
    public static Il2Cpp.List<Enemy> AllEnemies = new();

    public Hitbox hitbox;
    public Transform visualsRoot;
    internal float Speed = 2f, ContactDamage = 1f, CorruptedDamage = 10f, AttackEvery = 3f, Experience = 1f, Health = 12f;
    /// <summary>How near it comes before it stops (shooters keep their distance).</summary>
    internal float KeepAway = 1.1f;
    private float _nextAttack, _flash;
    private bool _dead;

    public Enemy(IntPtr pointer) : base(pointer) { }

    private void OnEnable() => AllEnemies.Add(this);
    private void OnDisable() => AllEnemies.Remove(this);

    private HealthContainer HealthOf => hitbox != null ? hitbox.HealthContainer : null;

    private void Start()
    {
        HealthOf.Died += Die;
        HealthOf.Damaged += (_, _) => _flash = 1f;
    }

    internal bool Corrupted => GetComponentInChildren<DarkEffectHandler>() is { IsCorrupted: true };

    private void Update()
    {
        if (_flash > 0f) Flash(Math.Max(0f, _flash - Time.deltaTime * 10f));
        if (_dead || !IsServer || Time.deltaTime <= 0f) return;
        var target = Corrupted ? NearestEnemy() : NearestPlayer(transform.position, float.MaxValue)?.transform;
        if (target == null) return;
        var to = target.position - transform.position;
        to.y = 0f;
        float pace = Pace;
        if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to);
        if (to.magnitude > KeepAway) transform.position += to.normalized * (Speed * pace * Time.deltaTime);
        else if (to.magnitude <= 1.2f && pace > 0f && Time.time >= _nextAttack)
        {
            _nextAttack = Time.time + AttackEvery / pace;
            Strike(target);
        }
    }

    /// <summary>A contact hit: on a player, on the owner's machine; a corrupted enemy's on its own kind is harder.</summary>
    private void Strike(Transform target)
    {
        var acid = GetComponentInChildren<AcidEffectHandler>();
        var player = target.GetComponent<GameplayPlayer>();
        var info = new EnemyDamageInfo { Attacker = this, Damage = (player != null ? ContactDamage : CorruptedDamage) * (acid != null ? acid.DamageDealtFactor : 1f) };
        if (player != null) player.HealthContainer.RemoveHealthOnOwner(info.Damage, info);
        else target.GetComponent<Enemy>()?.hitbox?.Hit(info);
    }

    /// <summary>The alive player nearest <paramref name="at"/> within <paramref name="range"/>.</summary>
    internal static GameplayPlayer NearestPlayer(Vector3 at, float range)
    {
        GameplayPlayer best = null;
        float bestD = range < float.MaxValue ? range * range : float.MaxValue;
        var players = Singleton<GameplayPlayerManager>.Instance?.AlivePlayers;
        if (players == null) return null;
        foreach (var p in players)
        {
            float d = (p.transform.position - at).sqrMagnitude;
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    private Transform NearestEnemy()
    {
        Enemy best = null;
        float bestD = float.MaxValue;
        foreach (var e in AllEnemies)
        {
            if (e == this || e._dead) continue;
            float d = (e.transform.position - transform.position).sqrMagnitude;
            if (d < bestD) { bestD = d; best = e; }
        }
        return best != null ? best.transform : null;
    }

    private void Flash(float value)
    {
        _flash = value;
        if (visualsRoot == null) return;
        var block = new MaterialPropertyBlock();
        foreach (var r in visualsRoot.GetComponentsInChildren<Renderer>())
        {
            r.GetPropertyBlock(block);
            block.SetFloat(HitFlash, value);
            r.SetPropertyBlock(block);
        }
    }

    /// <summary>Gone from the run: the party gains its experience (more with the players' XPGain).</summary>
    private void Die(DamageInfo killer)
    {
        if (_dead) return;
        _dead = true;
        if (IsServer) NetworkSingleton<PartyLevelManager>.Instance?.TryAddExperience(Experience * PartyLevelManager.ExperienceFactor());
        if (Singleton<RunDirector>.Instance is { } run) run.Kills++;
        RuntimeManager.PlayOneShot("event:/SFX/Enemies/Enemy_Death", transform.position);
        gameObject.SetActive(false);
        var net = NetworkObject;
        if (net != null && net.IsSpawned && IsServer) net.Despawn(true);
        else Destroy(gameObject);
    }
}

/// <summary>An enemy's ranged attack: a plain or a homing projectile at a player in range.</summary>
internal class EnemyShooter : NetworkBehaviourWithSlowDown
{
    internal GameObject Projectile;
    internal float Every = 4f, Range = 12f;
    private float _next;

    public EnemyShooter(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        if (!IsServer || Time.deltaTime <= 0f || Projectile == null) return;
        float pace = Pace;
        var player = Enemy.NearestPlayer(transform.position, Range);
        if (player == null || pace <= 0f || Time.time < _next) return;
        _next = Time.time + Every / pace;
        var aim = player.transform.position - transform.position;
        aim.y = 0f;
        var shot = Instantiate(Projectile);
        shot.transform.SetPositionAndRotation(transform.position + Vector3.up, Quaternion.LookRotation(aim));
        var enemy = GetComponent<Enemy>();
        if (shot.GetComponent<EnemyProjectile>() is { } p) p.Shooter = enemy;
        if (shot.GetComponent<HomingProjectile>() is { } h) h.Shooter = enemy;
    }
}

/// <summary>A shot that flies straight along its forward and hits the first player it reaches.</summary>
public class EnemyProjectile : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_Update = StandInMethodInfo.For(typeof(EnemyProjectile), nameof(Update));
    internal const float Reach = 0.7f;

    internal Enemy Shooter;
    internal float Speed = 6f, Damage = 1f, Life = 4f;
    private float _age;

    public EnemyProjectile(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        _age += Time.deltaTime;
        if (_age >= Life) { Destroy(gameObject); return; }
        transform.position += transform.forward * (Speed * Time.deltaTime);
        if (HitPlayer(transform, Damage, Shooter)) Destroy(gameObject);
    }

    /// <summary>Hits the alive player within reach of <paramref name="shot"/>, if any.</summary>
    internal static bool HitPlayer(Transform shot, float damage, Enemy shooter)
    {
        var player = Enemy.NearestPlayer(shot.position - Vector3.up, Reach);
        if (player == null) return false;
        var info = new EnemyDamageInfo { Attacker = shooter, Damage = damage };
        player.HealthContainer.RemoveHealthOnOwner(damage, info);
        return true;
    }
}

/// <summary>A missile that turns toward the nearest player and speeds up as it flies: its step is its speed
/// times GetSpeedFactor.</summary>
public class HomingProjectile : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_GetSpeedFactor = StandInMethodInfo.For(typeof(HomingProjectile), nameof(GetSpeedFactor));
    private const float TurnPerSecond = 90f;

    internal Enemy Shooter;
    internal float Speed = 4f, Boost = 0.5f, Damage = 1f, Life = 6f;
    private float _age;

    public HomingProjectile(IntPtr pointer) : base(pointer) { }

    /// <summary>1 at launch, growing by Boost a second, at most 2.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSpeedFactor() => Math.Min(2f, 1f + Boost * _age);

    private void Update()
    {
        float dt = Time.deltaTime;
        _age += dt;
        if (_age >= Life) { Destroy(gameObject); return; }
        var player = Enemy.NearestPlayer(transform.position, 30f);
        if (player != null)
        {
            var to = player.transform.position + Vector3.up - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f)
            {
                float have = transform.eulerAngles.y, delta = (MathF.Atan2(to.x, to.z) * Mathf.Rad2Deg - have) % 360f;
                if (delta > 180f) delta -= 360f; else if (delta < -180f) delta += 360f;
                float turn = Mathf.Clamp(delta, -TurnPerSecond * dt, TurnPerSecond * dt);
                transform.rotation = Quaternion.Euler(0f, have + turn, 0f);
            }
        }
        transform.position += transform.forward * (Speed * GetSpeedFactor() * dt);
        if (EnemyProjectile.HitPlayer(transform, Damage, Shooter)) Destroy(gameObject);
    }
}

/// <summary>A statue of a petrified enemy: a structure with health, standing where the run put it.</summary>
public class PetrifiedEnemy : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_OnEnable = StandInMethodInfo.For(typeof(PetrifiedEnemy), nameof(OnEnable));

    public PetrifiedEnemy(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() => Structures.Wire(gameObject);
}

/// <summary>A prop that breaks when its health runs out.</summary>
public class BreakableProp : MonoBehaviour
{
    private static readonly IntPtr NativeMethodInfoPtr_OnEnable = StandInMethodInfo.For(typeof(BreakableProp), nameof(OnEnable));

    public BreakableProp(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() => Structures.Wire(gameObject);
}

/// <summary>Marks the enemy a run's hunt is after.</summary>
public class HuntTarget : MonoBehaviour
{
    public HuntTarget(IntPtr pointer) : base(pointer) { }
}

internal static class Structures
{
    /// <summary>A structure crumbles once when its health runs out.</summary>
    internal static void Wire(GameObject go)
    {
        var hc = go.GetComponent<HealthContainer>();
        if (hc == null || hc.CurrentHealth <= 0f || Wired.Contains(hc)) return;
        Wired.Add(hc);
        hc.Died += _ => { Wired.Remove(hc); go.SetActive(false); UnityEngine.Object.Destroy(go); };
    }

    private static readonly HashSet<HealthContainer> Wired = new();
}
