// Stand-in for the one member of HarmonyX that Lib.Harmony (the same library, served from NuGet)
// lacks: patching the methods of one class.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
	// Applies the [HarmonyPatch] methods of this one type.
	public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
