using System;
using System.Drawing;
using System.Windows.Forms;

namespace ICQChat_Manager
{
    public class AboutBox1 : Form
    {
        private Label label1;
        private Button button1;

        public AboutBox1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.label1 = new Label { Location = new Point(12, 12), Size = new Size(300, 60), Name = "label1",
                Text = "ICQChat Manager" + Environment.NewLine + "Версия " + typeof(AboutBox1).Assembly.GetName().Version.ToString(2) + Environment.NewLine + "Чат для ICQ" };
            this.button1 = new Button { Location = new Point(212, 80), Size = new Size(100, 25), Text = "OK", DialogResult = DialogResult.OK, Name = "button1" };
            this.ClientSize = new Size(324, 117);
            this.Controls.AddRange(new Control[] { this.label1, this.button1 });
            this.AcceptButton = this.button1;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutBox1";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "О программе";
        }
    }
}
