// Stand-in for Unity Netcode: a host and its clients exchange named messages over TCP on this
// machine (127.0.0.1 only; the port is a setting), read on the frame loop.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
	public enum NetworkDelivery { ReliableFragmentedSequenced }

	public struct FastBufferWriter : IDisposable
	{
		internal byte[] Buffer;
		internal int Length;

		public FastBufferWriter(int size, Allocator allocator) => (Buffer, Length) = (new byte[size], 0);

		// The length, then the UTF-16 characters; past the size given, nothing is written.
		public void WriteValueSafe(string s)
		{
			if (Length + 4 + s.Length * 2 > Buffer.Length) throw new OverflowException("Writing past the end of the buffer");
			BinaryPrimitives.WriteInt32LittleEndian(Buffer.AsSpan(Length), s.Length);
			Length += 4 + Encoding.Unicode.GetBytes(s, Buffer.AsSpan(Length + 4));
		}

		public void Dispose() => Buffer = null;
	}

	public struct FastBufferReader
	{
		private readonly byte[] data;
		private int position;

		internal FastBufferReader(byte[] data) => (this.data, position) = (data, 0);

		public void ReadValueSafe(out string s)
		{
			int chars = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position));
			if (chars < 0 || position + 4 + chars * 2 > data.Length) throw new OverflowException("Reading past the end of the buffer");
			s = Encoding.Unicode.GetString(data, position + 4, chars * 2);
			position += 4 + chars * 2;
		}
	}

	public class CustomMessagingManager : Il2CppObjectBase
	{
		public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

		private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
		private readonly NetworkManager network;

		internal CustomMessagingManager(NetworkManager network) => this.network = network;

		public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

		// From the host to every client
		public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
		{
			if (!network.IsServer) throw new InvalidOperationException("Only the host sends to all clients");
			network.Send(messageName, messageStream.Buffer.AsSpan(0, messageStream.Length).ToArray());
		}

		internal void Receive(ulong sender, string name, byte[] payload)
		{
			if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload));
		}
	}

	public class NetworkManager
	{
		private class Peer
		{
			public TcpClient Tcp;
			public ulong Id;
			public List<byte> Pending = new();
		}

		private static readonly List<NetworkManager> all = new();
		private readonly List<Peer> peers = new();
		private TcpListener listener;
		private ulong lastId;

		// The last NetworkManager made, as Unity's scene has one
		public NetworkManager()
		{
			Singleton = this;
			all.Add(this);
		}

		public static NetworkManager Singleton { get; private set; }
		// The port on 127.0.0.1; 0 lets the host take a free one, which it puts here.
		public int Port { get; set; } = 7777;
		public bool IsListening { get; private set; }
		public bool IsServer { get; private set; }
		public CustomMessagingManager CustomMessagingManager { get; private set; }

		public bool StartHost()
		{
			listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			IsServer = true;
			return Started();
		}

		// False when no host listens on the port.
		public bool StartClient()
		{
			var tcp = new TcpClient();
			try { tcp.Connect(IPAddress.Loopback, Port); }
			catch (SocketException) { tcp.Dispose(); return false; }
			peers.Add(new Peer { Tcp = tcp });
			IsServer = false;
			return Started();
		}

		private bool Started()
		{
			CustomMessagingManager = new CustomMessagingManager(this);
			IsListening = true;
			return true;
		}

		public void Shutdown()
		{
			foreach (var p in peers) p.Tcp.Dispose();
			peers.Clear();
			listener?.Stop();
			listener = null;
			IsListening = IsServer = false;
		}

		// Each message: its length, the name, then the payload.
		internal void Send(string name, byte[] payload)
		{
			var frame = new MemoryStream();
			var w = new BinaryWriter(frame);
			w.Write(0);
			w.Write(name);
			w.Write(payload);
			w.Seek(0, SeekOrigin.Begin);
			w.Write((int)frame.Length - 4);
			foreach (var p in peers) p.Tcp.GetStream().Write(frame.ToArray());
		}

		internal static void ReadAll()
		{
			foreach (var nm in all.ToArray()) if (nm.IsListening) nm.Read();
		}

		// Takes new clients, then hands each whole message that arrived to the handlers. A client whose
		// host went away stops listening.
		private void Read()
		{
			while (listener != null && listener.Pending()) peers.Add(new Peer { Tcp = listener.AcceptTcpClient(), Id = ++lastId });
			foreach (var p in peers.ToArray())
			{
				var socket = p.Tcp.Client;
				if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
				{
					p.Tcp.Dispose();
					peers.Remove(p);
					if (!IsServer) Shutdown();
					continue;
				}
				if (socket.Available == 0) continue;
				var bytes = new byte[socket.Available];
				p.Pending.AddRange(bytes[..socket.Receive(bytes)]);
				while (p.Pending.Count >= 4 && p.Pending.Count >= 4 + BitConverter.ToInt32(p.Pending.ToArray(), 0))
				{
					var frame = new BinaryReader(new MemoryStream(p.Pending.ToArray()));
					int length = frame.ReadInt32();
					string name = frame.ReadString();
					var payload = frame.ReadBytes(length - (int)frame.BaseStream.Position + 4);
					p.Pending.RemoveRange(0, length + 4);
					// The host is client 0.
					CustomMessagingManager.Receive(IsServer ? p.Id : 0, name, payload);
				}
			}
		}
	}

	public class NetworkBehaviour : MonoBehaviour
	{
		public enum __RpcExecStage { None, Send, Execute }

		public __RpcExecStage __rpc_exec_stage;
	}
}
