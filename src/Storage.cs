using System.Collections.Generic;

namespace LethalMinecraft
{
    /// <summary>
    /// The stacks each player keeps beyond the hotbar, held by the server per client and
    /// forgotten when the client leaves.
    /// </summary>
    public static class Storage
    {
        public const int Slots = 27;

        public class Stacks
        {
            public readonly string[] Key = new string[Slots];
            public readonly int[] Count = new int[Slots];
        }

        public static readonly Dictionary<ulong, Stacks> All = new Dictionary<ulong, Stacks>();

        public static Stacks Of(ulong clientId)
        {
            if (!All.TryGetValue(clientId, out var s)) All[clientId] = s = new Stacks();
            return s;
        }

        public static void ServerForget(ulong clientId) => All.Remove(clientId);

        public static void Reset() => All.Clear();
    }
}
