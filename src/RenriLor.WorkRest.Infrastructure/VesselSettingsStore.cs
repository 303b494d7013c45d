/*
 * Reads and writes vessel-wide settings as one indented JSON file using web serializer defaults.
 * It falls back to a default record when the file is missing or is not valid JSON.
 */
using System.Text.Json;

namespace RenriLor.WorkRest.Infrastructure;

public sealed record VesselSettings(
    string Vessel = "", string ImoFlag = "", string? TemplatePath = null,
    string Language = "tr", string? RecordStart = null, string Theme = "dark",
    double Scale = 1.0, bool AutoBackup = false, bool DemoIntroSeen = false,
    bool DemoSeeded = false);

public sealed class VesselSettingsStore(string path)
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    { WriteIndented = true };

    public VesselSettings Load()
    {
        try
        {
            // A file holding JSON null also yields defaults; I/O errors are not caught and reach
            // the caller.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<VesselSettings>(File.ReadAllText(path), Options) ?? new()
                : new();
        }
        catch (JsonException) { return new(); }
    }

    public void Save(VesselSettings settings)
    {
        // Writing to a side file and then moving it over the target with overwrite means a failed
        // write leaves the previous settings file in place.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
        File.Move(temporary, path, true);
    }
}
