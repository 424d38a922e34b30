using UnityEngine;

namespace TelreVia
{
    /// <summary>
    /// Marca le run headless da PlayMode test: le scene caricano i GameObject di gameplay
    /// veri e i loro <c>Awake</c>/<c>Start</c> girano prima che il test possa disabilitarli.
    /// </summary>
    public static class PlayModeTestRunGuard
    {
        /// <summary>
        /// Attivo tra <see cref="Begin"/> e <see cref="End"/>.
        /// </summary>
        public static bool IsActive { get; private set; }

        /// <summary>
        /// Calls do not nest: a single End clears the flag however many Begin calls came before.
        /// </summary>
        public static void Begin() => IsActive = true;

        public static void End() => IsActive = false;
    }
}
