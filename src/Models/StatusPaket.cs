/*
 * Decodes and encodes a 12-byte status record: beam flags at bytes 0 and 1, run state at byte 2,
 * Erstes raw at byte 3, then little-endian uint32 LaufzeitUs at 4 and uint16 AbstandMm and Laeufe
 * at 8 and 10. Byte 2 maps to FahrtLaeuft for 1 and Gestartet for 2.
 */
using System;
using System.Buffers.Binary;

namespace Tacho.Models;

/// <summary>
/// Was das Gerät gerade tut.
/// </summary>
/// <remarks>
/// Das dritte Byte hat drei Zustände: 0 ruht, 1 Fahrt läuft, 2 gestartet.
/// </remarks>
public readonly record struct StatusPaket(
    bool Strahl1Unterbrochen,
    bool Strahl2Unterbrochen,
    bool FahrtLaeuft,
    byte Erstes,
    uint LaufzeitUs,
    ushort AbstandMm,
    ushort Laeufe,
    bool Gestartet = false)
{
    public const int Laenge = 12;

    public static StatusPaket Auspacken(ReadOnlySpan<byte> d)
    {
        if (d.Length < Laenge)
            throw new ArgumentException($"Status braucht {Laenge} Byte, gekommen sind {d.Length}.", nameof(d));

        // Each flag needs exactly 1; any other byte 2 value, such as 3, leaves both FahrtLaeuft
        // and Gestartet false.
        return new StatusPaket(
            Strahl1Unterbrochen: d[0] == 1,
            Strahl2Unterbrochen: d[1] == 1,
            FahrtLaeuft: d[2] == 1,
            Erstes: d[3],
            LaufzeitUs: BinaryPrimitives.ReadUInt32LittleEndian(d[4..]),
            AbstandMm: BinaryPrimitives.ReadUInt16LittleEndian(d[8..]),
            Laeufe: BinaryPrimitives.ReadUInt16LittleEndian(d[10..]),
            Gestartet: d[2] == 2);
    }

    /// <summary>Für Prüfen und Testen: das Gegenstück zu <see cref="Auspacken"/>.</summary>
    public byte[] Packen()
    {
        var d = new byte[Laenge];
        d[0] = Strahl1Unterbrochen ? (byte)1 : (byte)0;
        d[1] = Strahl2Unterbrochen ? (byte)1 : (byte)0;
        // FahrtLaeuft takes precedence when both are true: the byte becomes 1, which unpacks with
        // Gestartet false.
        d[2] = FahrtLaeuft ? (byte)1 : Gestartet ? (byte)2 : (byte)0;
        d[3] = Erstes;
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(4), LaufzeitUs);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(8), AbstandMm);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(10), Laeufe);
        return d;
    }
}
