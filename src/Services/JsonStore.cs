using System.Text.Json;

namespace Core.Desktop.Services;

/// <summary>
/// Reads and writes one JSON file; the folder is created on write.
/// </summary>
internal static class JsonStore
{
    public static async Task<T?> ReadAsync<T>(string path, JsonSerializerOptions? options = null)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, options);
    }

    public static async Task WriteAsync<T>(string path, T value, JsonSerializerOptions? options = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, value, options);
    }
}
