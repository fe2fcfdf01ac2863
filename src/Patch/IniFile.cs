/*
 * Parses INI text into sections and keys, both case-insensitive, and reads values back treating
 * blank values as missing.
 */
namespace ObvaVia.Patch;

internal sealed class IniFile
{
    private readonly Dictionary<string, Dictionary<string, string>> _sections = 
        new(StringComparer.OrdinalIgnoreCase);
    public static IniFile Parse(string content)
    {
        var ini = new IniFile();
        var currentSection = string.Empty;
        // Carriage returns are dropped before splitting on LF, so CRLF and LF text parse alike.
        // Lines starting with // or ; are comments.
        foreach (var rawLine in content.Replace("\r", string.Empty).Split('\n'))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//") || line.StartsWith(";"))
                continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // A repeated section header adds to the existing section and does not reset it.
                currentSection = line[1..^1].Trim();
                if (!ini._sections.ContainsKey(currentSection))
                    ini._sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            var split = line.IndexOf('=');
            // A line with no '=' is ignored, and so is one that starts with '='.
            if (split <= 0)
                continue;
            var key = line[..split].Trim();
            var value = line[(split + 1)..].Trim();
            // Strips every leading and trailing quote of either kind, so 'abc" becomes abc.
            value = value.Trim('\'', '"');
            // Keys before any header go into a section with an empty name, and a later duplicate
            // key overwrites the earlier value.
            if (!ini._sections.ContainsKey(currentSection))
                ini._sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ini._sections[currentSection][key] = value;
        }
        return ini;
    }
    public string GetRequired(string section, string key)
    {
        // Throws when the section or key is absent or the value is whitespace, where GetOptional
        // returns null.
        if (!_sections.TryGetValue(section, out var values) || !values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException($"Missing INI value [{section}] {key}.");
        return value;
    }
    public string? GetOptional(string section, string key)
    {
        return _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }
}
