using System.Windows;

namespace FightScoreboard
{
    /// <summary>
    /// 通用文本输入对话框
    /// </summary>
    public partial class TextInputDialog : Window
    {
        /// <summary>
        /// Stays empty unless OK is clicked, so callers should read it only after ShowDialog
        /// returns true.
        /// </summary>
        public string InputText { get; private set; } = "";

        public TextInputDialog(string title, string hint)
        {
            InitializeComponent();
            Title = title;
            TxtHint.Text = hint;
            TxtInput.Focus();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            InputText = TxtInput.Text.Trim();
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
