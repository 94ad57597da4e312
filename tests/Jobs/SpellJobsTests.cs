using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;
using SpellBrigadeHourglassMage.Spell;
using StandInHost;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace SpellBrigadeHourglassMage.Jobs;

/// <summary>The Borrowed Time jobs (J14-J17, J21, J22) in a solo run as the Hourglass Mage (client 0).</summary>
[Collection("Game")]
public class SpellJobsTests
{
    /// <summary>J14: Ctrl+G opens the bubble, Ctrl+F12 writes a screen-sized PNG, Ctrl+K wounds the nearest enemies
    /// (and schedules its capture), Ctrl+1..4 grant 204..207 and Ctrl+0 resets them, each under a 3 s banner.</summary>
    [Fact]
    public void DebugKeysOpenTheBubbleCaptureWoundAndGrantUpgrades()
    {
        Run.Start();
        Host.Press(Key.G, Key.LeftCtrl);
        Game.Frames(2);
        Assert.Equal(GrainState.Active, LastGrainSystem.LocalState.State);

        var dir = Directory.CreateDirectory(Path.Combine(Game.Bepin, "HourglassCaptures")).FullName;
        string[] New(string pattern, string[] before) => Directory.GetFiles(dir, pattern).Except(before).ToArray();
        var old = Directory.GetFiles(dir);
        Host.Press(Key.F12, Key.LeftCtrl);
        Game.Frames(2);
        var shot = new Texture2D(1, 1);
        Assert.True(shot.LoadImage(File.ReadAllBytes(New("*_manual.png", old).Single())));
        Assert.Equal((Screen.width, Screen.height), (shot.width, shot.height));

        SpellConfig.DebugHotkey.Value = ModConfig.CaptureOnHotkey.Value = true;
        try
        {
            int mark = Game.Log.Length;
            Host.Press(Key.K, Key.LeftCtrl);
            Game.Frames(1);
            Assert.Matches(@"debug: wounds on [1-6] enemies", Game.Log[mark..]);
            Assert.True(WoundSystem.Count > 0);
            Game.Frames(100);
            Assert.Single(New("*_pin_1.5s.png", old));
        }
        finally { SpellConfig.DebugHotkey.Value = ModConfig.CaptureOnHotkey.Value = false; }

        foreach (var (key, variant, name) in new[] { (Key.Digit1, 204, "Overkill"), (Key.Digit2, 205, "Chain"), (Key.Digit3, 206, "Haste"), (Key.Digit4, 207, "Explosion") })
        {
            Host.Press(key, Key.LeftCtrl);
            Game.Frames(1);
            Assert.True(WoundUpgrades.Has(0, variant));
            Assert.Contains(Host.GuiLabels, l => l.text == $"Borrowed Time test: {name} on.");
        }
        Game.Frames(3 * 60 + 5);
        Assert.Empty(Host.GuiLabels);
        Host.Press(Key.Digit0, Key.LeftCtrl);
        Game.Frames(1);
        Assert.DoesNotContain(WoundVariants.Ours, v => WoundUpgrades.Has(0, v));
        Assert.Contains(Host.GuiLabels, l => l.text.EndsWith(" off."));
    }

    /// <summary>J15: the host spell is retuned once for the character, and its bolts fly as spinning cogs with the
    /// element's trail, their own look off; a bolt the pool hands to another player gets its own look back.</summary>
    [Fact]
    public void TheHostSpellIsRetunedAndItsBoltsFlyAsSpinningCogs()
    {
        Run.Fresh();
        Run.Frames(2);
        var orb = Horatios.Attributes(Run.Me);
        Assert.Equal(1f / SpellConfig.Cooldown.Value, orb.GetStat(StatType.SpreadsPerSecond).baseValue, 3);
        Assert.Equal(20f /* the Orb's own */ * SpellConfig.BoltDamageFactor.Value, orb.GetStat(StatType.ProjectileDamage).baseValue, 3);
        Assert.Equal(SpellConfig.Bolts.Value, orb.GetStat(StatType.NumProjectiles).baseValue);

        PlayerProjectile bolt = null;
        Assert.True(Run.Play(() => (bolt = Run.Bolts().FirstOrDefault(p => p.DamageInfo?.OwnerClientId == 0 && Run.Cog(p) != null)) != null));
        var spin = Run.Cog(bolt).GetComponentsInChildren<Transform>().Single(t => t.name == "Spin");
        var turned = spin.localRotation;
        Run.Frames(1);
        Assert.NotEqual(turned, spin.localRotation);
        Assert.Contains(bolt.GetComponentsInChildren<TrailRenderer>(), t => t.transform.parent.name.StartsWith("HourglassMage_BoltTrail_"));
        Assert.NotEmpty(Run.OwnLook(bolt));
        Assert.All(Run.OwnLook(bolt), r => Assert.False(r.enabled));

        bolt.DamageInfo = new PlayerSpellDamageInfo(7, Horatios.Host);
        Run.Frames(1);
        Assert.Null(Run.Cog(bolt));
        Assert.All(Run.OwnLook(bolt), r => Assert.True(r.enabled));
    }

    /// <summary>J16: a bolt of the character sticks a cog and starts a cast (whose visited set the next cast does not
    /// share), bounces on to a neighbour; hits on the wounded enemy add ticks, the cog's small hits strike it, and
    /// when it dies first the cog pays its ticks to the nearest enemy.</summary>
    [Fact]
    public void ABoltSticksACogThatTicksStrikesAndPaysOutWhenItsEnemyDies()
    {
        Run.Start();
        var (a, b) = (Run.Spawn(0f), Run.Spawn(1f));
        var wounded = Run.Health(a);
        int bounces = WoundSystem.BouncesMade;
        Run.Bolt(a);
        long cast = WoundSystem.CastOf(0);
        Assert.True(WoundSystem.HasWound(wounded) && WoundSystem.WasVisited(cast, wounded));
        Assert.NotEmpty(Run.Live("HourglassMage_StuckCog"));
        Assert.Equal(bounces + 1, WoundSystem.BouncesMade);
        for (int i = 0; i < 3; i++)
        {
            a.hitbox.Hit(new PlayerSpellDamageInfo(0, SpellType.Primary) { Damage = 0.01f });
            Run.Frames(8);
        }
        Assert.True(WoundSystem.HasWound(Run.Health(b)));
        float health = wounded.CurrentHealth;
        Run.Frames(40);
        Assert.True(wounded.CurrentHealth < health - 1f);

        int mark = Game.Log.Length;
        float near = Run.Health(b).CurrentHealth;
        a.hitbox.Hit(new DamageInfo { Damage = 1000f });
        Run.Frames(2);
        var paid = Regex.Match(Game.Log[mark..], @"popped: ([\d.]+) \(HitTicks: 4 ticks / 0 recorded\) as one None hit on 'Enemy_Grunt");
        Assert.True(paid.Success);
        Assert.True(near - Run.Health(b).CurrentHealth >= float.Parse(paid.Groups[1].Value, CultureInfo.InvariantCulture) - 0.05f);

        Run.Frames(120);
        var c = Run.Spawn(2f);
        Run.Bolt(c);
        Assert.NotEqual(cast, WoundSystem.CastOf(0));
        Assert.False(WoundSystem.WasVisited(WoundSystem.CastOf(0), wounded));
    }

    /// <summary>J16: each element's cog sets off that element's small effect with its small hits.</summary>
    [Fact]
    public void TheCogsSmallHitsSetOffTheirElementsEffects()
    {
        Run.Start();
        int mark = Game.Log.Length;
        var procs = new[] { (ElementType.Fire, "Fire\\w* burn"), (ElementType.Ice, "Ice chill"), (ElementType.Acid, "Acid poison"), (ElementType.Dark, "Dark corrupt"), (ElementType.Lightning, "Lightning arc") };
        for (int i = 0; i < procs.Length; i++) Run.Bolt(Run.Spawn(8f * i), procs[i].Item1);
        Run.Frames(130);
        foreach (var (_, proc) in procs) Assert.Matches(@"tick procs fired: [^;]*\d " + proc, Game.Log[mark..]);
    }

    /// <summary>J17: 204-207 come in the red store; a pick gives the upgrade and shows in the details row.</summary>
    [Fact]
    public void TheRedStoreOffersTheFourUpgradesAndDescribesAPickedOne()
    {
        Run.Fresh();
        var pool = NetworkSingleton<StoreManager>.Instance.storeInventoryGeneratorFactory.storeItemDatabase.spellVariantItems;
        bool Offered(int v) { foreach (var i in pool) if (i.Data.Spell == Horatios.Host && (int)i.Data.Variant == v) return true; return false; }
        Assert.True(Run.Play(() => WoundVariants.Ours.All(Offered), 200));
        var ours = WoundVariants.Ours.ToDictionary(WoundVariants.Name);
        int picked = 0;
        for (int tries = 0; tries < 12 && picked == 0; tries++)
        {
            NetworkSingleton<StoreManager>.Instance.OfferStoreToAllPlayers(StoreType.Red);
            Assert.True(Game.Until(() => Host.StoreCards.Count > 0, 60));
            int i = Host.StoreCards.ToList().FindIndex(ours.ContainsKey);
            if (i >= 0) picked = ours[Host.StoreCards[i]];
            Host.PickStoreCard(Math.Max(0, i));
            Game.Frames(40);
        }
        Assert.True(WoundUpgrades.Has(0, picked));

        NetworkSingleton<StoreManager>.Instance.OfferStoreToAllPlayers(StoreType.Red);
        Assert.True(Game.Until(() => Host.StoreCards.Count > 0, 60));
        var rows = Object.FindObjectsOfType(Il2CppType.Of<SpellVariantEntry>()).Select(o => o.TryCast<SpellVariantEntry>())
            .Where(e => e.isActiveAndEnabled).Select(e => e.GetComponentInChildren<TMPro.TMP_Text>().text);
        Assert.Contains(WoundVariants.Description(picked), rows);
        Host.PickStoreCard(0);
        Game.Frames(40);
        WoundUpgrades.Grant(-1);
    }

    /// <summary>J17: granted, Overkill carries a dying enemy's cog on, and a pop chains on, hastes the player and
    /// explodes into the enemies around.</summary>
    [Fact]
    public void GrantedUpgradesCarryChainHasteAndExplode()
    {
        Run.Start();
        foreach (int v in WoundVariants.Ours) WoundUpgrades.Grant(v);
        float was = SpellConfig.WoundDuration.Value;
        SpellConfig.WoundDuration.Value = 0.5f;
        try
        {
            int mark = Game.Log.Length, bursts = WoundSystem.BurstHits;
            var near = new[] { Run.Spawn(0f), Run.Spawn(0.7f), Run.Spawn(1.4f) };
            Run.Bolt(near[0]);
            Run.Frames(50);
            Assert.Contains("Chain: cast", Game.Log[mark..]);
            Assert.Contains("Haste on player 0", Game.Log[mark..]);
            Assert.True(WoundSystem.BurstHits > bursts);

            // The nearer neighbour takes the cog's bounce, the other its Overkill jump.
            var dying = Run.Spawn(10f);
            Run.Spawn(11f);
            Run.Spawn(12f);
            Run.Bolt(dying);
            mark = Game.Log.Length;
            dying.hitbox.Hit(new DamageInfo { Damage = 1000f });
            Run.Frames(2);
            Assert.Contains("Overkill: the cog jumped to 'Enemy_Grunt", Game.Log[mark..]);
        }
        finally { SpellConfig.WoundDuration.Value = was; WoundUpgrades.Grant(-1); }
    }

    /// <summary>J21: the crate and the statue a fresh run puts up are known as they come, so a cog can be put on
    /// the crate by the registry's lookup, and the statue's cog strikes it with its small hits and pop.</summary>
    [Fact]
    public void StructuresThatComeIntoTheWorldCarryCogs()
    {
        Run.Fresh();
        // The structures' list is refreshed once a second.
        Run.Frames(61);
        var (crate, _, name) = WoundSystem.DebugWoundStructure(Time.time, Run.Me.currentGameplayPlayer.transform.position);
        Assert.Equal("BreakableCrate(Clone)", name);
        Assert.True(WoundSystem.HasWound(crate));

        var statue = Object.FindObjectOfType<PetrifiedEnemy>().GetComponent<HealthContainer>();
        int mark = Game.Log.Length;
        statue.GetComponentInChildren<Hitbox>().Hit(new PlayerSpellDamageInfo(0, Horatios.Host, Run.Me.stats) { Damage = 0.1f });
        Assert.True(WoundSystem.HasWound(statue));
        Assert.True(Run.Play(() => !WoundSystem.HasWound(statue)));
        Assert.Contains("as one None hit on 'PetrifiedStatue", Game.Log[mark..]);
        Assert.True(statue.CurrentHealth < statue.MaxHealth - 70f);
    }

    /// <summary>J22: sticks, small hits and pops play the game's own events, sticks at most one at a time and
    /// small hits at the configured rate.</summary>
    [Fact]
    public void CogSoundsPlayTheGamesEventsRateLimited()
    {
        Run.Start();
        int Count(string e) => Host.Sounds.Count(s => s.Path == e);
        const string stick = "event:/SFX/UI/TimerTick", hit = "event:/SFX/Spells/Buzzsaw/Buzzsaw_Impact", pop = "event:/SFX/Spells/Bell/Bell_Detonate";
        var enemies = Enumerable.Range(0, 8).Select(i => Run.Spawn(8f * i)).ToList();
        for (int n = Count(stick), quiet = 0; quiet < 6; quiet = Count(stick) == n ? quiet + 1 : 0, n = Count(stick)) Run.Frames(1);
        int sticks = Count(stick), hits = Count(hit), pops = Count(pop);
        foreach (var e in enemies.Take(4)) Run.Bolt(e);
        Assert.Equal(sticks + 1, Count(stick));
        // The others stick a few frames apart, so the small hits come on more frames than the rate lets play.
        foreach (var e in enemies.Skip(4)) { Run.Frames(4); Run.Bolt(e); }
        hits = Count(hit);
        Run.Frames(120);
        Assert.InRange(Count(hit) - hits, 1, 2 * SpellConfig.HitSoundsPerSecond.Value + 1);
        enemies[0].hitbox.Hit(new DamageInfo { Damage = 1000f });
        Run.Frames(2);
        Assert.True(Count(pop) > pops);
    }

    /// <summary>A burst where a cog sticks is gone once its ring has run out.</summary>
    [Fact]
    public void ABurstIsGoneAfterItsTime()
    {
        Run.Start();
        Run.Frames(30);
        Run.Bolt(Run.Spawn(0f));
        var bursts = Run.Live("HourglassMage_Burst");
        Assert.NotEmpty(bursts);
        Run.Frames((int)(WoundMath.RingTime * 60f) + 2);
        Assert.All(bursts, b => Assert.True(b == null));
    }
}

/// <summary>The run these tests play in, and what they do in it.</summary>
static class Run
{
    public static GameplayPlayerIdentity Me => Horatios.LocalHoratio;
    static int _sites;
    /// <summary>Which way from the player this test puts its enemies: another way each test, so the enemies
    /// (and cogs) an earlier test left walk in on other lines.</summary>
    static Quaternion _site;

    /// <summary>Into a run (or on in the current one) with every pop logged, no red upgrade borrowed and the
    /// settings as they stand read (the wounds read them once a frame).</summary>
    public static void Start()
    {
        Game.ToRun();
        SpellConfig.VerboseLog.Value = true;
        WoundUpgrades.Grant(-1);
        _site = Quaternion.Euler(0f, 67f * ++_sites, 0f);
        Frames(1);
    }

    /// <summary>A run of its own: the current one ended and left for the lobby first.</summary>
    public static void Fresh()
    {
        Game.ToRun();
        Assert.True(Host.EndRun());
        Game.Frames(2);
        Assert.True(Host.LeaveEndScreen());
        Assert.True(Game.Until(() => Game.Scene == "Lobby"));
        Start();
    }

    /// <summary>Plays on, picking the first card of any store that opens (a kill may level the party up), until
    /// <paramref name="done"/>.</summary>
    public static bool Play(Func<bool> done, int limit = 1200) => Game.Until(() =>
    {
        if (Host.StoreCards.Count > 0) Host.PickStoreCard(0);
        return done();
    }, limit);

    /// <summary>Plays <paramref name="n"/> frames' worth of game time (a store's pause does not count).</summary>
    public static void Frames(int n)
    {
        float until = Time.time + (n - 0.5f) / 60f;
        Play(() => Time.time >= until, n + 600);
    }

    /// <summary>An enemy put down 40 m from the player, <paramref name="x"/> m to the side.</summary>
    public static Enemy Spawn(float x)
    {
        var at = Me.currentGameplayPlayer.transform.position + _site * new Vector3(x, 0f, 40f);
        ulong id = Host.SpawnEnemy(at);
        foreach (var e in Enemy.AllEnemies) if (e.NetworkObjectId == id) return e;
        throw new InvalidOperationException("no enemy spawned");
    }

    public static HealthContainer Health(Enemy e) => e.hitbox.HealthContainer;

    /// <summary>A bolt of the character's host spell landing (barely scratching, so the enemy lives on).</summary>
    public static void Bolt(Enemy e, ElementType element = ElementType.None) =>
        e.hitbox.Hit(new PlayerSpellDamageInfo(0, Horatios.Host, Me.stats) { Damage = 0.1f, Element = element });

    /// <summary>The scene's active objects of that name.</summary>
    public static GameObject[] Live(string name) => Object.FindObjectsOfType(Il2CppType.Of<GameObject>())
        .Select(o => o.TryCast<GameObject>()).Where(g => g.name == name).ToArray();

    public static PlayerProjectile[] Bolts() => Object.FindObjectsOfType(Il2CppType.Of<PlayerProjectile>())
        .Select(o => o.TryCast<PlayerProjectile>()).Where(p => p.isActiveAndEnabled).ToArray();

    /// <summary>The bolt's cog while it shows.</summary>
    public static GameObject Cog(PlayerProjectile p) =>
        p.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "HourglassMage_BoltCog" && t.gameObject.activeInHierarchy)?.gameObject;

    /// <summary>The renderers of the bolt's own look (not the cog's or its trail's).</summary>
    public static Renderer[] OwnLook(PlayerProjectile p) => p.GetComponentsInChildren<Renderer>(true)
        .Where(r => !r.GetComponentsInParent<Transform>(true).Any(t => t.name.StartsWith("HourglassMage_"))).ToArray();
}
