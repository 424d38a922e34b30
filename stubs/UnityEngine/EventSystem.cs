// Stand-in for the Unity engine's UI event system, written from the game's calls: the graphic
// under the pointer (topmost canvas, then the last drawn), enter and exit for it and its parents,
// and a click for the nearest handler up its hierarchy. The host moves the pointer and clicks.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public static class PointerInput
    {
        private static List<GameObject> _hovered = new List<GameObject>();

        /// <summary>The object the pointer is over, or null.</summary>
        public static GameObject Over { get; private set; }

        /// <summary>The topmost active graphic whose rect holds the screen point, or null.</summary>
        public static GameObject RaycastUI(Vector2 screenPoint)
        {
            GameObject best = null;
            int bestOrder = int.MinValue, bestIndex = -1, index = 0;
            foreach (Graphic g in Engine.FindAll<Graphic>(false, false))
            {
                index++;
                if (!g.isActiveAndEnabled || !(g.transform is RectTransform rt)) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(rt, screenPoint, null)) continue;
                Canvas canvas = g.GetComponentInParent<Canvas>();
                if (canvas == null || !canvas.isActiveAndEnabled) continue;
                int order = canvas.sortingOrder;
                if (order > bestOrder || (order == bestOrder && index > bestIndex))
                {
                    best = g.gameObject;
                    bestOrder = order;
                    bestIndex = index;
                }
            }
            return best;
        }

        /// <summary>Moves the pointer onto target: exits what it left, enters what it reached.</summary>
        public static void MoveTo(GameObject target)
        {
            var chain = new List<GameObject>();
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            var data = new PointerEventData();
            foreach (GameObject old in _hovered)
                if (old != null && !chain.Contains(old)) Send<IPointerExitHandler>(old, h => h.OnPointerExit(data));
            foreach (GameObject go in chain)
                if (!_hovered.Contains(go)) Send<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
            _hovered = chain;
            Over = target;
        }

        /// <summary>A click on the object under the pointer: the nearest object up its hierarchy with a click handler gets it.</summary>
        public static void Click()
        {
            var data = new PointerEventData();
            for (Transform t = Over != null ? Over.transform : null; t != null; t = t.parent)
                if (Send<IPointerClickHandler>(t.gameObject, h => h.OnPointerClick(data))) return;
        }

        private static bool Send<T>(GameObject go, Action<T> call) where T : class
        {
            bool handled = false;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (!(c is T handler) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                handled = true;
                try { call(handler); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handled;
        }
    }
}
