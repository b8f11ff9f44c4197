/*
 * Checks that a session start brings up the plugin, its config, its Harmony patches, its items,
 * the mob types and a runtime carrying the BlockWorld. It also checks that Session.Stop takes the
 * runtime down.
 */
using HarmonyLib;
using LethalMinecraft;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoaderStartsThePluginAndEachSessionGetsItsRuntime()
    {
        Session.Start();
        try
        {
            Assert.NotNull(Plugin.Instance);
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Blocks loaded"));
            Assert.True(Plugin.ZombieRarity.Value > 0);
            // The chat RPC patch is found by its declaring type and its name among all patched
            // methods.
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(HUDManager) && m.Name == "AddTextToChatServerRpc");
            Assert.NotNull(ModItems.ByKey["stone"]);
            Assert.NotNull(ZombieAI.Type);
            Assert.NotNull(Runtime.Instance);
            Assert.NotNull(Runtime.Instance.GetComponent<BlockWorld>());
        }
        finally { Session.Stop(); }
        // The runtime goes with the session, and the next session gets a fresh one.
        Assert.Null(Runtime.Instance);
        Session.Start();
        try { Assert.NotNull(Runtime.Instance); }
        finally { Session.Stop(); }
    }
}
