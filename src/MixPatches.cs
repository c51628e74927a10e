/*
 * Harmony patches that, on the host, blend the other three realms' enemies into the current
 * realm's waves, sometimes swap an elite for one from another realm's elite list, and can replace
 * the end boss with any boss that has a prefab. Each patch finds the current realm by matching
 * RunManager.Configuration against the four per-world configurations. It then finds the wave or
 * elite entry by its position in that realm's list and takes the same position from the other
 * realms. Mixed wave lists are cached, and the cache is cleared when a run starts or its
 * RunManager is destroyed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RealmMix;

[HarmonyPatch]
internal static class MixPatches
{
	private const int Realms = 4;

	// Enemies placed after all the others in a mixed wave
	private static readonly HashSet<EnemyType> Capped = new()
	{
		EnemyType.EnragedBattleSlime, EnemyType.Soid, EnemyType.OthersideRabbit, EnemyType.Bee, EnemyType.Pele,
		EnemyType.Domovoid, EnemyType.FairyPromo, EnemyType.Marlin, EnemyType.Cozy, EnemyType.FatGirl
	};

	// Cached mixed lists, keyed by the wave and the variant setting
	private static readonly Dictionary<(IntPtr, bool), Il2CppSystem.Collections.Generic.List<WaveConfiguration.EnemyProbability>> mixed = new();
	/// <summary>
	/// Keys of the form world:index:variants already written to the log, so each is logged once;
	/// unlike mixed, this set is never cleared between runs.
	/// </summary>
	private static readonly HashSet<string> logged = new();
	private static RunManager run;
	/// <summary>
	/// Set while EliteEnemy_Postfix calls GetRandomEnemy itself, so the nested call's postfix
	/// returns at once.
	/// </summary>
	private static bool inElitePick;
	/// <summary>
	/// Unscaled time before which wave errors are not logged again, limiting them to one every 10
	/// seconds.
	/// </summary>
	private static float nextErrorLog;

	private static bool Host
	{
		get
		{
			try
			{
				var net = NetworkManager.Singleton;
				// True with no network session at all or on the server, so single play counts as
				// host and clients leave the game's choices alone.
				return net == null || !net.IsListening || net.IsServer;
			}
			catch
			{
				// A failure reading the network state is treated as host.
				return true;
			}
		}
	}

	private static RunManager Run
	{
		get
		{
			// The !run check catches a destroyed Unity object whose managed wrapper is still set;
			// the lookup can still return null, which callers check.
			if (run == null || run.WasCollected || !run)
				run = UnityEngine.Object.FindObjectOfType<RunManager>();
			return run;
		}
	}

	// RunManager's per-world configurations, in world order
	private static RunConfiguration ConfigFor(RunManager rm, int world) => world switch
	{
		0 => rm.verdantMeadowsConfiguration,
		1 => rm.frozenAncientsConfiguration,
		2 => rm.pyrestormPitConfiguration,
		3 => rm.astralPlanesConfiguration,
		_ => null
	};

	private static int WorldOf(RunManager rm, RunConfiguration cfg)
	{
		if (cfg == null)
			return -1;
		for (var w = 0; w < Realms; w++)
		{
			var own = ConfigFor(rm, w);
			// Compared by native pointer, so two wrappers of one native configuration still match.
			if (own != null && own.Pointer == cfg.Pointer)
				return w;
		}
		return -1;
	}

	// The given realm's own variant of an enemy, where it has one
	private static EnemyType Variant(EnemyType t, int world) => (t, world) switch
	{
		(EnemyType.Slime, 0) => EnemyType.VerdantSlime,
		(EnemyType.Golem, 1) => EnemyType.FrostGolem,
		(EnemyType.Wraith, 2) => EnemyType.PyreWraith,
		(EnemyType.EnragedBattleSlime, 3) => EnemyType.Soid,
		_ => t
	};

	[HarmonyPatch(typeof(RunManager), nameof(RunManager.OnDestroy)), HarmonyPostfix]
	private static void RunEnded() { mixed.Clear(); run = null; }
	[HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRun)), HarmonyPrefix] private static void RunStarting() => mixed.Clear();

	// The realm's own enemies at a reduced share, plus the other realms' enemies of the same wave
	[HarmonyPatch(typeof(WaveConfiguration), nameof(WaveConfiguration.EnemyProbabilitiesForSelectedWorld), MethodType.Getter), HarmonyPostfix]
	private static void WaveEnemies_Postfix(WaveConfiguration __instance, ref Il2CppSystem.Collections.Generic.List<WaveConfiguration.EnemyProbability> __result)
	{
		try
		{
			var mix = Plugin.WaveMix.Value;
			if (!Plugin.Enabled.Value || mix <= 0f || __result == null || !Host)
				return;

			// Whether the game swaps enemies for their realm's variants
			var variants = false;
			// Reads the game's variant setting through a fresh entry; if that throws, variants
			// stay off.
			try { variants = new WaveConfiguration.EnemyProbability().ShouldReplaceWithWorldSpecificVariant(); } catch { }

			// One mixed list per wave config and variant setting; a cached list keeps the WaveMix
			// it was built with until a run starts or ends.
			var key = (__instance.Pointer, variants);
			if (mixed.TryGetValue(key, out var cached) && cached != null)
			{
				__result = cached;
				return;
			}

			var output = Build(__instance, __result, Math.Min(mix, 1f), variants);
			if (output == null)
				return; // the game's amounts pass through unchanged
			mixed[key] = output;
			__result = output;
		}
		catch (Exception e)
		{
			if (Time.unscaledTime < nextErrorLog)
				return;
			nextErrorLog = Time.unscaledTime + 10f;
			Plugin.Log.LogError($"Mixing a wave: {e}");
		}
	}

	/// <summary>
	/// Returns a new list whose weights keep the wave's own total, or null when the realm, the
	/// wave's position or any positive weights are missing. Example: own total 10, mix 0.6, other
	/// realms with totals 5, 20 and 10: own entries scale by 0.4 to total 4, and each other realm
	/// gets scale 10 / its total × 0.6 / 3 (0.4, 0.1, 0.2), adding 2 each, for 10 in all.
	/// </summary>
	private static Il2CppSystem.Collections.Generic.List<WaveConfiguration.EnemyProbability> Build(WaveConfiguration wave, Il2CppSystem.Collections.Generic.List<WaveConfiguration.EnemyProbability> own, float mix, bool variants)
	{
		var rm = Run;
		if (rm == null)
			return null;
		var cfg = rm.Configuration;
		var world = WorldOf(rm, cfg);
		if (world < 0 || cfg.Waves == null)
			return null;
		var index = -1;
		for (var i = 0; i < cfg.Waves.Count; i++)
			if (cfg.Waves[i] != null && cfg.Waves[i].Pointer == wave.Pointer)
			{
				index = i;
				break;
			}
		if (index < 0)
			return null;

		// The wave's own total
		var total = 0.0;
		for (var i = 0; i < own.Count; i++)
			total += Math.Max(0f, own[i].Probability);
		if (total <= 0)
			return null;

		var others = new List<(int World, Il2CppSystem.Collections.Generic.List<WaveConfiguration.EnemyProbability> List, double Total)>();
		for (var w = 0; w < Realms; w++)
		{
			if (w == world)
				continue;
			var cfgW = ConfigFor(rm, w);
			if (cfgW?.Waves == null || cfgW.Waves.Count == 0)
				continue;
			// A realm with fewer waves gives its last wave for later positions.
			var list = cfgW.Waves[Math.Min(index, cfgW.Waves.Count - 1)]?.EnemyProbabilities;
			if (list == null)
				continue;
			var t = 0.0;
			for (var i = 0; i < list.Count; i++)
				t += Math.Max(0f, list[i].Probability);
			// Realms whose wave has no positive weight are left out, so the remaining ones split
			// mix among themselves.
			if (t > 0)
				others.Add((w, list, t));
		}
		if (others.Count == 0)
			return null;

		var result = new Il2CppSystem.Collections.Generic.List<WaveConfiguration.EnemyProbability>();
		var summary = new Dictionary<EnemyType, double>();
		// Drops zero and negative weights, so with mix 1 every own entry is dropped, and sums each
		// type's weight for the log even when the type appears more than once.
		void Add(EnemyType t, double p)
		{
			if (p <= 0)
				return;
			result.Add(new WaveConfiguration.EnemyProbability { Type = t, Probability = (float)p });
			summary.TryGetValue(t, out var s);
			summary[t] = s + p;
		}

		for (var i = 0; i < own.Count; i++)
			Add(own[i].Type, own[i].Probability * (1d - mix)); // the realm keeps what's left of its own amounts
		foreach (var o in others)
		{
			// Each other realm fills an equal part of `mix`, scaled to this realm's total
			var scale = total / o.Total * mix / others.Count;
			for (var i = 0; i < o.List.Count; i++)
			{
				var t = o.List[i].Type;
				if (variants)
					t = Variant(t, o.World);
				Add(t, Math.Max(0f, o.List[i].Probability) * scale);
			}
		}

		// Uncapped enemies first, capped ones after
		var ordered = new Il2CppSystem.Collections.Generic.List<WaveConfiguration.EnemyProbability>();
		// Pass 0 takes types not in Capped and pass 1 those in it, keeping the order within each
		// group.
		for (var pass = 0; pass < 2; pass++)
			for (var i = 0; i < result.Count; i++)
				if (Capped.Contains(result[i].Type) == (pass == 1))
					ordered.Add(result[i]);
		result = ordered;

		if (Plugin.LogMix.Value && logged.Add($"{world}:{index}:{variants}"))
		{
			var shares = new List<string>();
			foreach (var kv in summary)
				shares.Add($"{kv.Key} {100 * kv.Value / total:0}%");
			Plugin.Log.LogInfo($"Wave {index + 1} mixed: {string.Join(", ", shares)}");
		}
		return result;
	}

	// Sometimes takes the elite from another realm's elite list at the same position
	[HarmonyPatch(typeof(EliteEnemyConfiguration), nameof(EliteEnemyConfiguration.GetRandomEnemy)), HarmonyPostfix]
	private static void EliteEnemy_Postfix(EliteEnemyConfiguration __instance, ref EnemyType __result)
	{
		if (inElitePick)
			return;
		try
		{
			// Random.value is compared against EliteMix, so the swap happens with that chance.
			if (!Plugin.Enabled.Value || !Host || UnityEngine.Random.value >= Plugin.EliteMix.Value)
				return;

			var rm = Run;
			if (rm == null)
				return;
			var cfg = rm.Configuration;
			var world = WorldOf(rm, cfg);
			if (world < 0 || cfg.EliteEnemies == null)
				return;
			var index = -1;
			for (var i = 0; i < cfg.EliteEnemies.Count; i++)
				if (cfg.EliteEnemies[i] != null && cfg.EliteEnemies[i].Pointer == __instance.Pointer)
				{
					index = i;
					break;
				}
			if (index < 0)
				return;

			var lists = new List<EliteEnemyConfiguration>();
			for (var w = 0; w < Realms; w++)
			{
				if (w == world)
					continue;
				var list = ConfigFor(rm, w)?.EliteEnemies;
				if (list == null || list.Count == 0)
					continue;
				var other = list[Math.Min(index, list.Count - 1)]; // a shorter list reuses its last entry
				if (other != null)
					lists.Add(other);
			}
			if (lists.Count == 0)
				return;

			// Each other realm with an elite entry is equally likely; the int Range excludes its
			// upper bound.
			var from = lists[UnityEngine.Random.Range(0, lists.Count)];
			EnemyType picked;
			inElitePick = true; // `from` has its own mix: don't mix it again
			try
			{
				picked = from.GetRandomEnemy();
			}
			finally
			{
				inElitePick = false;
			}
			if (Plugin.LogMix.Value)
				Plugin.Log.LogInfo($"Elite {index + 1}: {__result} -> {picked} (from {from.name})");
			__result = picked;
		}
		catch (Exception e)
		{
			inElitePick = false;
			Plugin.Log.LogError($"Mixing an elite: {e}");
		}
	}

	// Any boss, not just the unlocked ones; picked only where the RPC is sent
	[HarmonyPatch(typeof(EndBossObjective), nameof(EndBossObjective.StartBossSequenceRpc)), HarmonyPrefix]
	private static void BossRpc_Prefix(EndBossObjective __instance, ref BossType bossType)
	{
		try
		{
			if (__instance.__rpc_exec_stage == NetworkBehaviour.__RpcExecStage.Execute)
				return;
			PickBoss(ref bossType);
		}
		catch (Exception e)
		{
			Plugin.Log.LogError($"Picking a boss: {e}");
		}
	}

	/// <summary>
	/// Picks uniformly among boss types that have a prefab, counting each type once however many
	/// configs share it; leaves bossType unchanged when the setting is off, on a client, or when no
	/// type qualifies.
	/// </summary>
	private static void PickBoss(ref BossType bossType)
	{
		try
		{
			if (!Plugin.Enabled.Value || !Plugin.AnyBoss.Value || !Host)
				return;
			var configs = BossConfigRepository.Get();
			if (configs == null || configs.Count == 0)
				return;
			// Only bosses that have a prefab
			var all = new List<BossType>();
			for (var i = 0; i < configs.Count; i++)
			{
				var c = configs[i];
				if (c != null && c.BossPrefab != null && !all.Contains(c.BossType))
					all.Add(c.BossType);
			}

			if (all.Count == 0)
				return;
			var picked = all[UnityEngine.Random.Range(0, all.Count)];
			if (Plugin.LogMix.Value)
				Plugin.Log.LogInfo($"Boss: {bossType} -> {picked}");
			bossType = picked;
		}
		catch (Exception e)
		{
			Plugin.Log.LogError($"Picking a boss: {e}");
		}
	}
}
