// Stand-in for the game's own classes that the plugin reads and patches: the realms' run
// configurations, waves and elites, the enemy events, the bosses and the run itself. The content
// is filled in by the program that plays (example/) or by a test.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Netcode;
using UnityEngine;
using Il2CppList = Il2CppSystem.Collections.Generic;

public enum EnemyType
{
	Slime, VerdantSlime, Golem, FrostGolem, Wraith, PyreWraith, EnragedBattleSlime, Soid,
	OthersideRabbit, Bee, Pele, Domovoid, FairyPromo, Marlin, Cozy, FatGirl
}

public enum BossType { Guardian, Colossus, Hydra, Starborn }

public enum EnemyEvent { Mob, Line, ClosingCircle, Bouncer }

public enum World { VerdantMeadows, FrozenAncients, PyrestormPit, AstralPlanes }

public enum Difficulty { Normal, Hard }

public class WaveConfiguration : ScriptableObject
{
	public Il2CppList.List<EnemyProbability> EnemyProbabilities = new();

	// What the spawner reads
	public Il2CppList.List<EnemyProbability> EnemyProbabilitiesForSelectedWorld
	{
		[MethodImpl(MethodImplOptions.NoInlining)] get => EnemyProbabilities;
	}

	public class EnemyProbability : Il2CppObjectBase
	{
		// The game's option that swaps enemies for their realm's own variants
		public static bool WorldSpecificVariants;

		public EnemyType Type;
		public float Probability;

		public bool ShouldReplaceWithWorldSpecificVariant() => WorldSpecificVariants;
	}
}

public class EliteEnemyConfiguration : ScriptableObject
{
	public Il2CppList.List<EnemyType> Enemies = new();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public EnemyType GetRandomEnemy() => Enemies[UnityEngine.Random.Range(0, Enemies.Count)];
}

public class RunConfiguration : ScriptableObject
{
	public Il2CppList.List<WaveConfiguration> Waves = new();
	public Il2CppList.List<EliteEnemyConfiguration> EliteEnemies = new();
}

public class EventConfiguration
{
	public World World;
	public EnemyEvent EnemyEvent;
	public Difficulty Difficulty;
	public int Wave;
	public int UsedAtStrongerEnemiesCurseStack;
	public float SpawnTimeInSeconds;
}

public class RunData : MonoBehaviour
{
	public World SelectedWorld;
	public Difficulty SelectedDifficulty;
}

public class RunManager : MonoBehaviour
{
	public RunConfiguration verdantMeadowsConfiguration, frozenAncientsConfiguration, pyrestormPitConfiguration, astralPlanesConfiguration;
	// The selected realm's configuration, set when the run starts
	public RunConfiguration Configuration;
	public Il2CppList.List<EventConfiguration> eventConfigurations = new();
	public int? CurrentWave;
	public int highestStrongerEnemiesCurseStacks;

	private static RunData Data => FindObjectOfType<RunData>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void StartRun()
	{
		Configuration = Data.SelectedWorld switch
		{
			World.VerdantMeadows => verdantMeadowsConfiguration,
			World.FrozenAncients => frozenAncientsConfiguration,
			World.PyrestormPit => pyrestormPitConfiguration,
			_ => astralPlanesConfiguration
		};
		CurrentWave = null;
	}

	// Starts the selected realm's events of this wave, difficulty and curse stacks.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void TryStartEvent()
	{
		var data = Data;
		foreach (var c in eventConfigurations)
			if (c.World == data.SelectedWorld && c.Difficulty == data.SelectedDifficulty && c.Wave == CurrentWave
				&& c.UsedAtStrongerEnemiesCurseStack <= highestStrongerEnemiesCurseStacks)
				StartCoroutine(StartEvent(c));
	}

	public IEnumerator StartEvent(EventConfiguration c)
	{
		for (var at = Time.unscaledTime + c.SpawnTimeInSeconds; Time.unscaledTime < at;) yield return null;
		Console.WriteLine($"Event: the {c.World} {c.EnemyEvent} event starts.");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDestroy() => CurrentWave = null;
}

public class EndBossObjective : NetworkBehaviour
{
	// As Netcode's generated RPC: the send stage delivers the call on this machine at the execute
	// stage, which starts the boss.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void StartBossSequenceRpc(BossType bossType)
	{
		if (__rpc_exec_stage != __RpcExecStage.Execute)
		{
			__rpc_exec_stage = __RpcExecStage.Execute;
			StartBossSequenceRpc(bossType);
			__rpc_exec_stage = __RpcExecStage.None;
			return;
		}
		Console.WriteLine($"Boss: {bossType} starts.");
	}
}

public class BossConfiguration
{
	public BossType BossType;
	public GameObject BossPrefab;
}

public static class BossConfigRepository
{
	public static readonly Il2CppList.List<BossConfiguration> Bosses = new();

	public static Il2CppList.List<BossConfiguration> Get() => Bosses;
}
