// A tiny block-game jar of the tests' own, put beside the mod's dll as the player would before
// anything reads it, with one mob skin, the pumpkin overlay and one language entry.
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using LethalMinecraft;
using UnityEngine;
using Xunit;

public class AssetTests
{
    /// <summary>
    /// Every pixel of both textures has this one colour; the test reads it back from the loaded
    /// zombie skin.
    /// </summary>
    public static readonly Color32 Skin = new Color32(200, 40, 90, 255);

    /// <summary>
    /// [ModuleInitializer] makes this run when the test assembly is loaded, before any test method.
    /// </summary>
    [ModuleInitializer]
    internal static void MakeJar()
    {
        // tests.jar goes in the folder of the assembly that holds McAssets. Any old copy is
        // deleted first, because opening in Create mode fails on an existing file.
        string path = Path.Combine(Path.GetDirectoryName(typeof(McAssets).Assembly.Location), "tests.jar");
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var s = zip.CreateEntry("assets/minecraft/textures/entity/zombie/zombie.png").Open())
            s.Write(Png(64, 64, Skin));
        using (var s = zip.CreateEntry("assets/minecraft/textures/misc/pumpkinblur.png").Open())
            s.Write(Png(16, 16, Skin));
        // The language file maps one item key to a name, and the test expects the stick item to
        // take that name.
        using (var w = new StreamWriter(zip.CreateEntry("assets/minecraft/lang/en_us.json").Open()))
            w.Write("{\"item.minecraft.stick\": \"Test Stick\"}");
    }

    // A plain RGBA PNG of one colour.
    static byte[] Png(int w, int h, Color32 c)
    {
        // The rows are compressed into raw. leaveOpen true keeps raw usable after the ZLibStream
        // is disposed, and that dispose is what flushes the last compressed bytes.
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (int y = 0; y < h; y++)
            {
                // Each row starts with a filter byte of zero, then w pixels of four bytes each, so
                // a 64×64 image is 64 rows of 1 + 256 bytes.
                z.WriteByte(0);
                for (int x = 0; x < w; x++) z.Write(new[] { c.r, c.g, c.b, c.a });
            }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Each chunk is written as its big-endian length, its four-letter type, its data, then a
        // checksum over type and data together.
        void Chunk(string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            png.Write(Be((uint)data.Length));
            png.Write(t);
            png.Write(data);
            png.Write(Be(Crc(t.Concat(data))));
        }
        // The header holds width and height big-endian, then five fixed format bytes. All the
        // pixel data goes in one IDAT chunk, and IEND has no data.
        Chunk("IHDR", Be((uint)w).Concat(Be((uint)h)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
        Chunk("IDAT", raw.ToArray());
        Chunk("IEND", new byte[0]);
        return png.ToArray();
    }

    /// <summary>
    /// The checksum is computed a bit at a time: the register starts at all ones, each byte is
    /// XORed in and shifted through eight rounds, and the result is inverted.
    /// </summary>
    static uint Crc(System.Collections.Generic.IEnumerable<byte> bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }

    /// <summary>
    /// Writes the most significant byte first, so 64 becomes 0, 0, 0, 64.
    /// </summary>
    static byte[] Be(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    [Fact]
    public void JarTexturesSkinTheMobsAndLangNamesTheItems()
    {
        var p = Session.Start();
        try
        {
            Assert.True(McAssets.Available);
            var tex = McAssets.LoadTexture("entity/zombie/zombie");
            Assert.Equal(64, tex.width);
            // The pixel read back matches the written colour, so the PNG decoded as it was
            // written.
            Assert.Equal((Color)Skin, tex.GetPixel(10, 10));
            // A path that is not in the jar loads as null.
            Assert.Null(McAssets.LoadTexture("entity/zombie/none"));
            Assert.Equal("Test Stick", ModItems.ByKey["stick"].itemName);

            // A zombie spawned by the game carries the model its builder asked for, in the jar's skin.
            var no = RoundManager.Instance.SpawnEnemyGameObject(p.transform.position + Vector3.forward * 5f, 0f, -1, ZombieAI.Type);
            // SpawnEnemyGameObject returns a network object reference, and TryGet resolves it to
            // the spawned object.
            Assert.True(no.TryGet(out var net));
            var model = net.transform.Find("Model");
            // Every part path is under the Model child; arms and legs sit one level deeper, under
            // their side.
            foreach (var part in new[] { "Head", "Body", "ArmR/Arm", "ArmL/Arm", "LegR/Leg", "LegL/Leg" })
                Assert.NotNull(model.Find(part));
            // The head material's texture is named after the jar path it was loaded from.
            Assert.Equal("entity/zombie/zombie", model.Find("Head").GetComponent<MeshRenderer>().sharedMaterial.mainTexture.name);
        }
        finally { Session.Stop(); }
    }
}
