/*
 * Holds a read-only snapshot of endgame counts: hunters, minors, non-drone escorts and escapes. It
 * renders that snapshot two ways: as one compact line for action logs, and as a two-line block
 * appended to a panel's StringBuilder.
 */
using System.Text;

namespace TelreVia.Grid
{
    /// <summary>
    /// Dati di contesto per log SimulationAction su endgame e valutazione mossa ufficiale.
    /// </summary>
    public readonly struct EndgameMotherLogContext
    {
        /// <summary>
        /// Only the constructor sets this to true, so a default instance reports false and
        /// AppendPanelLines writes nothing for it.
        /// </summary>
        public bool IsValid { get; }
        public string State { get; }
        public int Hunters { get; }
        public int Minors { get; }
        public int EscortNonDroneCount { get; }
        public string EscortTypes { get; }
        public string EscortTypesDisplay { get; }
        public int EscapesCount { get; }

        public EndgameMotherLogContext(
            string state,
            int hunters,
            int minors,
            int escortNonDroneCount,
            string escortTypes,
            string escortTypesDisplay,
            int escapesCount)
        {
            IsValid = true;
            // A null state falls back to "midgame", and null escort strings become empty, so
            // neither formatter ever appends null.
            State = state ?? "midgame";
            Hunters = hunters;
            Minors = minors;
            EscortNonDroneCount = escortNonDroneCount;
            EscortTypes = escortTypes ?? string.Empty;
            EscortTypesDisplay = escortTypesDisplay ?? string.Empty;
            EscapesCount = escapesCount;
        }

        public string FormatCompact()
        {
            // Example: State "late", 2 hunters, 1 minor, 3 escorts of type "A", 0 escapes gives
            // "endgame=late h=2 m=1 escort=3[A] fughe=0".
            return $"endgame={State} h={Hunters} m={Minors} escort={EscortNonDroneCount}[{EscortTypes}] fughe={EscapesCount}";
        }

        public void AppendPanelLines(StringBuilder sb)
        {
            if (sb == null || !IsValid)
            {
                return;
            }

            sb.Append("Endgame: ").Append(State).Append("  h=").Append(Hunters).Append("  m=").Append(Minors).AppendLine();
            sb.Append("Scorta:  ");
            // The display string is shown only when at least one non-drone escort exists;
            // otherwise a dash is written even if the string is non-empty.
            if (EscortNonDroneCount > 0 && !string.IsNullOrEmpty(EscortTypesDisplay))
            {
                sb.Append(EscortTypesDisplay);
            }
            else
            {
                sb.Append('—');
            }

            sb.Append("  (non-drone: ").Append(EscortNonDroneCount).Append(")  fughe: ").Append(EscapesCount).AppendLine();
        }
    }
}
