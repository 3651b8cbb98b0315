/*
 * Converts between NBT bytes and an in-memory tree of Tag records, where each Tag pairs a type id
 * with a boxed value. Read checks that the root is a compound, discards the root name and descends
 * through ReadPayload, which calls itself for nested lists and compounds. Write emits the same
 * header with an empty root name and then walks the tree through WritePayload. Both directions use
 * big-endian numbers and the modified UTF-8 string codec at the end of the class, so whatever the
 * reader produces can be fed back to the writer.
 */
namespace ModLaunch.Minecraft;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>Binary NBT: reads and writes uncompressed NBT with a compound root.</summary>
public static class Nbt
{
    /// <summary>
    /// Tag type ids exactly as they appear on the wire; TEnd only ends a compound and never carries
    /// a payload.
    /// </summary>
    public const byte TEnd = 0, TByte = 1, TShort = 2, TInt = 3, TLong = 4;
    public const byte TFloat = 5, TDouble = 6, TByteArray = 7, TString = 8;
    public const byte TList = 9, TCompound = 10, TIntArray = 11, TLongArray = 12;

    /// <summary>
    /// Value is a boxed sbyte, short, int, long, float, double, byte[], string, ListValue,
    /// List&lt;(string, Tag)&gt;, int[] or long[] according to Type; the writer unboxes with exact
    /// casts, so a boxed int in a TShort tag throws InvalidCastException.
    /// </summary>
    public sealed record Tag(byte Type, object Value);

    public sealed record ListValue(byte ItemType, List<Tag> Items);

    /// <summary>
    /// Compound children keep file order and may repeat a name; the first match wins, and with no
    /// match the default tuple's null Item2 is returned.
    /// </summary>
    public static Tag? Child(Tag compound, string name) =>
        compound.Value is List<(string, Tag)> kids ? kids.FirstOrDefault(f => f.Item1 == name).Item2 : null;

    /// <summary>
    /// Returns null both when the child is missing and when it exists with a non-string type.
    /// </summary>
    public static string? Str(Tag compound, string name) => Child(compound, name) is { Type: TString } c
        ? c.Value as string
        : null;

    public static Tag Read(byte[] data)
    {
        var at = 0;
        var type = data[at++];
        // The root type is checked here, but its name is read and thrown away.
        if (type != TCompound) throw new InvalidDataException("not NBT");
        ReadString(data, ref at);
        return ReadPayload(data, ref at, type);
    }

    private static Tag ReadPayload(byte[] d, ref int at, byte type)
    {
        // Deeply nested lists or compounds raise InsufficientExecutionStackException here instead
        // of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        switch (type)
        {
            case TByte: return new Tag(type, (sbyte)d[at++]);
            case TShort:
            {
                var v = BinaryPrimitives.ReadInt16BigEndian(d.AsSpan(at));
                at += 2;
                return new Tag(type, v);
            }
            case TInt:
            {
                var v = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(at));
                at += 4;
                return new Tag(type, v);
            }
            case TLong:
            {
                var v = BinaryPrimitives.ReadInt64BigEndian(d.AsSpan(at));
                at += 8;
                return new Tag(type, v);
            }
            case TFloat:
            {
                var v = BinaryPrimitives.ReadSingleBigEndian(d.AsSpan(at));
                at += 4;
                return new Tag(type, v);
            }
            case TDouble:
            {
                var v = BinaryPrimitives.ReadDoubleBigEndian(d.AsSpan(at));
                at += 8;
                return new Tag(type, v);
            }
            case TByteArray:
            {
                int n = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(at));
                at += 4;
                var v = d.AsSpan(at, n).ToArray();
                at += n;
                return new Tag(type, v);
            }
            case TString: return new Tag(type, ReadString(d, ref at));
            case TList:
            {
                var item = d[at++];
                int n = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(at));
                at += 4;
                // Every element payload takes at least one byte, so a count above the remaining
                // bytes cannot be valid and is rejected before any allocation; a negative count
                // passes and yields an empty list.
                if (n > d.Length - at) throw new InvalidDataException("NBT list length");
                var items = new List<Tag>(Math.Max(0, n));
                for (var i = 0; i < n; i++) items.Add(ReadPayload(d, ref at, item));
                return new Tag(type, new ListValue(item, items));
            }
            case TCompound:
            {
                var items = new List<(string, Tag)>();
                while (true)
                {
                    // Each entry is its type byte, then its name, then its payload; the loop ends
                    // at the first TEnd.
                    var inner = d[at++];
                    if (inner == TEnd) break;
                    var n = ReadString(d, ref at);
                    items.Add((n, ReadPayload(d, ref at, inner)));
                }
                return new Tag(type, items);
            }
            case TIntArray:
            {
                int n = ReadCount(d, ref at, 4);
                var v = new int[n];
                for (var i = 0; i < n; i++)
                {
                    v[i] = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(at));
                    at += 4;
                }
                return new Tag(type, v);
            }
            case TLongArray:
            {
                int n = ReadCount(d, ref at, 8);
                var v = new long[n];
                for (var i = 0; i < n; i++)
                {
                    v[i] = BinaryPrimitives.ReadInt64BigEndian(d.AsSpan(at));
                    at += 8;
                }
                return new Tag(type, v);
            }
            default: throw new InvalidDataException($"NBT tag {type}");
        }
    }

    /// <summary>
    /// Reads a 4-byte element count and bounds it by the bytes left: with 20 bytes remaining and
    /// size 8, at most 2 elements are accepted.
    /// </summary>
    private static int ReadCount(byte[] d, ref int at, int size)
    {
        int n = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(at));
        at += 4;
        if (n < 0 || n > (d.Length - at) / size) throw new InvalidDataException("NBT array length");
        return n;
    }

    /// <summary>Writes the root compound as uncompressed NBT with an empty root name.</summary>
    public static byte[] Write(Tag root)
    {
        using var o = new MemoryStream();
        o.WriteByte(TCompound);
        WriteString(o, "");
        WritePayload(o, root);
        return o.ToArray();
    }

    private static void WritePayload(MemoryStream o, Tag t)
    {
        // One 8-byte scratch buffer serves all numeric writes; narrower values are sliced to their
        // width.
        Span<byte> b = stackalloc byte[8];
        switch (t.Type)
        {
            case TByte: o.WriteByte((byte)(sbyte)t.Value); break;
            case TShort:
                BinaryPrimitives.WriteInt16BigEndian(b, (short)t.Value);
                o.Write(b[..2]);
                break;
            case TInt:
                BinaryPrimitives.WriteInt32BigEndian(b, (int)t.Value);
                o.Write(b[..4]);
                break;
            case TLong:
                BinaryPrimitives.WriteInt64BigEndian(b, (long)t.Value);
                o.Write(b);
                break;
            case TFloat:
                BinaryPrimitives.WriteSingleBigEndian(b, (float)t.Value);
                o.Write(b[..4]);
                break;
            case TDouble:
                BinaryPrimitives.WriteDoubleBigEndian(b, (double)t.Value);
                o.Write(b);
                break;
            case TByteArray:
                var a = (byte[])t.Value;
                BinaryPrimitives.WriteInt32BigEndian(b, a.Length);
                o.Write(b[..4]);
                o.Write(a);
                break;
            case TString: WriteString(o, (string)t.Value); break;
            case TList:
                var list = (ListValue)t.Value;
                // An empty list is written with TEnd as its item type whatever ItemType holds, so
                // reading it back gives ItemType 0.
                o.WriteByte(list.Items.Count == 0 ? TEnd : list.ItemType);
                BinaryPrimitives.WriteInt32BigEndian(b, list.Items.Count);
                o.Write(b[..4]);
                foreach (var i in list.Items) WritePayload(o, i);
                break;
            case TCompound:
                foreach (var (n, v) in (List<(string, Tag)>)t.Value)
                {
                    o.WriteByte(v.Type);
                    WriteString(o, n);
                    WritePayload(o, v);
                }
                // Closes the compound; the reader's loop relies on this byte to stop.
                o.WriteByte(TEnd);
                break;
            case TIntArray:
                var ia = (int[])t.Value;
                BinaryPrimitives.WriteInt32BigEndian(b, ia.Length);
                o.Write(b[..4]);
                foreach (var i in ia)
                {
                    BinaryPrimitives.WriteInt32BigEndian(b, i);
                    o.Write(b[..4]);
                }
                break;
            case TLongArray:
                var la = (long[])t.Value;
                BinaryPrimitives.WriteInt32BigEndian(b, la.Length);
                o.Write(b[..4]);
                foreach (var i in la)
                {
                    BinaryPrimitives.WriteInt64BigEndian(b, i);
                    o.Write(b);
                }
                break;
        }
    }

    // NBT strings are Java modified-UTF-8: no embedded NULs, non-BMP as
    // surrogate pairs.
    private static string ReadString(byte[] d, ref int at)
    {
        // The prefix counts encoded bytes, not characters, and the loop consumes one, two or three
        // bytes per char according to the lead byte's high bits.
        var len = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(at));
        at += 2;
        int end = at + len;
        var sb = new StringBuilder(len);
        while (at < end)
        {
            byte c = d[at++];
            if (c < 0x80)
                sb.Append((char)c);
            else if ((c & 0xE0) == 0xC0)
            {
                // Two-byte form, for example C3 A9 gives (3 << 6) | 0x29 = 0xE9, 'é'; C0 80
                // decodes to NUL.
                sb.Append((char)(((c & 0x1F) << 6) | (d[at++] & 0x3F)));
            }
            else
            {
                var c2 = d[at++];
                var c3 = d[at++];
                // Three-byte form; two consecutive three-byte groups holding a surrogate pair
                // rebuild a character outside the BMP.
                sb.Append((char)(((c & 0x0F) << 12) | ((c2 & 0x3F) << 6) | (c3 & 0x3F)));
            }
        }
        return sb.ToString();
    }

    private static void WriteString(MemoryStream o, string s)
    {
        // Each UTF-16 char is encoded on its own, so a character outside the BMP takes two
        // three-byte groups, six bytes in all.
        List<byte> bytes = new List<byte>(s.Length);
        foreach (char ch in s)
        {
            // NUL is excluded here so it falls into the two-byte branch and is written as C0 80,
            // keeping zero bytes out of the output.
            if (ch != 0 && ch < 0x80)
                bytes.Add((byte)ch);
            else if (ch < 0x800)
            {
                bytes.Add((byte)(0xC0 | (ch >> 6)));
                bytes.Add((byte)(0x80 | (ch & 0x3F)));
            }
            else
            {
                // For example '€' (U+20AC) becomes E2 82 AC.
                bytes.Add((byte)(0xE0 | (ch >> 12)));
                bytes.Add((byte)(0x80 | ((ch >> 6) & 0x3F)));
                bytes.Add((byte)(0x80 | (ch & 0x3F)));
            }
        }
        // The limit applies to the encoded byte count, so a string of 30,000 chars that each need
        // three bytes fails.
        int n = bytes.Count <= 0xFFFF ? bytes.Count : throw new InvalidDataException("NBT string too long"); // NBT lengths are 16-bit
        // The length is written by hand as two big-endian bytes, matching the ReadUInt16BigEndian
        // in ReadString.
        o.WriteByte((byte)(n >> 8));
        o.WriteByte((byte)n);
        o.Write(bytes.ToArray(), 0, n);
    }
}
