/*
 * Packs batches of cog events into byte arrays and unpacks them, and builds and checks a one-byte
 * hello. A batch starts with a 4-byte header (protocol byte, snapshot flag byte, ushort count),
 * followed by records. Each record is a kind byte followed by only the fields that kind carries.
 * Encode and Decode must write and read the same fields in the same order for each kind. Decode
 * returns null for any payload whose header, kind or length doesn't match, so a peer on another
 * protocol number is ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SpellBrigadeHourglassMage.Spell;

// One cog event on one enemy; which fields are on the wire depends on the kind.
public struct CogEvent
{
	/// <summary>
	/// Kind decides which of the fields below are written. Fields that a kind doesn't carry decode
	/// as zero.
	/// </summary>
	public CogEventKind Kind;
	public ulong Enemy;
	public ulong Owner;
	public ushort Element;
	/// <summary>
	/// Fill is quantised to 0..255 by FillByte and read back through FillValue.
	/// </summary>
	public byte Fill;
	// State: the cog's offset.
	public float OffX, OffY, OffZ;
	// Position of the event.
	public float X, Y, Z;
	public byte Flags;
	// Pop: the blast radius.
	public float Radius;

	/// <summary>
	/// NaN becomes 0, and the value is clamped to 0..1 and then scaled and rounded. For example,
	/// 0.5 gives 127.5, which Math.Round takes to the even value 128.
	/// </summary>
	public static byte FillByte(float fill) =>
		(byte)Math.Round(Math.Max(0f, Math.Min(1f, float.IsNaN(fill) ? 0f : fill)) * 255f);

	/// <summary>
	/// The round trip is not exact: 128 reads back as about 0.502.
	/// </summary>
	public float FillValue => Fill / 255f;
}

// Count-prefixed event batches with a full-snapshot flag, versioned by a leading protocol
// byte.
public static class CogSyncCodec
{
	/// <summary>
	/// A peer's batches and hello must carry this same byte, or Decode and IsCompatibleHello reject
	/// them.
	/// </summary>
	public const byte Protocol = 3;
	/// <summary>
	/// Caps a batch at a size that fits the ushort count field.
	/// </summary>
	public const int MaxEvents = 1024;

	public static byte[] Encode(IReadOnlyList<CogEvent> events, bool fullSnapshot)
	{
		// Events past MaxEvents are dropped, not carried into a second batch.
		var count = Math.Min(events.Count, MaxEvents);
		// The capacity is only an initial size. The largest record, State, is 36 bytes.
		using var memory = new MemoryStream(4 + count * 40);
		using var w = new BinaryWriter(memory);
		w.Write(Protocol);
		w.Write((byte)(fullSnapshot ? 1 : 0));
		w.Write((ushort)count);
		for (int i = 0; i < count; i++)
		{
			var e = events[i];
			w.Write((byte)e.Kind);
			// Damage writes X before Element, and Proc writes X before Radius. Decode mirrors
			// these orders exactly.
			switch (e.Kind)
			{
				case CogEventKind.State:
					w.Write(e.Enemy);
					w.Write(e.Element);
					w.Write(e.Fill);
					w.Write(e.OffX);
					w.Write(e.OffY);
					w.Write(e.OffZ);
					w.Write(e.X);
					w.Write(e.Y);
					w.Write(e.Z);
					break;
				case CogEventKind.Stick:
					w.Write(e.Enemy);
					w.Write(e.Element);
					w.Write(e.X);
					w.Write(e.Y);
					w.Write(e.Z);
					break;
				case CogEventKind.Pop:
					w.Write(e.Enemy);
					w.Write(e.Element);
					w.Write(e.Flags);
					w.Write(e.Radius);
					w.Write(e.X);
					w.Write(e.Y);
					w.Write(e.Z);
					break;
				case CogEventKind.Flight:
					w.Write(e.Enemy);
					w.Write(e.Flags);
					w.Write(e.X);
					w.Write(e.Y);
					w.Write(e.Z);
					break;
				case CogEventKind.Tick:
					w.Write(e.Enemy);
					w.Write(e.Element);
					w.Write(e.Fill);
					w.Write(e.Flags);
					break;
				case CogEventKind.Damage:
					w.Write(e.Enemy);
					w.Write(e.Owner);
					w.Write(e.Radius);
					w.Write(e.X);
					w.Write(e.Element);
					w.Write(e.Flags);
					w.Write(e.Fill);
					break;
				case CogEventKind.Proc:
					w.Write(e.Enemy);
					w.Write(e.Element);
					w.Write(e.Flags);
					w.Write(e.X);
					w.Write(e.Radius);
					break;
				default:
					// An unknown kind throws before any array is returned.
					throw new ArgumentException($"unknown cog event kind {(byte)e.Kind}");
			}
		}

		w.Flush();
		return memory.ToArray();
	}

	// Null on a foreign version or a truncated/over-long payload; a valid decode never
	// throws.
	public static (List<CogEvent> Events, bool FullSnapshot)? Decode(byte[] data)
	{
		// Four bytes is the header, so a shorter array cannot hold one.
		if (data == null || data.Length < 4 || data[0] != Protocol) return null;
		try
		{
			using var memory = new MemoryStream(data, false);
			using var r = new BinaryReader(memory);
			// Skips the protocol byte, which was already checked above.
			r.ReadByte();
			// Only the lowest bit of the flag byte counts.
			var fullSnapshot = (r.ReadByte() & 1) != 0;
			var count = r.ReadUInt16();
			// An oversized count is rejected before any records are read.
			if (count > MaxEvents) return null;
			// No fixed-stride plausibility check: the record is variable-width.
			var list = new List<CogEvent>(count);
			for (int i = 0; i < count; i++)
			{
				var e = new CogEvent { Kind = (CogEventKind)r.ReadByte() };
				switch (e.Kind)
				{
					case CogEventKind.State:
						e.Enemy = r.ReadUInt64();
						e.Element = r.ReadUInt16();
						e.Fill = r.ReadByte();
						e.OffX = r.ReadSingle();
						e.OffY = r.ReadSingle();
						e.OffZ = r.ReadSingle();
						e.X = r.ReadSingle();
						e.Y = r.ReadSingle();
						e.Z = r.ReadSingle();
						break;
					case CogEventKind.Stick:
						e.Enemy = r.ReadUInt64();
						e.Element = r.ReadUInt16();
						e.X = r.ReadSingle();
						e.Y = r.ReadSingle();
						e.Z = r.ReadSingle();
						break;
					case CogEventKind.Pop:
						e.Enemy = r.ReadUInt64();
						e.Element = r.ReadUInt16();
						e.Flags = r.ReadByte();
						e.Radius = r.ReadSingle();
						e.X = r.ReadSingle();
						e.Y = r.ReadSingle();
						e.Z = r.ReadSingle();
						break;
					case CogEventKind.Flight:
						e.Enemy = r.ReadUInt64();
						e.Flags = r.ReadByte();
						e.X = r.ReadSingle();
						e.Y = r.ReadSingle();
						e.Z = r.ReadSingle();
						break;
					case CogEventKind.Tick:
						e.Enemy = r.ReadUInt64();
						e.Element = r.ReadUInt16();
						e.Fill = r.ReadByte();
						e.Flags = r.ReadByte();
						break;
					case CogEventKind.Damage:
						e.Enemy = r.ReadUInt64();
						e.Owner = r.ReadUInt64();
						e.Radius = r.ReadSingle();
						e.X = r.ReadSingle();
						e.Element = r.ReadUInt16();
						e.Flags = r.ReadByte();
						e.Fill = r.ReadByte();
						break;
					case CogEventKind.Proc:
						e.Enemy = r.ReadUInt64();
						e.Element = r.ReadUInt16();
						e.Flags = r.ReadByte();
						e.X = r.ReadSingle();
						e.Radius = r.ReadSingle();
						break;
					default:
						// One unknown kind voids the whole batch.
						return null;
				}

				list.Add(e);
			}

			// Trailing bytes reject the payload, and a short payload ends in EndOfStreamException.
			// Together these mean only an exact fit decodes.
			return memory.Position == memory.Length ? (list, fullSnapshot) : null;
		}
		catch (EndOfStreamException) { return null; }
	}

	// The hello payload is the protocol byte; a hello is compatible when it starts with it.
	public static byte[] Hello() => [Protocol];

	/// <summary>
	/// Bytes after the first are ignored.
	/// </summary>
	public static bool IsCompatibleHello(byte[] data) =>
		data != null && data.Length >= 1 && data[0] == Protocol;
}
