namespace LethalMinecraft
{
    /// <summary>
    /// One change to the block world. The host makes them and BlockNet sends them to every peer,
    /// where BlockWorld.Apply carries them out.
    /// </summary>
    public struct Op
    {
        public enum Kind : byte { Set, State, Remove }

        public Kind What;
        public BlockKey Key;
        public BlockData Data;
        /// <summary>Remove only: the block breaks apart visibly (particles and sound).</summary>
        public bool Fling;

        public static Op Set(BlockKey k, BlockData d) => new Op { What = Kind.Set, Key = k, Data = d };
        public static Op State(BlockKey k, BlockData d) => new Op { What = Kind.State, Key = k, Data = d };
        public static Op Remove(BlockKey k, bool fling = false) => new Op { What = Kind.Remove, Key = k, Fling = fling };
    }
}
