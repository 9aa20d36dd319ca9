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
    /// While doEnable is set, counts timer up by one a tick; once it is past 10 the match starts and
    /// doEnable is cleared.
    /// </summary>
    private void FixedUpdate()
    {
        if (!doEnable) return;
        if (timer > 10)
            doEnable = false;
        else
            timer += 1;
    }
}

public class PlayerInfo : MonoBehaviour
{
    public string characterID;
}
