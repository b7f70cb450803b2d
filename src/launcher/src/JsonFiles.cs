/*
 * Reads and writes the launcher's JSON files with one shared set of camelCase, case-insensitive,
 * indented options. Read strips a leading byte-order mark and throws when the file deserializes to
 * null. WriteAtomic writes to a uniquely named temporary file and then swaps it in with
 * File.Replace or File.Move, so an interrupted write leaves the old file in place.
 */
using System.Text.Json;

namespace Elterix.Launcher;

internal static class JsonFiles
{
    internal static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true };

    internal static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path).TrimStart('\uFEFF'), Options) ?? throw new InvalidDataException($"{Path.GetFileName(path)} is empty.");

    internal static void WriteAtomic<T>(string path, T value)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, Options));
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
}
