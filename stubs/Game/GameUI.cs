// Stand-in for the game's own classes (not the real game): the HUD's hero title and the loading screen.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GUIManager : MonoBehaviour
{
    public string heroTitle = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHeroTitle(string text)
    {
        heroTitle = text;
    }
}

/// <summary>
/// Shown while a scene loads; it goes away when its routine ends.
/// </summary>
public class LoadingScreen : MonoBehaviour
{
    public IEnumerator LoadingRoutine()
    {
        yield return null;
        yield return null;
        Destroy(gameObject);
    }
}
