using System;
using System.Windows.Forms;

namespace ObneVia
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A janela principal só abre depois do login com a senha correta
            using (var login = new frmLogin())
            {
                login.ShowDialog();
                if (!login.LoginSucesso)
                    return;
            }

            Application.Run(new Form1());
        }
    }
}
