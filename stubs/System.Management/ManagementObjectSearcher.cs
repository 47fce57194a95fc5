// Stand-in for Windows' WMI service: runs WQL of the form
// SELECT * | p1, p2 FROM <class> [WHERE <p> = '<text>' | <number> [AND ...]] over the rows of the
// connected machine in the JSON repository.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        internal string QueryString { get; }
    }

    public class EnumerationOptions
    {
        public bool Rewindable { get; set; }
        public bool ReturnImmediately { get; set; }
    }

    public class ManagementObjectSearcher
    {
        private const string Condition = @"(?<name>\w+)\s*=\s*(?<value>'[^']*'|-?\d+(?:\.\d+)?)";

        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<select>\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)" +
            @"(?:\s+WHERE\s+" + Condition + @"(?:\s+AND\s+" + Condition + @")*)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);

        private readonly ManagementScope scope;
        private readonly ObjectQuery query;
        /// <summary>
        /// The options are kept but never read, so Rewindable and ReturnImmediately change nothing
        /// here, unlike in System.Management.
        /// </summary>
        private readonly EnumerationOptions options;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope, query, new EnumerationOptions()) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope;
            this.query = query;
            this.options = options;
        }

        /// <summary>
        /// System.Management connects an unconnected scope itself, but this stub reads
        /// scope.Classes directly, so Connect must have been called first; all rows are also
        /// filtered at once rather than as they are enumerated.
        /// </summary>
        public IEnumerable<ManagementObject> Get()
        {
            Match match = Wql.Match(query.QueryString);
            if (!match.Success)
                throw new InvalidOperationException("Invalid query");
            // Invalid queries and classes throw InvalidOperationException here, where
            // System.Management throws ManagementException.
            var rows = scope.Classes.GetValue(match.Groups["class"].Value, StringComparison.OrdinalIgnoreCase) as JArray
                ?? throw new InvalidOperationException("Invalid class");

            string[] selected = match.Groups["select"].Value.Split(',').Select(p => p.Trim()).ToArray();
            var names = match.Groups["name"].Captures.Cast<Capture>().Select(c => c.Value).ToArray();
            var values = match.Groups["value"].Captures.Cast<Capture>().Select(c => c.Value).ToArray();

            var result = new List<ManagementObject>();
            foreach (JObject row in rows)
            {
                var all = new ManagementObject(row.Properties().Select(p => new PropertyData(p.Name, ToValue(p.Value))).ToList());
                if (Enumerable.Range(0, names.Length).All(i => Matches(all.Find(names[i]), values[i])))
                {
                    result.Add(selected[0] == "*" ? all
                        : new ManagementObject(selected.Select(all.Find).Where(p => p != null).ToList()));
                }
            }
            return result;
        }

        private static bool Matches(PropertyData property, string literal)
        {
            object value = property?.Value;
            if (literal.StartsWith("'"))
                return value is string text && string.Equals(text, literal.Trim('\''), StringComparison.OrdinalIgnoreCase);
            return (value is long || value is double)
                && Convert.ToDecimal(value, CultureInfo.InvariantCulture) == decimal.Parse(literal, CultureInfo.InvariantCulture);
        }

        /// <summary>A string, number or null as it is; an array of strings as string[], of numbers as byte[].</summary>
        private static object ToValue(JToken token)
        {
            if (token is JArray array)
            {
                if (array.All(t => t.Type == JTokenType.String))
                    return array.Select(t => (string)t).ToArray();
                return array.Select(t => (byte)t).ToArray();
            }
            return ((JValue)token).Value;
        }
    }
}
