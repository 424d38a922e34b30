using TelreVia.Logic;

namespace TelreVia.OllamaAI
{
    /// <summary>
    /// Una azione candidata e committabile via HandleSectorClick.
    /// Ordine tra index resta stabile: quello che il prompt annuncia è
    /// lo stesso che usiamo per la dispatch, evita off-by-one ambigui.
    /// </summary>
    public sealed class OllamaLegalAction
    {
        public int Index;
        public ILogicSector Source;
        public ILogicSector Target;
        public bool IsAttack;
        /// <summary>
        /// Read only when IsAttack is set. The commit tries this weapon choice first, then the
        /// other.
        /// </summary>
        public bool PreferMelee;
        public string Label;
    }
}
