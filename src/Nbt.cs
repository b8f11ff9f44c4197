/*
 * Decodes binary NBT data into plain CLR values (numbers, strings, arrays, lists and string-keyed
 * dictionaries) and pulls block lists out of structure files. ReadGzip inflates the bytes and
 * passes them to Read, which reads the root tag's type and hands it to Tag. Tag recurses through
 * lists and compounds with one cursor p passed by ref, so each reader advances the same position.
 * U16, I32 and I64 read big-endian integers, and Need checks the remaining length before
 * multi-byte reads. StructureBlocks walks the dictionary tree that Read returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace LethalMinecraft;

public static class Nbt
{
    /// <summary>
    /// The whole decompressed payload is buffered in memory before parsing, because Read works on a
    /// byte array.
    /// </summary>
    public static object? ReadGzip(byte[] data)
    {
        using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var ms = new MemoryStream(); gz.CopyTo(ms);
        return Read(ms.ToArray());
    }
    public static object? Read(byte[] d)
    {
        int p = 0;
        byte type = d[p++];
        // The root tag's name is read only to be skipped, so the returned object carries no root
        // name.
        int nameLen = U16(d, ref p); Need(d, p, nameLen); p += nameLen;   // root name
        return Tag(d, ref p, type);
    }
    static void Need(byte[] d, int p, long n)
    {
        // Comparing in long keeps d.Length - p from overflowing, and a negative length taken from
        // the data is rejected rather than used.
        if (n < 0 || p < 0 || n > d.Length - (long)p) throw new InvalidDataException("NBT data truncated");
    }
    static int U16(byte[] d, ref int p) { Need(d, p, 2); int v = (d[p] << 8) | d[p + 1]; p += 2; return v; }
    static int I32(byte[] d, ref int p) { Need(d, p, 4); int v = (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3]; p += 4; return v; }
    /// <summary>
    /// Each half goes through uint so that a low word with its top bit set is not sign-extended
    /// over the high word's bits.
    /// </summary>
    static long I64(byte[] d, ref int p) { long hi = (uint)I32(d, ref p); long lo = (uint)I32(d, ref p); return (hi << 32) | lo; }
    static object? Tag(byte[] d, ref int p, byte type)
    {
        // Deeply nested lists or compounds raise InsufficientExecutionStackException here instead
        // of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        switch (type)
        {
            case 1: return (sbyte)d[p++];
            case 2: return (short)U16(d, ref p);
            case 3: return I32(d, ref p);
            case 4: return I64(d, ref p);
            // Bytes are reversed out of the file's big-endian order before BitConverter reads
            // them.
            case 5: { Need(d, p, 4); var b = new[] { d[p + 3], d[p + 2], d[p + 1], d[p] }; p += 4; return BitConverter.ToSingle(b, 0); }
            case 6: { Need(d, p, 8); var b = new byte[8]; for (int i = 0; i < 8; i++) b[i] = d[p + 7 - i]; p += 8; return BitConverter.ToDouble(b, 0); }
            case 7: { int len = I32(d, ref p); Need(d, p, len); var a = new byte[len]; Array.Copy(d, p, a, 0, len); p += len; return a; }
            case 8: { int len = U16(d, ref p); Need(d, p, len); string s = Encoding.UTF8.GetString(d, p, len); p += len; return s; }
            case 9:
                {
                    // A negative count gives an empty list, because the loop below never runs.
                    byte et = d[p++]; int n = I32(d, ref p);
                    Need(d, p, Math.Max(0, n));   // every element takes at least one byte
                    var l = new List<object?>(Math.Max(0, n));
                    for (int i = 0; i < n; i++) l.Add(Tag(d, ref p, et));
                    return l;
                }
            case 10:
                {
                    var m = new Dictionary<string, object?>();
                    while (true)
                    {
                        byte et = d[p++]; if (et == 0) break;              // TAG_End
                        int nl = U16(d, ref p); Need(d, p, nl); string name = Encoding.UTF8.GetString(d, p, nl); p += nl;
                        // A name repeated within one compound keeps the value read last.
                        m[name] = Tag(d, ref p, et);
                    }
                    return m;
                }
            // A negative count makes the byte length negative, so Need throws before the array is
            // allocated.
            case 11: { int n = I32(d, ref p); Need(d, p, (long)n * 4); var a = new int[n]; for (int i = 0; i < n; i++) a[i] = I32(d, ref p); return a; }
            case 12: { int n = I32(d, ref p); Need(d, p, (long)n * 8); var a = new long[n]; for (int i = 0; i < n; i++) a[i] = I64(d, ref p); return a; }
            default: throw new InvalidDataException("NBT tag " + type);
        }
    }

    // A structure file: palette entries and pos'd block references.
    public static List<(int x, int y, int z, string id, Dictionary<string, string?> props)> StructureBlocks(object? root)
    {
        var res = new List<(int, int, int, string, Dictionary<string, string?>)>();
        var m = (Dictionary<string, object?>)root!;
        var palette = (List<object?>)m["palette"]!;
        foreach (Dictionary<string, object?> b in (List<object?>)m["blocks"]!)
        {
            var pos = (List<object?>)b["pos"]!;
            // Each block's state indexes the palette, and the id comes from id or else Name; the
            // leading ten-character minecraft: prefix is dropped, so minecraft:stone becomes
            // stone.
            var pe = (Dictionary<string, object?>)palette[(int)b["state"]!];
            string id = (string)(pe.TryGetValue("id", out var sid) ? sid! : pe["Name"]!);
            if (id.StartsWith("minecraft:")) id = id.Substring(10);
            var props = new Dictionary<string, string?>();
            // Lowercase properties is checked before Properties.
            if ((pe.TryGetValue("properties", out var p) ? p : pe.TryGetValue("Properties", out var p2) ? p2 : null)
                is Dictionary<string, object?> ps)
            {
                foreach (var kv in ps) props[kv.Key] = kv.Value as string;  // non-string properties map to null
            }
            // The pos list must hold at least three TAG_Int values, because each of the first
            // three is unboxed as int.
            res.Add(((int)pos[0]!, (int)pos[1]!, (int)pos[2]!, id, props));
        }
        return res;
    }
}
