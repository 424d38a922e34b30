/*
 * Static helpers for delayed callbacks and for locating scene managers when a caller has no
 * reference to them.
 */
using System.Collections;
using TelreVia;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.UI;
using UnityEngine;

public static class Utils
{
    public static void RunAfterDelay(MonoBehaviour monoBehaviour, float delay, System.Action task)
    {
        monoBehaviour.StartCoroutine(RunAfterDelayRoutine(delay, task));
    }

    /// <summary>
    /// WaitForSeconds uses scaled time, so a timeScale of 0 holds the task. The routine runs on the
    /// given behaviour and stops if that object is destroyed or deactivated.
    /// </summary>
    private static IEnumerator RunAfterDelayRoutine(float delay, System.Action task)
    {
        yield return new WaitForSeconds(delay);
        task();
    }

     public static MatchManager ResolveMatchManager(MatchManager localMatchManager = null)
    {
        if (localMatchManager != null) return localMatchManager;

        // Falls back to the first GridGenerator found and returns its MatchLogic, which may itself
        // be null.
        GridGenerator generator = Object.FindFirstObjectByType<GridGenerator>();
        if (generator != null) return generator.MatchLogic;

        return null;
    }

    public static UIGameManager ResolveUIGameManager(UIGameManager localUIGameManager = null)
    {
        if (localUIGameManager != null) return localUIGameManager;

        UIGameManager found = Object.FindFirstObjectByType<UIGameManager>();
        return found != null ? found : null;
    }


    /// <summary>
    /// A passed reference is returned as is. Otherwise the result is the first active GameManager
    /// found, or null.
    /// </summary>
    public static GameManager ResolveGameManager(GameManager gameManager = null)
    {
        if (gameManager == null)
        {
            gameManager = Object.FindFirstObjectByType<GameManager>();
        }
        return gameManager;
    }


}
