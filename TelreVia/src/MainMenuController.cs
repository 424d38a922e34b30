/*
 * Runs the main menu. At Awake it finds the quit and about buttons by object name and wires them,
 * and the public play handler loads the configured scene. Each frame it spins two decorative
 * rings. Lookup searches this object's own hierarchy first, then every transform in the same
 * scene, inactive ones included. Before a button is wired, clickable components nested under it
 * are disabled and a UIButtonAudioLink is ensured on the button itself, so the root button is the
 * one that handles the click.
 */
using TelreVia.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Menu principale: play / about / quit. Pulsanti negli Options → Buttons e Circles (Btn_PlayGame, Btn_AboutUs, Btn_QuitGame).
/// </summary>
public class MainMenuController : MonoBehaviour
{
  
    [Header("Configurazione Scena")]
    [SerializeField] private string sceneToLoad = "Home Scene";

    [Header("About Us")]
    [Tooltip("URL aperto dal pulsante About Us.")]
    [SerializeField] private string aboutUsUrl = AboutUsUrlDefault;

    private const string AboutUsUrlDefault = "https://novagravity.example/";

    private const string QuitButtonName = "Btn_QuitGame";
    private const string AboutButtonName = "Btn_AboutUs";

    private Transform _ringLarge1;
    private Transform _ringLarge2;

    private void Awake()
    {
        WireNamed(QuitButtonName, QuitGame);
        WireNamed(AboutButtonName, OpenAboutUs);

        _ringLarge1 = FindNamedInScene("Sci-fi-Circle_Large1");
        _ringLarge2 = FindNamedInScene("Sci-fi-Circle_Large2");
    }

    private void Update()
    {
        // The opposite signs make the two rings counter-rotate at 20 degrees per second.
        SpinIfNeeded(_ringLarge1, 20f);
        SpinIfNeeded(_ringLarge2, -20f);
    }

    /// <summary>
    /// Unscaled delta time keeps the rings turning even with timeScale at 0. A ring that already
    /// carries its own enabled rotator is skipped, so it is not turned twice.
    /// </summary>
    private static void SpinIfNeeded(Transform target, float degreesPerSecond)
    {
        if (target == null || HasLiveRotate(target))
        {
            return;
        }

        target.Rotate(0f, 0f, degreesPerSecond * Time.unscaledDeltaTime);
    }

    /// <summary>
    /// The match is by type name string, so only an enabled component whose class is named
    /// SciFiJustRotate counts.
    /// </summary>
    private static bool HasLiveRotate(Transform target)
    {
        MonoBehaviour[] behaviours = target.GetComponents<MonoBehaviour>();
        for (int i = 0; i < behaviours.Length; i++)
        {
            MonoBehaviour mb = behaviours[i];
            if (mb != null && mb.enabled && mb.GetType().Name == "SciFiJustRotate")
            {
                return true;
            }
        }

        return false;
    }

    public void OnClickPlayGame()
    {
        // CanStreamedLevelBeLoaded is false when the name is not in the build's scene list, so an
        // error is logged instead of calling LoadScene.
        if (Application.CanStreamedLevelBeLoaded(sceneToLoad))
        {
            SceneManager.LoadScene(sceneToLoad);
        }
        else
        {
            Debug.LogError($"[Menu] Errore: La scena '{sceneToLoad}' non è stata aggiunta nei Build Profiles!");
        }
    }

    public void OpenAboutUs()
    {
        // A blank or whitespace-only inspector value falls back to the constant. Any other value
        // has its surrounding spaces trimmed.
        Application.OpenURL(string.IsNullOrWhiteSpace(aboutUsUrl) ? AboutUsUrlDefault : aboutUsUrl.Trim());
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    private void WireNamed(string objectName, UnityEngine.Events.UnityAction action)
    {
        Transform root = FindNamedInScene(objectName);
        if (root == null)
        {
            Debug.LogWarning($"[MainMenuController] Pulsante '{objectName}' non trovato.");
            return;
        }

        // Nested components are disabled, not destroyed, so only the root Button receives the
        // click and runs the wired action.
        StripNestedClickThieves(root);
        EnsureRootAudioLink(root);

        UnityEngine.UI.Button btn = root.GetComponent<UnityEngine.UI.Button>();
        if (btn == null)
        {
            Debug.LogWarning($"[MainMenuController] Nessun Button su '{objectName}'.");
            return;
        }

        // Removing the listener first keeps it from being registered twice if wiring runs again on
        // the same button.
        btn.onClick.RemoveListener(action);
        btn.onClick.AddListener(action);
    }

        private static void StripNestedClickThieves(Transform root)
    {
        // The true argument includes inactive children. The transform check skips the root's own
        // components.
        UIButtonAudioLink[] links = root.GetComponentsInChildren<UIButtonAudioLink>(true);
        for (int i = 0; i < links.Length; i++)
        {
            if (links[i] != null && links[i].transform != root)
            {
                links[i].enabled = false;
            }
        }

        UnityEngine.UI.Button[] buttons = root.GetComponentsInChildren<UnityEngine.UI.Button>(true);
        for (int i = 0; i < buttons.Length; i++)
        {
            if (buttons[i] != null && buttons[i].transform != root)
            {
                buttons[i].enabled = false;
            }
        }
    }

    private static void EnsureRootAudioLink(Transform root)
    {
        if (root.GetComponent<UnityEngine.UI.Button>() == null)
        {
            return;
        }

        if (root.GetComponent<UIButtonAudioLink>() != null)
        {
            return;
        }

        // A link is only added when the root has a Button and no link yet, so repeated wiring
        // never stacks duplicates.
        root.gameObject.AddComponent<UIButtonAudioLink>();
    }

    private Transform FindNamedInScene(string objectName)
    {
        // The own hierarchy is searched first, so a matching child of this menu wins over any
        // other object with the same name.
        Transform found = FindChild(transform, objectName);
        if (found != null)
        {
            return found;
        }

        // The fallback scans every transform, inactive ones included. With sort mode None, when
        // names repeat, which same-scene match is found first is not defined.
        Transform[] allTransforms = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < allTransforms.Length; i++)
        {
            Transform candidate = allTransforms[i];
            if (candidate != null
                && candidate.name == objectName
                && candidate.gameObject.scene == gameObject.scene)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Pre-order recursion tests the root itself before its children, in child index order.
    /// </summary>
    private static Transform FindChild(Transform root, string objectName)
    {
        if (root == null)
        {
            return null;
        }

        if (root.name == objectName)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindChild(root.GetChild(i), objectName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
