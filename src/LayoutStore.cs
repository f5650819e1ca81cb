/*
 * Keeps the deck layout in memory and persists it as indented JSON under the user's roaming
 * application data folder. Load takes the file's layout when it has at least one control and
 * otherwise installs the built-in 4x3 default. Update swaps in a new layout and writes it
 * immediately. Save swallows every failure, so after a write error the in-memory layout stays in
 * use without notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace PsxDeckServer.Services;

public class LayoutStore
{
    private readonly string _layoutPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
        "FreeStreamServer", 
        "layout.json");
    
    /// <summary>
    /// Case-insensitive matching lets files written with any property-name casing load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Starts as the default layout so Current is usable before Load runs.
    /// </summary>
    public DeckLayoutConfig Current { get; private set; } = CreateDefaultLayout();

    public void Load()
    {
        try
        {
            if (File.Exists(_layoutPath))
            {
                string json = File.ReadAllText(_layoutPath);
                var config = JsonSerializer.Deserialize<DeckLayoutConfig>(json, JsonOptions);
                // A file that is missing, invalid, or has no controls falls through to the default
                // layout.
                if (config != null && config.Controls != null && config.Controls.Count > 0)
                {
                    Current = config;
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file is left as it is; the default serves without being saved over it.
            Current = CreateDefaultLayout();
            return;
        }
        catch { }

        // Reached when the file is absent, deserializes to null, or has no controls. Saving the
        // default means the next Load reads it back from disk.
        Current = CreateDefaultLayout();
        Save();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_layoutPath)!);
            string json = JsonSerializer.Serialize(Current, JsonOptions);
            File.WriteAllText(_layoutPath, json);
        }
        catch { }
    }

    /// <summary>
    /// The layout is stored as given, without checks. An empty Controls list is saved, and the next
    /// Load then replaces it with the default.
    /// </summary>
    public void Update(DeckLayoutConfig layout)
    {
        Current = layout;
        Save();
    }

    /// <summary>
    /// Builds a new instance on each call, so changing one result does not affect Current or other
    /// copies. Its 12 controls fill every cell of the 4 rows by 3 columns, with zero-based Row and
    /// Col.
    /// </summary>
    public static DeckLayoutConfig CreateDefaultLayout()
    {
        return new DeckLayoutConfig
        {
            Rows = 4,
            Cols = 3,
            Page = 0,
            Controls = new List<DeckControlConfig>
            {
                // Fila 1: Sliders y Mic Mute
                new() { Id = "ctl-01", Type = "SLIDER", Label = "MASTER VOL", Action = "SET_VOLUME", Value = 75, Row = 0, Col = 0, ColorHex = "#4040c8" },
                new() { Id = "ctl-02", Type = "SLIDER", Label = "MIC VOL", Action = "SET_MIC_VOLUME", Value = 80, Row = 0, Col = 1, ColorHex = "#00e83c" },
                new() { Id = "ctl-03", Type = "BUTTON", Label = "MIC MUTE", Action = "MUTE_MIC", Row = 0, Col = 2, ColorHex = "#e02020" },

                // Fila 2: Media y Speaker
                new() { Id = "ctl-04", Type = "BUTTON", Label = "PLAY/PAUSE", Action = "MEDIA_PLAY_PAUSE", Row = 1, Col = 0 },
                new() { Id = "ctl-05", Type = "BUTTON", Label = "NEXT TRACK", Action = "MEDIA_NEXT", Row = 1, Col = 1 },
                new() { Id = "ctl-06", Type = "BUTTON", Label = "SPK MUTE", Action = "MUTE_SPEAKER", Row = 1, Col = 2 },

                // Fila 3: Escenas y Cámara
                new() { Id = "ctl-07", Type = "BUTTON", Label = "SCENE 1", Action = "SCENE_1", Row = 2, Col = 0 },
                new() { Id = "ctl-08", Type = "BUTTON", Label = "SCENE 2", Action = "SCENE_2", Row = 2, Col = 1 },
                new() { Id = "ctl-09", Type = "BUTTON", Label = "CAMERA", Action = "TOGGLE_CAMERA", Row = 2, Col = 2 },

                // Fila 4: Utilidades
                new() { Id = "ctl-10", Type = "BUTTON", Label = "SCREENSHOT", Action = "SCREENSHOT", Row = 3, Col = 0 },
                new() { Id = "ctl-11", Type = "BUTTON", Label = "LOCK PC", Action = "LOCK_PC", Row = 3, Col = 1 },
                new() { Id = "ctl-12", Type = "BUTTON", Label = "BROWSER", Action = "OPEN_BROWSER", Row = 3, Col = 2 }
            }
        };
    }
}

public class DeckLayoutConfig
{
    public int Rows { get; set; } = 4;
    public int Cols { get; set; } = 3;
    public int Page { get; set; } = 0;
    public List<DeckControlConfig> Controls { get; set; } = new();
}

public class DeckControlConfig
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "BUTTON"; // BUTTON, SLIDER
    public string Label { get; set; } = "";
    public string Action { get; set; } = "";
    /// <summary>
    /// For the default sliders, this is the starting level, for example 75 for master volume.
    /// </summary>
    public int Value { get; set; } = 0;
    public int Row { get; set; } = 0;
    public int Col { get; set; } = 0;
    /// <summary>
    /// Each span defaults to one cell, and nothing here checks that a span stays within Rows and
    /// Cols.
    /// </summary>
    public int RowSpan { get; set; } = 1;
    public int ColSpan { get; set; } = 1;
    /// <summary>
    /// Null when no color is set; the default layout sets one only on its first row.
    /// </summary>
    public string? ColorHex { get; set; }
}
