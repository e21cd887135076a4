using LANLADOR.Serialization.EDI.Abstractions;

namespace LANLADOR.Serialization.EDI.Parsers
{
    public class EDISubElement : EDINode, IEDISubElement
    {
        public EDISubElement(string value)
        {
            this.Value = value;
        }

        public EDISubElement(IEDISubElement subElement) : base(subElement)
        {
            if (subElement is EDISubElement ediSubElement)
            {
                this.IsRepetition = ediSubElement.IsRepetition;
            }
        }

        /// <summary>
        /// True when this component starts a new repetition of its element, so it is written after
        /// the repetition separator instead of the component separator.
        /// </summary>
        internal bool IsRepetition { get; set; }
    }
}
