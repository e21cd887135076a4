/*
 * Holds one post-processing step as read from XML: a name, a raw argument string, an expected
 * result and nested condition steps. GetArguments splits the raw argument string into groups of
 * values, which the executors read by position.
 */
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace dorbeTix.Claims.Service.Formatters.Model
{
    public sealed class Function
    {
        public Function()
        {
        }

        /// <summary>
        /// Conditions are copied deeply by building a new array of recursively copied Functions. A
        /// null source leaves every property at its default of null.
        /// </summary>
        public Function(Function function)
        {
            if (function is not null)
            {
                Arguments = function.Arguments;
                if (function.Conditions is not null)
                {
                    Conditions = [.. function.Conditions.Select(x => new Function(x))];
                }
                Name = function.Name;
                Result = function.Result;
            }
        }
        [XmlAttribute]
        public string? Arguments { get; set; }
        public Function[]? Conditions { get; set; }
        [XmlAttribute]
        public string? Name { get; set; }
        [XmlAttribute]
        public string? Result { get; set; }

        /// <summary>
        /// Collects each double-quoted substring in order and ignores text outside the quotes; each
        /// quoted piece becomes one group, split on commas. For Arguments "/Root/Item" "id,code"
        /// the result is [["/Root/Item"], ["id","code"]]. Null, empty or quote-free input yields no
        /// groups.
        /// </summary>
        public IEnumerable<IEnumerable<object>> GetArguments()
        {
            if (string.IsNullOrEmpty(Arguments))
            {
                return [];
            }

            string pattern = "\"([^\"]*)\"";

            MatchCollection matches = Regex.Matches(Arguments, pattern);
            if (matches.Count <= 0)
            {
                return [];
            }

            List<IEnumerable<object>> paramList = [];
            foreach (Match singleMatch in matches)
            {
                if (singleMatch.Groups[1].Value.Contains(','))
                {
                    paramList.Add(singleMatch.Groups[1].Value.Split(','));
                }
                else
                {
                    paramList.Add([singleMatch.Groups[1].Value]);
                }
            }
            return paramList;
        }
    }
}
