/*
 * Shows a dialog of image tiles for one folder and reports the clicked file. LoadImages builds a
 * "no image" tile plus one tile per .jpg/.jpeg/.png/.gif file sorted by path. CreateTile decodes
 * each image, stores its width/height ratio in the border's Tag and sizes the border through
 * GetTileSize. Ctrl+wheel changes the shared _thumbSize, and AdjustThumbSize recomputes every tile
 * from its stored ratio. Clicking a tile sets SelectedPath (empty for the no-image tile) and
 * closes with DialogResult true; Cancel closes with false.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FightScoreboard;

/// <summary>
/// 图片选择弹窗: 列出指定文件夹内的 JPG/PNG/GIF 图片,
/// 点击缩略图选择该图片(文件路径即选中值, 返回 DialogResult=true)。
///
/// 缩略图大小可在弹窗内调节(自 48px 至 256px, 默认 88px):
///   按住 Ctrl + 滚轮 —— 放大/缩小缩略图;
/// 图片保持原始比例显示(Stretch="Uniform", 不裁剪/拉伸变形),
/// 容器按每张图的宽高比(过宽/过高比例折叠到 3:1 以内)自适应大小, 短边不低于 24px;
/// 图片按文件名排序, 宽度不够就自动换到下一行继续排, 列表独立滚动。
/// 也可以不选图片("不使用图片"), 对应此图片位留空。
/// </summary>
public partial class ImagePicker : Window
{
    private readonly string _folder;
    /// <summary>
    /// Current base edge in pixels, kept within 48–256 by AdjustThumbSize and read by GetTileSize
    /// for every tile.
    /// </summary>
    private int _thumbSize = DefaultThumbSize;

    /// <summary>弹窗关闭后, 用户选中的图片绝对路径; 跳过(不选择)时为空字符串。</summary>
    public string SelectedPath { get; private set; } = "";

    // 缩略图边长可调范围(像素), 图片原始宽高比仍优先保持
    private const int MinThumbSize = 48;
    private const int MaxThumbSize = 256;
    private const int DefaultThumbSize = 88;
    private const int ThumbStep = 8;
    private const int LabelHeight = 18; // 文件名标签固定高度

    // ratio(宽/高)容器折叠上限: 防止超宽/超高的极端图片让容器无限膨胀
    private const double MaxAspect = 3.0;
    // 容器短边的下限(像素)
    private const double MinShortSide = 24;

    public ImagePicker(string folder)
    {
        InitializeComponent();
        _folder = folder;
        TxtFolder.Text = folder;
        LoadImages();
    }

    /// <summary>扫描文件夹内的 JPG/PNG/GIF 图片, 以自适应大小的容器平铺显示(WrapPanel 自动换行)。</summary>
    private void LoadImages()
    {
        ImageList.Children.Clear();

        var exts = new[] { ".jpg", ".jpeg", ".png", ".gif" };

        // 第一项: 不选图片
        var clearTile = CreateTile(null, "不使用图片");
        clearTile.MouseLeftButtonDown += (_, _) => SelectImage("");
        ImageList.Children.Add(clearTile);

        try
        {
            // The extension check lowercases, so ".PNG" matches. A missing or unreadable folder
            // lands in the catch, its message replaces the hint, and only the no-image tile
            // remains.
            var files = Directory.GetFiles(_folder)
                .Where(f => exts.Contains(Path.GetExtension(f).ToLower()))
                .OrderBy(f => f)
                .ToList();

            foreach (var f in files)
            {
                var tile = CreateTile(f, Path.GetFileName(f));
                tile.MouseLeftButtonDown += (_, _) => SelectImage(f);
                ImageList.Children.Add(tile);
            }

            if (files.Count == 0) TxtHint.Text = "该文件夹内没有 JPG/PNG/GIF 图片（可点\"空图片\"跳过）";
        }
        catch (Exception ex)
        {
            TxtHint.Text = "读取失败：" + ex.Message;
        }
    }

    /// <summary>
    /// 根据宽高比和当前缩略图边长计算容器宽度/高度。
    /// 短边 = thumbSize, 长边按图片比例放大(最多 MaxAspect 倍 thumbSize);
    /// 比例超出 MaxAspect 时短边随之缩小, 但不低于 MinShortSide。
    /// 横图宽度为长边, 竖图高度为长边。
    /// 返回 (宽度, 高度), 高度已含文件名标签的 LabelHeight。
    /// </summary>
    /// <param name="ratio">图片宽高比(宽/高); 读取失败时传 1 = 正方形</param>
    private (double Width, double Height) GetTileSize(double ratio)
    {
        if (ratio <= 0 || double.IsNaN(ratio)) ratio = 1.0;

        // 长边/短边比例(始终 >= 1)
        double foldedAspect = Math.Max(ratio, 1.0 / ratio);

        // With _thumbSize 88, ratio 2 gives longSide 176 and shortSide 88, a 176 × 106 tile. Ratio
        // 6 caps longSide at 264 with shortSide 44, a 264 × 62 tile. A portrait of ratio 0.5 gives
        // an 88 × 194 tile.
        double longSide = _thumbSize * Math.Min(foldedAspect, MaxAspect);
        // Dividing the capped long side by the full aspect shrinks the short side for ratios above
        // 3, down to the MinShortSide floor; ratio 20 at 48 px gives 144 / 20 = 7.2, which is
        // raised to 24.
        double shortSide = longSide / foldedAspect;

        // 短边不低于 MinShortSide
        if (shortSide < MinShortSide) shortSide = MinShortSide;

        double width = ratio >= 1.0 ? longSide : shortSide;
        double height = ratio >= 1.0 ? shortSide : longSide;
        return (width, height + LabelHeight);
    }

    private Border CreateTile(string? path, string label)
    {
        // 尝试解码图片; 读取失败(损坏文件等)则降级为纯文字占位
        BitmapImage? img = path == null ? null : LoadThumb(path);

        // 图片原始宽高比(宽/高); 无图时按正方形处理
        double ratio = 1.0;
        // Only a decoded image with positive pixel sizes supplies a ratio; the no-image tile and
        // undecodable files stay at 1.
        if (img != null && img.PixelWidth > 0 && img.PixelHeight > 0)
        {
            ratio = (double)img.PixelWidth / img.PixelHeight;
        }

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // This is the fixed label row, the same LabelHeight that the computed tile height counts.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(LabelHeight) });

        // A null image, from either the no-image tile or a failed decode, shows placeholder text
        // instead of a picture.
        if (img == null)
        {
            grid.Children.Add(new TextBlock
            {
                Text = "空图片",
                Foreground = Brushes.LightGray,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        else
        {
            // Stretch="Uniform": 图片按原始比例缩放以完整落入容器内(不裁剪、不拉伸变形)
            var thumb = new Image
            {
                Source = img,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(thumb, 0);
            grid.Children.Add(thumb);
        }

        var nameBlock = new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 188)),
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = label
        };
        Grid.SetRow(nameBlock, 1);
        grid.Children.Add(nameBlock);

        var border = new Border
        {
            Margin = new Thickness(4),
            Padding = new Thickness(2),
            Background = new SolidColorBrush(Color.FromRgb(26, 26, 40)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(68, 68, 90)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Child = grid,
            ToolTip = path ?? "不使用图片"
        };

        // 记录原始宽高比, 调节缩略图大小时按当前 thumbSize 重算容器大小
        border.Tag = ratio;

        // 自适应容器大小: 高度含文件名标签固定高度
        var (tileWidth, tileHeight) = GetTileSize(ratio);
        border.Width = tileWidth;
        border.Height = tileHeight;

        return border;
    }

    #region 缩略图大小调节(Ctrl+滚轮)

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Ctrl the event is left alone so the list can scroll. With Ctrl it is marked
        // handled so it does not also scroll, and each wheel direction moves the size by 8 px.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        e.Handled = true;
        AdjustThumbSize(e.Delta > 0 ? ThumbStep : -ThumbStep);
    }

    private BitmapImage? LoadThumb(string path)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path);
            // 为了清晰度（比如放到 256px）需要更多像素，这里采用 320 的解码宽度兼顾速度与清晰
            bmp.DecodePixelWidth = 320;
            // With only DecodePixelWidth set, the height is scaled proportionally, so the ratio
            // read in CreateTile matches the source. OnLoad reads the file during EndInit, Freeze
            // makes the bitmap read-only, and any failure returns null.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// 调整缩略图边长, 并按各容器记录的宽高比重算所有容器的 Width/Height。
    /// </summary>
    private void AdjustThumbSize(int delta)
    {
        // Clamping plus the equality check turn a step past the limits into a no-op; 248 + 8 gives
        // 256, and a further step stays at 256 and returns early.
        int newSize = Math.Clamp(_thumbSize + delta, MinThumbSize, MaxThumbSize);
        if (newSize == _thumbSize) return;
        _thumbSize = newSize;

        foreach (var child in ImageList.Children.OfType<Border>())
        {
            // Tags hold the ratio set in CreateTile; a border without a double tag is sized as a
            // square.
            double ratio = child.Tag is double r ? r : 1.0;
            var (width, height) = GetTileSize(ratio);
            child.Width = width;
            child.Height = height;
        }

        TxtHint.Text = $"点击缩略图选择图片（按原图比例分行显示，缩略图长边 {_thumbSize}px，Ctrl + 滚轮调整）";
    }

    #endregion

    private void SelectImage(string path)
    {
        // Setting DialogResult on a window shown with ShowDialog closes it, so SelectedPath must
        // be set first.
        SelectedPath = path;
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
