using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Fieldbench.Core.Modbus;

namespace Fieldbench.Core.Profiles;

/// <summary>A saved payload of the send panel, with its mode and checksum.</summary>
public sealed record FavoriteFrame(string Name, string Payload, bool IsHex, ChecksumMode Checksum);

/// <summary>Keeps the favorites in a JSON file in the user's application-data folder (made on the first save).</summary>
public static class FavoriteStore
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Fieldbench", "favorites.json");

    public static List<FavoriteFrame> Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<List<FavoriteFrame>>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return new();
        }
    }

    public static void Save(string path, IEnumerable<FavoriteFrame> favorites)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(favorites));
    }
}
