using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RealmMix;

/// <summary>
/// While a run is in progress the host sends its own settings, all but the personal
/// ones, to every player again and again. A client uses them for that run only and
/// goes back to its own settings and its own file afterwards.
/// </summary>
internal static partial class HostConfig
{
    private static ConfigFile cfg;
    private static string messageName;
    private static string[] personal;
    private static Dictionary<string, string> whenHostLacksMod;
    private static Func<bool> active;
    private static CustomMessagingManager.HandleNamedMessageDelegate handler;
    /// <summary>
    /// Holds the pointer of the connection the handler was registered on. It is cleared when the
    /// player is offline.
    /// </summary>
    private static nint registeredOn;
    private static float nextSend;
    private static float joinedAt;
    private static string lastSent;
    private static string lastApplied;
    private static bool overriding;
    private static bool heardFromHost;
    private static bool warnedMissing;
    private static bool savedAutoSave;

    /// <summary>
    /// True when the settings in use were sent over by the host.
    /// </summary>
    internal static bool FromHost => overriding && heardFromHost;

    /// <summary>
    /// personalKeys holds "Section.Key" ids or "Section.*" for a whole section. Those settings are
    /// never sent or taken over.
    /// </summary>
    internal static void Init(BasePlugin plugin, string guid, string[] personalKeys,
                              Dictionary<string, string> offWithoutHost,
                              Func<bool> isActive = null)
    {
        cfg = plugin.Config;
        messageName = guid + ".HostConfig";
        personal = personalKeys ?? Array.Empty<string>();
        whenHostLacksMod = offWithoutHost ?? new Dictionary<string, string>();
        active = isActive;

        cfg.SettingChanged += OnSettingChanged;
        plugin.AddComponent<HostConfigRunner>();
    }

    private static bool savingPersonal;

    /// <summary>
    /// One of the person's own settings changed while the host's were in use: write
    /// the file with the person's own values and put the host's back.
    /// </summary>
    private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        try
        {
            // The guard stops SavePersonal from reacting to its own writes, which would otherwise
            // recurse.
            if (overriding && !savingPersonal && IsPersonal(e.ChangedSetting.Definition))
            {
                SavePersonal();
            }
        }
        catch { }
    }

    private static string Id(ConfigDefinition d) => d.Section + "." + d.Key;

    private static bool IsPersonal(ConfigDefinition d)
    {
        foreach (var k in personal)
        {
            // "Audio.*" matches every key of section "Audio". Any other entry must match
            // "Section.Key" exactly.
            if (k.EndsWith(".*") ? d.Section == k.Substring(0, k.Length - 2) : Id(d) == k)
            {
                return true;
            }
        }
        return false;
    }

    internal static void Tick()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            bool inRun = nm != null && nm.IsListening;

            // A connected client receives the host's settings.
            if (inRun && !nm.IsServer && (active == null || active()))
            {
                ClientTick(nm);
                return;
            }

            // Reached by the host, by an offline player, or by a client the check turns away. Any
            // taken-over settings are undone first.
            if (overriding)
            {
                Restore();
            }

            if (inRun && nm.IsServer) HostTick(nm);
            // not connected: forget the connection the handler was registered on
            if (!inRun) registeredOn = IntPtr.Zero;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Host settings: {e.Message}");
        }
    }

    private static void HostTick(NetworkManager nm)
    {
        if (Time.unscaledTime < nextSend || nm.CustomMessagingManager == null) return;
        // Sent again every 1.5 s even when nothing changed, so that players who join later also
        // get them.
        nextSend = Time.unscaledTime + 1.5f;

        var entries = new List<string>();
        foreach (var pair in cfg)
        {
            if (IsPersonal(pair.Key)) continue;
            // Fields are split by the unit separator (U+001F) and entries by the record separator
            // (U+001E). A value holding either one would break its entry apart.
            entries.Add(pair.Key.Section + "\u001F" + pair.Key.Key + "\u001F"
                        + pair.Value.GetSerializedValue());
        }
        string msg = string.Join("\u001E", entries);

        // Each char is two bytes in UTF-16, plus 64 bytes of room for the length prefix.
        var writer = new FastBufferWriter(msg.Length * 2 + 64, Allocator.Temp);
        try
        {
            writer.WriteValueSafe(msg);
            nm.CustomMessagingManager.SendNamedMessageToAll(
                messageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        finally { writer.Dispose(); }

        if (msg != lastSent)
        {
            lastSent = msg;
            Plugin.Log.LogInfo("Sending this game's settings to all players.");
        }
    }

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string msg);

            // The first message saves the flag and turns off auto-save before any value changes.
            if (!overriding) Begin();
            heardFromHost = true;
            // Repeated sends that are the same as the last one are ignored, so the log is not
            // flooded every 1.5 s.
            if (msg == lastApplied) return;
            lastApplied = msg;

            int changed = 0;
            foreach (string entry in msg.Split('\u001E'))
            {
                string[] f = entry.Split('\u001F');
                // A malformed entry is skipped instead of ending the whole message.
                if (f.Length != 3) continue;
                var def = new ConfigDefinition(f[0], f[1]);
                if (IsPersonal(def)) continue;
                // A setting this machine does not have is not counted.
                if (Set(Id(def), f[2])) changed++;
            }

            Plugin.Log.LogInfo($"Using the host's settings ({changed} values).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Host settings (receive): " + e.Message);
        }
    }

    private static void Begin()
    {
        overriding = true;
        heardFromHost = false;
        warnedMissing = false;
        lastApplied = null;
        // the host's values must not be written into this machine's file
        savedAutoSave = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
    }

    private static bool Set(string id, string value)
    {
        foreach (var pair in cfg)
        {
            if (Id(pair.Key) != id) continue;
            var entry = pair.Value;
            // Only the first value seen is kept, so it stays the person's own value across many
            // host updates.
            if (!originals.ContainsKey(entry)) originals[entry] = entry.GetSerializedValue();

            if (entry.GetSerializedValue() != value) entry.SetSerializedValue(value);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Go back to the person's own values for a moment, write the file out and
    /// put the host's values back.
    /// </summary>
    private static void SavePersonal()
    {
        savingPersonal = true;
        var now = new Dictionary<ConfigEntryBase, string>();
        try
        {
            foreach (var pair in originals)
            {
                now[pair.Key] = pair.Key.GetSerializedValue();
                // The file is saved with the person's own values. The host's values are put back
                // in the finally block, even if the save throws.
                pair.Key.SetSerializedValue(pair.Value);
            }
            cfg.Save();
        }
        finally
        {
            foreach (var pair in now) { try { pair.Key.SetSerializedValue(pair.Value); } catch { } }
            savingPersonal = false;
        }
    }

    /// <summary>Back to this machine's own settings and its own file.</summary>
    private static void Restore()
    {
        foreach (var pair in originals)
        {
            // Each entry is restored on its own, so one failure does not leave the rest holding
            // the host's values.
            try { pair.Key.SetSerializedValue(pair.Value); } catch { }
        }
        originals.Clear();
        overriding = false;
        heardFromHost = false;
        lastApplied = null;

        // Auto-save is restored before the save, so the file ends up with the person's own values
        // again.
        cfg.SaveOnConfigSet = savedAutoSave;
        try { cfg.Save(); } catch { }
        Plugin.Log.LogInfo("Left the game; back to this computer's own settings.");
    }

    private static readonly Dictionary<ConfigEntryBase, string> originals = new();
}

public class HostConfigRunner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap the native object.
    /// </summary>
    public HostConfigRunner(IntPtr ptr) : base(ptr) { }
    private void Update() => HostConfig.Tick();
}
