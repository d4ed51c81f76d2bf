using System.Windows;

namespace jalraNix
{
    /// <summary>
    /// Asks for a password; ShowDialog() is true on OK, and Pwd holds what was typed.
    /// </summary>
    public partial class PwdBox : Window
    {
        public PwdBox()
        {
            InitializeComponent();

            btn_OK.Click += (sender, e) => DialogResult = true;
            edt_Pwd.Focus();
        }

        public string Pwd
        {
            get { return edt_Pwd.Password; }
        }
    }
}
