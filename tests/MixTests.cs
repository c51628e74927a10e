/*
 * Exercises a mod that mixes other realms' waves, elite lists, bosses and enemy events into a run.
 * Each test builds a Game from config text, disposes it through using, drives game objects and
 * compares returned strings or the lines game.Lines picks by prefix. Shared static state, namely
 * the variant flag, the boss repository and the run's event list, is set by each test that needs
 * it, so no test depends on another's leftovers.
 */
using Unity.Netcode;
using Xunit;

namespace RealmMix.Tests;

public class MixTests
{
	/// <summary>
	/// Turns all three mixes fully on; AnyBoss keeps its default.
	/// </summary>
	const string All = "[Mix]\nWaveMix = 1\nEliteMix = 1\nEventMix = 1\n";

	[Fact]
	public void Load_binds_the_six_settings_from_the_file_and_applies_the_patches()
	{
		using var game = new Game("[Mix]\nWaveMix = 0.25\n");
		Assert.Equal(0.25f, Plugin.WaveMix.Value);
		// Reads the written config back, skipping comment lines and keeping the name before " = ",
		// so this checks both which keys exist and their order.
		var keys = File.ReadAllLines(game.ConfigFile).Where(l => !l.StartsWith('#') && l.Contains(" = ")).Select(l => l.Split(" = ")[0]);
		Assert.Equal(new[] { "LogMix", "Enabled", "WaveMix", "EliteMix", "AnyBoss", "EventMix" }, keys);
		Assert.Equal(new[] { "[Info   :RealmMix] RealmMix 1.1.0 ready." }, game.Lines("[Info"));
		// With WaveMix 0.25 the first wave must differ from the unmixed single-enemy list.
		Assert.NotEqual("Slime 10", game.Wave(0));
	}

	[Fact]
	public void A_wave_keeps_its_share_and_takes_each_other_realm_s_same_wave_once_per_run()
	{
		using var game = new Game("[Mix]\nWaveMix = 0.75\n");
		game.Run.CurrentWave = 0;
		// Worked example: own share 10 × (1 − 0.75) = 2.5, and the other 7.5 splits over three
		// realms at 2.5 each, the fourth realm's 2.5 divided again as Slime 1.88 plus Domovoid
		// 0.63.
		Assert.Equal("Slime 2.5, Golem 2.5, Wraith 2.5, Slime 1.88, Domovoid 0.63", game.Wave(0));
		var wave = game.Run.Configuration.Waves[0];
		// Two reads returning the same instance show the mixed list is built once and then reused.
		Assert.Same(wave.EnemyProbabilitiesForSelectedWorld, wave.EnemyProbabilitiesForSelectedWorld);
	}

	[Fact]
	public void A_shorter_realm_gives_its_last_wave_variants_replace_and_capped_enemies_come_last()
	{
		using var game = new Game("[Mix]\nWaveMix = 0.5\n");
		// Static flag, reset in finally so later tests see the default again.
		WaveConfiguration.EnemyProbability.WorldSpecificVariants = true;
		try
		{
			Assert.Equal("Slime 4, FrostGolem 0.83, PyreWraith 0.83, Bee 1, Cozy 0.83, Pele 0.83, Soid 1.67", game.Wave(2));
		}
		finally { WaveConfiguration.EnemyProbability.WorldSpecificVariants = false; }
	}

	[Fact]
	public void An_elite_comes_from_another_realm_s_list_at_the_same_position_or_its_last()
	{
		using var game = new Game(All);
		// Thirty random draws from the second elite list must stay within the three expected
		// enemies and hit more than one of them.
		var picks = Enumerable.Range(0, 30).Select(_ => game.Run.Configuration.EliteEnemies[1].GetRandomEnemy()).ToHashSet();
		Assert.Subset(new HashSet<EnemyType> { EnemyType.Marlin, EnemyType.PyreWraith, EnemyType.Soid }, picks);
		Assert.True(picks.Count > 1);
	}

	[Fact]
	public void The_boss_is_any_boss_with_a_prefab_and_the_execute_stage_is_left_alone()
	{
		using var game = new Game();
		// Starborn has no prefab, so it is never swapped in, even when requested.
		Bosses((BossType.Guardian, true), (BossType.Hydra, true), (BossType.Starborn, false));
		var boss = new EndBossObjective();
		for (var i = 0; i < 30; i++) boss.StartBossSequenceRpc(BossType.Starborn);
		// Distinct and Order remove the effect of which random boss came first.
		Assert.Equal(new[] { "Boss: Guardian starts.", "Boss: Hydra starts." }, game.Lines("Boss:").Distinct().Order());

		// In the execute stage the requested boss is started unchanged.
		boss.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
		boss.StartBossSequenceRpc(BossType.Starborn);
		Assert.Equal("Boss: Starborn starts.", game.Lines("Boss:").Last());
	}

	[Fact]
	public void Other_realms_events_of_the_wave_join_but_never_a_kind_the_wave_has()
	{
		using var game = new Game(All);
		Events(game.Run);
		game.Run.CurrentWave = 0;
		game.Run.TryStartEvent();
		game.Run.CurrentWave = 1;
		game.Run.TryStartEvent();

		var started = game.Lines("Event:");
		// Wave 0 gives its own Mob plus one competing Line; the other Mob clashes, the Hard
		// Bouncer and the cursed circle are skipped. Wave 1 gives its own Line and the Bouncer,
		// but not the second Line.
		Assert.Equal(4, started.Length);
		Assert.Equal("Event: the VerdantMeadows Mob event starts.", started[0]);
		Assert.Matches("^Event: the (FrozenAncients|PyrestormPit) Line event starts.$", started[1]);
		Assert.Equal("Event: the VerdantMeadows Line event starts.", started[2]);
		Assert.Equal("Event: the AstralPlanes Bouncer event starts.", started[3]);
		// The event list is logged once, although two waves tried to start events.
		Assert.Single(game.Lines("[Info   :RealmMix] Enemy events in the game:"));
	}

	// Settings of 0, or a client whose host decides: the game's own choices stand.
	[Theory]
	[InlineData("[Mix]\nWaveMix = 0\nEliteMix = 0\nEventMix = 0\nAnyBoss = false\n", false)]
	[InlineData(All, true)]
	public void The_game_s_own_choices_stand(string settings, bool client)
	{
		using var game = new Game(settings);
		// The returned managers are shut down in finally even when an assertion fails.
		var network = client ? Game.Connect(clientIsSingleton: true) : Array.Empty<NetworkManager>();
		try
		{
			var wave = game.Run.Configuration.Waves[0];
			// The same instance means the wave's list passes through untouched.
			Assert.Same(wave.EnemyProbabilities, wave.EnemyProbabilitiesForSelectedWorld);
			Assert.All(Enumerable.Range(0, 10), _ => Assert.Equal(EnemyType.Slime, game.Run.Configuration.EliteEnemies[0].GetRandomEnemy()));
			Bosses((BossType.Guardian, true), (BossType.Starborn, false));
			new EndBossObjective().StartBossSequenceRpc(BossType.Starborn);
			Events(game.Run);
			game.Run.CurrentWave = 0;
			game.Run.TryStartEvent();
			Assert.Equal(new[] { "Boss: Starborn starts.", "Event: the VerdantMeadows Mob event starts." }, game.Lines("Boss:").Concat(game.Lines("Event:")));
		}
		finally { foreach (var n in network) n.Shutdown(); }
	}

	/// <summary>
	/// Replaces the repository's bosses; a false flag leaves BossPrefab null.
	/// </summary>
	static void Bosses(params (BossType Type, bool Prefab)[] bosses)
	{
		BossConfigRepository.Bosses.Clear();
		foreach (var b in bosses)
			BossConfigRepository.Bosses.Add(new BossConfiguration { BossType = b.Type, BossPrefab = b.Prefab ? new() : null });
	}

	// Wave 1 has the realm's own mob; another realm's mob clashes, two lines compete, a bouncer is
	// at another difficulty and a closing circle needs a curse stack. Wave 2 has a line of its own.
	static void Events(RunManager run)
	{
		// Cleared first so entries from earlier tests don't leak in.
		run.eventConfigurations.Clear();
		// Defaults give Normal difficulty and no curse stack.
		void Add(World w, EnemyEvent e, int wave, Difficulty d = Difficulty.Normal, int curse = 0) =>
			run.eventConfigurations.Add(new EventConfiguration { World = w, EnemyEvent = e, Wave = wave, Difficulty = d, UsedAtStrongerEnemiesCurseStack = curse });
		Add(World.VerdantMeadows, EnemyEvent.Mob, 0);
		Add(World.FrozenAncients, EnemyEvent.Mob, 0);
		Add(World.FrozenAncients, EnemyEvent.Line, 0);
		Add(World.PyrestormPit, EnemyEvent.Line, 0);
		Add(World.AstralPlanes, EnemyEvent.Bouncer, 0, Difficulty.Hard);
		Add(World.AstralPlanes, EnemyEvent.ClosingCircle, 0, curse: 1);
		Add(World.VerdantMeadows, EnemyEvent.Line, 1);
		Add(World.FrozenAncients, EnemyEvent.Line, 1);
		Add(World.AstralPlanes, EnemyEvent.Bouncer, 1);
	}
}
