/*
 * Marks patch classes as client-only, server-only or both, resolves a type's side through its
 * declaring types, and turns a side into a short label.
 */
using System;

namespace ValheimCommunityPatch;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class PatchSideAttribute : Attribute
{
  internal PatchSideAttribute(Side side)
  {
    Side = side;
  }

  internal Side Side { get; }

  // the nearest declaring type carrying the attribute decides; none means both
  internal static Side Of(Type type)
  {
    for (Type t = type; t != null; t = t.DeclaringType)
    {
      // Passing false means only attributes written on t itself count; base classes are not
      // searched.
      object[] attrs = t.GetCustomAttributes(typeof(PatchSideAttribute), false);
      if (attrs.Length != 0)
        return ((PatchSideAttribute)attrs[0]).Side;
    }
    return Side.Both;
  }

  internal static string Tag(Side side)
  {
    switch (side)
    {
      case Side.Client:
        return "(client)";
      case Side.Server:
        return "(server)";
      default:
        return "(both)";
    }
  }
}
