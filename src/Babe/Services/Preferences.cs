namespace Babe.Services;

using System;
using System.IO;
using System.Text.Json;

// Settings that survive restarts, kept as JSON in the local app data folder.
public sealed class Preferences
{
  public static string DataDirectory => Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Babe");

  public bool IsListOnRight { get; set; }

  public SavedBounds? WindowWithList { get; set; }

  /// <summary>
  /// The serializer keeps this initializer when the JSON has no value for it.
  /// </summary>
  public string PerformerGridLayout { get; set; } = "four";

  public static Preferences Load()
  {
    try
    {
      string file = Path.Combine(DataDirectory, "preferences.json");
      // A file holding JSON null deserializes to null, which falls back to defaults.
      return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(file)) ?? new();
    }
    catch (Exception exception)
        when (exception is IOException or JsonException or UnauthorizedAccessException)
    {
      return new(); // missing or unreadable file is not unusual; defaults are fine
    }
  }

  public void Save()
  {
    Directory.CreateDirectory(DataDirectory);
    string file = Path.Combine(DataDirectory, "preferences.json");

    // Write to a temporary file first so a crash mid-write leaves the old file intact.
    File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this));
    // Overwrite replaces the old file in a single move.
    File.Move(file + ".tmp", file, overwrite: true);
  }
}
