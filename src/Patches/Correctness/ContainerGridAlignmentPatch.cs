using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Correctness;

// The chest grid keeps its layout from a previous container until something sets
// m_firstContainerUpdate. Opening a different chest deliberately forces a full
// rebuild so both layout and contents update together.
[PatchSide(Side.Client)]
[ModDisableable]
[HarmonyPatch(typeof(InventoryGui))]
internal static class ContainerGridAlignmentPatch
{
	internal static FixToggle Enabled = null!;
	private static Container? _lastContainer;

	internal static void BindConfig()
	{
		Enabled = ValConfig.BindFixToggle(typeof(ContainerGridAlignmentPatch),
			"Fixes - Correctness",
			"Fix Container Grid Alignment",
			defaultValue: true,
			description: "Resets the chest grid's layout when you open a different chest, so a standard chest opens centered after a larger one.");
	}

	[HarmonyPrefix]
	[HarmonyPatch("Show")]
	private static void ShowPrefix(InventoryGui __instance, Container container)
	{
		if (Enabled == null || !Enabled.Value) return;
		// Reopening the same chest leaves the flag alone, and a null container neither rebuilds
		// nor replaces the remembered one.
		if (container != null && container != _lastContainer)
		{
			_lastContainer = container;
			__instance.m_firstContainerUpdate = true;
		}
	}

	/// <summary>
	/// Forgetting the chest on close makes the next open, even of the same chest, rebuild the grid.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch("CloseContainer")]
	private static void CloseContainerPostfix() => _lastContainer = null;
}
