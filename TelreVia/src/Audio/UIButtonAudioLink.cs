/*
 * Plays the manager's hover and click sounds for pointer events on a UI button. Before playing, it
 * finds the button that counts, either this object's own or the nearest enabled one among its
 * parents, and stays silent when no manager exists or that button can't be used.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TelreVia.Audio
{
    /// <summary>
    /// `RequireComponent` makes Unity add a `Button` when this script is added, so `GetComponent`
    /// in `Awake` normally finds one.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class UIButtonAudioLink : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        private Button button;

        private void Awake()
        {
            button = GetComponent<Button>();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!ShouldPlay())
                return;

            AudioManager.Instance.HoverButtonSound();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!ShouldPlay())
                return;

            AudioManager.Instance.ClickButtonSound();
        }

        /// <summary>
        /// Returns false when no `AudioManager` instance exists, so sounds are skipped rather than
        /// failing.
        /// </summary>
        private bool ShouldPlay()
        {
            if (AudioManager.Instance == null)
                return false;

            Button candidate = button;
            // When this object's button is missing or disabled, the parents are searched upward,
            // and the first enabled button found stands in for it.
            if (candidate == null || !candidate.enabled)
            {
                Transform parent = transform.parent;
                while (parent != null)
                {
                    Button parentButton = parent.GetComponent<Button>();
                    if (parentButton != null && parentButton.enabled)
                    {
                        candidate = parentButton;
                        break;
                    }

                    parent = parent.parent;
                }
            }

            // If no enabled button is found, `candidate` is whatever the own field holds, so a
            // disabled own button can still pass when it is interactable and active.
            return candidate != null && candidate.interactable && candidate.gameObject.activeInHierarchy;
        }
    }
}
