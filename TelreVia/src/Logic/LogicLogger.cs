/*
 * Sends logic-layer messages to the Unity console with a bracketed scope prefix; Debug logs only
 * when its enabled flag is true, while Warning and Error always log.
 */
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Gateway centralizzato di log per il dominio logico.
    /// </summary>
    public static class LogicLogger
    {
        public static void Debug(string scope, bool enabled, string message)
        {
            if (!enabled)
            {
                return;
            }

            UnityEngine.Debug.Log(Format(scope, message));
        }

        public static void Warning(string scope, string message)
        {
            UnityEngine.Debug.LogWarning(Format(scope, message));
        }

        public static void Error(string scope, string message)
        {
            UnityEngine.Debug.LogError(Format(scope, message));
        }

        private static string Format(string scope, string message)
        {
            // A null or blank scope becomes "Logic", and scope " AI " with message "x" yields
            // "[AI] x".
            string safeScope = string.IsNullOrWhiteSpace(scope) ? "Logic" : scope.Trim();
            return $"[{safeScope}] {message}";
        }
    }
}
