/*
 * Modal picker that filters a list of strings through a search box and returns the chosen one in
 * SelectedName. The list is rebuilt from the full list on every keystroke, keeping entries that
 * contain the trimmed text, ignoring case. Confirming by double-click or OK needs a selected item.
 * Setting DialogResult then closes the dialog with true.
 */
namespace FightScoreboard;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class NamePicker : Window
{
    public string SelectedName { get; private set; } = "";
    private readonly List<string> _names;

    public NamePicker(List<string> names)
    {
        InitializeComponent();
        // The caller's list is kept by reference, not copied.
        _names = names;
        RefreshList("");
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshList(TxtSearch.Text.Trim());
    }

    private void RefreshList(string keyword)
    {
        ListNames.Items.Clear();
        foreach (var name in _names)
        {
            if (string.IsNullOrEmpty(keyword) ||
                name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                ListNames.Items.Add(name);
            }
        }
    }

    private void ListNames_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Confirm();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        Confirm();
    }

    private void Confirm()
    {
        if (ListNames.SelectedItem is string s)
        {
            SelectedName = s;
            DialogResult = true;
        }
        else
        {
            MessageBox.Show("请先选择一个名字", "提示");
        }
    }
}
