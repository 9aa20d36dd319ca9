// Stand-in for the game's own classes that the plugin patches and reads, in the global namespace as
// in the game: the match starter bigEnabler and the fighter's PlayerInfo.
using UnityEngine;

public class bigEnabler : MonoBehaviour
{
    public bool doEnable;
    public float timer;
    public GameObject p1asset;
    public GameObject p2asset;

    /// <summary>
    /// While doEnable is set, counts timer up by one a tick; the match starts once it is past 10, and
    /// doEnable stays set until the next match re-arms the timer.
    /// </summary>
    private void FixedUpdate()
    {
        if (doEnable) timer += 1;
    }
}

public class PlayerInfo : MonoBehaviour
{
    public string characterID;
}
