// Starts the plug-in once per test run, as the loader does, and one host session per test.
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalMinecraft;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Session
{
    static bool loaded;

    public static PlayerControllerB Start()
    {
        if (!loaded)
        {
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            loaded = true;
        }
        var p = StandInGame.StartHost();
        Steps(3);
        return p;
    }

    public static void Steps(int n)
    {
        for (int i = 0; i < n; i++) StandIn.Step();
    }

    public static void Stop()
    {
        StandInGame.StopHost();
        Steps(2);
    }
}
