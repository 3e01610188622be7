using System;
using System.Windows.Forms;

namespace ICQChat_Manager
{
    public class Log : Form
    {
        private TabControl tabControl1;
        /// <summary>
        /// Полученные и отправленные сообщения
        /// </summary>
        public TextBox textBox1;
        /// <summary>
        /// Системный лог
        /// </summary>
        public TextBox textBox2;

        public Log()
        {
            InitializeComponent();
        }

        private void Log_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling and hiding keeps textBox1 and textBox2 alive for code that writes to
                // them after the window is closed. Other close reasons let the form close.
                e.Cancel = true;
                Hide();
            }
        }

        private static TextBox LogBox(TabControl tabs, string caption)
        {
            TextBox textBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            TabPage page = new TabPage(caption);
            page.Controls.Add(textBox);
            tabs.TabPages.Add(page);
            return textBox;
        }

        private void InitializeComponent()
        {
            this.tabControl1 = new TabControl { Dock = DockStyle.Fill };
            this.textBox2 = LogBox(this.tabControl1, "Системный лог");
            this.textBox1 = LogBox(this.tabControl1, "Сообщения");
            this.ClientSize = new System.Drawing.Size(600, 350);
            this.Controls.Add(this.tabControl1);
            this.Name = "Log";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Лог";
            this.FormClosing += new FormClosingEventHandler(this.Log_FormClosing);
        }
    }
}
