// Stand-in for the game's InventoryGui class: the chest panel and the layout of its grid.
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public Container m_currentContainer;
    public int m_activeGroup;
    public bool m_firstContainerUpdate = true;
    // The container whose size the chest grid was laid out for.
    public Container m_gridLayoutFor;

    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_activeGroup = activeGroup;
    }

    public void CloseContainer()
    {
        m_currentContainer = null;
    }

    // The grid's layout is rebuilt only on the first update after the flag is set; later updates
    // refresh only the contents.
    public void UpdateContainer()
    {
        if (m_currentContainer == null || !m_firstContainerUpdate) return;
        m_gridLayoutFor = m_currentContainer;
        m_firstContainerUpdate = false;
    }
}
