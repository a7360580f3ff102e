/*
 * A modal dialog for picking a sheet from the given names and a column letter from A to Z; callers
 * read SheetName and ColumnIndex after OK sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FightScoreboard
{
    /// <summary>
    /// 工作表 & 列选择对话框
    /// </summary>
    public partial class SheetColumnPicker : Window
    {
        public string SheetName { get; private set; } = "";
        public int ColumnIndex { get; private set; }

        public SheetColumnPicker(List<string> sheetNames, string title)
        {
            InitializeComponent();
            Title = "选择工作表与列 - " + title;

            foreach (var name in sheetNames)
                CmbSheet.Items.Add(name);
            // With an empty sheet list nothing is preselected, so OK shows the prompt instead of
            // closing.
            if (CmbSheet.Items.Count > 0) CmbSheet.SelectedIndex = 0;

            for (char c = 'A'; c <= 'Z'; c++)
                CmbColumn.Items.Add(c.ToString());
            CmbColumn.SelectedIndex = 0;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (CmbSheet.SelectedItem is not string sheet || CmbColumn.SelectedItem is not string col)
            {
                MessageBox.Show("请选择工作表和列", "提示");
                return;
            }
            SheetName = sheet;
            // ExcelReader turns the letter into the number callers read from ColumnIndex.
            ColumnIndex = ExcelReader.ColumnLetterToIndex(col);
            DialogResult = true;
        }
    }
}
