// Stand-in for the game's run: the "Run" scene's build (managers, camera, HUD with its frenzy marker, spell
// overview and store panel, the level-up effect, the players spawned from their skins' GameplayPrefab, a statue
// and a crate near the start) and the run director, which spawns enemies around the players (on the host),
// and ends the run with the end screen once every player is dead. Kept objects and prefabs come at boot.
using System;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static partial class GameScenes
{
    static partial void BootRun()
    {
        RunAssets.Load();
        Kept<HapticsManager>("HapticsManager");
        var list = NetworkManager.Singleton.NetworkConfig.Prefabs.NetworkPrefabsLists[0].List;
        foreach (var p in new[] { RunAssets.Grunt, RunAssets.Spitter, RunAssets.Seeker, RunAssets.Statue, RunAssets.Crate })
            list.Add(new NetworkPrefab { Prefab = p.gameObject });
    }

    static partial void BuildRun(Scene scene)
    {
        var nm = NetworkManager.Singleton;
        if (!nm.IsListening) nm.StartHost();
        Time.timeScale = 1f;
        RunStats.Clear();
        GameRandom.Reseed(7);
        var run = new GameObject("RunManagers");
        run.AddComponent<GameplayPlayerManager>();
        run.AddComponent<PartyLevelManager>();
        run.AddComponent<StoreManager>().storeInventoryGeneratorFactory = new StoreInventoryGeneratorFactory { storeItemDatabase = RunAssets.Store };
        run.AddComponent<DamagePopupManager>();
        run.AddComponent<BuffApplier>();
        var director = run.AddComponent<RunDirector>();

        var rig = new GameObject("CameraRig");
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.SetParent(rig.transform, false);
        cam.transform.localPosition = new Vector3(0f, 14f, -10f);
        cam.transform.localRotation = Quaternion.Euler(54.5f, 0f, 0f);
        cam.AddComponent<Camera>();
        cam.AddComponent<CameraShaker>();
        director.Rig = rig.transform;

        var fx = UnityEngine.Object.Instantiate(RunAssets.LevelUpEffect);
        fx.AddComponent<LevelUpEffectsTrigger>().effect = fx.transform.Find("Burst").GetComponent<ParticleSystem>();
        director.EndScreenRoot = Hud();

        var local = SingletonPersistent<LocalPlayer>.Instance;
        if (local != null) local.RunInProgress = true;
        var clients = new System.Collections.Generic.List<ulong>();
        if (nm.IsServer) foreach (var c in nm.ConnectedClients) clients.Add(c.Key);
        else
        {
            // The host's spawns reach a client: its host's player (and any other peer's) and its own.
            clients.AddRange(nm.Peers.Keys);
            if (local != null) clients.Add(nm.LocalClientId);
        }
        int i = 0;
        foreach (var client in clients)
        {
            // Each player on the character and skin its own game picked.
            bool mine = client == nm.LocalClientId && local != null;
            nm.Peers.TryGetValue(client, out var peer);
            RunDirector.SpawnPlayer(client, mine ? local.GetSelectedCharacter() : peer?.Character ?? default,
                mine ? local.GetSelectedSkin() : peer?.Skin ?? default, new Vector3(2f * i++, 0f, 0f));
        }
        if (nm.IsServer)
        {
            RunDirector.Spawn(RunAssets.Statue, new Vector3(6f, 0f, 5f));
            RunDirector.Spawn(RunAssets.Crate, new Vector3(-5f, 0f, 4f));
        }
    }

    private static GameObject Ui(Transform parent, string name)
    {
        var go = new GameObject(name);
        RectTransform.On(go);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>The HUD: the bar with the frenzy marker, the spell overview, the store panel and the (hidden) end screen.</summary>
    private static Transform Hud()
    {
        var hud = Ui(null, "HUD").transform;
        var bar = Ui(hud, "XpBar");
        ((RectTransform)bar.transform).sizeDelta = new Vector2(1100f, 40f);
        var marker = Ui(bar.transform, "FrenzyMarker");
        var controller = new RuntimeAnimatorController { name = "FrenzyMarker" };
        foreach (var p in new[] { "FrenzyActive", "FrenzyReady" })
            controller.Parameters.Add(new AnimatorControllerParameter { name = p, type = AnimatorControllerParameterType.Bool });
        var frenzy = marker.AddComponent<FrenzyMarker>();
        frenzy.animator = marker.AddComponent<Animator>();
        frenzy.animator.runtimeAnimatorController = controller;
        frenzy.frenzyUIDisplay = Ui(marker.transform, "Display");
        frenzy.frenzyUIDisplay.AddComponent<Image>();
        frenzy.frenzyCooldownIndicator = Ui(marker.transform, "Cooldown").AddComponent<Image>();
        frenzy.frenzyCooldownIndicator.fillAmount = 0f;

        Ui(hud, "SpellOverview").AddComponent<GameplaySpellOverviewUI>();

        var store = Ui(hud, "StorePanel");
        var panel = store.AddComponent<StorePanel>();
        panel.Cards = Ui(store.transform, "Cards").transform;
        panel.Details = Ui(store.transform, "Details").transform;
        var row = Ui(store.transform, "VariantRow");
        row.SetActive(false);
        panel.VariantRow = row.AddComponent<SpellVariantEntry>();
        var description = Ui(row.transform, "Description");
        description.AddComponent<TextMeshProUGUI>();
        panel.VariantRow.variantShortDescription = description.AddComponent<LocalizeStringEvent>();
        panel.VariantRow.variantShortDescription.Table = Strings;
        panel.VariantRow.variantStacks = Ui(row.transform, "Stacks").AddComponent<TextMeshProUGUI>();

        var end = Ui(hud, "EndScreen");
        end.SetActive(false);
        return end.transform;
    }
}

/// <summary>Runs the run: enemies spawned around the players on the host, faster as the party levels up; the camera
/// on the local player; the end.</summary>
internal class RunDirector : Singleton<RunDirector>
{
    private const int Cap = 16;

    internal int Kills;
    internal Transform Rig, EndScreenRoot;
    internal bool Ended;
    private float _nextSpawn;

    public RunDirector(System.IntPtr pointer) : base(pointer) { }

    private static bool IsServer => NetworkManager.Singleton is { IsServer: true };

    /// <summary>A networked object of the run: spawned by the host (on a client, as its host would spawn it).</summary>
    internal static GameObject Spawn(NetworkObject prefab, Vector3 at)
    {
        var go = Instantiate(prefab.gameObject);
        go.transform.position = at;
        var net = go.GetComponent<NetworkObject>();
        var nm = NetworkManager.Singleton;
        if (nm.IsServer) net.Spawn();
        else net.SpawnOn(nm, NetworkManager.ServerClientId);
        return go;
    }

    /// <summary>An enemy, its health grown with the party's level.</summary>
    internal static Enemy SpawnEnemy(NetworkObject prefab, Vector3 at)
    {
        var enemy = Spawn(prefab, at).GetComponent<Enemy>();
        int level = NetworkSingleton<PartyLevelManager>.Instance?.GetLevel() ?? 1;
        enemy.hitbox.HealthContainer.Fill(enemy.Health * (1f + 0.1f * (level - 1)));
        return enemy;
    }

    /// <summary>A player's body from their skin's GameplayPrefab (the character's default skin when the skin is not
    /// theirs), with identity, stats, health, hitbox, motor and spells; it starts with the character's spell.</summary>
    internal static GameplayPlayer SpawnPlayer(ulong client, CharacterId characterId, SkinId skinId, Vector3 at)
    {
        var character = CharacterResourceRepository.Get(characterId) ?? CharacterResourceRepository.Get(default(CharacterId));
        var skin = CharacterSkinResourceRepository.Get(skinId);
        if (skin == null || !character.Owns(skin.SkinId)) skin = CharacterSkinResourceRepository.Get(character.DefaultSkin);
        var body = Instantiate(skin.GameplayPrefab.gameObject);
        body.transform.position = at;
        var health = body.AddComponent<PlayerHealthContainer>();
        health.Fill(150f);
        var motor = body.AddComponent<PlayerMotor>();
        motor.mover = body.AddComponent<PlayerMover>();
        var player = body.AddComponent<GameplayPlayer>();
        player.HealthContainer = health;
        player.PlayerMotor = motor;
        var identity = body.AddComponent<GameplayPlayerIdentity>();
        identity.Character = character;
        identity.SkinResource = skin;
        identity.stats = new PlayerStats(character);
        identity.currentGameplayPlayer = body.GetComponent<NetworkObject>();
        var hitbox = new GameObject("Hitbox");
        hitbox.transform.SetParent(body.transform, false);
        hitbox.AddComponent<Hitbox>().HealthContainer = health;
        var nm = NetworkManager.Singleton;
        if (nm.IsServer) identity.currentGameplayPlayer.SpawnAsPlayerObject(client);
        else identity.currentGameplayPlayer.SpawnOn(nm, client);
        var manager = Singleton<GameplayPlayerManager>.Instance;
        manager?.Identities.Add(identity);
        manager?.AlivePlayers.Add(player);
        body.AddComponent<SpellEquipper>().EquipSpell(character.StartingSpell(skin.SkinId));
        return player;
    }

    private void Start()
    {
        if (!IsServer) return;
        var centre = Centre();
        for (int i = 0; i < 6; i++)
            SpawnEnemy(i == 2 ? RunAssets.Spitter : i == 4 ? RunAssets.Seeker : RunAssets.Grunt, centre + Quaternion.Euler(0f, 60f * i, 0f) * (Vector3.forward * 13f));
        var hunted = SpawnEnemy(RunAssets.Grunt, centre + new Vector3(0f, 0f, 20f));
        hunted.gameObject.AddComponent<HuntTarget>();
        hunted.hitbox.HealthContainer.Fill(hunted.Health * 3f);
        hunted.SlowResistance = 0.5f;
    }

    private static Vector3 Centre()
    {
        var alive = Singleton<GameplayPlayerManager>.Instance?.AlivePlayers;
        return alive != null && alive.Count > 0 ? alive[GameRandom.Next(alive.Count)].transform.position : Vector3.zero;
    }

    private void Update()
    {
        if (Ended) return;
        var players = Singleton<GameplayPlayerManager>.Instance;
        if (players != null && players.Identities.Count > 0 && players.AlivePlayers.Count == 0) { End(); return; }
        if (!IsServer || Time.deltaTime <= 0f || Time.time < _nextSpawn) return;
        int level = NetworkSingleton<PartyLevelManager>.Instance?.GetLevel() ?? 1, roll = GameRandom.Next(20);
        _nextSpawn = Time.time + Math.Max(1f, 3f - 0.2f * (level - 1));
        if (Enemy.AllEnemies.Count >= Cap) return;
        var kind = level >= 5 && roll < 4 ? RunAssets.Seeker : level >= 3 && roll < 9 ? RunAssets.Spitter : RunAssets.Grunt;
        var away = Quaternion.Euler(0f, GameRandom.Next() * 360f, 0f) * (Vector3.forward * (14f + 4f * GameRandom.Next()));
        SpawnEnemy(kind, Centre() + away);
    }

    /// <summary>The camera rig follows the local player.</summary>
    private void LateUpdate()
    {
        var alive = Singleton<GameplayPlayerManager>.Instance?.AlivePlayers;
        if (Rig == null || alive == null) return;
        foreach (var p in alive) if (p.IsOwner) { Rig.position = p.transform.position; return; }
    }

    /// <summary>The end screen; the run stands still behind it.</summary>
    internal void End()
    {
        if (Ended) return;
        Ended = true;
        Time.timeScale = 0f;
        var local = SingletonPersistent<LocalPlayer>.Instance;
        if (local != null) { local.RunInProgress = false; local.Save(); }
        EndScreen.Show(EndScreenRoot);
    }

    /// <summary>From the end screen back to the lobby, the session over.</summary>
    internal void Leave()
    {
        Time.timeScale = 1f;
        NetworkManager.Singleton?.Shutdown();
        SceneManager.LoadScene(GameScenes.Lobby);
    }
}
