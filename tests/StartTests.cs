using System.Linq;
using HarmonyLib;
using LethalMinecraft;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoaderStartsThePluginWithItsConfigAndPatches()
    {
        Session.Start();
        try
        {
            Assert.NotNull(Plugin.Instance);
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Blocks loaded"));
            Assert.True(Plugin.ZombieRarity.Value > 0);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(HUDManager) && m.Name == "AddTextToChatServerRpc");
        }
        finally { Session.Stop(); }
    }
}
