/*
 * Runs the scoreboard's main window. It keeps two players' names and scores and pushes each change
 * to named OBS inputs through one shared WebSocket client. Buttons and hotkeys both go through
 * SetNameAsync and ChangeScoreAsync, which update the PlayerData, redraw the boxes and then send
 * to OBS only when connected and a source is named. Rosters and mapping values are read from Excel
 * columns and chosen in NamePicker dialogs. The whole setup round-trips through TemplateConfig:
 * ShowConfig copies it onto the controls, and saving copies the controls back before writing JSON.
 */
using System.Windows.Controls.Primitives;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using Microsoft.Win32;

namespace FightScoreboard;

/// <summary>
/// Where the roster column is read from. ReadColumn uses ColumnIndex, while ColumnLetter only
/// appears in the roster summary text.
/// </summary>
public class ExcelSourceConfig
{
    public string FilePath { get; set; } = "";
    public string SheetName { get; set; } = "";
    public string ColumnLetter { get; set; } = "";
    public int ColumnIndex { get; set; }
    public bool SkipHeader { get; set; } = true;
}

/// <summary>
/// Defaults to the local machine on port 4455. The window never fills Password; the password is
/// saved in TemplateConfig.EncryptedPassword instead.
/// </summary>
public class ObsConnectionConfig
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 4455;
    public string Password { get; set; } = "";
}

/// <summary>
/// Everything a template file holds. After a load or a save, its mapping lists hold the same
/// mapping objects as the players' collections.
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
    /// Key names are handed to the hotkey manager as text. P1 defaults to numpad 4 for up and 1 for
    /// down; P2 to 6 and 3.
    /// </summary>
    public string P1IncKey { get; set; } = "NumPad4";
    public string P1DecKey { get; set; } = "NumPad1";
    public string P2IncKey { get; set; } = "NumPad6";
    public string P2DecKey { get; set; } = "NumPad3";
}

/// <summary>
/// The main window: OBS connection, roster, both players' names, scores, text and image mappings,
/// score hotkeys, match history and templates. P1's controls carry Tag "1", P2's Tag "2".
/// </summary>
public partial class MainWindow : Window
{
    private const string ExcelFilter = "Excel 文件 (*.xlsx;*.xls)|*.xlsx;*.xls";
    private const string TemplateFilter = "模板 (*.json)|*.json";
    /// <summary>
    /// Disallow makes deserializing throw on any JSON property TemplateConfig lacks, so a file with
    /// other fields is refused rather than half-read.
    /// </summary>
    private static readonly JsonSerializerOptions TemplateJson = new()
    {
        WriteIndented = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private readonly ObsWebSocketClient _obs = new();
    private readonly PlayerData _p1 = new();
    private readonly PlayerData _p2 = new();
    private readonly ObservableCollection<MatchSnapshot> _history = new();
    /// <summary>
    /// Last loaded or saved template. Host, port, password and OBS source names live in the
    /// controls and reach this object only on save; roster source and hotkey keys are written to it
    /// as they change.
    /// </summary>
    private TemplateConfig _config = new();
    /// <summary>
    /// Stays empty until a roster loads, and picking a name is refused while it is empty.
    /// </summary>
    private List<string> _roster = new();
    /// <summary>
    /// Null until Window_SourceInitialized, because registering needs the window handle.
    /// </summary>
    private GlobalHotkeyManager? _hotkeys;

    public MainWindow()
    {
        InitializeComponent();
        // The lists bind to the players' observable collections, so added or removed rows appear
        // without a refresh.
        ListP1Texts.ItemsSource = _p1.TextMappings;
        ListP2Texts.ItemsSource = _p2.TextMappings;
        ListP1Images.ItemsSource = _p1.ImageMappings;
        ListP2Images.ItemsSource = _p2.ImageMappings;
        ListHistory.ItemsSource = _history;
        // At startup this shows a default TemplateConfig, so the hotkey boxes start with the
        // numpad defaults.
        ShowConfig();
        ShowPlayers();
    }

    /// <summary>
    /// Tag "1" gives P1 and any other tag gives P2; a non-string Tag makes the cast throw.
    /// </summary>
    private PlayerData Player(object sender) => (string)((FrameworkElement)sender).Tag == "1" ? _p1 : _p2;

    /// <summary>
    /// The four editable combo boxes that receive OBS input names after a connect.
    /// </summary>
    private ComboBox[] SourceBoxes => new[] { CmbP1NameSource, CmbP2NameSource, CmbP1ScoreSource, CmbP2ScoreSource };

    private void ShowPlayers()
    {
        TxtP1Name.Text = _p1.Name;
        TxtP2Name.Text = _p2.Name;
        TxtP1Score.Text = _p1.Score.ToString();
        TxtP2Score.Text = _p2.Score.ToString();
    }

    /// <summary>Mapping rows have no change notification, so their lists are redrawn after a change.</summary>
    private void RefreshMappingLists()
    {
        ListP1Texts.Items.Refresh();
        ListP2Texts.Items.Refresh();
        ListP1Images.Items.Refresh();
        ListP2Images.Items.Refresh();
    }

    /// <summary>Nothing is sent while OBS isn't connected or no source is named.</summary>
    private bool CanSend(string source) => _obs.IsConnected && !string.IsNullOrWhiteSpace(source);

    private async Task SendTextAsync(string source, string text)
    {
        if (CanSend(source)) await _obs.SetTextAsync(source.Trim(), text);
    }

    private async Task SetNameAsync(PlayerData player, string name)
    {
        player.Name = name;
        ShowPlayers();
        // The source is read from the combo box text at send time, so an edited source name takes
        // effect at once, before any save.
        await SendTextAsync((player == _p1 ? CmbP1NameSource : CmbP2NameSource).Text, name);
    }

    private async Task ChangeScoreAsync(PlayerData player, int delta)
    {
        // The score never drops below zero. At 0, a step of -1 gives Math.Max(0, -1) = 0, and "0"
        // is still sent.
        player.Score = Math.Max(0, player.Score + delta);
        ShowPlayers();
        await SendTextAsync((player == _p1 ? CmbP1ScoreSource : CmbP2ScoreSource).Text, player.Score.ToString());
    }

    private bool TryReadPort(out int port)
    {
        if (int.TryParse(TxtPort.Text.Trim(), out port)) return true;
        MessageBox.Show("端口必须是数字", "提示");
        return false;
    }

    #region OBS 连接

    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadPort(out var port)) return;
        try
        {
            TxtObsStatus.Text = "连接中…";
            // ConnectAsync closes any earlier socket first, so a failed attempt leaves no
            // connection at all.
            await _obs.ConnectAsync(TxtHost.Text.Trim(), port, TxtPassword.Password);
            TxtObsStatus.Text = "已连接";
            var inputs = await _obs.GetInputListAsync();
            // Replacing ItemsSource can change an editable box's text, so each box's typed name is
            // saved and put back.
            foreach (var box in SourceBoxes)
            {
                var text = box.Text;
                box.ItemsSource = inputs;
                box.Text = text;
            }
        }
        catch (Exception ex)
        {
            TxtObsStatus.Text = ex.Message;
        }
    }

    /// <summary>Picked from OBS's inputs when connected, else typed in; null when cancelled.</summary>
    private async Task<string?> PickObsSourceAsync()
    {
        if (!_obs.IsConnected)
        {
            var input = new TextInputDialog("OBS 来源", "OBS 来源名称：") { Owner = this };
            return input.ShowDialog() == true ? input.InputText : null;
        }
        // Listing inputs can throw; the callers run this inside try blocks.
        var picker = new NamePicker(await _obs.GetInputListAsync()) { Owner = this, Title = "选择 OBS 来源" };
        return picker.ShowDialog() == true ? picker.SelectedName : null;
    }

    #endregion

    #region 名单与名字

    private void BtnLoadRoster_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = ExcelFilter };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var picker = new SheetColumnPicker(ExcelReader.GetSheetNames(dialog.FileName), "名单") { Owner = this };
            if (picker.ShowDialog() != true) return;
            // The roster source is replaced only after a sheet and column are confirmed, and
            // SkipHeader takes the checkbox value at this moment.
            _config.RosterSource = new ExcelSourceConfig
            {
                FilePath = dialog.FileName,
                SheetName = picker.SheetName,
                ColumnIndex = picker.ColumnIndex,
                ColumnLetter = ExcelReader.ColumnIndexToLetter(picker.ColumnIndex),
                SkipHeader = ChkSkipHeader.IsChecked == true
            };
            // If reading fails, the new source stays in _config while _roster and the summary keep
            // their previous values.
            ReadRoster();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "提示");
        }
    }

    private void ReadRoster()
    {
        var source = _config.RosterSource;
        // File or sheet errors propagate; both callers catch them and show the message.
        _roster = ExcelReader.ReadColumn(source.FilePath, source.SheetName, source.ColumnIndex, source.SkipHeader);
        TxtRoster.Text = $"{Path.GetFileName(source.FilePath)} / {source.SheetName} / {source.ColumnLetter} 列：{_roster.Count} 个名字";
    }

    private async void BtnPickName_Click(object sender, RoutedEventArgs e)
    {
        if (_roster.Count == 0)
        {
            MessageBox.Show("请先加载名单", "提示");
            return;
        }
        var picker = new NamePicker(_roster) { Owner = this };
        if (picker.ShowDialog() == true) await SetNameAsync(Player(sender), picker.SelectedName);
    }

    #endregion

    #region 比分、热键与记录

    private async void BtnScoreUp_Click(object sender, RoutedEventArgs e) => await ChangeScoreAsync(Player(sender), 1);

    private async void BtnScoreDown_Click(object sender, RoutedEventArgs e) => await ChangeScoreAsync(Player(sender), -1);

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        // The native handle exists only from SourceInitialized on, which is why the manager is
        // created here and not in the constructor.
        _hotkeys = new GlobalHotkeyManager(new WindowInteropHelper(this).Handle);
        RegisterHotkeys();
    }

    private void ReadHotkeyBoxes()
    {
        _config.P1IncKey = TxtP1IncKey.Text.Trim();
        _config.P1DecKey = TxtP1DecKey.Text.Trim();
        _config.P2IncKey = TxtP2IncKey.Text.Trim();
        _config.P2DecKey = TxtP2DecKey.Text.Trim();
    }

    private void RegisterHotkeys()
    {
        if (_hotkeys == null) return;
        // Clearing first lets the fixed ids 1 to 4 be registered again with new keys.
        _hotkeys.UnregisterAll();
        var refused = new List<string>();
        void Register(int id, string key, PlayerData player, int delta)
        {
            // The callback starts ChangeScoreAsync and discards its task. Keys the manager refuses
            // are collected for the status line.
            if (!_hotkeys.Register(id, key, () => _ = ChangeScoreAsync(player, delta))) refused.Add(key);
        }
        Register(1, _config.P1IncKey, _p1, 1);
        Register(2, _config.P1DecKey, _p1, -1);
        Register(3, _config.P2IncKey, _p2, 1);
        Register(4, _config.P2DecKey, _p2, -1);
        TxtHotkeyStatus.Text = refused.Count == 0 ? "热键已生效" : "热键注册失败：" + string.Join("、", refused);
    }

    private void BtnApplyHotkeys_Click(object sender, RoutedEventArgs e)
    {
        // RegisterHotkeys reads only _config, so the boxes are copied into it first.
        ReadHotkeyBoxes();
        RegisterHotkeys();
    }

    private void BtnPauseHotkeys_Click(object sender, RoutedEventArgs e)
    {
        var button = (ToggleButton)sender;
        // Checked pauses the hotkeys and unchecked resumes them; the caption swaps to match.
        _hotkeys?.SetPaused(button.IsChecked == true);
        button.Content = button.IsChecked == true ? "恢复热键" : "暂停热键";
    }

    private async void BtnRecordMatch_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot is taken before the reset, and the newest match goes to the top of the
        // history.
        _history.Insert(0, new MatchSnapshot { P1Name = _p1.Name, P2Name = _p2.Name, P1Score = _p1.Score, P2Score = _p2.Score });
        // A delta of minus the current score resets through the normal path, so the box and the
        // OBS score source both show 0. For example, a score of 3 with delta -3 gives 0.
        await ChangeScoreAsync(_p1, -_p1.Score);
        await ChangeScoreAsync(_p2, -_p2.Score);
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _hotkeys?.Dispose();
        _obs.Dispose();
    }

    #endregion

    #region 文字与图片映射

    /// <summary>
    /// The steps run in order: name, Excel file, sheet and column, then OBS source. Cancelling any
    /// step adds nothing. The mapping goes to the player chosen by the sender's Tag.
    /// </summary>
    private async void BtnAddText_Click(object sender, RoutedEventArgs e)
    {
        var player = Player(sender);
        var nameDialog = new TextInputDialog("添加文字", "名称：") { Owner = this };
        if (nameDialog.ShowDialog() != true) return;
        var fileDialog = new OpenFileDialog { Filter = ExcelFilter };
        if (fileDialog.ShowDialog(this) != true) return;
        try
        {
            var picker = new SheetColumnPicker(ExcelReader.GetSheetNames(fileDialog.FileName), nameDialog.InputText) { Owner = this };
            if (picker.ShowDialog() != true) return;
            var source = await PickObsSourceAsync();
            if (source == null) return;
            // ColumnIndex is kept for reading and ExcelColumn as the letter for display.
            // SelectedValue stays empty until a value is picked.
            player.TextMappings.Add(new TextMapping
            {
                MappingName = nameDialog.InputText,
                ExcelPath = fileDialog.FileName,
                SheetName = picker.SheetName,
                ColumnIndex = picker.ColumnIndex,
                ExcelColumn = ExcelReader.ColumnIndexToLetter(picker.ColumnIndex),
                ObsSourceName = source
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "提示");
        }
    }

    private async void BtnTextSelect_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its mapping as DataContext.
        var mapping = (TextMapping)((FrameworkElement)sender).DataContext;
        List<string> values;
        try
        {
            // The header row is skipped according to the window's checkbox as it is now; a mapping
            // has no skip setting of its own.
            values = ExcelReader.ReadColumn(mapping.ExcelPath, mapping.SheetName, mapping.ColumnIndex, ChkSkipHeader.IsChecked == true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "提示");
            return;
        }
        var picker = new NamePicker(values) { Owner = this };
        if (picker.ShowDialog() != true) return;
        mapping.SelectedValue = picker.SelectedName;
        RefreshMappingLists();
        await SendTextAsync(mapping.ObsSourceName, mapping.SelectedValue);
        // A mapping flagged as a name also becomes the owning player's name. The owner is found by
        // which player's list contains the mapping, and the value is sent to that player's name
        // source as well.
        if (mapping.IsNameMapping)
            await SetNameAsync(_p1.TextMappings.Contains(mapping) ? _p1 : _p2, mapping.SelectedValue);
    }

    private void BtnTextDelete_Click(object sender, RoutedEventArgs e)
    {
        var mapping = (TextMapping)((FrameworkElement)sender).DataContext;
        // Removing from both lists drops the row without working out its owner; Remove on the list
        // that lacks it does nothing.
        _p1.TextMappings.Remove(mapping);
        _p2.TextMappings.Remove(mapping);
    }

    /// <summary>
    /// The steps follow the same order as for text mappings: name, image folder, then OBS source.
    /// </summary>
    private async void BtnAddImage_Click(object sender, RoutedEventArgs e)
    {
        var player = Player(sender);
        var nameDialog = new TextInputDialog("添加图片", "名称：") { Owner = this };
        if (nameDialog.ShowDialog() != true) return;
        var folderDialog = new OpenFolderDialog();
        if (folderDialog.ShowDialog(this) != true) return;
        try
        {
            var source = await PickObsSourceAsync();
            if (source == null) return;
            player.ImageMappings.Add(new ImageMapping
            {
                MappingName = nameDialog.InputText,
                FolderPath = folderDialog.FolderName,
                ObsSourceName = source
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "提示");
        }
    }

    private async void BtnImageSelect_Click(object sender, RoutedEventArgs e)
    {
        var mapping = (ImageMapping)((FrameworkElement)sender).DataContext;
        // ImagePicker browses the mapping's folder. The chosen full path is stored and sent as the
        // input's file setting.
        var picker = new ImagePicker(mapping.FolderPath) { Owner = this };
        if (picker.ShowDialog() != true) return;
        mapping.ImagePath = picker.SelectedPath;
        RefreshMappingLists();
        if (CanSend(mapping.ObsSourceName)) await _obs.SetImageAsync(mapping.ObsSourceName.Trim(), mapping.ImagePath);
    }

    private void BtnImageDelete_Click(object sender, RoutedEventArgs e)
    {
        var mapping = (ImageMapping)((FrameworkElement)sender).DataContext;
        _p1.ImageMappings.Remove(mapping);
        _p2.ImageMappings.Remove(mapping);
    }

    #endregion

    #region 模板

    /// <summary>Puts the current setup in _config on the window.</summary>
    private void ShowConfig()
    {
        TxtHost.Text = _config.Obs.Host;
        TxtPort.Text = _config.Obs.Port.ToString();
        // The password box is filled by decrypting the stored value with DpapiHelper.
        TxtPassword.Password = DpapiHelper.Decrypt(_config.EncryptedPassword);
        ChkSkipHeader.IsChecked = _config.RosterSource.SkipHeader;
        CmbP1NameSource.Text = _config.P1NameObsSource;
        CmbP2NameSource.Text = _config.P2NameObsSource;
        CmbP1ScoreSource.Text = _config.P1ScoreObsSource;
        CmbP2ScoreSource.Text = _config.P2ScoreObsSource;
        // Replace refills the existing collections instead of swapping in new ones, so the
        // ItemsSource bindings made in the constructor stay attached.
        Replace(_p1.TextMappings, _config.P1Texts);
        Replace(_p2.TextMappings, _config.P2Texts);
        Replace(_p1.ImageMappings, _config.P1Images);
        Replace(_p2.ImageMappings, _config.P2Images);
        TxtP1IncKey.Text = _config.P1IncKey;
        TxtP1DecKey.Text = _config.P1DecKey;
        TxtP2IncKey.Text = _config.P2IncKey;
        TxtP2DecKey.Text = _config.P2DecKey;
    }

    /// <summary>
    /// Clears the target, then adds each item in order; an empty list leaves the collection empty.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, List<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    private void BtnSaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The port is checked before the save dialog opens, so a bad port stops the save early.
        if (!TryReadPort(out var port)) return;
        var dialog = new SaveFileDialog { Filter = TemplateFilter };
        if (dialog.ShowDialog(this) != true) return;
        // The password is stored only encrypted, for the current Windows user.
        _config.Obs = new ObsConnectionConfig { Host = TxtHost.Text.Trim(), Port = port };
        _config.EncryptedPassword = DpapiHelper.Encrypt(TxtPassword.Password);
        // Of the roster source, only SkipHeader comes from the window; file, sheet and column stay
        // as they were last loaded.
        _config.RosterSource.SkipHeader = ChkSkipHeader.IsChecked == true;
        _config.P1NameObsSource = CmbP1NameSource.Text.Trim();
        _config.P2NameObsSource = CmbP2NameSource.Text.Trim();
        _config.P1ScoreObsSource = CmbP1ScoreSource.Text.Trim();
        _config.P2ScoreObsSource = CmbP2ScoreSource.Text.Trim();
        // ToList makes new lists, but the mapping objects are shared, so later row edits such as a
        // new SelectedValue also show in _config.
        _config.P1Texts = _p1.TextMappings.ToList();
        _config.P2Texts = _p2.TextMappings.ToList();
        _config.P1Images = _p1.ImageMappings.ToList();
        _config.P2Images = _p2.ImageMappings.ToList();
        // The hotkey boxes are stored even if Apply was never pressed, though this does not
        // register them.
        ReadHotkeyBoxes();
        try
        {
            // _config is already updated in memory, even if writing the file fails.
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(_config, TemplateJson));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "提示");
        }
    }

    private void BtnLoadTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = TemplateFilter };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Malformed JSON or an unknown property throws, and a literal null document becomes an
            // exception. In each case _config keeps its previous value.
            _config = JsonSerializer.Deserialize<TemplateConfig>(File.ReadAllText(dialog.FileName), TemplateJson)
                ?? throw new Exception("不是模板文件");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "提示");
            return;
        }
        ShowConfig();
        // After a load, the controls, the mapping lists and the registered hotkeys all follow the
        // template.
        RegisterHotkeys();
        // The roster is reread only when the template names a file; otherwise the old _roster
        // stays.
        if (string.IsNullOrEmpty(_config.RosterSource.FilePath)) return;
        try
        {
            ReadRoster();
        }
        catch (Exception ex)
        {
            // A roster read failure is only reported; the template itself stays loaded.
            MessageBox.Show(ex.Message, "提示");
        }
    }

    #endregion
}

/// <summary>Shows a path as its file name, for the image mapping rows.</summary>
public class FileNameConverter : IValueConverter
{
    /// <summary>
    /// A non-string or null value becomes an empty string. For example, "C:\img\a.png" shows as
    /// "a.png".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Path.GetFileName(value as string ?? "");

    /// <summary>
    /// One-way binding only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
