// The start: BepInEx's and the game's part, no more. Loads the plugin from this player's game
// folder, reads the game content and plays a run solo or as host, or joins a host on this machine.
//   dotnet run -- solo|host|join [folder=DIR] [realm=World] [difficulty=Normal|Hard] [curse=N]
//                                [seed=N] [content=FILE] [port=N]
using System.Text.Json;
using System.Text.Json.Serialization;
using RealmMix;
using Unity.Netcode;
using UnityEngine;
using Il2CppList = Il2CppSystem.Collections.Generic;

var mode = args.FirstOrDefault() ?? "solo";
var options = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
string Option(string key, string fallback) => options.TryGetValue(key, out var v) ? v : fallback;

var contentFile = Path.GetFullPath(Option("content", Path.Combine(AppContext.BaseDirectory, "content.json")));
Environment.CurrentDirectory = Directory.CreateDirectory(Option("folder", ".")).FullName;
if (options.TryGetValue("seed", out var seed)) UnityEngine.Random.InitState(int.Parse(seed));

var plugin = new Plugin();
plugin.Load();

var json = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
var content = JsonSerializer.Deserialize<Content>(File.ReadAllText(contentFile), json);
WaveConfiguration.EnemyProbability.WorldSpecificVariants = content.Variants;
BossConfigRepository.Bosses.AddRange(content.Bosses);

var net = new NetworkManager { Port = int.Parse(Option("port", "7777")) };

void PrintSettings(string whose) => Console.WriteLine($"Settings in use ({whose}): "
	+ string.Join(", ", plugin.Config.Select(p => $"{p.Key.Section}.{p.Key.Key} = {p.Value.GetSerializedValue()}")));

// Frames of 50 ms of real time each
void Frames(float seconds, Func<bool> until = null)
{
	for (var t = 0f; t < seconds && until?.Invoke() != true; t += 0.05f)
	{
		Time.Frame(0.05f);
		Thread.Sleep(50);
	}
}

if (mode == "join")
{
	// The host may still be starting: try for up to 10 s.
	for (var tries = 1; !net.StartClient() && tries < 100; tries++) Thread.Sleep(100);
	if (!net.IsListening)
	{
		Console.WriteLine($"No host listens on port {net.Port}.");
		return 1;
	}
	Console.WriteLine($"Joined the host on port {net.Port}.");
	Frames(60, () => HostConfig.FromHost || !net.IsListening);
	PrintSettings(HostConfig.FromHost ? "the host's" : "own");
	Frames(60, () => !net.IsListening);
	net.Shutdown();
	Time.Frame(0);
	PrintSettings("own, after leaving");
	return 0;
}

if (mode == "host")
{
	net.StartHost();
	Console.WriteLine($"Hosting on port {net.Port}; the run starts in 3 s.");
	Frames(3);
}

// The run's choices, which the game finds in the scene
new RunData
{
	SelectedWorld = Enum.Parse<World>(Option("realm", nameof(World.VerdantMeadows))),
	SelectedDifficulty = Enum.Parse<Difficulty>(Option("difficulty", nameof(Difficulty.Normal)))
};
var run = new RunManager
{
	verdantMeadowsConfiguration = content.Realms[World.VerdantMeadows],
	frozenAncientsConfiguration = content.Realms[World.FrozenAncients],
	pyrestormPitConfiguration = content.Realms[World.PyrestormPit],
	astralPlanesConfiguration = content.Realms[World.AstralPlanes],
	eventConfigurations = content.Events,
	highestStrongerEnemiesCurseStacks = int.Parse(Option("curse", "0"))
};
run.StartRun();
var waves = run.Configuration.Waves;
var elites = run.Configuration.EliteEnemies;
for (var wave = 0; wave < waves.Count; wave++)
{
	run.CurrentWave = wave;
	run.TryStartEvent();
	Console.WriteLine($"Wave {wave + 1}: " + string.Join(", ",
		waves[wave].EnemyProbabilitiesForSelectedWorld.Select(p => $"{p.Type} {p.Probability:0.##}")));
	if (elites.Count > 0)
		Console.WriteLine($"Wave {wave + 1} elite: {elites[Math.Min(wave, elites.Count - 1)].GetRandomEnemy()}");
	Frames(1);
}

var boss = content.UnlockedBosses[UnityEngine.Random.Range(0, content.UnlockedBosses.Count)];
Console.WriteLine($"The game picks the boss {boss}.");
new EndBossObjective().StartBossSequenceRpc(boss);
UnityEngine.Object.Destroy(run);
net.Shutdown();
return 0;

// The game content: the realms' waves and elites, the enemy events, the bosses
record Content(Dictionary<World, RunConfiguration> Realms, Il2CppList.List<EventConfiguration> Events,
	Il2CppList.List<BossConfiguration> Bosses, List<BossType> UnlockedBosses, bool Variants);
