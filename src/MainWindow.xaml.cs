using System.Windows.Controls.Primitives;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace FightScoreboard;

public class ExcelSourceConfig
{
    public string FilePath { get; set; } = "";
    public string SheetName { get; set; } = "";
    public string ColumnLetter { get; set; } = "";
    public int ColumnIndex { get; set; }
    /// <summary>
    /// The header row is skipped unless this is turned off.
    /// </summary>
    public bool SkipHeader { get; set; } = true;
}

public class ObsConnectionConfig
{
    /// <summary>
    /// These defaults reach a local OBS on the WebSocket server's standard port, 4455.
    /// </summary>
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 4455;
    public string Password { get; set; } = "";
}

/// <summary>
/// The whole saved setup: connection, roster source, per-player source names, mappings and score
/// hotkeys.
/// </summary>
public class TemplateConfig
{
    public ObsConnectionConfig Obs { get; set; } = new();
    public string EncryptedPassword { get; set; } = "";
    public ExcelSourceConfig RosterSource { get; set; } = new();
    public string P1NameObsSource { get; set; } = "";
    public string P2NameObsSource { get; set; } = "";
    public string P1ScoreObsSource { get; set; } = "";
    public string P2ScoreObsSource { get; set; } = "";
    public List<TextMapping> P1Texts { get; set; } = new();
    public List<TextMapping> P2Texts { get; set; } = new();
    public List<ImageMapping> P1Images { get; set; } = new();
    public List<ImageMapping> P2Images { get; set; } = new();
    /// <summary>
    /// Keys are stored by name. The defaults put increment above decrement on the numeric keypad: 4
    /// over 1, 6 over 3.
    /// </summary>
    public string P1IncKey { get; set; } = "NumPad4";
    public string P1DecKey { get; set; } = "NumPad1";
    public string P2IncKey { get; set; } = "NumPad6";
    public string P2DecKey { get; set; } = "NumPad3";
}
