using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The block game's own asset jar, read when the player has put one beside the plug-in's dll
    /// (the first *.jar there, by name). Without one every call answers null or false, so the
    /// callers fall back to their own art.
    /// </summary>
    public static class McAssets
    {
        private const string Root = "assets/minecraft/";
        private static ZipArchive jar;
        private static bool looked;
        private static Dictionary<string, string> lang;

        private static ZipArchive Jar
        {
            get
            {
                if (looked) return jar;
                looked = true;
                string dir = Path.GetDirectoryName(typeof(McAssets).Assembly.Location);
                string path = string.IsNullOrEmpty(dir) || !Directory.Exists(dir) ? null
                    : Directory.GetFiles(dir, "*.jar").OrderBy(f => f, System.StringComparer.Ordinal).FirstOrDefault();
                if (path == null) return null;
                try
                {
                    jar = ZipFile.OpenRead(path);
                    Plugin.Log?.LogInfo("Assets from " + Path.GetFileName(path));
                }
                catch (System.Exception e)
                {
                    Plugin.Log?.LogWarning("Can't read " + path + ": " + e.Message);
                }
                return jar;
            }
        }

        public static bool Available => Jar != null;

        /// <summary>A file of the jar by its full path inside it, or null.</summary>
        public static byte[] ReadJar(string path)
        {
            var e = Jar?.GetEntry(path);
            if (e == null) return null;
            using var s = e.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>textures/&lt;path&gt;.png as a fresh, readable, point-filtered texture; null when absent.</summary>
        public static Texture2D LoadTexture(string path)
        {
            var bytes = ReadJar(Root + "textures/" + path + ".png");
            if (bytes == null) return null;
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(t, bytes))
            {
                Object.Destroy(t);
                return null;
            }
            t.name = path;
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        /// <summary>The names (without .png) of the textures directly in textures/&lt;folder&gt;.</summary>
        public static IEnumerable<string> Textures(string folder)
        {
            if (Jar == null) return Enumerable.Empty<string>();
            string pre = Root + "textures/" + folder + "/";
            return Jar.Entries.Select(e => e.FullName)
                .Where(n => n.StartsWith(pre) && n.EndsWith(".png") && n.IndexOf('/', pre.Length) < 0)
                .Select(n => n.Substring(pre.Length, n.Length - pre.Length - 4)).ToList();
        }

        /// <summary>The English text of a translation key, or null.</summary>
        public static string Lang(string key)
        {
            if (lang == null)
            {
                var bytes = ReadJar(Root + "lang/en_us.json");
                lang = bytes != null
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(System.Text.Encoding.UTF8.GetString(bytes))
                    : new Dictionary<string, string>();
            }
            return key != null && lang.TryGetValue(key, out var s) ? s : null;
        }
    }
}
