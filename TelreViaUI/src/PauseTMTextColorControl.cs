/*
 * Tints the attached TextMeshProUGUI with highlightColor on pointer enter and restores normalColor
 * on exit.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace TelreVia.UI
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class PauseTMTextColorControl : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Color normalColor;
        public Color highlightColor;

        public void Start()
        {
            // Overwrites any normalColor set in the inspector with the text's starting color, so
            // pointer exit restores what the text showed at Start.
            normalColor = GetComponent<TextMeshProUGUI>().color;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            GetComponent<TextMeshProUGUI>().color = highlightColor;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            GetComponent<TextMeshProUGUI>().color = normalColor;
        }
    }
}
