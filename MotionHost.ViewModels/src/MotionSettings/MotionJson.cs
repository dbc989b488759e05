using System.Text.Json;
using System.Text.Json.Nodes;
using MotionHost.Core.Json;

namespace MotionHost.ViewModels.MotionSettings;

/// <summary>
/// <c>CheckJson</c> / <c>GetJsonError</c>: checks the outer structure of a settings
/// document only (inner values are never inspected), backed by System.Text.Json and the
/// same duplicate-key policy the settings page builds with.
/// </summary>
public static class MotionJson
{
    /// <exception cref="JsonException">malformed JSON or a non-object root.</exception>
    public static void CheckJson(string json)
    {
        // Parses with the same duplicate-key policy as the page's build, so text that passes here
        // builds the same document.
        if (JsonDom.Parse(json, DuplicateKeyPolicy.LastWins) is not JsonObject)
            throw new JsonException("The root of the settings json must be an object.");
    }

    public static string? GetJsonError(string json)
    {
        // Blank input is reported before parsing, so this never throws for blank text.
        if (string.IsNullOrWhiteSpace(json)) return "No content";
        try
        {
            CheckJson(json);
            return null;
        }
        catch (JsonException ex)
        {
            return ex.Message;
        }
    }
}
