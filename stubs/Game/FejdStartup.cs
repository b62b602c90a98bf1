// Stand-in for the game's FejdStartup class: the start menu, which shows the character being browsed.
using UnityEngine;

public partial class FejdStartup : MonoBehaviour
{
    public string m_previewCharacter;

    // Browsing to a character sets up its preview.
    public void SetupCharacterPreview(string profileName)
    {
        m_previewCharacter = profileName;
    }
}
