/*
 * Plugin entry point that binds the mix settings, registers them with HostConfig, and applies the
 * Harmony patches in MixPatches and EventMix.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace RealmMix;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
	public const string Guid = "minetro.RealmMix";
	public const string Name = "RealmMix";
	public const string Version = "1.1.0";
	internal static ManualLogSource Log;
	internal static ConfigEntry<bool> Enabled, AnyBoss, LogMix;
	internal static ConfigEntry<float> WaveMix, EliteMix, EventMix;

	public override void Load()
	{
		// Set first, since the patches log through this static.
		Log = base.Log;
		// The listed keys are personal and never sent; "Mix.Enabled" is "false" when the host lacks
		// the plugin.
		HostConfig.Init(this, Guid, new[] { "Debug.LogMix" }, new Dictionary<string, string>
		{
			["Mix.Enabled"] = "false"
		}, null);
		Enabled = Config.Bind("Mix", "Enabled", true, "Mix the realms' enemies into every run (host).");
		// The range keeps the value in 0 to 1, and at 0 the wave postfix returns without mixing;
		// at 0.75 own entries keep a quarter of the total and each other realm adds a quarter.
		WaveMix = Config.Bind(
			"Mix", "WaveMix", 0.6f,
			new ConfigDescription("How much of each wave comes from the other three realms. 0 = only this realm's enemies, 0.75 = all four realms equally, 1 = only the other realms.",
				new AcceptableValueRange<float>(0f, 1f)));
		// At 0 no elite is swapped, since Random.value is never below 0.
		EliteMix = Config.Bind(
			"Mix", "EliteMix", 0.6f,
			new ConfigDescription("Chance that an elite comes from another realm's elite list.", new AcceptableValueRange<float>(0f, 1f)));
		AnyBoss = Config.Bind(
			"Mix", "AnyBoss", true, "The end boss can be any boss, including ones you haven't unlocked yet (the game normally picks from unlocked bosses).");
		EventMix = Config.Bind(
			"Mix", "EventMix", 0.35f,
			new ConfigDescription(
				"Chance for each enemy event another realm has at this wave (mobs, lines, closing circles, bouncers) to happen in this run too. At most one of each kind per wave. 0 = only this realm's events.",
				new AcceptableValueRange<float>(0f, 1f)));
		LogMix = Config.Bind("Debug", "LogMix", false, "Write each mixed wave, elite and boss to the BepInEx log.");

		// Patching comes after every Bind because the patched methods read these static entries,
		// which are null until bound.
		var harmony = new Harmony(Guid);
		harmony.PatchAll(typeof(MixPatches));
		harmony.PatchAll(typeof(EventMix));
		Log.LogInfo($"{Name} {Version} ready.");
	}
}
