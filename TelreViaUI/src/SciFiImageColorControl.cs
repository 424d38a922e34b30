/*
 * Sets theImage to highlightColor when the pointer enters this object and to normalColor when it
 * leaves; both colors come only from the inspector, not from the image itself.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace TelreVia.UI
{
    public class SciFiImageColorControl : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Color normalColor;
        public Color highlightColor;
        public Image theImage;

        public void OnPointerEnter(PointerEventData eventData)
        {
            // With no image assigned, hovering does nothing.
            if
            (theImage != null)
            theImage.color = highlightColor;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if
            (theImage != null)
            theImage.color = normalColor;
        }
    }
}
