/*
 * Parses and rebuilds item keys made of a base, an optional '#' with a count, then an optional '~'
 * with a name id, such as "sword#3~7". Each helper reads or replaces one part while keeping the
 * others, and TypeMap looks values up by the base alone.
 */
using System;
using System.Collections.Generic;

namespace LethalMinecraft
{
    public static class ItemData
    {
        public const char Sep = '#';
        public const char NameSep = '~';
        private static readonly char[] Seps = { Sep, NameSep };

        public static string Base(string key)
        {
            if (key == null) return null;
            // The base ends at the first separator of either kind.
            int cut = key.IndexOfAny(Seps);
            return cut < 0 ? key : key.Substring(0, cut);
        }

        public static int Of(string key)
        {
            if (key == null) return 0;
            int h = key.IndexOf(Sep);
            if (h < 0) return 0;
            // The count runs from '#' to the next '~' or the end; a missing, unparsable or
            // non-positive count reads as 0.
            int end = key.IndexOf(NameSep, h);
            return int.TryParse(end < 0 ? key.Substring(h + 1) : key.Substring(h + 1, end - h - 1), out int n) && n > 0 ? n : 0;
        }

        public static string With(string key, int n)
        {
            string b = Base(key);
            // Count 0 drops the '#' part but keeps the name: With("sword#3~7", 5) gives
            // "sword#5~7" and With("sword#3~7", 0) gives "sword~7".
            return b == null ? null : (n > 0 ? b + Sep + n : b) + NameSuffix(key);
        }

        public static int NameId(string key)
        {
            if (key == null) return 0;
            int h = key.IndexOf(NameSep);
            // Everything after the first '~' must parse as a positive int, otherwise 0.
            return h >= 0 && int.TryParse(key.Substring(h + 1), out int n) && n > 0 ? n : 0;
        }

        public static string WithName(string key, int nameId)
        {
            if (key == null) return null;
            int h = key.IndexOf(NameSep);
            string before = h < 0 ? key : key.Substring(0, h);
            // Replaces any existing name, and nameId ≤ 0 strips it.
            return nameId <= 0 ? before : before + NameSep + nameId;
        }

        public static string Unnamed(string key) => WithName(key, 0);

        public static string TypeOf(string key) => Base(key);

        public static bool Is(string key, string type) => key != null && type != null && Base(key) == type;

        private static string NameSuffix(string key)
        {
            int h = key.IndexOf(NameSep);
            return h < 0 ? "" : key.Substring(h);
        }


        /// <summary>
        /// These members hide Dictionary's with new rather than override them, so calls through a
        /// Dictionary&lt;string, V&gt; reference use the raw key.
        /// </summary>
        public class TypeMap<V> : Dictionary<string, V>
        {
            public new bool TryGetValue(string key, out V value)
                => base.TryGetValue(Base(key) ?? "", out value);
            public new bool ContainsKey(string key)
                => key != null && base.ContainsKey(Base(key));
            public new V this[string key]
            {
                get => base[Base(key)];
                set => base[Base(key)] = value;
            }
        }
    }
}
