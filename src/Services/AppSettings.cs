using System.Text.Json.Serialization;

namespace FD2GUI.Services;


/// <summary>
/// The attributes fix the JSON keys, so renaming these properties does not change saved settings.
/// </summary>
public sealed class AppSettings
{
    // FD2 executable or .app
    [JsonPropertyName("fd2Path")]
    public string Fd2Path { get; set; } = string.Empty;

    // Config tool executable or .app
    [JsonPropertyName("configToolPath")]
    public string ConfigToolPath { get; set; } = string.Empty;
}
