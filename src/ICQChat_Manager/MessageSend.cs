using System;
using System.Drawing;
using System.Windows.Forms;

namespace ICQChat_Manager
{
    public class MessageSend : Form
    {
        public MainForm mainForm;
        private Label label1;
        private Label label2;
        private NumericUpDown numericUpDown1;
        private TextBox textBox1;
        private Button button1;

        public MessageSend()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            if (textBox1.Text == "") return;
            mainForm.SendMessage(Convert.ToInt64(numericUpDown1.Value), textBox1.Text);
            textBox1.Clear();
        }

        private void MessageSend_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void InitializeComponent()
        {
            this.label1 = new Label { Text = "UIN:", Location = new Point(12, 15), AutoSize = true };
            this.numericUpDown1 = new NumericUpDown { Location = new Point(80, 12), Size = new Size(150, 20), Maximum = 4294967295M, Name = "numericUpDown1" };
            this.label2 = new Label { Text = "Сообщение:", Location = new Point(12, 45), AutoSize = true };
            this.textBox1 = new TextBox { Location = new Point(12, 65), Size = new Size(360, 120), Multiline = true, Name = "textBox1" };
            this.button1 = new Button { Text = "Отправить", Location = new Point(272, 195), Size = new Size(100, 25), Name = "button1" };
            this.button1.Click += new EventHandler(this.button1_Click);
            this.ClientSize = new Size(384, 232);
            this.Controls.AddRange(new Control[] { this.label1, this.numericUpDown1, this.label2, this.textBox1, this.button1 });
            this.Name = "MessageSend";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Отправка сообщения";
            this.FormClosing += new FormClosingEventHandler(this.MessageSend_FormClosing);
        }
    }
}
