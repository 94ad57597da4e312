// Stand-in for the game's run assets, made once at boot: each spell's projectile prefabs (the plain one and one
// per element; a "Glow" renderer and a muzzle, the Orb's glow, the Sawblade's blade, core and swirl, the
// AutoBallista's "Trail", "Ps_SparksLoop" and "Ps_DespawnEffect"), the other named materials (bell armour,
// dice), the level-up's magic circle with its textures and wall mesh, the enemies and their shots, the element
// configuration, the theme, the store's items and the red upgrades' data, and their texts.
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization.Settings;

internal static class RunAssets
{
    internal static ThemeResource Theme;
    internal static StoreItemDatabase Store;
    internal static GameObject LevelUpEffect;
    internal static NetworkObject Grunt, Spitter, Seeker, Statue, Crate;
    private static Shader _sawblade, _dice, _enemy;

    internal static void Load()
    {
        // Shader.Declare is this stub's own call and has no counterpart in Unity, whose Shader
        // class can only look up shaders already built into the player (Shader.Find) and cannot
        // declare one at runtime; the render queue and property names given here are what the stub
        // keeps for these three shader graphs.
        _sawblade = Shader.Declare("Shader Graphs/Sawblade", 3000, "_BaseMap", "_BaseColor", "_Color1", "_Color2", "_EmissionColor", "_alpha");
        _dice = Shader.Declare("Shader Graphs/Dice", 3000, "_Color_Texture", "_Emission_texture", "_Emission_Color");
        _enemy = Shader.Declare("Shader Graphs/Enemy", 2000, "_BaseMap", "_Color", "_DarkColor", "_DarkCorruption", "_DarkGlow", "_DarkEmmision",
            "_EmissionMap", "_DarkSmoothstep", "_DarkFresnelStrenght", "_FresnelStrength", "_HitFlash");
        Theme = new ThemeResource { name = "ThemeResource" };
        ElementEffectConfiguration.Current = new ElementEffectConfiguration { name = "ElementEffectConfiguration" };
        foreach (var spell in Enum.GetValues<SpellType>())
        {
            var prefabs = CharacterInfoDisplay.GetSpellData(spell).Configuration.PrefabContainer;
            if (prefabs.DefaultPrefab != null) continue;
            prefabs.DefaultPrefab = SpellPrefab(spell, ElementType.None);
            if (spell is SpellType.Primary or SpellType.AutoBallista or SpellType.Orb)
                for (int e = 1; e <= 20; e++) prefabs.Prefabs[(ElementType)e] = SpellPrefab(spell, (ElementType)e);
        }
        LevelUpEffect = MagicCircle();
        Grunt = EnemyPrefab("Enemy_Grunt", new Color(0.5f, 0.6f, 0.4f), 120f, 2f, null);
        Spitter = EnemyPrefab("Enemy_Spitter", new Color(0.6f, 0.4f, 0.5f), 100f, 1.6f, Shot("EnemyProjectile", false));
        Seeker = EnemyPrefab("Enemy_Seeker", new Color(0.4f, 0.4f, 0.7f), 120f, 1.4f, Shot("HomingProjectile", true));
        Statue = StructurePrefab("PetrifiedStatue", 400f, true);
        Crate = StructurePrefab("BreakableCrate", 60f, false);
        StoreData();
    }

    private static Material Mat(string name, Shader shader, Color color)
    {
        var m = new Material(shader) { name = name };
        foreach (var p in new[] { "_BaseColor", "_Color", "_Color1", "_EmissionColor", "_EmmisionColor", "_Emission_Color" })
            if (m.HasProperty(p)) m.SetColor(Shader.PropertyToID(p), color);
        return m;
    }

    private static Renderer Shape(GameObject parent, string name, Material material, Mesh mesh = null)
    {
        var go = Bodies.Child(parent.transform, name);
        // Mesh.Quad() and Mesh.Cube() are this stub's own helpers; Unity's Mesh has no such static
        // methods and its built-in primitives come from GameObject.CreatePrimitive instead.
        go.AddComponent<MeshFilter>().sharedMesh = mesh ?? Mesh.Quad();
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        return r;
    }

    private static ParticleSystem Particles(GameObject parent, string name, Material material, bool loop)
    {
        var ps = Bodies.Child(parent.transform, name).AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = loop;
        main.playOnAwake = loop;
        main.duration = 1f;
        main.startLifetime = 0.5f;
        ps.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = material;
        return ps;
    }

    /// <summary>A bolt of the spell in the element; under "Visual" its glow in the element's colour, a muzzle flash
    /// and the spell's own parts.</summary>
    private static GameObject SpellPrefab(SpellType spell, ElementType element)
    {
        var root = Bodies.Asset($"{spell}_{element}");
        root.AddComponent<PlayerProjectile>();
        var look = Bodies.Child(root.transform, "Visual");
        var c = Theme.GetElementColor(element);
        var unlit = Shader.Find("Universal Render Pipeline/Unlit");
        var particles = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        var glow = spell == SpellType.Orb && element == ElementType.None ? "orb_default_glow" : $"{spell}_glow_{element}";
        Shape(look, "Glow", Mat(glow, spell == SpellType.Orb ? particles : unlit, c * 2f));
        Particles(look, "Muzzle", Mat($"{spell}_muzzle_{element}", particles, c), false).gameObject.SetActive(false);
        switch (spell)
        {
            case SpellType.Sawblade:
                Shape(look, "Blade", Mat("SawBlade_mesh_Default", Shader.Find("Universal Render Pipeline/Lit"), new Color(0.95f, 0.7f, 0.2f)));
                Shape(look, "Core", Mat("SawBlade_Core_Default", Shader.Find("Shader Graphs/MagicCone"), c));
                Shape(look, "Swirl", Mat("Sawblade_Swirl_Default", _sawblade, c));
                break;
            case SpellType.AutoBallista:
                var trail = Bodies.Child(look.transform, "Trail").AddComponent<TrailRenderer>();
                trail.sharedMaterial = Mat($"AutoBallista_trail_{element}", particles, c);
                trail.time = 0.3f;
                Particles(look, "Ps_SparksLoop", Mat($"AutoBallista_sparks_{element}", particles, c), true);
                Particles(look, "Ps_DespawnEffect", Mat($"AutoBallista_despawn_{element}", particles, c), false);
                break;
            case SpellType.WebLine:
                Shape(look, "Bell", Mat("bell_armor_default", Shader.Find("Shader Graphs/MagicGlow"), c));
                break;
            case SpellType.MagicMissile:
                Shape(look, "Dice", Mat("Dice_Default", _dice, c));
                break;
        }
        return root;
    }

    /// <summary>A round soft texture: 1 at the centre fading to 0 at the rim, or a ring.</summary>
    private static Texture2D Round(string name, bool ring)
    {
        const int n = 32;
        var t = new Texture2D(n, n) { name = name };
        var px = new Color32[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float d = new Vector2(x - n / 2f + 0.5f, y - n / 2f + 0.5f).magnitude / (n / 2f);
                float a = ring ? Math.Max(0f, 1f - Math.Abs(d - 0.85f) * 8f) : Mathf.Clamp01(1f - d);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        t.SetPixels32(px);
        return t;
    }

    /// <summary>The level-up's magic circle: its rune, edge and circle materials, its wall, and its burst.</summary>
    private static GameObject MagicCircle()
    {
        var root = Bodies.Asset("LevelUpEffect");
        var glow = Shader.Find("Shader Graphs/MagicGlow");
        var gold = new Color(1f, 0.8f, 0.35f);
        var soft = Round("ps_circle_soft", false);
        Round("ps_circle_innerfade_light", false);
        Round("ps_circle_soft_outline", true);
        var edge = Round("MagicCircleEdge", true);
        var rune = Mat("magiccircle_rune_01", glow, gold);
        rune.SetTexture(Shader.PropertyToID("_diffuse"), soft);
        var rim = Mat("magiccircle_edge_01", glow, gold);
        rim.SetTexture(Shader.PropertyToID("_diffuse"), edge);
        Shape(root, "Runes", rune);
        Shape(root, "Edge", rim);
        Shape(root, "Circle", Mat("MagicCircle_LevelUp", Shader.Find("Shader Graphs/MagicCircle"), gold));
        var wall = Mesh.Quad();
        wall.name = "MagicCircleVfxWall";
        Shape(root, "Wall", Mat("MagicCircleVfxWall_Mat", Shader.Find("Shader Graphs/MagicCone"), gold), wall);
        Particles(root, "Burst", Mat("LevelUp_Burst", Shader.Find("Universal Render Pipeline/Particles/Unlit"), gold), false);
        return root;
    }

    /// <summary>An enemy: its network identity, walking and contact hit, health and hitbox, element handlers and
    /// visualizers, and its body under "Visuals" in a material with the dark-corruption slots.</summary>
    private static NetworkObject EnemyPrefab(string name, Color color, float health, float speed, GameObject shot)
    {
        var root = Bodies.Asset(name);
        var net = root.AddComponent<NetworkObject>();
        net.GlobalObjectIdHash = Bodies.Hash(name);
        var enemy = root.AddComponent<Enemy>();
        enemy.Health = health;
        enemy.Speed = speed;
        var hc = root.AddComponent<EnemyHealthContainer>();
        hc.Fill(health);
        hc.ElementEffectExecutor = root.AddComponent<ElementEffectExecutor>();
        root.AddComponent<IceEffectHandler>();
        root.AddComponent<AcidEffectHandler>();
        root.AddComponent<DarkEffectHandler>();
        var fire = root.AddComponent<FireEffectHandler>();
        Particles(root, "Lightning", null, false).gameObject.AddComponent<LightningEffectHandler>();
        fire.fireVisualizer = Particles(root, "Fire", null, false).gameObject.AddComponent<FireVisualizer>();
        Particles(root, "Corruption", null, false).gameObject.AddComponent<CorruptionVisualizer>();
        var hitbox = Bodies.Child(root.transform, "Hitbox").AddComponent<Hitbox>();
        hitbox.HealthContainer = hc;
        enemy.hitbox = hitbox;
        var visuals = Bodies.Child(root.transform, "Visuals");
        enemy.visualsRoot = visuals.transform;
        var body = Shape(visuals, "Body", Mat($"{name}_Mat", _enemy, color), Mesh.Cube());
        body.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        body.transform.localScale = new Vector3(0.8f, 1.2f, 0.8f);
        if (shot != null)
        {
            var shooter = root.AddComponent<EnemyShooter>();
            shooter.Projectile = shot;
            enemy.KeepAway = 4f;
        }
        return net;
    }

    private static GameObject Shot(string name, bool homing)
    {
        var root = Bodies.Asset(name);
        if (homing) root.AddComponent<HomingProjectile>();
        else root.AddComponent<EnemyProjectile>();
        Shape(root, "Visual", Mat($"{name}_Mat", Shader.Find("Universal Render Pipeline/Unlit"), new Color(0.9f, 0.2f, 0.6f)));
        return root;
    }

    /// <summary>A standing structure with health and a hitbox: a petrified enemy's statue or a breakable prop.</summary>
    private static NetworkObject StructurePrefab(string name, float health, bool petrified)
    {
        var root = Bodies.Asset(name);
        var net = root.AddComponent<NetworkObject>();
        net.GlobalObjectIdHash = Bodies.Hash(name);
        var hc = root.AddComponent<HealthContainer>();
        hc.Fill(health);
        if (petrified) root.AddComponent<PetrifiedEnemy>();
        else root.AddComponent<BreakableProp>();
        var hitbox = Bodies.Child(root.transform, "Hitbox").AddComponent<Hitbox>();
        hitbox.HealthContainer = hc;
        Shape(root, "Model", Mat($"{name}_Mat", Shader.Find("Universal Render Pipeline/Lit"), new Color(0.6f, 0.6f, 0.6f)), Mesh.Cube());
        return net;
    }

    /// <summary>The store's items and the red upgrades' data (in the repository), with their texts.</summary>
    private static void StoreData()
    {
        var table = LocalizationSettings.StringDatabase.GetTable(GameScenes.Strings);
        T Item<T>(T item, string title, string text) where T : StoreItem
        {
            item.name = item.TitleEntry = title;
            item.DescriptionEntry = title + "_Description";
            table.AddEntry(title, text);
            return item;
        }
        Store = new StoreItemDatabase { name = "StoreItemDatabase" };
        foreach (var (stat, percent) in new[] { (StatType.ProjectileDamage, 20f), (StatType.ReloadSpeed, 15f), (StatType.Duration, 20f), (StatType.XPGain, 25f) })
            Store.StatItems.Add(Item(new StatItem { StatType = stat, Percent = percent }, $"Store_{stat}", $"+{percent}% {stat}"));
        foreach (var spell in Enum.GetValues<SpellType>().Distinct())
        {
            var data = CharacterInfoDisplay.GetSpellData(spell);
            table.AddEntry(data.TitleEntry, spell.ToString());
            table.AddEntry(data.DescriptionEntry, $"Casts {spell} bolts at the nearest enemy.");
            Store.SpellItems.Add(Item(new SpellItem { Spell = spell }, $"Store_Spell_{spell}", spell.ToString()));
            foreach (var e in new[] { ElementType.Fire, ElementType.Lightning, ElementType.Acid, ElementType.Ice, ElementType.Dark })
                Store.ElementItems.Add(Item(new ElementItem { Spell = spell, Element = e }, $"Store_{spell}_{e}", $"{spell}: {e}"));
            var d = new SpellVariantData
            {
                name = $"{spell}_{(int)Reds.Split}", Spell = spell, Variant = Reds.Split,
                TitleEntry = $"Variant_{spell}_{(int)Reds.Split}", DescriptionEntry = $"Variant_{spell}_{(int)Reds.Split}_Description",
            };
            table.AddEntry(d.TitleEntry, $"{spell} Split");
            table.AddEntry(d.DescriptionEntry, "Bolts split in two on a hit.");
            StoreItemDataRepository.All.Add(d);
            Store.spellVariantItems.Add(Item(new SpellVariantItem { Data = d }, $"Store_{d.name}", $"{spell} Split"));
        }
    }
}
