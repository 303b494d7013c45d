using System.Text.Json;
using System.Text.Json.Serialization;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>
/// Persists an approved form profile as JSON beside the fingerprint of the template it was built against.
/// The fill step compares that fingerprint before writing, so a replaced or edited template cannot be
/// filled against a stale profile.
/// </summary>
public static class FormProfileStore
{
    /// <summary>
    /// The web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        // Symbol and layout kinds are written as words, so a saved profile is readable (and reviewable).
        Converters = { new JsonStringEnumConverter() }
    };

    public static void Save(string path, FormProfile profile)
    {
        // Validation runs before writing, so a profile that fails it never reaches disk.
        SymbolMapping.Validate(profile);
        File.WriteAllText(path, JsonSerializer.Serialize(profile, Options));
    }

    public static FormProfile Load(string path)
    {
        // A file holding the literal null gives this error. Malformed JSON throws JsonException
        // instead.
        var profile = JsonSerializer.Deserialize<FormProfile>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException("Profile file is empty.");
        // The file on disk can be altered after saving, so it is validated again on load.
        SymbolMapping.Validate(profile);
        return profile;
    }
}
