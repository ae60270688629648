namespace RollSmith;

/// <summary>
/// Code identifies the language; Name is its display text in lists.
/// </summary>
internal sealed record LanguageInfo(string Code, string Name);
