using Unity.Netcode;
using UnityEngine;

namespace RealmMix;

/// <summary>
/// The client half: a joining player takes the host's settings, and when the host sends none it
/// lacks the plugin, so the values in whenHostLacksMod are used for that game.
/// </summary>
internal static partial class HostConfig
{
    /// <summary>
    /// The host sends every 1.5 s, so after this many seconds without a message a few sends have
    /// been missed.
    /// </summary>
    private const float HostSilentAfter = 5f;

    private static void ClientTick(NetworkManager nm)
    {
        var messaging = nm.CustomMessagingManager;
        if (messaging == null) return;

        // Each connection has its own messaging manager, so the handler is registered once per
        // connection.
        if (registeredOn != messaging.Pointer)
        {
            handler ??= OnReceived;
            messaging.RegisterNamedMessageHandler(messageName, handler);
            registeredOn = messaging.Pointer;
            joinedAt = Time.unscaledTime;
            warnedMissing = false;
        }

        if (heardFromHost || warnedMissing || Time.unscaledTime - joinedAt < HostSilentAfter) return;

        // Begin first: it clears warnedMissing.
        if (!overriding) Begin();
        warnedMissing = true;
        Plugin.Log.LogWarning("The host sent no settings (it lacks the plugin), so the mix is off for this game.");
        foreach (var pair in whenHostLacksMod) Set(pair.Key, pair.Value);
    }
}
