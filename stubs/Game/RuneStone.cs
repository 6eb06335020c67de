// Stand-in for the game's rune stone (the game assembly is not available here), written from the
// plugin's callers: a stone with a text the player reads.
using UnityEngine;

public class RuneStone : MonoBehaviour
{
    public string m_name = "";
    public string m_label = "";                // $ token the text is kept under (may be empty)
    public string m_text = "";                 // $ token

    // Shows the text; one with a label joins the texts the player knows.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Player player = character as Player;
        if (hold || player == null)
        {
            return false;
        }
        if (m_label.Length > 0)
        {
            player.KnownTexts[m_label] = m_text;
        }
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(m_text));
        return true;
    }
}
