/*
 * Spins this object about its local Z axis at speed degrees per second while canRotate is set.
 */
using UnityEngine;

namespace TelreVia.UI
{
    public class SciFiJustRotate : MonoBehaviour
    {
        public bool canRotate = true;
        public float speed = 10f;

        void Update()
        {
            if (canRotate)
            {
                // Unscaled time keeps it turning even when Time.timeScale is zero.
                transform.Rotate(speed * Vector3.forward * Time.unscaledDeltaTime);
            }
        }
    }
}
