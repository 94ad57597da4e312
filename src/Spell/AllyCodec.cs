using System;
using System.IO;

namespace SpellBrigadeHourglassMage.Spell;

// Hit and strike records for sync between players. Version-prefixed so a foreign version
// is ignored.
public static class AllyCodec
{
	public const byte Protocol = 1;

	// Wire: protocol, target u64, source u64, lost f32, element u16, bolt u8.
	public static byte[] EncodeHit(ulong target, ulong source, float lost, ushort element, bool bolt)
	{
		// 1 + 8 + 8 + 4 + 2 + 1 = 24 bytes, the exact length DecodeHit demands; BinaryWriter
		// writes little-endian.
		using var memory = new MemoryStream(24);
		using var w = new BinaryWriter(memory);
		w.Write(Protocol);
		w.Write(target);
		w.Write(source);
		w.Write(lost);
		w.Write(element);
		w.Write(bolt ? (byte)1 : (byte)0);
		w.Flush();
		return memory.ToArray();
	}

	// Null on a foreign version or a non-finite / non-positive amount.
	public static (ulong Target, ulong Source, float Lost, ushort Element, bool Bolt)? DecodeHit(byte[] data)
	{
		// Offsets: target 1, source 9, lost 17, element 21, bolt 23. Only the amount is checked;
		// ids and element pass as sent.
		if (data == null || data.Length != 24 || data[0] != Protocol) return null;
		var lost = BitConverter.ToSingle(data, 17);
		if (!(lost > 0f) || float.IsInfinity(lost)) return null;
		return (BitConverter.ToUInt64(data, 1), BitConverter.ToUInt64(data, 9), lost,
			BitConverter.ToUInt16(data, 21), data[23] != 0);
	}

	// Wire: protocol, target u64, owner u64, damage f32, element u16, pop u8, critBonus f32.
	public static byte[] EncodeStrike(ulong target, ulong owner, float damage, ushort element, bool pop,
		float critBonus)
	{
		// 1 + 8 + 8 + 4 + 2 + 1 + 4 = 28 bytes, the exact length DecodeStrike demands.
		using var memory = new MemoryStream(28);
		using var w = new BinaryWriter(memory);
		w.Write(Protocol);
		w.Write(target);
		w.Write(owner);
		w.Write(damage);
		w.Write(element);
		w.Write(pop ? (byte)1 : (byte)0);
		w.Write(critBonus);
		w.Flush();
		return memory.ToArray();
	}

	// Null on a foreign version, a non-finite / non-positive amount or a NaN crit bonus.
	public static (ulong Target, ulong Owner, float Damage, ushort Element, bool Pop, float CritBonus)? DecodeStrike(
		byte[] data)
	{
		if (data == null || data.Length != 28 || data[0] != Protocol) return null;
		var damage = BitConverter.ToSingle(data, 17);
		// The crit bonus sits at 24, after the pop byte at 23; zero, negative and infinite values
		// are accepted.
		var critBonus = BitConverter.ToSingle(data, 24);
		if (!(damage > 0f) || float.IsInfinity(damage) || float.IsNaN(critBonus)) return null;
		return (BitConverter.ToUInt64(data, 1), BitConverter.ToUInt64(data, 9), damage,
			BitConverter.ToUInt16(data, 21), data[23] != 0, critBonus);
	}
}
