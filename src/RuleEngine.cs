/*
 * The rules: read from the rules file (none when it is missing), and matched against a pet.
 */
using System.Text.Json;

namespace GetondabarMod
{
    internal sealed class Rule
    {
        public string Name { get; set; }
        public string Prefab { get; set; }
        public string Message { get; set; }
    }

    internal sealed class RuleDocument
    {
        public List<Rule> Rules { get; set; } = new();
    }

    internal sealed class RuleStore
    {
        internal RuleDocument Document { get; private set; } = new();

        internal void Load(string path)
        {
            if (File.Exists(path))
                Document = JsonSerializer.Deserialize<RuleDocument>(File.ReadAllText(path));
        }
    }

    internal static class RuleEngine
    {
        /// <summary>
        /// The first rule whose Name and Prefab, where it gives them, equal the pet's, ignoring case.
        /// </summary>
        internal static string Match(List<Rule> rules, string tamedName, string prefabName)
        {
            foreach (var rule in rules)
                if (Fits(rule.Name, tamedName) && Fits(rule.Prefab, prefabName))
                    return rule.Message;
            return null;
        }

        static bool Fits(string wanted, string actual) =>
            string.IsNullOrEmpty(wanted) || string.Equals(wanted, actual, StringComparison.OrdinalIgnoreCase);
    }
}
