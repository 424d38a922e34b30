namespace TelreVia.Logic
{
    /// <summary>
    /// One allied ship that can move or attack to defend against 母舰 CHECK.
    /// </summary>
    public readonly struct CheckDefenseMove
    {
        public ILogicSector AllySector { get; }
        public ILogicSector DestinationSector { get; }
        /// <summary>
        /// Tells whether DestinationSector is an attack target or a sector to move to.
        /// </summary>
        public bool IsAttack { get; }

        public CheckDefenseMove(ILogicSector allySector, ILogicSector destinationSector, bool isAttack)
        {
            AllySector = allySector;
            DestinationSector = destinationSector;
            IsAttack = isAttack;
        }
    }
}
