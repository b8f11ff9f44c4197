namespace LethalMinecraft
{
    /// <summary>Hardcore mode: on for a session, until the runtime is made again.</summary>
    public static class Hardcore
    {
        public static bool On;

        public static void Reset() => On = false;
    }
}
