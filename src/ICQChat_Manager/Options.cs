using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace ICQChat_Manager
{
    public class Options : Form
    {
        public MainForm mainForm;
        public NumericUpDown numericUpDown1;
        public NumericUpDown numericUpDown2;
        public NumericUpDown numericUpDown3;
        public NumericUpDown numericUpDown4;
        public NumericUpDown numericUpDown5;
        public NumericUpDown numericUpDown6;
        public NumericUpDown numericUpDown7;
        public NumericUpDown numericUpDown8;
        public CheckBox checkBox1;
        public CheckBox checkBox2;
        public CheckBox checkBox3;
        public CheckBox checkBox4;
        public CheckBox checkBox5;
        public CheckBox checkBox6;
        public CheckBox checkBox7;
        public CheckBox checkBox8;
        public CheckBox checkBox9;
        public CheckBox checkBox11;
        public TextBox textBox1;
        public TextBox textBox2;
        public TextBox textBox3;
        public MaskedTextBox maskedTextBox1;
        public RadioButton radioButton1;
        public RadioButton radioButton2;
        private Button button1;
        private Button button2;
        private int row;

        public Options()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            XmlDocument xDoc = new XmlDocument();
            FileStream fRead = new FileStream(".\\settings.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            xDoc.Load(fRead);
            fRead.Close();
            foreach (XmlNode node in xDoc.GetElementsByTagName("general"))
            {
                node["uin"].InnerText = (numericUpDown2.Value == 0) ? "" : Convert.ToString(numericUpDown2.Value);
                node["password"].InnerText = maskedTextBox1.Text;
                node["kicktimeoutactive"].InnerText = Flag(checkBox1);
                node["kicktimeout"].InnerText = Convert.ToString(numericUpDown3.Value);
                node["warningkick"].InnerText = Convert.ToString(numericUpDown1.Value);
                node["quiz"].InnerText = Flag(checkBox2);
                node["quiztime"].InnerText = Convert.ToString(numericUpDown4.Value);
                node["bonus"].InnerText = Convert.ToString(numericUpDown6.Value);
                node["minus-bonus"].InnerText = Convert.ToString(numericUpDown7.Value);
                node["antimate"].InnerText = Flag(checkBox3);
                node["antimate-char"].InnerText = textBox1.Text;
                node["changeroom"].InnerText = Flag(checkBox4);
                node["autoroom"].InnerText = Convert.ToString(numericUpDown5.Value);
                node["checkupdate"].InnerText = Flag(checkBox5);
                node["admins"].InnerText = textBox3.Text;
                node["log"].InnerText = Flag(checkBox6);
                node["antifloodactive"].InnerText = Flag(checkBox7);
                node["antifloodtime"].InnerText = Convert.ToString(numericUpDown8.Value);
                node["autoacceptauth"].InnerText = Flag(checkBox8);
                node["sendauthreply"].InnerText = Flag(checkBox9);
                node["textauthreply"].InnerText = textBox2.Text;
            }
            xDoc.Save(".\\settings.xml");
            Close();
        }

        private static string Flag(CheckBox checkBox)
        {
            return checkBox.Checked ? "1" : "0";
        }

        private T Add<T>(string label, T control) where T : Control
        {
            int x = (row < 13) ? 12 : 372;
            int y = 12 + (row % 13) * 26;
            if (control is CheckBox || control is RadioButton)
            {
                control.Text = label;
                control.Location = new Point(x, y);
                control.Size = new Size(340, 20);
            }
            else
            {
                Controls.Add(new Label { Text = label, Location = new Point(x, y + 3), Size = new Size(170, 20) });
                control.Location = new Point(x + 175, y);
                control.Size = new Size(165, 20);
            }
            Controls.Add(control);
            row++;
            return control;
        }

        private NumericUpDown Number(decimal maximum)
        {
            return new NumericUpDown { Maximum = maximum };
        }

        private void InitializeComponent()
        {
            this.numericUpDown2 = Add("UIN:", Number(4294967295M));
            this.maskedTextBox1 = Add("Пароль:", new MaskedTextBox { PasswordChar = '*' });
            this.textBox3 = Add("Администраторы (UIN):", new TextBox());
            this.checkBox1 = Add("Выкидывать бездействующих пользователей", new CheckBox());
            this.numericUpDown3 = Add("Выкидывать через (сек.):", Number(1000000));
            this.numericUpDown1 = Add("Предупреждать через (сек.):", Number(1000000));
            this.checkBox7 = Add("Антифлуд", new CheckBox());
            this.numericUpDown8 = Add("Интервал антифлуда (сек.):", Number(3600));
            this.checkBox3 = Add("Антимат", new CheckBox());
            this.textBox1 = Add("Замена мата:", new TextBox());
            this.checkBox4 = Add("Выбор комнаты при входе", new CheckBox());
            this.numericUpDown5 = Add("Комната по умолчанию (ID):", Number(1000000));
            this.checkBox6 = Add("Записывать сообщения в logs\\messages", new CheckBox());
            this.checkBox2 = Add("Викторина", new CheckBox());
            this.numericUpDown4 = Add("Время подсказки (тиков):", Number(1000));
            this.numericUpDown6 = Add("Бонус за ответ:", Number(1000000));
            this.numericUpDown7 = Add("Уменьшение бонуса:", Number(1000000));
            this.checkBox5 = Add("Проверять обновления", new CheckBox());
            this.checkBox8 = Add("Автоматически разрешать авторизацию", new CheckBox());
            this.checkBox9 = Add("Отправлять ответ на авторизацию", new CheckBox());
            this.textBox2 = Add("Текст ответа:", new TextBox());
            this.radioButton1 = Add("Все могут добавлять меня в контакт-лист", new RadioButton { Enabled = false });
            this.radioButton2 = Add("Требуется авторизация", new RadioButton { Enabled = false });
            this.checkBox11 = Add("Показывать статус в сети (webaware)", new CheckBox { Enabled = false });
            this.button1 = new Button { Text = "OK", Location = new Point(532, 354), Size = new Size(90, 25), Name = "button1" };
            this.button1.Click += new EventHandler(this.button1_Click);
            this.button2 = new Button { Text = "Отмена", Location = new Point(628, 354), Size = new Size(90, 25), DialogResult = DialogResult.Cancel, Name = "button2" };
            this.Controls.Add(this.button1);
            this.Controls.Add(this.button2);
            this.AcceptButton = this.button1;
            this.CancelButton = this.button2;
            this.ClientSize = new Size(730, 390);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Options";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Настройки";
        }
    }
}
