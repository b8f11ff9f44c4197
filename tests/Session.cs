// Starts the plug-in once per test run, as the loader does, and one host session per test, and
// plays the local player's input as the game's input system would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ByName", "Mod.Tests")]
[assembly: TestCaseOrderer("ByName", "Mod.Tests")]

// Sessions share one process (the plug-in, the random rolls), so the tests run in one fixed order, by name.
public class ByName : ITestCollectionOrderer, ITestCaseOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> c) =>
        c.OrderBy(x => x.DisplayName, StringComparer.Ordinal);
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> c) where T : ITestCase =>
        c.OrderBy(x => x.DisplayName, StringComparer.Ordinal);
}

public static class Session
{
    static bool loaded;

    /// <summary>Loads the plug-in (once), starts a host session and lets the runtime come up.</summary>
    public static PlayerControllerB Start()
    {
        if (!loaded)
        {
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            loaded = true;
        }
        StandIn.Errors.Clear();
        var p = StandInGame.StartHost();
        Steps(3);
        return p;
    }

    /// <summary>Lands the ship on the current moon, as the game's start lever does.</summary>
    public static void Land()
    {
        StartOfRound.Instance.StartGame();
        Steps(3);
    }

    public static void Steps(int n)
    {
        for (int i = 0; i < n; i++) StandIn.Step();
    }

    /// <summary>Performs one of the game's input actions (Interact, ActivateItem, Jump...).</summary>
    public static void Action(string name) =>
        IngamePlayerSettings.Instance.playerInput.actions.FindAction(name).Perform();

    /// <summary>Turns the player's camera toward a world point.</summary>
    public static void LookAt(PlayerControllerB p, Vector3 at) =>
        p.gameplayCamera.transform.rotation = Quaternion.LookRotation(at - p.gameplayCamera.transform.position);

    /// <summary>
    /// A new start of the game on this machine: a fresh copy of the game and the plug-in, loaded as the loader
    /// does, with this run's data folder (and so its config file). Gives the new copy of the plug-in's assembly.
    /// </summary>
    public static Assembly NewStart()
    {
        var copy = new NewCopy();
        var mod = copy.LoadFromAssemblyName(new AssemblyName("Mod"));
        var stubs = copy.LoadFromAssemblyName(new AssemblyName("Stubs"));
        stubs.GetType("UnityEngine.Application").GetProperty("persistentDataPath").SetValue(null, Application.persistentDataPath);
        stubs.GetType("BepInEx.Bootstrap.Chainloader").GetMethod("LoadPlugins").Invoke(null, new object[] { mod });
        return mod;
    }

    class NewCopy : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName n) =>
            n.Name == "Stubs" ? LoadFromAssemblyPath(typeof(StandIn).Assembly.Location)
            : n.Name == "Mod" ? LoadFromAssemblyPath(typeof(Plugin).Assembly.Location) : null;
    }

    public static void Stop()
    {
        foreach (var b in new[] { Mouse.current?.leftButton, Mouse.current?.rightButton }) b?.Release();
        StandInGame.StopHost();
        Steps(2);
        // Like the engine, the stand-in logs what a frame's code throws and goes on; a test fails on it.
        if (StandIn.Errors.Count > 0) throw new System.Exception("thrown during the session: " + StandIn.Errors[0]);
    }
}
