using System;
using System.Drawing;
using System.Windows.Forms;

namespace Components
{
    /// <summary>
    /// Окно подтверждения (да / нет) для Windows.Confirmation
    /// </summary>
    public class Confirmation : Form
    {
        public Label label2;
        public PictureBox pictureBox1;
        /// <summary>
        /// Stays false unless "Да" is clicked. "Нет", Esc and the close box all leave it false.
        /// </summary>
        public bool _return;
        private Button button1;
        private Button button2;

        public Confirmation()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // This button has no DialogResult, so the result is recorded here before closing.
            _return = true;
            Close();
        }

        private void InitializeComponent()
        {
            this.pictureBox1 = new PictureBox { Location = new Point(12, 12), Size = new Size(40, 40), SizeMode = PictureBoxSizeMode.Zoom, Name = "pictureBox1" };
            this.label2 = new Label { Location = new Point(62, 12), Size = new Size(260, 40), Text = "Вы уверены?", Name = "label2" };
            this.button1 = new Button { Location = new Point(136, 60), Size = new Size(90, 25), Text = "Да", Name = "button1" };
            this.button1.Click += new EventHandler(this.button1_Click);
            this.button2 = new Button { Location = new Point(232, 60), Size = new Size(90, 25), Text = "Нет", DialogResult = DialogResult.Cancel, Name = "button2" };
            this.Controls.AddRange(new Control[] { this.pictureBox1, this.label2, this.button1, this.button2 });
            this.AcceptButton = this.button1;
            this.CancelButton = this.button2;
            this.ClientSize = new Size(334, 97);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Подтверждение";
        }
    }
}
