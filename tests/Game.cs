using HarmonyLib;
using Unity.Netcode;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RealmMix.Tests;

// The host program's part for one test: a new game folder with the given settings, the plugin
// loaded as BepInEx loads it, and a run in the first realm; the log and the game's lines are kept.
sealed class Game : IDisposable
{
	public readonly StringWriter Output = new();
	public readonly string ConfigFile;
	public readonly RunData Data = new();
	public readonly RunManager Run = new();
	readonly TextWriter console = Console.Out;
	readonly string folder = Directory.CreateTempSubdirectory().FullName;

	public Game(string settings = "")
	{
		new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
		while (Object.FindObjectOfType<HostConfigRunner>() is { } runner) Object.Destroy(runner);
		Environment.CurrentDirectory = folder;
		ConfigFile = Directory.CreateDirectory("BepInEx/config").FullName + "/minetro.RealmMix.cfg";
		File.WriteAllText(ConfigFile, settings);
		Console.SetOut(Output);
		new Plugin().Load();

		Run.verdantMeadowsConfiguration = Realm("Slime Slime", "Slime:10", "Slime:10", "Slime:8 Bee:2");
		Run.frozenAncientsConfiguration = Realm("FrostGolem Marlin", "Golem:5", "Golem:5", "Golem:1 Cozy:1");
		Run.pyrestormPitConfiguration = Realm("PyreWraith", "Wraith:4", "Wraith:2 Pele:2");
		Run.astralPlanesConfiguration = Realm("Soid", "Domovoid:1 Slime:3", "Slime:2", "EnragedBattleSlime:1");
		Run.StartRun();
	}

	// Waves as "Type:amount ..." and one elite list of one enemy each
	static RunConfiguration Realm(string elites, params string[] waves)
	{
		var realm = new RunConfiguration();
		foreach (var w in waves)
		{
			var wave = new WaveConfiguration();
			foreach (var e in w.Split(' '))
				wave.EnemyProbabilities.Add(new() { Type = Enum.Parse<EnemyType>(e.Split(':')[0]), Probability = float.Parse(e.Split(':')[1]) });
			realm.Waves.Add(wave);
		}
		foreach (var e in elites.Split(' '))
			realm.EliteEnemies.Add(new EliteEnemyConfiguration { name = e, Enemies = { Enum.Parse<EnemyType>(e) } });
		return realm;
	}

	public string Wave(int index) => string.Join(", ",
		Run.Configuration.Waves[index].EnemyProbabilitiesForSelectedWorld.Select(p => $"{p.Type} {p.Probability:0.##}"));

	public string[] Lines(string start) =>
		Output.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith(start)).ToArray();

	// A host (port 0: a free one) and a client on this machine; the one made last is the Singleton.
	public static NetworkManager[] Connect(bool clientIsSingleton)
	{
		var first = new NetworkManager { Port = 0 };
		var second = new NetworkManager { Port = 0 };
		var (host, client) = clientIsSingleton ? (first, second) : (second, first);
		host.StartHost();
		client.Port = host.Port;
		client.StartClient();
		return new[] { host, client };
	}

	public static void Frames(Func<bool> until, float seconds = 0.05f)
	{
		for (var i = 0; i < 100 && !until(); i++) UnityEngine.Time.Frame(seconds);
	}

	public void Dispose()
	{
		Object.Destroy(Run);
		Object.Destroy(Data);
		Console.SetOut(console);
		Environment.CurrentDirectory = Path.GetTempPath();
		Directory.Delete(folder, true);
	}
}
