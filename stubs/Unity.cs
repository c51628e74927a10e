// Stand-in for Unity and Il2CppInterop: objects with a native pointer, the live objects of the
// scene, behaviours and coroutines run by one frame-loop call, the clock and the random numbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
	public class Il2CppObjectBase
	{
		private static long last;

		public Il2CppObjectBase() : this(NewPointer()) { }
		public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

		public IntPtr Pointer { get; }
		// No native collector runs here: the object lives as long as its wrapper.
		public bool WasCollected => false;

		internal static IntPtr NewPointer() => new(Interlocked.Increment(ref last) * 16);
	}
}

namespace Il2CppSystem.Collections.Generic
{
	public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Unity.Collections
{
	public enum Allocator { Temp }
}

namespace UnityEngine
{
	public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
	{
		// The scene's live objects, oldest first
		internal static readonly List<Object> Live = new();
		private bool destroyed;

		public Object() => Live.Add(this);
		public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

		public string name { get; set; }

		public static implicit operator bool(Object o) => o is { destroyed: false };

		public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();

		public static void Destroy(Object o)
		{
			if (!o) return;
			o.destroyed = true;
			Live.Remove(o);
			o.SendMessage("OnDestroy");
		}

		// Calls a Unity message such as Update or OnDestroy, private ones too, where the object has it.
		internal void SendMessage(string method) =>
			GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
	}

	public class ScriptableObject : Object { }

	public class GameObject : Object { }

	public class MonoBehaviour : Object
	{
		private readonly List<IEnumerator> coroutines = new();

		public MonoBehaviour() { }
		public MonoBehaviour(IntPtr pointer) : base(pointer) { }

		// Runs to its first yield now, then one step each frame.
		public void StartCoroutine(IEnumerator routine)
		{
			if (routine.MoveNext()) coroutines.Add(routine);
		}

		internal void StepCoroutines() => coroutines.RemoveAll(c => !c.MoveNext());
	}

	public static class Time
	{
		public static float unscaledTime { get; private set; }

		// The frame-loop call of the stand-in: the clock moves on, the network reads what arrived,
		// each live behaviour's Update runs, then its coroutines take a step.
		public static void Frame(float seconds)
		{
			unscaledTime += seconds;
			Unity.Netcode.NetworkManager.ReadAll();
			var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
			foreach (var b in behaviours) if (b) b.SendMessage("Update");
			foreach (var b in behaviours) if (b) b.StepCoroutines();
		}
	}

	public static class Random
	{
		private static System.Random numbers = new();

		public static float value => (float)numbers.NextDouble();
		public static int Range(int minInclusive, int maxExclusive) => minInclusive >= maxExclusive ? minInclusive : numbers.Next(minInclusive, maxExclusive);
		public static void InitState(int seed) => numbers = new System.Random(seed);
	}
}
