/*
 * Plain data classes for the players and for their Excel text and image-folder mappings, which
 * templates serialize as they are. Only the collections in PlayerData are observable; the mapping
 * classes use plain auto-properties.
 */
using System.Collections.ObjectModel;

namespace FightScoreboard;

public class TextMapping
{
    public string MappingName { get; set; } = "";
    public string ExcelPath { get; set; } = "";
    public string SheetName { get; set; } = "";
    public string ExcelColumn { get; set; } = "";
    public int ColumnIndex { get; set; }
    public bool IsNameMapping { get; set; }
    public string ObsSourceName { get; set; } = "";
    public string SelectedValue { get; set; } = "";
}

public class ImageMapping
{
    public string MappingName { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public string ObsSourceName { get; set; } = "";
}

public class PlayerData
{
    public string Name { get; set; } = "";
    public int Score { get; set; }
    public ObservableCollection<TextMapping> TextMappings { get; set; } = new();
    public ObservableCollection<ImageMapping> ImageMappings { get; set; } = new();
}
