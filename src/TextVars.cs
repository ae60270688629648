using System.Text.RegularExpressions;

namespace RollSmith;

internal static class TextVars
{
    /// <summary>
    /// \w matches only letters, digits and underscore, so "{due date}" or "{a-b}" stays literal
    /// text.
    /// </summary>
    private static readonly Regex Rx = new(@"\{(\w+)\}", RegexOptions.Compiled);

    // Expands any {word} token: user-defined vars first, then the built-in
    // date/time tokens. Unknown tokens pass through unchanged. Single-pass:
    // tokens inside a variable's value are not expanded again.
    public static string Apply(string text, IReadOnlyDictionary<string, string>? vars = null) =>
        Rx.Replace(text, m =>
        {
            var key = m.Groups[1].Value;
            // User vars are matched case-sensitively and take precedence, so a var named "date"
            // hides the built-in token.
            if (vars != null && vars.TryGetValue(key, out var v)) return v;
            // Read once per token, so "{date} {time}" in one string can straddle a minute
            // boundary.
            var now = DateTime.Now;
            // Built-in tokens ignore case, so "{DATE}" and "{Date}" both expand.
            return key.ToLowerInvariant() switch
            {
                "date" => now.ToString("yyyy-MM-dd"),
                "time" => now.ToString("HH:mm"),
                "datetime" => now.ToString("yyyy-MM-dd HH:mm"),
                _ => m.Value
            };
        });
}
