using System;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Performance
{
    /// <summary>Sizes an instance renderer's matrix buffer for the grass it is given.</summary>
    internal static class GrassInstanceMemoryPatch
    {
        /// <summary>Makes <c>m_instances</c> hold at least count matrices, keeping those it holds.</summary>
        internal static void Grow(InstanceRenderer renderer, int count)
        {
            if (renderer.m_instances == null || renderer.m_instances.Length < count)
            {
                Array.Resize(ref renderer.m_instances, count);
            }
        }
    }
}
