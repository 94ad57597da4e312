using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;
using StandInHost;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SpellBrigadeHourglassMage.Jobs;

/// <summary>
/// J7-J13: the own rig, the Last Grain bubble and what hangs on it, played in solo runs. Each test
/// starts a run of its own (a new run drops the bubbles of the last) and leaves for the lobby when
/// done, with the config entries it changed put back.
/// </summary>
[Collection("Game")]
public class LastGrainJobsTests : IDisposable
{
    private readonly List<Action> _undo = new();

    public LastGrainJobsTests() => Game.Start();

    public void Dispose()
    {
        foreach (var undo in _undo) undo();
        CheatDeathHook.Save.Reset();
        if (Game.Scene != "Run") return;
        Host.EndRun();
        Host.LeaveEndScreen();
        Game.Until(() => Game.Scene == "Lobby");
    }

    /// <summary>Sets a config entry at run time, as the config manager does; put back after the test.</summary>
    private void Set<T>(ConfigEntry<T> entry, T value)
    {
        var was = entry.Value;
        _undo.Add(() => entry.Value = was);
        entry.Value = value;
    }

    private static GameplayPlayer Me
    {
        get
        {
            foreach (var p in Singleton<GameplayPlayerManager>.Instance.AlivePlayers) if (p.IsOwner) return p;
            return null!;
        }
    }

    private static LastGrainState Grain => LastGrainSystem.LocalState;

    /// <summary>A new solo run as <paramref name="skin"/>; the player's own spell is held so the enemies a
    /// test puts down stay alive.</summary>
    private static GameplayPlayer FreshRun(int skin = 1000)
    {
        Game.ToLobby();
        Game.ToRun(skin);
        Game.Frames(2);
        Me.GetComponent<SpellEquipper>().enabled = false;
        return Me;
    }

    /// <summary>An enemy's hit, the way the game lands it, leaving <paramref name="fraction"/> of the player's health.</summary>
    private static void HitTo(GameplayPlayer me, float fraction)
    {
        var hc = me.HealthContainer;
        hc.RemoveHealthOnOwner(hc.CurrentHealth - fraction * hc.MaxHealth, new EnemyDamageInfo());
    }

    private static void Lethal(GameplayPlayer me) =>
        me.HealthContainer.RemoveHealthOnOwner(me.HealthContainer.CurrentHealth * 2f, new EnemyDamageInfo());

    private static Enemy EnemyAt(Vector3 at)
    {
        var id = Host.SpawnEnemy(at);
        foreach (var e in Enemy.AllEnemies) if (e.NetworkObjectId == id) return e;
        return null!;
    }

    /// <summary>How far each of <paramref name="movers"/> goes in one frame.</summary>
    private static float[] Steps(params Component[] movers)
    {
        var from = movers.Select(m => m.transform.position).ToArray();
        Game.Frames(1);
        return movers.Select((m, i) => (m.transform.position - from[i]).magnitude).ToArray();
    }

    private static void Near(float want, float got, float tolerance = 1e-3f) =>
        Assert.True(Math.Abs(want - got) <= tolerance, $"want {want}, got {got}");

    private static GameObject Shown(string name) =>
        UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<GameObject>()).Select(o => o.TryCast<GameObject>())
            .LastOrDefault(g => g != null && g.name == name && g.activeInHierarchy)!;

    /// <summary>J8: a hit that leaves the character below HpThreshold opens the bubble; enemies inside it are
    /// slowed while they stay inside and until it ends after Duration; then it cools down, and the end event fires.</summary>
    [Fact]
    public void HitBelowTheThresholdOpensTheBubbleThatSlowsEnemiesInside()
    {
        var me = FreshRun();
        var at = me.transform.position;
        var inside = EnemyAt(at + new Vector3(7f, 0f, 0f));
        var leaver = EnemyAt(at + new Vector3(0f, 0f, 7f));
        var outside = EnemyAt(at + new Vector3(-25f, 0f, 0f));
        ulong? ended = null;
        Action<ulong, Vector3> onEnd = (client, _) => ended = client;
        LastGrainSystem.LastGrainEnded += onEnd;
        try
        {
            HitTo(me, 0.5f);
            Game.Frames(2);
            Assert.Equal(GrainState.Available, Grain.State);
            HitTo(me, 0.2f);
            Game.Frames(1);
            Assert.Equal(GrainState.Active, Grain.State);
            float opened = Time.time, free = Steps(outside)[0];
            var s = Steps(inside, leaver);
            Near(free * LastGrainSystem.SpeedMultiplier, s[0]);
            Near(free * LastGrainSystem.SpeedMultiplier, s[1]);
            leaver.transform.position = at + new Vector3(0f, 0f, 12f);
            Game.Frames(1);
            Near(free, Steps(leaver)[0]);
            Assert.True(Game.Until(() => Grain.State != GrainState.Active, 600));
            Near(ModConfig.Duration.Value, Time.time - opened, 0.05f);
            Assert.Equal(GrainState.Cooldown, Grain.State);
            Assert.Equal(me.OwnerClientId, ended);
            Near(free, Steps(inside)[0]);
            HitTo(me, 0.1f);
            Game.Frames(2);
            Assert.Equal(GrainState.Cooldown, Grain.State);
        }
        finally { LastGrainSystem.LastGrainEnded -= onEnd; }
    }

    /// <summary>J13: a lethal hit on the local character leaves one life and opens the bubble, even while
    /// the Last Grain cools down; hits within the immunity do nothing; the next lethal hit, with the save
    /// recharging, kills, and the death ends the bubble.</summary>
    [Fact]
    public void LethalHitIsSavedAtOneLifeAndOpensTheBubble()
    {
        var me = FreshRun();
        HitTo(me, 0.2f);
        Assert.True(Game.Until(() => Grain.State == GrainState.Cooldown, 600));
        Lethal(me);
        Assert.Equal(1f, me.HealthContainer.CurrentHealth);
        me.HealthContainer.RemoveHealthOnOwner(50f, new EnemyDamageInfo());
        Assert.Equal(1f, me.HealthContainer.CurrentHealth);
        Game.Frames(1);
        Assert.Equal(GrainState.Active, Grain.State);
        Game.Frames(60);
        Assert.False(CheatDeathHook.Save.Ready(Time.time));
        Lethal(me);
        Assert.Equal(0f, me.HealthContainer.CurrentHealth);
        Game.Frames(1);
        Assert.Equal(GrainState.Cooldown, Grain.State);
    }

    /// <summary>J9: enemy projectiles inside a bubble step at the speed multiplier and homing ones speed up by
    /// it; outside they keep their pace.</summary>
    [Fact]
    public void EnemyProjectilesInsideTheBubbleAreSlowed()
    {
        var me = FreshRun();
        var at = me.transform.position;
        HitTo(me, 0.2f);
        Game.Frames(1);
        Assert.Equal(GrainState.Active, Grain.State);
        Component Shot<T>(Vector3 offset, float yaw) where T : Component
        {
            var prefab = Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()).Select(o => o.TryCast<T>()).First(p => !p!.gameObject.name.Contains("(Clone)"))!;
            var shot = UnityEngine.Object.Instantiate(prefab.gameObject);
            shot.transform.SetPositionAndRotation(at + offset, Quaternion.Euler(0f, yaw, 0f));
            return shot.GetComponent<T>();
        }
        var shots = new[] { Shot<EnemyProjectile>(new Vector3(3f, 1f, 0f), 0f), Shot<EnemyProjectile>(new Vector3(-30f, 1f, 0f), 0f),
            Shot<HomingProjectile>(new Vector3(0f, 1f, 4f), 0f), Shot<HomingProjectile>(new Vector3(30f, 1f, 0f), 270f) };
        Game.Frames(1);
        var s = Steps(shots);
        Near(s[1] * LastGrainSystem.SpeedMultiplier, s[0]);
        Near(s[3] * LastGrainSystem.SpeedMultiplier, s[2]);
        Assert.True(s[1] > 0.05f && s[3] > 0.05f);
    }

    /// <summary>J11: the run's HUD gets the Last Grain and cheat-death markers, clones of the game's Frenzy
    /// marker without its script, filled from their cooldowns, and hidden when ShowHudMarker is off.</summary>
    [Fact]
    public void HudMarkersAreClonedFilledAndToggled()
    {
        var me = FreshRun();
        var bar = UnityEngine.Object.FindObjectOfType<FrenzyMarker>().transform.parent;
        Assert.True(Game.Until(() => bar.Find("HourglassMage_LastGrain") != null && bar.Find("HourglassMage_CheatDeath") != null, 120));
        Transform grain = bar.Find("HourglassMage_LastGrain"), save = bar.Find("HourglassMage_CheatDeath");
        float Fill(Transform m) => m.Find("Cooldown").GetComponent<Image>().fillAmount;
        bool Is(Transform m, int hash) => m.GetComponent<Animator>().GetBool(hash);
        foreach (var m in new[] { grain, save })
        {
            Assert.True(m.gameObject.activeInHierarchy);
            Assert.Null(m.GetComponent<FrenzyMarker>());
            Assert.Equal(1f, Fill(m));
            Assert.True(Is(m, FrenzyMarker.FrenzyReadyHash));
        }
        HitTo(me, 0.2f);
        Game.Frames(1);
        Assert.Equal(0f, Fill(grain));
        Assert.True(Is(grain, FrenzyMarker.FrenzyActiveHash));
        Assert.False(Is(grain, FrenzyMarker.FrenzyReadyHash));
        Assert.True(Game.Until(() => Grain.State == GrainState.Cooldown, 600));
        Game.Frames(60);
        Assert.InRange(Fill(grain), 0.01f, 0.99f);
        Set(ModConfig.ShowHudMarker, false);
        Game.Frames(1);
        Assert.False(grain.gameObject.activeSelf || save.gameObject.activeSelf);
        ModConfig.ShowHudMarker.Value = true;
        Game.Frames(1);
        Assert.True(grain.gameObject.activeSelf && save.gameObject.activeSelf);
    }

    /// <summary>J12: the local bubble's start plays the configured sound with a shake and a rumble, its ticks and
    /// end their own, the snapshot runs while it is open; a save plays its sound.</summary>
    [Fact]
    public void BubblePlaysItsSoundsShakeRumbleAndSnapshot()
    {
        var me = FreshRun();
        // The opening ring is put aside: its shooters' shots would land among the bubble's sounds.
        foreach (var e in Enumerable.Range(0, Enemy.AllEnemies.Count).Select(i => Enemy.AllEnemies[i]).ToList()) e.gameObject.SetActive(false);
        Set(ModConfig.FeelSnapshot, true);
        Set(ModConfig.SoundActivation, "buzzsaw throw");
        var camera = Camera.main.transform;
        var rest = camera.localPosition;
        HitTo(me, 0.2f);
        int from = Host.Sounds.Count;
        Assert.True(Game.Until(() => Host.Rumble > 0f && (camera.localPosition - rest).magnitude > 0.01f, 60));
        Assert.True(Game.Until(() => Grain.State != GrainState.Active, 600));
        Lethal(me);
        Game.Frames(1);
        var at = me.transform.position;
        var here = Host.Sounds.Skip(from).Where(s => s.Path.StartsWith("event:") && (s.Position - at).magnitude < 0.01f).Select(s => s.Path.Substring(s.Path.LastIndexOf('/') + 1));
        Assert.Equal(new[] { "Buzzsaw_Throw", "TimerTick", "TimerTick", "TimerTick_FinalSeconds", "TimerTick_FinalSeconds", "Bell_Detonate", "Player_Hurt", "Crystal_Shatter", "Buzzsaw_Throw" }, here);
        var snapshots = Host.Sounds.Skip(from).Where(s => s.Path == "snapshot:/DarkSludge").ToList();
        Assert.True(snapshots.Count == 2 && snapshots[0].Stopped && !snapshots[1].Stopped);
    }

    /// <summary>J10: each Visual.DialStyle builds its own dial over a bubble (the brass one inside the shrine
    /// border) and animates it; the enemies it slows take the look SlowedLook and TimeGhosts ask for, read
    /// frame by frame.</summary>
    [Fact]
    public void DialStylesBuildAnimatedDialsAndSlowedEnemiesTakeTheirLook()
    {
        foreach (var (style, root) in new[] { (DialStyleMode.BrassSepia, "HourglassMage_LastGrainBrass"), (DialStyleMode.Shrine, "HourglassMage_LastGrainShrine"),
                     (DialStyleMode.Game, "HourglassMage_LastGrainDial"), (DialStyleMode.Painted, "HourglassMage_LastGrainClock") })
        {
            Set(ModConfig.DialStyle, style);
            var me = FreshRun();
            var enemy = EnemyAt(me.transform.position + new Vector3(4f, 0f, 0f));
            HitTo(me, 0.2f);
            Game.Frames(30);
            var dial = Shown(root);
            Assert.True(dial != null, root);
            Assert.Equal(me.transform.position.x, dial.transform.position.x);
            // Where its parts stand and how strongly they are tinted.
            string Look() => string.Join(";", dial.GetComponentsInChildren<Transform>().SelectMany(t => new[] { t.localPosition.x, t.localRotation.z, t.localScale.x })
                .Concat(dial.GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial).Where(m => m != null && m.HasProperty("_Color")).Select(m => m.GetColor(Shader.PropertyToID("_Color")).a)));
            var before = Look();
            Game.Frames(45);
            Assert.True(before != Look(), root);
            if (style != DialStyleMode.BrassSepia) continue;
            Assert.NotNull(Shown("HourglassMage_LastGrainBorder"));
            var body = enemy.visualsRoot.GetComponentInChildren<Renderer>();
            Assert.EndsWith("_HourglassGoldRim", body.sharedMaterial.name);
            Set(ModConfig.SlowedLook, SlowedLookMode.Sand);
            Game.Frames(1);
            Assert.DoesNotContain("_HourglassGoldRim", body.sharedMaterial.name);
            Assert.True(enemy.transform.Find("HourglassMage_SlowedSand").GetComponent<ParticleSystem>().isPlaying);
            Set(ModConfig.TimeGhosts, true);
            Game.Frames(1);
            Assert.Null(enemy.transform.Find("HourglassMage_SlowedSand"));
            Assert.Equal(1, TimeGhosts.Count);
        }
    }

    private static Transform Deep(Transform root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name)!;

    /// <summary>The own rig under a body's Animator: the skin's HGM mesh on the HGA's bones, the donor body hidden,
    /// the animator added.</summary>
    private static Transform Rigged(Transform animated, SkinInfo skin)
    {
        var model = animated.Find(OwnRig.ModelName);
        var body = model.Find(skin == Skins.Sandglass ? "HourglassBody" : "HourglassBody." + skin.Key).GetComponent<SkinnedMeshRenderer>();
        byte[] Asset(string file) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, file));
        Assert.Equal(HgaFile.Read(Asset(skin.AnimFile)).Bones.Select(b => b.Name), body.bones.Select(b => b.name));
        Assert.Equal(HgmMesh.Read(Asset(skin.MeshFile)).VertexCount, body.sharedMesh.vertexCount);
        Assert.Equal("HourglassMage_" + Path.GetFileNameWithoutExtension(skin.TextureFile), body.sharedMaterial.GetTexture(Shader.PropertyToID("_BaseMap"))?.name);
        Assert.False(animated.Find("Body").GetComponent<SkinnedMeshRenderer>().enabled);
        Assert.NotNull(animated.GetComponent<HourglassAnimator>());
        return model;
    }

    /// <summary>J7: every body of the character, the select screen's previews and the run's, carries the own rig;
    /// its animator plays the clips (idle, run, flip, select), the head spring and each skin's parts: the clock
    /// hands, the candle flame, the cuckoo.</summary>
    [Fact]
    public void OwnRigBodiesCarryTheSkeletonAndPlayTheirAnimations()
    {
        Set(ModConfig.UnlockAllSkins, true);
        Game.ToLobby();
        Assert.True(Host.ClickCharacter(1000));
        var previews = UnityEngine.Object.FindObjectOfType<CharacterModelVisualizer>().characterModels;
        var models = Skins.All.Select(s => Rigged(previews[(SkinId)s.SkinId].transform, s)).ToArray();
        // A click on an outfit plays the select hop (its clip lifts the Root bone) with the skin's own part.
        Vector3 Minute(Transform model) => Deep(model, OwnRig.MinuteHandName).localRotation * Vector3.up;
        Assert.True(Host.ClickOutfit(1001));
        Game.Frames(1);
        var was = Minute(models[1]);
        // The select sweeps the hands an hour ahead; the minute ticks would turn them 6° a second.
        Assert.True(Game.Until(() => models[1].Find("Root").localPosition.y > 0.1f && (Minute(models[1]) - was).magnitude > 0.5f, 90));
        Assert.True(Host.ClickOutfit(1002));
        var flame = Deep(models[2], OwnRig.FlameName);
        var scale = flame.localScale;
        Assert.True(Game.Until(() => flame.localScale != scale && models[2].Find("Root").localPosition.y > 0.1f, 90));
        Assert.True(Host.ClickOutfit(1003));
        Assert.True(Game.Until(() => Deep(models[3], OwnRig.BirdName).GetComponent<MeshRenderer>().enabled, 90));

        var me = FreshRun(1003);
        var rig = Rigged(me.transform.Find("Visuals"), Skins.Cuckoo);
        Transform root = rig.Find("Root"), hips = root.Find("Hips"), spine = hips.Find("Spine"), head = Deep(rig, "Head");
        Assert.True(Game.Until(() => spine.localPosition.y > 0.205f, 120));
        me.PlayerMotor.SetCurrentMoveValueForTests(new Vector2(1f, 0f));
        Assert.True(Game.Until(() => hips.localPosition.y > 0.515f && Math.Abs(head.localRotation.w) < 0.9999f, 120));
        me.PlayerMotor.SetCurrentMoveValueForTests(Vector2.zero);
        Game.Frames(60);
        HitTo(me, 0.2f);
        Assert.True(Game.Until(() => root.localPosition.y > 0.1f && Deep(rig, OwnRig.BirdName).GetComponent<MeshRenderer>().enabled, 60));
        was = Minute(rig);
        Game.Frames(2);
        Assert.NotEqual(was, Minute(rig));
    }

    /// <summary>The gold rim lights up to GoldRim.MaxEnemies of the enemies a bubble holds, no fewer.</summary>
    [Fact]
    public void GoldRimLightsUpToItsCapOfEnemies()
    {
        var me = FreshRun();
        for (int i = 0; i < 30; i++) EnemyAt(me.transform.position + Quaternion.Euler(0f, 12f * i, 0f) * new Vector3(0f, 0f, 5f));
        HitTo(me, 0.2f);
        Game.Frames(10);
        int lit = 0;
        foreach (var e in Enemy.AllEnemies)
            if (e.visualsRoot.GetComponentInChildren<Renderer>().sharedMaterial.name.EndsWith("_HourglassGoldRim")) lit++;
        Assert.Equal(GoldRim.MaxEnemies, lit);
    }

    /// <summary>The brass dial applies BrassTiming's curves as the bubble runs: its size pops in after
    /// the impact and shrinks with the release, its hand steps a tick a second.</summary>
    [Fact]
    public void BrassDialFollowsItsTimingCurves()
    {
        Set(ModConfig.DialStyle, DialStyleMode.BrassSepia);
        var me = FreshRun();
        HitTo(me, 0.2f);
        Game.Frames(1);
        var dial = Shown("HourglassMage_LastGrainBrass").transform.Find("Dial");
        var hand = dial.Find("HandPivot");
        // Through the pop, the first tick's ease and the release.
        foreach (int frames in new[] { 24, 6, 60, 12, 200, 40 })
        {
            Game.Frames(frames);
            float el = Time.time - Grain.StateStart, rem = Grain.ActiveRemaining(Time.time);
            Near(LastGrainSystem.Radius * BrassTiming.Scale(el, rem), dial.localScale.x);
            var want = Quaternion.Euler(0f, 0f, -BrassTiming.HandAngle(el, rem)) * Vector3.up;
            Assert.True((hand.localRotation * Vector3.up - want).magnitude < 1e-3f, $"hand at {el} s");
        }
    }
}
