namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>
    /// Compone priorità: <see cref="AgentAbsolutePriority"/> è assoluta; il soft
    /// da scoring spiega la scelta dentro lo stesso tier.
    /// AttackPriority finale = tier * <see cref="Stride"/> + SoftScore.
    /// </summary>
    public static class AgentPriorityTiers
    {
        /// <summary>
        /// Soft scores must stay inside ±100000, or they cross into a neighbouring tier. For
        /// example, tier 2 with soft score 350 gives 200350.
        /// </summary>
        public const int Stride = 100000;

        public static int Compose(AgentAbsolutePriority tier, int softScore) =>
            ((int)tier * Stride) + softScore;
    }
}
