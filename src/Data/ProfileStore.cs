using System.Text.Json;
using SealedGauntlet.Core;

namespace SealedGauntlet.Data;

/// <summary>
/// Reads and writes the profile as JSON at the path it is given, and reads the player's settings
/// from settings.json beside it.
/// </summary>
public sealed class ProfileStore(string path)
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>No file yet means a new profile.</summary>
    public Profile Load() => Read<Profile>(path) ?? new Profile();

    public void Save(Profile profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(profile, Options));
    }

    public GameSettings LoadSettings() =>
        Read<GameSettings>(Path.Combine(Path.GetDirectoryName(path) ?? "", "settings.json")) ?? new GameSettings();

    static T? Read<T>(string file) where T : class =>
        File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Options) : null;
}
