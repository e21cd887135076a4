/*
 * Holds one string value and an optional formatter list that is created only when first requested,
 * and can copy both from another node.
 */
using LANLADOR.Formatting.Abstractions.Generic;
using LANLADOR.Serialization.EDI.Abstractions;
using System.Collections.Generic;

namespace LANLADOR.Serialization.EDI.Parsers
{
    public class EDINode: IEDINode
    {
        /// <summary>
        /// Stays null until requested or copied from another node, and IsFormattable treats null
        /// and empty alike.
        /// </summary>
        private List<IValueFormatter<string>> _serializationFormatters;

        public EDINode()
        {

        }

        public EDINode(IEDINode ediNode)
        {
            if (ediNode != null)
            {
                this.Value = ediNode.GetValue();
                // Only another EDINode passes on formatters, and they go into a new list, so
                // adding to one node's list leaves the other's unchanged.
                if (ediNode is EDINode ediNodeBasic && ediNodeBasic._serializationFormatters != null)
                {
                    this._serializationFormatters = new List<IValueFormatter<string>>(ediNodeBasic._serializationFormatters);
                }
            }
        }

        public string Value { get; set; }

        public string GetValue()
        {
            return this.Value;
        }

        public bool IsFormattable()
        {
            return this._serializationFormatters != null && this._serializationFormatters.Count > 0;
        }

        /// <summary>
        /// Hands out the live list, so callers add formatters by changing it directly.
        /// </summary>
        public IList<IValueFormatter<string>> GetValueFormatters()
        {
            if(this._serializationFormatters == null)
            {
                this._serializationFormatters = new List<IValueFormatter<string>>();
            }

            return this._serializationFormatters;
        }

        public string SetValue(string value)
        {
            this.Value = value;

            return this.Value;
        }
    }
}
