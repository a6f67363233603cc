/*
 * Reads the embedded ForestTokens.json resource and returns one of its theme palettes as a
 * dictionary of string tokens.
 */
using System.Text.Json;
using System.Reflection;
namespace Zalrevan.Core;

/// <summary>Loads the committed design-authority Forest tokens.</summary>
public static class ThemePalette
{
    public static IReadOnlyDictionary<string, string> Load(string choice)
    {
        using var stream = typeof(ThemePalette).Assembly.GetManifestResourceStream(
            "ForestTokens.json") ??
            throw new InvalidOperationException("Embedded Forest tokens are missing.");
        using var json=JsonDocument.Parse(stream);
        var themes=json.RootElement.GetProperty("themes");
        // Only the exact string "light" picks the light palette; any other value, such as "Light",
        // gets the dark palette.
        var palette=themes.GetProperty(choice=="light"?"light":"dark");
        return palette.EnumerateObject().ToDictionary(
            item=>char.ToUpperInvariant(item.Name[0])+item.Name[1..],
            item=>item.Value.GetString()!);
    }
}
