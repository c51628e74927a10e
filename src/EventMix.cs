using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RealmMix;

/// <summary>
/// When the game starts the enemy events of a wave, the events that other realms
/// have planned for the same wave, difficulty and curse level may join this run
/// too, each by the configured chance and never the same event twice. The roll
/// happens on the host (or in a game without network) only.
/// </summary>
[HarmonyPatch]
internal static class EventMix
{
    private static bool loggedTable;

    /// <summary>
    /// Runs after the game has started the wave's own events, so the events of the selected realm
    /// are already under way and only extra ones are added here.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.TryStartEvent))]
    [HarmonyPostfix]
    private static void TryStartEvent_Postfix(RunManager __instance)
    {
        // Any failure is logged and swallowed, so a broken roll never stops the wave itself from
        // starting.
        try
        {
            // A chance of zero or below can never win the roll, so the whole pass is skipped.
            if (!Plugin.Enabled.Value || Plugin.EventMix.Value <= 0f) return;

            // A client leaves the roll to the host.
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Without a listening network manager the game runs locally, and the roll happens here
            // as well.
            if (nm != null && nm.IsListening && !nm.IsServer) return;

            var data = Object.FindObjectOfType<RunData>();
            var list = __instance.eventConfigurations;
            if (data == null || list == null) return;

            var realm = data.SelectedWorld;
            var difficulty = data.SelectedDifficulty;
            // Without a current wave, -1 matches no configured wave, so nothing joins.
            int wave = __instance.CurrentWave != null ? __instance.CurrentWave.Value : -1;
            int curse = __instance.highestStrongerEnemiesCurseStacks;

            // The table of all events is printed only once per run.
            if (!loggedTable)
            {
                // Set before the table is built, so a failure while building it is not retried on
                // every wave.
                loggedTable = true;
                var counts = new Dictionary<string, int>();
                for (int i = 0; i < list.Count; i++)
                {
                    EventConfiguration c = list[i];
                    if (c == null) continue;
                    string key = c.World + " " + c.EnemyEvent;
                    // Counts duplicates, so a realm with the same event at several waves shows as,
                    // for example, "x3".
                    counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
                }
                var parts = new List<string>();
                foreach (var p in counts) parts.Add(p.Key + " x" + p.Value);
                Plugin.Log.LogInfo("Enemy events in the game: " + string.Join(", ", parts) + ".");
            }

            // events this wave already has in the selected realm
            var used = new HashSet<EnemyEvent>();
            // events of the other realms for this wave
            var candidates = new List<EventConfiguration>();

            for (int i = 0; i < list.Count; i++)
            {
                EventConfiguration c = list[i];
                if (c == null) continue;
                if (c.Difficulty != difficulty) continue;
                if (c.Wave != wave) continue;
                // Events that need more curse stacks than the run has reached are left out, the
                // same as for the selected realm.
                if (c.UsedAtStrongerEnemiesCurseStack > curse) continue;

                // Events of the selected realm are only marked as used, never started here.
                if (c.World == realm) used.Add(c.EnemyEvent);
                else candidates.Add(c);
            }

            // shuffle, so which realm's event wins a clash is random
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                // The upper bound of Random.Range for ints is exclusive, so i + 1 lets an element
                // stay in place (Fisher-Yates).
                int j = Random.Range(0, i + 1);
                (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
            }

            foreach (EventConfiguration c in candidates)
            {
                if (used.Contains(c.EnemyEvent)) continue;            // clash → skip
                // Random.value lies in [0, 1], so a setting of 0.25 lets about one candidate in
                // four through, and 1 lets all through.
                if (Random.value >= Plugin.EventMix.Value) continue;  // roll

                // Marked before the start, so a later candidate with the same event is skipped
                // even if this start fails.
                used.Add(c.EnemyEvent);

                __instance.StartCoroutine(__instance.StartEvent(c));

                Plugin.Log.LogInfo(
                    $"Wave {wave + 1}: the {c.World} {c.EnemyEvent} event joins this run (in {c.SpawnTimeInSeconds} s).");
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Event mix: " + e.Message);
        }
    }

    /// <summary>
    /// Resets once per run, so the next run prints the table again.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnDestroy))]
    [HarmonyPostfix]
    private static void RunEnded() => loggedTable = false;
}
