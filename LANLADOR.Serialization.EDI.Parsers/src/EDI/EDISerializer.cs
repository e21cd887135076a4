using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LANLADOR.Serialization.EDI.Abstractions;

namespace LANLADOR.Serialization.EDI.Parsers
{
    /// <summary>
    /// Reads and writes X12 text. The delimiters come from the ISA segment: the element separator
    /// is its 4th character, the component separator is ISA16, the segment terminator is the
    /// character after ISA16 and the repetition separator is ISA11.
    /// </summary>
    public sealed class EDISerializer
    {
        private const int ISA_ELEMENT_COUNT = 16;
        private const int ISA_REPETITION_SEPARATOR = 11;

        public static EDISerializer Default { get; } = new EDISerializer();

        public Task<T> DeserializeAsync<T>(string text, CancellationToken cancellationToken = default) where T : IEDIDocument
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult((T)(IEDIDocument)Deserialize(text));
        }

        /// <summary>
        /// Writes the segments with the document's own delimiters; EDIDocument.AsString calls this,
        /// so it always gives the text of the segments as they are now.
        /// </summary>
        public string Serialize(EDIDocument document)
        {
            var builder = new StringBuilder();
            foreach (var segment in document.GetSegments())
            {
                builder.Append(segment.GetId());
                foreach (var element in segment.GetElements())
                {
                    builder.Append(document.ElementSeparator);
                    var subElements = element.GetSubElements();
                    for (var i = 0; i < subElements.Count; i++)
                    {
                        if (i > 0)
                        {
                            var isRepetition = subElements[i] is EDISubElement { IsRepetition: true };
                            builder.Append(isRepetition ? document.RepetitionSeparator ?? '^' : document.ComponentSeparator);
                        }

                        builder.Append(FormatValue(subElements[i]));
                    }
                }

                builder.Append(document.SegmentTerminator).Append(document.LineBreak);
            }

            return builder.ToString();
        }

        private static string FormatValue(IEDINode node)
        {
            var value = node.GetValue();
            if (node.IsFormattable())
            {
                foreach (var formatter in node.GetValueFormatters())
                {
                    value = formatter.Format(value);
                }
            }

            return value;
        }

        private static EDIDocument Deserialize(string text)
        {
            text = text?.TrimStart('\uFEFF', ' ', '\t', '\r', '\n') ?? string.Empty;
            if (!text.StartsWith("ISA") || text.Length < 4)
            {
                throw new FormatException("The text is not an X12 document: it does not start with an ISA segment.");
            }

            // The component separator and the segment terminator are the two characters after the
            // separator that opens ISA16.
            var elementSeparator = text[3];
            var position = 3;
            for (var i = 1; i < ISA_ELEMENT_COUNT && position >= 0; i++)
            {
                position = text.IndexOf(elementSeparator, position + 1);
            }

            if (position < 0 || position + 2 >= text.Length)
            {
                throw new FormatException("The text is not an X12 document: its ISA segment is incomplete.");
            }

            var componentSeparator = text[position + 1];
            var segmentTerminator = text[position + 2];
            var isaElements = text.Substring(0, position + 2).Split(elementSeparator);
            var repetition = isaElements[ISA_REPETITION_SEPARATOR];
            // Before version 00501 ISA11 holds a standards id such as "U" rather than a separator.
            char? repetitionSeparator = repetition.Length == 1 && !char.IsLetterOrDigit(repetition[0]) ? repetition[0] : null;
            var lineBreak = new string(text.Skip(position + 3).TakeWhile(c => c == '\r' || c == '\n').ToArray());

            var segments = new List<IEDISegment>();
            foreach (var segmentText in text.Split(segmentTerminator))
            {
                // Line breaks after a terminator are accepted and not part of the next segment.
                var trimmed = segmentText.Trim('\r', '\n');
                if (trimmed.Length == 0)
                {
                    continue;
                }

                var fields = trimmed.Split(elementSeparator);
                var isInterchangeHeader = fields[0] == "ISA";
                var elements = fields.Skip(1).Select(field => isInterchangeHeader
                    ? new EDIElement(new[] { new EDISubElement(field) })
                    : ParseElement(field, componentSeparator, repetitionSeparator));
                segments.Add(new EDISegment(fields[0], elements));
            }

            return new EDIDocument(segments)
            {
                ElementSeparator = elementSeparator,
                ComponentSeparator = componentSeparator,
                RepetitionSeparator = repetitionSeparator,
                SegmentTerminator = segmentTerminator,
                LineBreak = lineBreak
            };
        }

        private static EDIElement ParseElement(string field, char componentSeparator, char? repetitionSeparator)
        {
            var repetitions = repetitionSeparator.HasValue ? field.Split(repetitionSeparator.Value) : new[] { field };
            var subElements = repetitions.SelectMany((repetition, index) => repetition.Split(componentSeparator)
                .Select((component, componentIndex) => new EDISubElement(component) { IsRepetition = index > 0 && componentIndex == 0 }));
            return new EDIElement(subElements);
        }
    }
}
