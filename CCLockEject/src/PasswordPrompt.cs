/*
 * Shows a fixed-size, always-on-top dialog whose OK and Cancel buttons close it with their own
 * DialogResult. Closing it any other way gives Cancel, and the caller reads Password once
 * ShowDialog returns OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CCLockEject
{
    /// <summary>
    /// A modal prompt with a masked text box, OK and Cancel. Password is what was typed.
    /// </summary>
    class PasswordPrompt : Form
    {
        /// <summary>
        /// PasswordChar masks only what is shown; Text still holds the typed characters, which
        /// Password returns.
        /// </summary>
        private readonly TextBox passwordBox = new TextBox { PasswordChar = '*', Location = new Point(12, 36), Size = new Size(276, 24) };

        public string Password
        {
            get { return passwordBox.Text; }
        }

        public PasswordPrompt()
        {
            Text = "Compute Card Password";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 104);

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(126, 70), Size = new Size(78, 26) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(210, 70), Size = new Size(78, 26) };
            Controls.Add(new Label { Text = "Password:", Location = new Point(12, 12), Size = new Size(276, 20) });
            Controls.Add(passwordBox);
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter presses OK and Escape presses Cancel, so the dialog can be answered without a
            // click.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
