using HarmonyLib;

namespace ValheimCommunityPatch.Patches.Correctness;

// Status effects that react to hits (SE_React) are handed each hit before all
// other status effects, so a reaction sees the hit before a shield absorbs it,
// whatever order the effects were applied in. If another mod transpiles
// SEMan.OnDamaged, this fix stands down.
[PatchSide(Side.Both)]
[ModDisableable]
[HarmonyPatch(typeof(SEMan), nameof(SEMan.OnDamaged))]
internal static class DamageReactionOrderPatch
{
	private const string FixName = "Fix Damage Reaction Order";

	internal static FixToggle Enabled = null!;
	private static readonly TakeoverCheck Takeover = new(typeof(DamageReactionOrderPatch),
		AccessTools.DeclaredMethod(typeof(SEMan), nameof(SEMan.OnDamaged)), HookKinds.Transpilers,
		static owners => "Status effect hit handling is changed by " + owners +
			", so '" + FixName + "' stands down and that mod's version applies.");

	internal static void BindConfig()
	{
		Enabled = ValConfig.BindFixToggle(typeof(DamageReactionOrderPatch),
			"Fixes - Correctness",
			FixName,
			defaultValue: true,
			description: "Status effects that strike back when you are hit, such as frost orbs, react to each hit before a shield absorbs it, " +
				"whichever of the two was applied first.");
	}

	/// <summary>
	/// Running last lets __runOriginal reflect what every other prefix decided.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPriority(Priority.Last)]
	private static bool Prefix(SEMan __instance, HitData hit, Character attacker, bool __runOriginal)
	{
		// Another prefix has already kept the original from running: respect that and skip it.
		if (!__runOriginal) return false;
		// When another mod transpiles OnDamaged, the original, with that mod's changes, handles
		// the hit.
		if (Enabled == null || !Enabled.Value || Takeover.TakenOver) return true;

		System.Collections.Generic.List<StatusEffect> statusEffects = __instance.m_statusEffects;

		// Reactions first; with none present the original runs unchanged.
		bool anyReaction = false;
		foreach (var status in statusEffects)
		{
			if (status is SE_React)
			{
				status.OnDamaged(hit, attacker);
				anyReaction = true;
			}
		}
		// No effect has been called yet, so the original's single pass gives each effect the hit
		// once.
		if (!anyReaction) return true;

		foreach (var status in statusEffects)
		{
			if (status is not SE_React) status.OnDamaged(hit, attacker);
		}
		// Every effect has already seen the hit, so running the original would deliver it twice.
		return false;
	}
}
