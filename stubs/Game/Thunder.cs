// Stand-in for the game's Thunder: a lightning flash that lights up the world for a moment.
using UnityEngine;

public partial class Thunder : MonoBehaviour
{
    public EffectList m_flashEffect = new EffectList();

    public void DoFlash()
    {
        m_flashEffect.Create(transform.position, transform.rotation);
    }
}
