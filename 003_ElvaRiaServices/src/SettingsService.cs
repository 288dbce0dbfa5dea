/*
 * Keeps the user's settings in memory and stores them as indented JSON in settings.json, in an
 * ElvaRia folder under the roaming application-data folder. LoadAsync replaces Current and
 * SaveAsync writes it back.
 */
using System.IO;
using System.Text.Json;
using ElvaRia.Core.Models;

namespace ElvaRia.Services;

public sealed class SettingsService
{
    public UserSettings Current { get; private set; } = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ElvaRia", "settings.json");

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // A missing file or a JSON null gives default settings. Malformed JSON makes Deserialize
        // throw.
        if (!File.Exists(FilePath))
        {
            Current = new UserSettings();
            return;
        }
        var json = await File.ReadAllTextAsync(FilePath, ct);
        Current = JsonSerializer.Deserialize<UserSettings>(json) ?? new UserSettings();
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // The folder is created first so the first save succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(FilePath, json, ct);
    }
}
