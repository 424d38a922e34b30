/*
 * Turns simulated attacks and moves into one-line Italian log strings for tuning and metrics.
 * FormatAttack and FormatMove each build one StringBuilder and pass it through a fixed chain of
 * private Append helpers, so the " | "-separated segments come out in call order, and the result
 * has trailing whitespace trimmed. DescribeSector summarises a cell and is reused for every sector
 * segment. The label switches map enum values to display text and fall back to the enum name.
 * AppendHardRuleLabelWithEscort puts an escort type in parentheses before the first '+' of a rule
 * label. No state is kept between calls.
 */
using TelreVia.Logic;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;
using System.Collections.Generic;
using System.Text;

namespace TelreVia.Grid
{
    /// <summary>
    /// Semantica delle tuple per log e metriche di tuning: solo etichette leggibili.
    /// </summary>
    public static class SimulationActionLogFormatter
    {
        /// <summary>
        /// Writes the rule label into sb and adds "(escortTargetType)" only when an escort type is
        /// given and the label starts with one of three prefixes. The insertion goes before the
        /// first '+', so any suffix stays at the end. For example, "logora-scorta+x" with escort
        /// "Bomber" gives "logora-scorta(Bomber)+x". Without a '+', the parentheses go after the
        /// whole label. A null sb or an empty label appends nothing.
        /// </summary>
        public static void AppendHardRuleLabelWithEscort(
            StringBuilder sb,
            string hardRuleLabel,
            string escortTargetType)
        {
            if (sb == null || string.IsNullOrEmpty(hardRuleLabel)) return;

            // This is a prefix test only, so a label that has these words later in the string gets
            // no escort.
            bool includeEscortOnBase =
                !string.IsNullOrEmpty(escortTargetType) &&
                (hardRuleLabel.StartsWith("logora-scorta") ||
                 hardRuleLabel.StartsWith("stringi-Mother") ||
                 hardRuleLabel.StartsWith("preparazione-stringi"));

            // Only the first '+' splits the label, and any later '+' stays inside the copied tail.
            int plusIdx = hardRuleLabel.IndexOf('+');
            if (plusIdx < 0)
            {
                sb.Append(hardRuleLabel);
                if (includeEscortOnBase)
                {
                    sb.Append('(');
                    sb.Append(escortTargetType);
                    sb.Append(')');
                }
                return;
            }

            // Copies the characters [0, plusIdx), which is the base label without the '+'.
            sb.Append(hardRuleLabel, 0, plusIdx);
            if (includeEscortOnBase)
            {
                sb.Append('(');
                sb.Append(escortTargetType);
                sb.Append(')');
            }

            // The tail starts at the '+' itself, so the separator stays between the escort and the
            // suffix.
            sb.Append(hardRuleLabel, plusIdx, hardRuleLabel.Length - plusIdx);
        }

        /// <summary>
        /// This is the string form of the append variant. A null label returns the empty string,
        /// and an empty label returns itself without building anything. The capacity is the label
        /// length plus 16, which leaves room for the parenthesised escort name before the buffer
        /// grows.
        /// </summary>
        public static string FormatHardRuleLabelWithEscort(string hardRuleLabel, string escortTargetType)
        {
            if (string.IsNullOrEmpty(hardRuleLabel)) return hardRuleLabel ?? string.Empty;

            var sb = new StringBuilder(hardRuleLabel.Length + 16);
            AppendHardRuleLabelWithEscort(sb, hardRuleLabel, escortTargetType);
            return sb.ToString();
        }

        /// <summary>
        /// Builds the attack line in this order: actor prefix, attack kind, from→to, the target
        /// with its value and exposure, the net trade, the target and departure cell descriptions,
        /// an optional arrival cell, the outcome, and the formation counts. AppendCoordinates reads
        /// the coordinates of both the attacker and the target sector directly.
        /// </summary>
        public static string FormatAttack(
            ILogicSector attacker,
            ILogicSector target,
            MatchCommitResult result,
            bool useFormationMelee,
            bool isMeleeAttack,
            ShipType attackerType,
            ShipType targetType,
            bool targetWasExposed,
            bool attackerNowExposed,
            int? attackerInternalValue,
            int? targetInternalValue)
        {
            var sb = new StringBuilder();
            // survivalEscape is fixed to false here, so the survival warning only ever appears on
            // move lines.
            AppendActorPrefix(sb, attackerType, survivalEscape: false, attackerInternalValue);
            AppendAttackKind(sb, useFormationMelee, isMeleeAttack);
            AppendCoordinates(sb, attacker, target);
            AppendTargetContext(sb, targetType, result.Kind, targetWasExposed, targetInternalValue);
            AppendNetTrade(sb, result.Kind, attackerInternalValue, targetInternalValue);
            AppendSectorContext(sb, "cella bersaglio", target);
            AppendSectorContext(sb, "partenza", attacker);
            // The arrival segment describes the target cell again, and only when the result
            // reports that the attacker advanced into it.
            if (result.AttackerAdvanced && target != null)
                AppendSectorContext(sb, "arrivo att.", target);
            AppendCommitOutcome(sb, result, attackerNowExposed);
            AppendFormationTransfers(sb, result);
            // TrimEnd removes any trailing space left by a helper.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds the move line: actor prefix (with the survival warning when survivalEscape is
        /// set), the move kind, from→to, the departure and arrival cells, any promotion, and the
        /// formation counts.
        /// </summary>
        public static string FormatMove(
            ILogicSector ship,
            ILogicSector destination,
            MatchCommitResult result,
            bool useFormationMove,
            bool survivalEscape,
            ShipType shipType,
            int? shipInternalValue)
        {
            var sb = new StringBuilder();
            AppendActorPrefix(sb, shipType, survivalEscape, shipInternalValue);

            if (useFormationMove)
                sb.Append("movimento di formazione ");
            else
                sb.Append("movimento ");

            // The coordinates are joined with the same '→' that attack lines use.
            sb.Append(ship.CoordinateScacchistica + "→" + destination.CoordinateScacchistica);
            AppendSectorContext(sb, "partenza", ship);
            AppendSectorContext(sb, "arrivo", destination);
            AppendPromotion(sb, result);
            AppendFormationTransfers(sb, result);
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Lists the sector's traits in a fixed order, separated by commas. A null sector gives
        /// "—", and a sector with none of the traits gives "normale". For example, an empty
        /// limited-life start-zone cell with a movement bonus of 2 gives "vita limitata, bonus mov
        /// +2, spawn".
        /// </summary>
        public static string DescribeSector(ILogicSector sector)
        {
            if (sector == null) return "—";

            var parts = new List<string>();
            if (sector.SurvivalTurnLimit)
                parts.Add("vita limitata");
            if (sector.CelestialBodyInSector != CelestialBodyType.None)
                parts.Add(CelestialBodyLabel(sector.CelestialBodyInSector));
            if (sector.BonusMovement != 0)
                parts.Add($"bonus mov {sector.BonusMovement:+0;-0}");
            if (sector.SectorTypeZone == SectorType.StartZone)
                parts.Add("spawn");

            // Exposure is reported only for occupied cells, and never for a cell holding the
            // Mother.
            if (sector.ShipInSector != ShipType.None &&
                sector.ShipInSector != ShipType.Mother &&
                sector.IsExposedToImmediateCounterattack)
                parts.Add("esposta");

            // The iv entry needs both a ship in the sector and a successful GetShipData.
            if (sector.ShipInSector != ShipType.None && sector.GetShipData(out ShipData sd))
                parts.Add($"iv={sd.internalValue}");

            if (parts.Count == 0) return "normale";
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Returns null when the sector is null or GetShipData fails. That fits the int? parameters
        /// of FormatAttack and FormatMove, which leave out the "iv=" text when the value is null.
        /// </summary>
        public static int? GetShipInternalValue(ILogicSector sector)
        {
            if (sector == null || !sector.GetShipData(out ShipData sd))
                return null;
            return sd.internalValue;
        }

        /// <summary>
        /// Writes "[Type iv=N]" and then either the survival warning or a single space. That
        /// trailing space separates the prefix from the action text that follows.
        /// </summary>
        private static void AppendActorPrefix(
            StringBuilder sb,
            ShipType actorType,
            bool survivalEscape,
            int? internalValue = null)
        {
            sb.Append('[');
            sb.Append(ShipTypeLabel(actorType));
            if (internalValue.HasValue)
            {
                sb.Append(" iv=");
                sb.Append(internalValue.Value);
            }
            sb.Append(']');
            if (survivalEscape)
                sb.Append(" ⚠SOPRAVVIVENZA ");
            else
                sb.Append(' ');
        }

        /// <summary>
        /// Formation melee takes precedence over plain melee, and when neither flag is set the
        /// attack is logged as ranged.
        /// </summary>
        private static void AppendAttackKind(StringBuilder sb, bool useFormationMelee, bool isMeleeAttack)
        {
            if (useFormationMelee)
                sb.Append("attacco melee di formazione ");
            else if (isMeleeAttack)
                sb.Append("attacco melee ");
            else
                sb.Append("attacco remoto ");
        }

        private static void AppendCoordinates(StringBuilder sb, ILogicSector from, ILogicSector to)
        {
            sb.Append(from.CoordinateScacchistica);
            sb.Append('→');
            sb.Append(to.CoordinateScacchistica);
        }

        /// <summary>
        /// Adds the target segment. A note is added only when the target is the Mother and the
        /// commit kind is escort sacrificed or destroyed; other target types get only the type,
        /// value and exposure tag.
        /// </summary>
        private static void AppendTargetContext(
            StringBuilder sb,
            ShipType targetType,
            TargetCommitKind kind,
            bool targetWasExposed,
            int? targetInternalValue)
        {
            sb.Append(" | vs ");
            sb.Append(ShipTypeLabel(targetType));
            if (targetInternalValue.HasValue)
            {
                sb.Append(" iv=");
                sb.Append(targetInternalValue.Value);
            }
            if (targetWasExposed)
                sb.Append(" [ESPOSTA]");
            if (targetType == ShipType.Mother && kind == TargetCommitKind.AttackMotherEscortDestroyed)
                sb.Append(" (scorta sacrificata, Mother viva)");
            else if (targetType == ShipType.Mother && kind == TargetCommitKind.AttackDestroyed)
                sb.Append(" (KILL)");
        }

        /// <summary>
        /// The net value is the target's value minus the attacker's. It is written only when both
        /// values are known and the kind is a destruction, including a sacrificed Mother escort.
        /// For example, an attacker with iv 3 that destroys a target with iv 5 gives " | scambio
        /// netto +2", and the reverse gives -2. Zero prints as "+0".
        /// </summary>
        private static void AppendNetTrade(
            StringBuilder sb,
            TargetCommitKind kind,
            int? attackerInternalValue,
            int? targetInternalValue)
        {
            if (!attackerInternalValue.HasValue || !targetInternalValue.HasValue)
                return;
            if (kind != TargetCommitKind.AttackDestroyed &&
                kind != TargetCommitKind.AttackMotherEscortDestroyed)
                return;

            int net = targetInternalValue.Value - attackerInternalValue.Value;
            sb.Append(" | scambio netto ");
            // Negative numbers already carry their own minus sign, so only non-negative values get
            // a '+' prepended.
            sb.Append(net >= 0 ? "+" : string.Empty);
            sb.Append(net);
        }

        /// <summary>
        /// Every sector segment uses the same " | label: description" shape.
        /// </summary>
        private static void AppendSectorContext(StringBuilder sb, string label, ILogicSector sector)
        {
            sb.Append(" | ");
            sb.Append(label);
            sb.Append(": ");
            sb.Append(DescribeSector(sector));
        }

        private static void AppendCommitOutcome(StringBuilder sb, MatchCommitResult result, bool attackerNowExposed)
        {
            sb.Append(" | esito: ");
            sb.Append(CommitKindLabel(result.Kind));

            // A knockback also shows the coordinates of the secondary sector, when that sector is
            // set.
            if (result.Kind == TargetCommitKind.AttackShieldKnockback && result.SecondarySector != null)
            {
                sb.Append(" → ");
                sb.Append(result.SecondarySector.CoordinateScacchistica);
            }

            if (attackerNowExposed)
                sb.Append(" | attaccante esposto");
        }

        /// <summary>
        /// Counts one promotion for the main result plus one for each additional promotion sector,
        /// with a null list counting as zero. The label always reads Drone→promoted type, and " xN"
        /// appears only when N is greater than 1. For example, two extra sectors give " x3".
        /// </summary>
        private static void AppendPromotion(StringBuilder sb, MatchCommitResult result)
        {
            if (!result.HasPromotion) return;
            int promotionCount = 1 + (result.AdditionalPromotionSectors?.Count ?? 0);
            sb.Append(" | promozione ");
            sb.Append(ShipTypeLabel(ShipType.Drone));
            sb.Append("→");
            sb.Append(ShipTypeLabel(result.PromotedShipType));
            if (promotionCount > 1)
                sb.Append($" x{promotionCount}");
        }

        private static void AppendFormationTransfers(StringBuilder sb, MatchCommitResult result)
        {
            // Writes nothing when the transfer list is null or empty.
            if (result.ShipTransfers == null || result.ShipTransfers.Count == 0) return;

            int followers = 0;
            int collisions = 0;
            // Transfers destroyed on arrival count as collisions, and all others count as
            // followers. For example, two survivors and one destroyed transfer give " |
            // formazione: 2 follower, 1 collisione".
            foreach (var transfer in result.ShipTransfers)
            {
                if (transfer.DestroyOnArrival)
                    collisions++;
                else
                    followers++;
            }

            sb.Append(" | formazione: ");
            if (followers > 0)
                sb.Append($"{followers} follower");
            if (collisions > 0)
            {
                // The comma is added only when both counts are present.
                if (followers > 0)
                    sb.Append(", ");
                sb.Append($"{collisions} collisione");
            }
        }

        /// <summary>
        /// ShipType.None maps to "—", matching DescribeSector, and unlisted values fall back to the
        /// enum name.
        /// </summary>
        public static string ShipTypeLabel(ShipType shipType)
        {
            switch (shipType)
            {
                case ShipType.Drone: return "Drone";
                case ShipType.Bomber: return "Bomber";
                case ShipType.Cruiser: return "Cruiser";
                case ShipType.Destroyer: return "Destroyer";
                case ShipType.Warp: return "Warp";
                case ShipType.Flagship: return "Flagship";
                case ShipType.Mother: return "Mother";
                case ShipType.None: return "—";
                default: return shipType.ToString();
            }
        }

        /// <summary>
        /// Turns celestial body types into Italian labels, and unlisted values print their enum
        /// name.
        /// </summary>
        private static string CelestialBodyLabel(CelestialBodyType bodyType)
        {
            switch (bodyType)
            {
                case CelestialBodyType.Star: return "Stella";
                case CelestialBodyType.BlackHole: return "Buco nero";
                case CelestialBodyType.Planet: return "Pianeta";
                case CelestialBodyType.Asteroids: return "Asteroidi";
                default: return bodyType.ToString();
            }
        }

        /// <summary>
        /// Turns commit kinds into short Italian outcome labels, and any kind not listed prints its
        /// enum name.
        /// </summary>
        private static string CommitKindLabel(TargetCommitKind kind)
        {
            switch (kind)
            {
                case TargetCommitKind.MoveCommitted: return "mossa ok";
                case TargetCommitKind.AttackDestroyed: return "bersaglio distrutto";
                case TargetCommitKind.AttackMotherEscortDestroyed: return "scorta Mother sacrificata";
                case TargetCommitKind.AttackShieldKnockback: return "knockback scudi";
                case TargetCommitKind.AttackSurvivedNoKnockback: return "colpo assorbito";
                case TargetCommitKind.AttackMotherCounterAttack: return "Mother contrattacca";
                case TargetCommitKind.MotherCheckmate: return "Mother autodistrutta (scacco matto)";
                default: return kind.ToString();
            }
        }
    }
}
