// Stand-in for the engine's ReflectionProbe: a time-sliced render that finishes some frames after it starts.
namespace UnityEngine
{
    public partial class ReflectionProbe : Behaviour
    {
        // A time-sliced render spreads its faces over this many frames.
        public const int RenderFrames = 9;

        private static int s_lastRenderId;
        private int m_renderId = -1;
        private int m_renderStartFrame;

        public Vector3 size = new Vector3(10f, 10f, 10f);

        // Starts a render from where the probe stands now and returns its id.
        public int RenderProbe()
        {
            m_renderId = ++s_lastRenderId;
            m_renderStartFrame = Time.frameCount;
            return m_renderId;
        }

        // A render that was superseded by a later one counts as finished.
        public bool IsFinishedRendering(int renderId)
        {
            return renderId != m_renderId || Time.frameCount - m_renderStartFrame >= RenderFrames;
        }
    }
}
