// Stand-in for the engine's Camera: a perspective view (field of view, aspect, clip planes), placed by its transform.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        private static readonly List<Camera> s_All = new List<Camera>();
        public Camera() { s_All.Add(this); }

        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main => s_All.Find(c => c && c.enabled && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera"));
    }
}
