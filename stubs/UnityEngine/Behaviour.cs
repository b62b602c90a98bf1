// Stand-in for the engine's Behaviour: a component that can be switched on and off.
namespace UnityEngine
{
    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }
}
