/*
 * Decodes and encodes a 12-byte result record: LaufNr and DtUs as little-endian uint32 at bytes 0
 * and 4, AbstandMm as uint16 at byte 8, Richtung at byte 10; byte 11 is not read and is packed as
 * zero.
 */
using System;
using System.Buffers.Binary;

namespace Tacho.Models;

/// <summary>
/// Eine einzelne Fahrt, die das Gerät gemessen hat.
/// </summary>
public readonly record struct ErgebnisPaket(
    uint LaufNr,
    uint DtUs,
    ushort AbstandMm,
    byte Richtung)
{
    public const int Laenge = 12;

    public static ErgebnisPaket Auspacken(ReadOnlySpan<byte> d)
    {
        // Longer spans are accepted; only the first 12 bytes are read.
        if (d.Length < Laenge)
            throw new ArgumentException($"Ergebnis braucht {Laenge} Byte, gekommen sind {d.Length}.", nameof(d));

        return new ErgebnisPaket(
            LaufNr: BinaryPrimitives.ReadUInt32LittleEndian(d),
            DtUs: BinaryPrimitives.ReadUInt32LittleEndian(d[4..]),
            AbstandMm: BinaryPrimitives.ReadUInt16LittleEndian(d[8..]),
            Richtung: d[10]);
    }

    /// <summary>Für Prüfen und Testen: das Gegenstück zu <see cref="Auspacken"/>.</summary>
    public byte[] Packen()
    {
        var d = new byte[Laenge];
        BinaryPrimitives.WriteUInt32LittleEndian(d, LaufNr);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(4), DtUs);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(8), AbstandMm);
        d[10] = Richtung;
        return d;
    }

    /// <summary>
    /// Example: 250 mm in 400000 µs gives 0.25 m / 0.4 s = 0.625 m/s; a DtUs of zero gives 0.
    /// </summary>
    public double MeterProSekunde => Tempo.MeterProSekunde(AbstandMm, DtUs);
}
