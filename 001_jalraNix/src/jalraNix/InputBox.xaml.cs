using System.Windows;

namespace jalraNix
{
    /// <summary>
    /// Shows a text in a read-only box, from which it can be selected and copied.
    /// </summary>
    public partial class InputBox : Window
    {
        public InputBox(string _text)
        {
            InitializeComponent();

            edt_Text.Text = _text;
            btn_OK.Click += (sender, e) => Close();
        }
    }
}
