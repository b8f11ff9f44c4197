// The host's part: loads the plug-in as the loader does, starts one game session as host with one
// local player, steps frames and prints what the mod logged.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.LoadPlugins(typeof(LethalMinecraft.Plugin).Assembly);
var player = StandInGame.StartHost();
for (int i = 0; i < 60; i++) StandIn.Step();
// The host pulls the lever: the ship lands on the moon.
StartOfRound.Instance.StartGame();
for (int i = 0; i < 120; i++) StandIn.Step();
Console.WriteLine($"session up: {player.playerUsername}, {Time.frameCount} frames, {BepInEx.Logging.Logger.Lines.Count} lines logged");
StandInGame.StopHost();
