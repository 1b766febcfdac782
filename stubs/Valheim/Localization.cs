// Stand-in for Valheim's Localization (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private string m_language = "English";
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "biome_meadows", "Meadows" }, { "biome_blackforest", "Black Forest" }, { "biome_swamp", "Swamp" },
        { "biome_mountain", "Mountain" }, { "biome_plains", "Plains" }, { "biome_mistlands", "Mistlands" },
        { "biome_ashlands", "Ashlands" }, { "biome_deepnorth", "Deep North" }, { "biome_ocean", "Ocean" },
        // the stand-in game's own messages
        { "msg_youdied", "You died" }, { "msg_missingrequirement", "Missing requirements" }, { "msg_noroom", "No room" }
    };

    public string GetSelectedLanguage() { return m_language; }
    public void SetLanguage(string language) { m_language = language; }

    // Every $token becomes its word; a token with no word reads as its name ("$item_wood" -> "Wood") or stays.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        StringBuilder sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { sb.Append(text[i++]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string token = text.Substring(i + 1, end - i - 1);
            // A token missing from the table becomes a title-cased name or stays as written here;
            // Valheim shows a missing key in square brackets instead.
            sb.Append(m_words.TryGetValue(token, out string word) ? word : Readable(token) ?? text.Substring(i, end - i));
            i = end;
        }
        return sb.ToString();
    }

    private static readonly string[] s_namePrefixes = { "item_", "enemy_", "piece_" };

    private static string Readable(string token)
    {
        foreach (string prefix in s_namePrefixes)
            if (token.StartsWith(prefix) && token.Length > prefix.Length)
                return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(token.Substring(prefix.Length).Replace('_', ' '));
        return null;
    }
}
