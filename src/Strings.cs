namespace Jalradex;

/// <summary>The app's own UI text, by key.</summary>
static class Strings
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["replyPlaceholder"] = "Type a reply",
        ["send"] = "Send",
    };

    /// <summary>The text for <paramref name="key"/>, or the key itself when there is none.</summary>
    internal static string Get(string key) => English.TryGetValue(key, out var text) ? text : key;
}
