/*
 * Asks for one password and checks it against a fixed string. A caller reads LoginSucesso after
 * the form closes.
 */
using System;
using System.Windows.Forms;

namespace ObneVia
{
    public partial class frmLogin : Form
    {
        /// <summary>
        /// Starts false and is set only on a match, so closing the window any other way leaves it
        /// false.
        /// </summary>
        public bool LoginSucesso { get; private set; }

        public frmLogin()
        {
            InitializeComponent();
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            string senhaCorreta = "<SENHA_ADMIN>";

            if (txtSenha.Text == senhaCorreta) // Para comparar strings, usamos == ao inves de equals
            {
                LoginSucesso = true;
                this.Close();
            }
            else
            {
                MessageBox.Show("Senha incorreta! Solicite a senha para o administrador", "Erro de Login", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After a wrong entry the box is cleared and focused again so the user can retry
                // without closing the form.
                txtSenha.Clear();
                txtSenha.Focus();
            }
        }
    }
}
