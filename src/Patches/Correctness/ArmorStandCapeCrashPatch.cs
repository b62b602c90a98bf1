using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Correctness;

// VisEquipment keeps its cloth colliders in m_clothColliders, a list typed for
// MagicaCloth2's collider class. Entries of any other type there make the game
// crash when an armor stand shows a cape. After Awake, each Unity CapsuleCollider
// in the list is swapped for a MagicaCapsuleCollider of the same size, and any
// other entry that does not fit the list is dropped.
[PatchSide(Side.Both)]
[ModDisableable]
[HarmonyPatch(typeof(VisEquipment))]
internal static class ArmorStandCapeCrashPatch
{
	internal static FixToggle Enabled = null!;

	internal static void BindConfig()
	{
		Enabled = ValConfig.BindFixToggle(typeof(ArmorStandCapeCrashPatch),
			"Fixes - Correctness",
			"Fix Armor Stand Cape Crash",
			defaultValue: true,
			description: "Stops the game crashing when an armor stand shows a cape, including stands from worlds made before the Deep North update.");
	}

	// The element type of a generic list, or null for anything else.
	private static Type? ListElementType(Type? listType)
	{
		if (listType == null || !listType.IsGenericType || !typeof(IList).IsAssignableFrom(listType))
		{
			return null;
		}
		return listType.GetGenericArguments()[0];
	}

	/// <summary>Replace every collider VisEquipment cannot use with a cloth capsule.</summary>
	[HarmonyPostfix]
	[HarmonyPatch("Awake")]
	private static void AwakePostfix(VisEquipment __instance)
	{
		// ColliderType is null when the field is missing or not a generic list; the list is then
		// left untouched.
		if (Enabled == null || !Enabled.Value || ColliderType == null) return;

		IList? colliders = ClothCollidersField!.GetValue(__instance) as IList;
		if (colliders == null) return;

		int converted = 0, dropped = 0;
		// Walk backwards so RemoveAt only shifts entries already visited and the index stays valid
		// for the rest.
		for (int i = colliders.Count - 1; i >= 0; i--)
		{
			object? entry = colliders[i];
			// Null entries and entries already of the list's element type stay as they are.
			if (entry == null || ColliderType.IsInstanceOfType(entry)) continue;

			Component? cloth = entry is CapsuleCollider unity ? ToClothCapsule(unity) : null;
			if (cloth != null)
			{
				colliders[i] = cloth;
				converted++;
			}
			else
			{
				colliders.RemoveAt(i);
				dropped++;
			}
		}

		if ((converted > 0 || dropped > 0) && Logger.DebugEnabled)
		{
			Logger.LogDebug($"Cape colliders on '{__instance.transform.root.name}': replaced {converted} Unity capsule(s), " +
				$"dropped {dropped} other entr{(dropped == 1 ? "y" : "ies")}.");
		}
	}

	/// <summary>The MagicaCapsuleCollider carrying this Unity capsule's dimensions.</summary>
	private static Component? ToClothCapsule(CapsuleCollider unity)
	{
		// If any cloth member was not found, nothing is added and the caller drops the entry
		// instead.
		if (!CanConvert) return null;
		// The cloth capsule goes on the same GameObject, so it keeps the Unity capsule's
		// transform.
		Component cloth = unity.gameObject.AddComponent(CapsuleType!);
		if (cloth == null) return null;
		// Reflection needs the field's own enum type, so Unity's integer axis is converted by its
		// numeric value.
		DirectionField!.SetValue(cloth, Enum.ToObject(DirectionField.FieldType, unity.direction));
		CenterField!.SetValue(cloth, unity.center);
		// The Unity capsule has a single radius, so it fills both of the first two size arguments.
		SetSizeMethod!.Invoke(cloth, new object[] { unity.radius, unity.radius, unity.height });
		return cloth;
	}

	/// <summary>
	/// Static initializers run in textual order and each line reads the one before, so keep this
	/// order.
	/// </summary>
	private static readonly FieldInfo? ClothCollidersField = AccessTools.Field(typeof(VisEquipment), "m_clothColliders");
	private static readonly Type? ColliderType = ListElementType(ClothCollidersField?.FieldType);
	private static readonly Type? CapsuleType = ColliderType?.Assembly.GetType("MagicaCloth2.MagicaCapsuleCollider");
	private static readonly FieldInfo? CenterField = CapsuleType == null ? null : AccessTools.Field(CapsuleType, "center");
	private static readonly FieldInfo? DirectionField = CapsuleType == null ? null : AccessTools.Field(CapsuleType, "direction");
	private static readonly MethodInfo? SetSizeMethod = CapsuleType == null ? null
		: AccessTools.Method(CapsuleType, "SetSize", new[] { typeof(float), typeof(float), typeof(float) });
	private static readonly bool CanConvert = CenterField != null && DirectionField != null && SetSizeMethod != null;
}
