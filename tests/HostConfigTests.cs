using Unity.Collections;
using Unity.Netcode;
using Xunit;

namespace RealmMix.Tests;

public class HostConfigTests
{
	const string Message = "minetro.RealmMix.HostConfig";

	[Fact]
	public void The_host_sends_every_setting_but_the_personal_one()
	{
		using var game = new Game("[Mix]\nWaveMix = 0.3\n");
		// The host is made last, so it is the Singleton and the plugin acts as the sender.
		var network = Game.Connect(clientIsSingleton: false);
		string received = null;
		network[1].CustomMessagingManager.RegisterNamedMessageHandler(Message, (_, reader) => reader.ReadValueSafe(out received));
		Game.Frames(() => received != null);
		network[0].Shutdown();

		// The file's 0.3 replaces the default WaveMix, and Debug.LogMix is absent from the
		// message.
		Assert.Equal("Mix\u001FEnabled\u001Ftrue\u001EMix\u001FWaveMix\u001F0.3\u001EMix\u001FEliteMix\u001F0.6"
			+ "\u001EMix\u001FAnyBoss\u001Ftrue\u001EMix\u001FEventMix\u001F0.35", received);
		Assert.Single(game.Lines("[Info   :RealmMix] Sending this game's settings"));
	}

	[Fact]
	public void A_client_uses_the_host_s_settings_for_the_game_and_keeps_its_own_file_and_personal_ones()
	{
		using var game = new Game("[Debug]\nLogMix = true\n");
		var network = Game.Connect(clientIsSingleton: true);
		// 100 frames of 0.01 s make 1 s. That is under the 5 s silence limit, so the
		// missing-settings warning cannot fire first.
		Game.Frames(() => false, 0.01f);
		var writer = new FastBufferWriter(200, Allocator.Temp);
		// Only WaveMix is used. LogMix is personal and NoSuchKey is unknown, which gives "1
		// values".
		writer.WriteValueSafe("Mix\u001FWaveMix\u001F0.1\u001EDebug\u001FLogMix\u001Ffalse\u001EMix\u001FNoSuchKey\u001F1");
		network[0].CustomMessagingManager.SendNamedMessageToAll(Message, writer, NetworkDelivery.ReliableFragmentedSequenced);
		Game.Frames(() => HostConfig.FromHost, 0.01f);

		Assert.Equal(0.1f, Plugin.WaveMix.Value);
		Assert.True(Plugin.LogMix.Value);
		Assert.Single(game.Lines("[Info   :RealmMix] Using the host's settings (1 values)."));
		// Changing a personal setting saves the file, which still holds the player's own WaveMix.
		Plugin.LogMix.Value = false;
		Assert.Contains("WaveMix = 0.6", File.ReadAllText(game.ConfigFile));
		Assert.Contains("LogMix = false", File.ReadAllText(game.ConfigFile));
		Assert.Equal(0.1f, Plugin.WaveMix.Value);

		network[0].Shutdown();
		Game.Frames(() => !HostConfig.FromHost);
		Assert.Equal(0.6f, Plugin.WaveMix.Value);
		Assert.Single(game.Lines("[Info   :RealmMix] Left the game"));
	}

	[Fact]
	public void A_host_that_sends_nothing_turns_the_mix_off_until_the_player_leaves()
	{
		using var game = new Game();
		var network = Game.Connect(clientIsSingleton: true);
		// 100 frames of 0.1 s make 10 s, which is past the 5 s limit.
		Game.Frames(() => false, 0.1f);

		Assert.False(Plugin.Enabled.Value);
		Assert.Single(game.Lines("[Warning:RealmMix] The host sent no settings"));
		Assert.Contains("Enabled = true", File.ReadAllText(game.ConfigFile));

		network[0].Shutdown();
		Game.Frames(() => Plugin.Enabled.Value);
		Assert.True(Plugin.Enabled.Value);
	}
}
