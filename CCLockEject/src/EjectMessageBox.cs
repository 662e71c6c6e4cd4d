using System.Drawing;
using System.Windows.Forms;

namespace CCLockEject
{
    /// <summary>
    /// A modal message with up to three buttons; a button whose text is empty is not shown.
    /// ButtonValue is 1, 2 or 3 for the button pressed, and 0 when the form is closed otherwise.
    /// </summary>
    class EjectMessageBox : Form
    {
        public int ButtonValue { get; private set; }

        public EjectMessageBox(string title, string message, string button1, string button2, string button3)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 140);

            Controls.Add(new Label { Text = message, Location = new Point(12, 12), Size = new Size(396, 80) });

            string[] texts = { button1, button2, button3 };
            for (int i = 0; i < texts.Length; i++)
            {
                int value = i + 1;
                Button button = new Button { Text = texts[i], Location = new Point(162 + i * 86, 104), Size = new Size(80, 26), Visible = !string.IsNullOrEmpty(texts[i]) };
                button.Click += delegate
                {
                    ButtonValue = value;
                    DialogResult = DialogResult.OK;
                };
                Controls.Add(button);
            }
        }
    }
}
