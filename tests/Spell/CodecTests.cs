/*
 * Round-trips cog sync batches and ally hit and strike messages through their codecs, and checks
 * that the malformed inputs built here decode to null rather than throwing. Refusals come from
 * single-byte edits, truncation or an extra byte applied to one valid encoding of EveryKind.
 * CogSnapshotGate is driven through a timed call sequence to show when a delta-mode send goes out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpellBrigadeHourglassMage.Spell;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Spell;

/// <summary>The co-op wire formats (J18 cog sync, J19 ally hits and strikes).</summary>
public class CodecTests
{
    // Each kind with only the fields it carries on the wire.
    private static readonly CogEvent[] EveryKind =
    {
        new() { Kind = CogEventKind.State, Enemy = 1, Element = 2, Fill = 3, OffX = 4, OffY = 5, OffZ = 6, X = 7, Y = 8, Z = 9 },
        new() { Kind = CogEventKind.Stick, Enemy = ulong.MaxValue, Element = 101, X = -1, Y = 2.5f, Z = 3 },
        new() { Kind = CogEventKind.Pop, Enemy = 11, Element = 12, Flags = 3, Radius = 4.5f, X = 1, Y = 2, Z = 3 },
        new() { Kind = CogEventKind.Flight, Enemy = 21, Flags = 2, X = 5, Y = 6, Z = 7 },
        new() { Kind = CogEventKind.Tick, Enemy = 31, Element = 16, Fill = 200, Flags = 1 },
        new() { Kind = CogEventKind.Damage, Enemy = 41, Owner = 2, Radius = 123f, X = 99.5f, Element = 7, Flags = 3, Fill = 4 },
        new() { Kind = CogEventKind.Proc, Enemy = 51, Element = 3, Flags = (byte)ProcKind.AirLift, X = 0.25f, Radius = 8 },
    };

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BatchOfEveryKindDecodesToWhatWasEncoded(bool full)
    {
        // The Theory runs both values of full; every field set in EveryKind must come back, so a
        // field lost by one kind's layout fails here.
        var decoded = CogSyncCodec.Decode(CogSyncCodec.Encode(EveryKind, full));

        Assert.NotNull(decoded);
        Assert.Equal(full, decoded.Value.FullSnapshot);
        Assert.Equal(EveryKind, decoded.Value.Events);
    }

    [Fact]
    public void EachRefusalGivesNull()
    {
        var valid = CogSyncCodec.Encode(EveryKind, true);
        // With copies the valid batch and changes one byte, so each case differs from a good
        // message by a single edit.
        byte[] With(int at, byte value) { var b = (byte[])valid.Clone(); b[at] = value; return b; }

        Assert.Null(CogSyncCodec.Decode(With(0, CogSyncCodec.Protocol + 1)));          // wrong protocol
        // Bytes 2 and 3, low byte first, give 0x01 + 0x04 × 256 = 1025, one over MaxEvents.
        Assert.Null(CogSyncCodec.Decode(new byte[] { CogSyncCodec.Protocol, 0, 0x01, 0x04 })); // 1025 events
        // Offset 4 is the first record's kind byte, just after the four-byte header; the seven
        // kinds run from State to Proc.
        Assert.Null(CogSyncCodec.Decode(With(4, 0)));                                   // kind 0 is none
        Assert.Null(CogSyncCodec.Decode(With(4, 8)));                                   // past Proc
        Assert.Null(CogSyncCodec.Decode(valid[..^1]));                                  // truncated record
        Assert.Null(CogSyncCodec.Decode(valid[..3]));                                   // truncated header
        Assert.Null(CogSyncCodec.Decode(valid.Append((byte)0).ToArray()));              // trailing byte
        // A default CogEvent has kind 0, so Encode throws rather than write a record Decode would
        // refuse.
        Assert.Throws<ArgumentException>(() => CogSyncCodec.Encode(new[] { new CogEvent() }, false));
    }

    [Fact]
    public void EncodingKeepsTheFirst1024Events()
    {
        // Distinct Enemy values make the comparison check order too; Encode drops the last five
        // instead of throwing.
        var many = Enumerable.Range(0, CogSyncCodec.MaxEvents + 5)
            .Select(i => new CogEvent { Kind = CogEventKind.Tick, Enemy = (ulong)i }).ToList();

        var events = CogSyncCodec.Decode(CogSyncCodec.Encode(many, false))!.Value.Events;

        Assert.Equal(many.Take(CogSyncCodec.MaxEvents), events);
    }

    [Fact]
    public void FillIsClampedToAByte()
    {
        // NaN and negatives become 0, 0.5 × 255 = 127.5 rounds to 128, and anything at or above 1
        // becomes 255.
        Assert.Equal(new byte[] { 0, 0, 128, 255, 255 },
            new[] { float.NaN, -1f, 0.5f, 1f, 7f }.Select(CogEvent.FillByte).ToArray());
    }

    [Fact]
    public void HelloIsCompatibleOnItsFirstByte()
    {
        Assert.True(CogSyncCodec.IsCompatibleHello(CogSyncCodec.Hello()));
        // Only the first byte is compared with Protocol, so the trailing 9 is ignored; an empty
        // hello is refused.
        Assert.True(CogSyncCodec.IsCompatibleHello(new byte[] { CogSyncCodec.Protocol, 9 }));
        Assert.False(CogSyncCodec.IsCompatibleHello(new byte[] { CogSyncCodec.Protocol - 1 }));
        Assert.False(CogSyncCodec.IsCompatibleHello(Array.Empty<byte>()));
    }

    /// <summary>Delta: a cog announced after an empty set went out, and gone before the keep-alive, is
    /// cleared on the client by one more empty set.</summary>
    [Fact]
    public void DeltaGateSendsAnEmptySetForACogAnnouncedSinceTheLast()
    {
        var gate = new CogSnapshotGate { Mode = CogSyncMode.Delta };
        var none = Array.Empty<CogEvent>();
        Assert.True(gate.ShouldSend(0f, new[] { new CogEvent { Kind = CogEventKind.State, Enemy = 1 } }));
        // At 0.3 an empty set goes out. Cog 2 is then announced and is gone again before 0.9, so
        // one more empty set at 0.9 clears it on the client. A further empty set at 1.2 is held
        // back.
        Assert.True(gate.ShouldSend(0.3f, none));
        gate.Announce(2, 0);
        Assert.False(gate.ShouldSend(0.6f, new[] { new CogEvent { Kind = CogEventKind.State, Enemy = 2 } }));
        Assert.True(gate.ShouldSend(0.9f, none));
        Assert.False(gate.ShouldSend(1.2f, none));
    }

    [Fact]
    public void AllyHitAndStrikeRoundTrip()
    {
        Assert.Equal((2UL, 5UL, 12.5f, (ushort)16, true), AllyCodec.DecodeHit(AllyCodec.EncodeHit(2, 5, 12.5f, 16, true)));
        // A strike adds a crit bonus, and a negative bonus is kept as it was sent.
        Assert.Equal((3UL, 0UL, 40f, (ushort)101, false, -0.5f),
            AllyCodec.DecodeStrike(AllyCodec.EncodeStrike(3, 0, 40f, 101, false, -0.5f)));
        // An infinite crit bonus survives, unlike an infinite amount in the loop below.
        Assert.Equal(float.PositiveInfinity, AllyCodec.DecodeStrike(AllyCodec.EncodeStrike(3, 0, 1f, 1, true, float.PositiveInfinity))!.Value.CritBonus);
    }

    [Fact]
    public void AllyCodecRefusesForeignShortAndBadAmounts()
    {
        var hit = AllyCodec.EncodeHit(2, 5, 1f, 1, false);
        var strike = AllyCodec.EncodeStrike(3, 0, 1f, 1, false, 0f);
        // Bumped raises the leading byte, which is enough for either decoder to refuse the
        // message; each decoder also refuses the other message type.
        byte[] Bumped(byte[] b) { var c = (byte[])b.Clone(); c[0]++; return c; }

        Assert.Null(AllyCodec.DecodeHit(Bumped(hit)));
        Assert.Null(AllyCodec.DecodeHit(hit[..^1]));
        Assert.Null(AllyCodec.DecodeHit(strike));
        Assert.Null(AllyCodec.DecodeStrike(Bumped(strike)));
        Assert.Null(AllyCodec.DecodeStrike(hit));
        // The amount must be positive and finite; zero, negatives, NaN and infinity all decode to
        // null.
        foreach (var bad in new[] { 0f, -1f, float.NaN, float.PositiveInfinity })
        {
            Assert.Null(AllyCodec.DecodeHit(AllyCodec.EncodeHit(2, 5, bad, 1, false)));
            Assert.Null(AllyCodec.DecodeStrike(AllyCodec.EncodeStrike(3, 0, bad, 1, false, 0f)));
        }
        // A NaN crit bonus is refused, while infinity is accepted.
        Assert.Null(AllyCodec.DecodeStrike(AllyCodec.EncodeStrike(3, 0, 1f, 1, false, float.NaN)));
    }
}
