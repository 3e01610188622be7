using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using ICQLibrary_NET;

namespace ICQChat_Manager
{
    public class SetXStatusForm : Form
    {
        public MainForm mainForm;
        public IconListBox iconListBox1;
        public TextBox textBox1;
        private ImageList imageList1;
        private Button button1;
        private Button button2;

        // Названия в порядке ICQ.ICQXStatus (номер = xstatus в settings.xml)
        private static readonly string[] Names = {
            "Нет", "Злюсь", "Принимаю лекарство", "Болею", "Сплю", "Всё сломалось", "Курю", "Выпиваю", "Кушаю", "Смотрю ТВ",
            "На встрече", "Пью кофе", "Слушаю музыку", "Бизнес-ланч", "Бреюсь", "Всё плохо", "Развлекаюсь", "Говорю по телефону", "Играю", "Учусь",
            "Шоппинг", "Хорошее настроение", "Грущу", "Пиво!", "Думаю", "На рыбалке", "Печатаю", "Готовлю", "Пью пиво", "Пишу",
            "Флиртую", "Улыбаюсь", "Катаюсь от смеха", "Влюблён", "Секс", "Вопрос" };

        public SetXStatusForm()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            mainForm.xstatusid = Math.Max(0, iconListBox1.SelectedIndex);
            mainForm.xstatus = (ICQ.ICQXStatus)mainForm.xstatusid;
            mainForm.xstatustext = textBox1.Text;
            mainForm.SetXStatus(mainForm.xstatus, mainForm.xstatustext);
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(".\\settings.xml");
            xDoc.SelectSingleNode("//xstatus").InnerText = Convert.ToString(mainForm.xstatusid);
            xDoc.SelectSingleNode("//xstatustext").InnerText = mainForm.xstatustext;
            xDoc.Save(".\\settings.xml");
            Close();
        }

        private void InitializeComponent()
        {
            // Значки доп. статусов: пустые заготовки
            this.imageList1 = new ImageList { ImageSize = new Size(16, 16) };
            this.iconListBox1 = new IconListBox { Location = new Point(12, 12), Size = new Size(260, 250), DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 26, ImageList = this.imageList1, Name = "iconListBox1" };
            for (int i = 0; i < Names.Length; i++)
            {
                this.imageList1.Images.Add(new Bitmap(16, 16));
                this.iconListBox1.Items.Add(new IconListBoxItem(Names[i], i));
            }
            this.textBox1 = new TextBox { Location = new Point(12, 270), Size = new Size(260, 20), MaxLength = 33, Name = "textBox1" };
            this.button1 = new Button { Text = "OK", Location = new Point(86, 298), Size = new Size(90, 25), Name = "button1" };
            this.button1.Click += new EventHandler(this.button1_Click);
            this.button2 = new Button { Text = "Отмена", Location = new Point(182, 298), Size = new Size(90, 25), DialogResult = DialogResult.Cancel, Name = "button2" };
            this.Controls.AddRange(new Control[] { this.iconListBox1, this.textBox1, this.button1, this.button2 });
            this.AcceptButton = this.button1;
            this.CancelButton = this.button2;
            this.ClientSize = new Size(284, 335);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetXStatusForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Дополнительный статус";
        }
    }
}
