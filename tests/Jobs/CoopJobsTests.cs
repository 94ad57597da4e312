using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Spell;
using StandInHost;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;

namespace SpellBrigadeHourglassMage.Jobs;

/// <summary>J18-J20: co-op sync, friendly-fire cogs and the spell's UI. The remote game is the host's
/// stand-in peer; its named messages carry CogSync's 3-byte length prefix.</summary>
[Collection("Game")]
public class CoopJobsTests
{
    private const string Hello = "SpellBrigadeHourglassMage.CogHello", State = "SpellBrigadeHourglassMage.CogState";
    private const string AllyHit = "SpellBrigadeHourglassMage.AllyHit", AllyStrike = "SpellBrigadeHourglassMage.AllyStrike";

    /// <summary>J18: a client with the mod says hello; the host sends it its cog events, snapshots, damage
    /// numbers and (once the Orb has an element) its cogs' element effects.</summary>
    [Fact]
    public void HostSendsItsCogsToAClientWithTheMod()
    {
        var client = CoopRun(asHost: true);
        try
        {
            Host.SendFrom(client, Hello, Framed(CogSyncCodec.Hello()));
            Assert.Contains($"client {client} has the mod", Game.Log);
            for (int i = 0; i < 100 && !Batches(client).Any(b => b.Events.Any(e => e.Kind == CogEventKind.Proc)); i++)
            {
                // The store's element for the Orb, so the cogs' hits set element effects.
                var cards = Host.StoreCards.ToList();
                if (cards.Count > 0) Host.PickStoreCard(System.Math.Max(0, cards.FindIndex(c => c.StartsWith("Orb: "))));
                Game.Frames(60);
            }
            var batches = Batches(client);
            foreach (var kind in new[] { CogEventKind.Stick, CogEventKind.Tick, CogEventKind.Damage, CogEventKind.Proc })
                Assert.Contains(batches, b => b.Events.Any(e => e.Kind == kind));
            Assert.Contains(batches, b => b.Full && b.Events.Any(e => e.Kind == CogEventKind.State));
        }
        finally { Leave(); }
    }

    /// <summary>J18: a client says hello, then shows the host's cog on its own copy of the enemy
    /// (placed by the host's snapshot), the host's damage number and its element effect.</summary>
    [Fact]
    public void ClientShowsTheHostsCogsNumbersAndEffects()
    {
        var host = CoopRun(asHost: false);
        try
        {
            Assert.Equal(Framed(CogSyncCodec.Hello()), Assert.Single(Host.SentTo(host, Hello)).Bytes);
            var id = Host.SpawnEnemy(new Vector3(5f, 0f, 5f));
            var enemy = Enumerable.Range(0, Enemy.AllEnemies.Count).Select(i => Enemy.AllEnemies[i]).Single(e => e.NetworkObjectId == id);
            var at = enemy.transform.position + Vector3.up * 2.5f;
            Host.SendFrom(host, State, Framed(CogSyncCodec.Encode(new[]
            {
                new CogEvent { Kind = CogEventKind.Stick, Enemy = id, Element = (ushort)ElementType.Fire, X = at.x, Y = at.y, Z = at.z },
                new CogEvent { Kind = CogEventKind.Damage, Enemy = id, Radius = 37f, X = 37f, Flags = 1 },
                new CogEvent { Kind = CogEventKind.Proc, Enemy = id, Flags = (byte)ProcKind.FireBurn, X = 2f },
            }, false)));
            Game.Frames(1);
            var cog = Assert.Single(Object.FindObjectsOfType(Il2CppType.Of<GameObject>()).OfType<GameObject>(), g => g.name == "HourglassMage_StuckCog");
            Assert.True((at - cog.transform.position).magnitude < 0.01f);
            Assert.Contains(Host.DamageNumbers, d => d.Damage == 37f && d.Critical);
            Assert.True(enemy.GetComponentInChildren<FireVisualizer>().GetComponent<ParticleSystem>().isPlaying);

            Host.SendFrom(host, State, Framed(CogSyncCodec.Encode(new[] { new CogEvent { Kind = CogEventKind.State, Enemy = id,
                Element = (ushort)ElementType.Fire, Fill = 128, OffY = 3f, X = at.x, Y = at.y, Z = at.z } }, true)));
            Game.Frames(2);
            Assert.True((enemy.transform.position + Vector3.up * 3f - cog.transform.position).magnitude < 0.01f);
        }
        finally { Leave(); }
    }

    /// <summary>J19: a client with the mod reports that the host's Horatio hurt its player; a cog sticks in
    /// that player on the host, and its ticks and pop are struck back at the client.</summary>
    [Fact]
    public void AllyHitOnTheHostSticksACogAndStrikesBack()
    {
        var client = CoopRun(asHost: true);
        try
        {
            Host.SendFrom(client, Hello, Framed(CogSyncCodec.Hello()));
            Host.SendFrom(client, AllyHit, Framed(AllyCodec.EncodeHit(client, 0, 12f, (ushort)ElementType.None, true)));
            Assert.Contains($"a cog of client 0 stuck in player {client}", Game.Log);
            List<(ulong Target, ulong Owner, float Damage, ushort Element, bool Pop, float CritBonus)> Strikes() =>
                Host.SentTo(client, AllyStrike).Select(m => AllyCodec.DecodeStrike(Payload(m))!.Value).ToList();
            Assert.True(Game.Until(() => Strikes().Any(s => s.Pop), 600));
            Assert.Contains(Strikes(), s => !s.Pop);
            Assert.All(Strikes(), s => Assert.Equal((client, 0UL), (s.Target, s.Owner)));
        }
        finally { Leave(); }
    }

    /// <summary>J19: on a client, a hit of the host's Orb on this player, the host playing the Hourglass
    /// Mage, is reported to the host as a bolt, and the host's strike is applied to this player.</summary>
    [Fact]
    public void ClientReportsAnAllyHitAndTakesTheStrike()
    {
        var host = CoopRun(asHost: false, peerCharacter: 1000);
        try
        {
            var me = NetworkManager.Singleton.LocalClientId;
            var health = Object.FindObjectsOfType(Il2CppType.Of<PlayerHealthContainer>()).OfType<PlayerHealthContainer>().Single(h => h.IsOwner);
            health.GetComponentInChildren<Hitbox>().Hit(new PlayerSpellDamageInfo(0, SpellType.Orb) { Damage = 12f });
            var hit = AllyCodec.DecodeHit(Payload(Assert.Single(Host.SentTo(host, AllyHit))))!.Value;
            Assert.Equal((me, 0UL, 12f, true), (hit.Target, hit.Source, hit.Lost, hit.Bolt));

            float before = health.CurrentHealth;
            Host.SendFrom(host, AllyStrike, Framed(AllyCodec.EncodeStrike(me, 0, 20f, (ushort)ElementType.None, true, 0f)));
            Assert.Equal(before - 20f, health.CurrentHealth, 3);
        }
        finally { Leave(); }
    }

    /// <summary>J20: the select screen, the in-run overview and the end screen show Borrowed Time under its
    /// own name and icon; its texts go into the string table, again after a locale switch.</summary>
    [Fact]
    public void SpellShownUnderItsOwnNameAndIcon()
    {
        Game.ToLobby();
        var icon = TextureFiles.Sprite(SpellUi.IconFile);
        Assert.True(Host.ClickCharacter(1000) && Host.ClickOutfit(1000));
        var select = Object.FindObjectOfType<InitialSpellVisualizer>();
        Assert.Contains(select.GetComponentsInChildren<TextMeshProUGUI>(true), t => t.text == "Borrowed Time");
        Assert.Contains(select.GetComponentsInChildren<Image>(true), i => i.sprite == icon);

        Game.ToRun();
        Assert.Equal(icon, Object.FindObjectOfType<GameplaySpellOverviewUI>().transform.Find("Spell_0_Orb").GetComponent<Image>().sprite);

        Assert.True(Host.EndRun());
        var entry = Object.FindObjectsOfType(Il2CppType.Of<SpellEntry>()).OfType<SpellEntry>().Single(e => e.name == "SpellEntry_Orb");
        Assert.Contains(entry.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "Borrowed Time");
        Assert.Equal(icon, entry.transform.Find("Icon").GetComponent<Image>().sprite);
        Host.LeaveEndScreen();

        LocalizationSettings.SelectedLocale = Locale.CreateLocale("de");
        try
        {
            Assert.True(Game.Until(() => LocalizationSettings.StringDatabase.GetTable("Localization_Strings")
                .GetEntry(SpellTexts.TitleKey)?.Value == "Borrowed Time", 120));
        }
        finally { LocalizationSettings.SelectedLocale = Locale.CreateLocale("en"); }
    }

    // ---- the session ----

    private static byte[] Framed(byte[] payload) =>
        new[] { (byte)payload.Length, (byte)(payload.Length >> 8), (byte)(payload.Length >> 16) }.Concat(payload).ToArray();

    private static byte[] Payload(NamedMessage m)
    {
        Assert.Equal(m.Bytes.Length - 3, m.Bytes[0] | m.Bytes[1] << 8 | m.Bytes[2] << 16);
        return m.Bytes[3..];
    }

    /// <summary>The cog batches the local host sent <paramref name="client"/>, each one readable.</summary>
    private static List<(List<CogEvent> Events, bool Full)> Batches(ulong client) =>
        Host.SentTo(client, State).Select(m => CogSyncCodec.Decode(Payload(m)) ?? throw new Xunit.Sdk.XunitException("unreadable batch")).ToList();

    /// <summary>A run as the Hourglass Mage with a remote game in the session: the local game hosts and the
    /// remote one joins it, or the remote one hosts and the local game joins (its lobby, then its run); the
    /// remote game's player on <paramref name="peerCharacter"/>. Returns the remote game's client id.</summary>
    private static ulong CoopRun(bool asHost, int peerCharacter = 0)
    {
        Game.ToLobby();
        var nm = NetworkManager.Singleton;
        Assert.True(asHost ? nm.StartHost() : nm.StartClient());
        var peer = Host.ConnectPeer(peerCharacter);
        Game.Frames(2);
        Game.ToRun();
        Game.Frames(2);
        return peer;
    }

    /// <summary>The run ends and the session with it, so the next test starts from a solo lobby.</summary>
    private static void Leave()
    {
        Host.EndRun();
        Host.LeaveEndScreen();
        Game.Frames(2);
    }
}
