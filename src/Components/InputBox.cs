using System;
using System.Drawing;
using System.Windows.Forms;

namespace Components
{
    /// <summary>
    /// Окно ввода значения для Windows.InputBox
    /// </summary>
    public class InputBox : Form
    {
        public Label label2;
        public PictureBox pictureBox1;
        /// <summary>
        /// Stays null unless OK is clicked; cancelling or closing leaves it null.
        /// </summary>
        public string _return;
        private Control input;
        private Button button1;
        private Button button2;

        public InputBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Добавляет поле ввода: 0 — TextBox, 1 — NumericUpDown (Windows.InputType)
        /// </summary>
        public void Input_Add(int type)
        {
            // The type is compared as an int against the enum. The numeric control's range is
            // widened from its default of 0–100 to the full decimal range.
            input = (type == (int)Windows.InputType.NumericUpDown) ? (Control)new NumericUpDown { Maximum = decimal.MaxValue, Minimum = decimal.MinValue } : new TextBox();
            input.Location = new Point(62, 36);
            input.Size = new Size(260, 20);
            input.Name = "input";
            Controls.Add(input);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Input_Add must have run first, or input is null here. The decimal is converted to
            // text using the current culture.
            _return = (input is NumericUpDown) ? Convert.ToString(((NumericUpDown)input).Value) : input.Text;
            Close();
        }

        private void InitializeComponent()
        {
            this.pictureBox1 = new PictureBox { Location = new Point(12, 12), Size = new Size(40, 40), SizeMode = PictureBoxSizeMode.Zoom, Name = "pictureBox1" };
            this.label2 = new Label { Location = new Point(62, 12), Size = new Size(260, 20), Text = "Введите значение:", Name = "label2" };
            this.button1 = new Button { Location = new Point(136, 66), Size = new Size(90, 25), Text = "OK", Name = "button1" };
            this.button1.Click += new EventHandler(this.button1_Click);
            this.button2 = new Button { Location = new Point(232, 66), Size = new Size(90, 25), Text = "Отмена", DialogResult = DialogResult.Cancel, Name = "button2" };
            this.Controls.AddRange(new Control[] { this.pictureBox1, this.label2, this.button1, this.button2 });
            this.AcceptButton = this.button1;
            this.CancelButton = this.button2;
            this.ClientSize = new Size(334, 103);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Ввод";
        }
    }
}
