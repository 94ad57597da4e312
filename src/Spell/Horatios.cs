using System;
using System.Collections.Generic;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

// Players whose character wears the Borrowed Time skin, keyed by client and rebuilt every tick,
// plus the host spell whose attributes the skin retunes for them.
internal static class Horatios
{
	/// <summary>
	/// Players wearing the skin this tick, keyed by owner client id; emptied at the start of every
	/// Tick so a player who leaves or changes skin drops out.
	/// </summary>
	private static readonly Dictionary<ulong, GameplayPlayerIdentity> ByClient = [];
	/// <summary>
	/// Native pointers of attribute sets already retuned, so each set is tuned only once while
	/// listed; ProjectileDamage multiplies the current base, so a second pass would compound it.
	/// </summary>
	private static readonly HashSet<nint> Tuned = [];

	public static bool Active { get; private set; }
	public static SpellType Host { get; private set; } = SpellType.Orb;
	public static int Count => ByClient.Count;
	public static GameplayPlayerIdentity LocalHoratio { get; private set; }
	public static bool LastRunHoratio { get; private set; }

	public static void Init()
	{
		// Host falls back to Orb for any configured spell other than Orb or WebLine.
		Active = SpellConfig.Enabled.Value;
		var host = SpellConfig.HostSpell.Value;
		switch (host)
		{
			case SpellType.Orb:
			case SpellType.WebLine:
				break;
			default:
				// Only projectile spells can host the skin.
				ModLog.Warn($"BorrowedTime.HostSpell {host} isn't a projectile spell; using Orb.");
				host = SpellType.Orb;
				break;
		}

		Host = host;
	}

	public static bool IsHoratio(ulong clientId) => ByClient.ContainsKey(clientId);

	public static GameplayPlayerIdentity Get(ulong clientId) =>
		ByClient.TryGetValue(clientId, out var identity) ? identity : null;

	// The local player's identity whether or not the skin is active on it.
	public static GameplayPlayerIdentity LocalAny { get; private set; }

	public static void Tick()
	{
		ByClient.Clear();
		LocalHoratio = null;
		LocalAny = null;
		var manager = GameplayPlayerManager.Instance;
		if (manager == null || manager.Identities == null) return;
		var identities = manager.Identities;
		var local = false;
		for (int index = 0, count = identities.Count; index < count; index++)
		{
			var identity = identities[index];
			if (identity == null) continue;

			// Any owned identity marks the local player present, even one on another character.
			if (identity.IsOwner) local = true;
			// Identities that don't wear our character are skipped.
			if (!CharacterSetup.IsOurs(identity.Character)) continue;
			if (identity.IsOwner) LocalAny = identity;
			// Skin-only per client.
			if (!Active || !SkinUnlocks.HoldsBorrowedTime(SkinOf(identity))) continue;

			ByClient[identity.OwnerClientId] = identity;
			if (identity.IsOwner) LocalHoratio = identity;
			Tune(identity);
		}

		if (!Active) return;
		// Remembers whether the local player wore the skin, while the local player is present.
		if (local) LastRunHoratio = LocalHoratio != null;
		if (ByClient.Count > 0) Warmup.Once();
	}

	private static int SkinOf(GameplayPlayerIdentity identity)
	{
		var resource = identity.SkinResource;
		// A missing skin resource reads as id 1000 and is checked like any other id.
		return resource != null ? (int)resource.SkinId : Ids.SkinId;
	}

	private static void Tune(GameplayPlayerIdentity identity)
	{
		var attributes = Attributes(identity);
		if (attributes == null || Tuned.Contains(attributes.Pointer)) return;
		// Past 256 entries the set keeps only the sets of the players in the match, which are
		// tuned already; every other set counts as untuned again.
		if (Tuned.Count > 256)
		{
			var live = new HashSet<nint>();
			foreach (var i in GameplayPlayerManager.Instance.Identities) { var a = Attributes(i); if (a != null) live.Add(a.Pointer); }
			Tuned.IntersectWith(live);
		}
		Tuned.Add(attributes.Pointer);

		var settings = SpellConfig.Settings();
		var changes = new List<string>();
		foreach (Stat stat in attributes.Stats)
		{
			if (stat == null) continue;
			var before = stat.baseValue;
			float after;
			switch (stat.StatType)
			{
				case StatType.SpreadsPerSecond:
					// Cooldown 4 s gives a fire rate of 0.25 per second.
					after = BorrowedTimeMath.FireRateFor(settings.Cooldown);
					break;
				case StatType.ProjectileDamage:
					// Damage scales the existing base: 20 with factor 0.5 becomes 10. The other
					// two stats are set outright.
					after = before * settings.BoltDamageFactor;
					break;
				case StatType.NumProjectiles:
					after = settings.Bolts;
					break;
				default:
					continue;
			}

			stat.baseValue = after;
			changes.Add(FormattableString.Invariant($"{stat.StatType} {before:0.###} -> {after:0.###}"));
		}

		// Only the first 8 tunings are logged.
		if (_loggedTune++ < 8)
			ModLog.Info($"Borrowed Time: tuned {Host} for client {identity.OwnerClientId}: {string.Join(", ", changes)}.");
	}

	private static int _loggedTune;

	public static SpellAttributes Attributes(GameplayPlayerIdentity identity) =>
		identity?.stats?.attributeForSpells != null && identity.stats.attributeForSpells.ContainsKey(Host)
			? identity.stats.attributeForSpells[Host]
			: null;

	// Cheap reads of one spell attribute through the game's own modifier pipeline, with the
	// unmodified table value beside it for scaling.
	public static (float Value, float Base) Stat(GameplayPlayerIdentity identity, StatType type)
	{
		var attributes = Attributes(identity);
		// (1, 1) is a neutral ratio, so ScaleByStat leaves the value unchanged.
		if (attributes == null) return (1f, 1f);
		var baseStat = attributes.GetStat(type);
		if (baseStat == null) return (1f, 1f);
		return (identity.stats.GetSpellValue(Host, type), baseStat.baseValue);
	}
}
