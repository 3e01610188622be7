using System;
using System.Drawing;
using System.Windows.Forms;

namespace ICQChat_Manager
{
    delegate void LogAddDelegate(string type, string text);
    delegate void LogAddSendDelegate(string type, string uin, string text);
    delegate void TextMainFormDelegate(string text);
    delegate void MsgDelegate(string uin, string message);
    delegate void OnConDelegate();
    delegate void ErrDelegate(string message);

    public partial class MainForm
    {
        private Label errorBox;

        /// <summary>
        /// Показывает сообщение в полосе над рабочей областью главного окна
        /// </summary>
        private void ErrorMessage(Control control, int width, int height, string text)
        {
            control.Text = text;
            control.Size = new Size(width, height * text.Split('\n').Length + 6);
            control.Visible = true;
        }

        private void errorBox_Click(object sender, EventArgs e)
        {
            errorBox.Visible = false;
        }

        private static ToolStripMenuItem MenuItem(string text, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            if (click != null) item.Click += click;
            return item;
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new MenuStrip();
            this.errorBox = new Label();
            this.notifyIcon1 = new NotifyIcon(this.components);
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.timer1 = new Timer(this.components);
            this.timer2 = new Timer(this.components);
            this.timer3 = new Timer(this.components);
            this.toolStripMenuItem1 = new ToolStripSeparator();
            this.toolStripMenuItem2 = new ToolStripSeparator();
            this.toolStripMenuItem3 = new ToolStripSeparator();
            this.toolStripMenuItem4 = new ToolStripSeparator();
            this.toolStripMenuItem5 = new ToolStripSeparator();
            this.toolStripMenuItem6 = new ToolStripSeparator();
            this.toolStripMenuItem7 = new ToolStripSeparator();
            // 
            // Общие
            // 
            this.настройкиToolStripMenuItem = MenuItem("Настройки", this.настройкиToolStripMenuItem_Click);
            this.подключитьсяToolStripMenuItem = MenuItem("Подключиться", this.подключитьсяToolStripMenuItem_Click);
            this.отключитьсяToolStripMenuItem = MenuItem("Отключиться", this.отключитьсяToolStripMenuItem_Click);
            this.отключитьсяToolStripMenuItem.Enabled = false;
            this.выходToolStripMenuItem = MenuItem("Выход", this.выходToolStripMenuItem_Click);
            this.общиеToolStripMenuItem = MenuItem("Общие", null);
            this.общиеToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.настройкиToolStripMenuItem,
            this.toolStripMenuItem1,
            this.подключитьсяToolStripMenuItem,
            this.отключитьсяToolStripMenuItem,
            this.toolStripMenuItem2,
            this.выходToolStripMenuItem});
            // 
            // Статус
            // 
            this.готовПоболтатьToolStripMenuItem = MenuItem("Готов поболтать", this.готовПоболтатьToolStripMenuItem_Click);
            this.злойToolStripMenuItem = MenuItem("Злой", this.злойToolStripMenuItem_Click);
            this.депрессияToolStripMenuItem = MenuItem("Депрессия", this.депрессияToolStripMenuItem_Click);
            this.домаToolStripMenuItem = MenuItem("Дома", this.домаToolStripMenuItem_Click);
            this.наРаботеToolStripMenuItem = MenuItem("На работе", this.наРаботеToolStripMenuItem_Click);
            this.кушаюToolStripMenuItem = MenuItem("Кушаю", this.кушаюToolStripMenuItem_Click);
            this.отошелToolStripMenuItem = MenuItem("Отошел", this.отошелToolStripMenuItem_Click);
            this.недоступенToolStripMenuItem = MenuItem("Недоступен", this.недоступенToolStripMenuItem_Click);
            this.занятToolStripMenuItem = MenuItem("Занят", this.занятToolStripMenuItem_Click);
            this.неБеспокоитьToolStripMenuItem = MenuItem("Не беспокоить", this.неБеспокоитьToolStripMenuItem_Click);
            this.вСетиToolStripMenuItem = MenuItem("В сети", this.вСетиToolStripMenuItem_Click);
            this.невидимыйToolStripMenuItem = MenuItem("Невидимый", this.невидимыйToolStripMenuItem_Click);
            this.невидимыйДляВсехToolStripMenuItem = MenuItem("Невидимый для всех", this.невидимыйДляВсехToolStripMenuItem_Click);
            this.статусToolStripMenuItem = MenuItem("Статус", null);
            this.статусToolStripMenuItem.Enabled = false;
            this.статусToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.готовПоболтатьToolStripMenuItem,
            this.злойToolStripMenuItem,
            this.депрессияToolStripMenuItem,
            this.домаToolStripMenuItem,
            this.наРаботеToolStripMenuItem,
            this.toolStripMenuItem6,
            this.кушаюToolStripMenuItem,
            this.отошелToolStripMenuItem,
            this.недоступенToolStripMenuItem,
            this.занятToolStripMenuItem,
            this.неБеспокоитьToolStripMenuItem,
            this.toolStripMenuItem7,
            this.вСетиToolStripMenuItem,
            this.невидимыйToolStripMenuItem,
            this.невидимыйДляВсехToolStripMenuItem});
            // 
            // Функции
            // 
            this.логToolStripMenuItem = MenuItem("Лог", this.логToolStripMenuItem_Click);
            this.отправкаСообщенияToolStripMenuItem = MenuItem("Отправка сообщения", this.отправкаСообщенияToolStripMenuItem_Click);
            this.xMLЗапросToolStripMenuItem = MenuItem("XML запрос", this.xMLЗапросToolStripMenuItem_Click);
            this.допСтатусToolStripMenuItem = MenuItem("Доп. статус", this.допСтатусToolStripMenuItem_Click);
            this.допСтатусToolStripMenuItem.Enabled = false;
            this.плагиныToolStripMenuItem = MenuItem("Плагины", this.плагиныToolStripMenuItem_Click);
            this.функцииToolStripMenuItem = MenuItem("Функции", null);
            this.функцииToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.логToolStripMenuItem,
            this.отправкаСообщенияToolStripMenuItem,
            this.xMLЗапросToolStripMenuItem,
            this.toolStripMenuItem5,
            this.статусToolStripMenuItem,
            this.допСтатусToolStripMenuItem,
            this.плагиныToolStripMenuItem});
            // 
            // Редакторы
            // 
            this.редакторСообщенийToolStripMenuItem = MenuItem("Редактор сообщений", this.редакторСообщенийToolStripMenuItem_Click);
            this.редакторПользователейToolStripMenuItem = MenuItem("Редактор пользователей", this.редакторПользователейToolStripMenuItem_Click);
            this.редакторКомнатToolStripMenuItem = MenuItem("Редактор комнат", this.редакторКомнатToolStripMenuItem_Click);
            this.редакторГруппToolStripMenuItem = MenuItem("Редактор групп", this.редакторГруппToolStripMenuItem_Click);
            this.редакторКомандToolStripMenuItem = MenuItem("Редактор команд", this.редакторКомандToolStripMenuItem_Click);
            this.редакторыToolStripMenuItem = MenuItem("Редакторы", null);
            this.редакторыToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.редакторСообщенийToolStripMenuItem,
            this.редакторПользователейToolStripMenuItem,
            this.редакторКомнатToolStripMenuItem,
            this.редакторГруппToolStripMenuItem,
            this.редакторКомандToolStripMenuItem});
            // 
            // Справка
            // 
            this.оПрограммеToolStripMenuItem = MenuItem("О программе", this.оПрограммеToolStripMenuItem_Click);
            this.справкаToolStripMenuItem = MenuItem("Справка", null);
            this.справкаToolStripMenuItem.DropDownItems.Add(this.оПрограммеToolStripMenuItem);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new ToolStripItem[] {
            this.общиеToolStripMenuItem,
            this.функцииToolStripMenuItem,
            this.редакторыToolStripMenuItem,
            this.справкаToolStripMenuItem});
            this.menuStrip1.Name = "menuStrip1";
            // 
            // errorBox
            // 
            this.errorBox.BackColor = Color.FromArgb(255, 255, 225);
            this.errorBox.BorderStyle = BorderStyle.FixedSingle;
            this.errorBox.Dock = DockStyle.Top;
            this.errorBox.Name = "errorBox";
            this.errorBox.Visible = false;
            this.errorBox.Click += new EventHandler(this.errorBox_Click);
            // 
            // contextMenuStrip1
            // 
            this.показатьОкноToolStripMenuItem = MenuItem("Показать окно", this.показатьОкноToolStripMenuItem_Click);
            this.показатьОкноToolStripMenuItem.Enabled = false;
            this.скрытьОкноToolStripMenuItem = MenuItem("Скрыть окно", this.скрытьОкноToolStripMenuItem_Click);
            this.подключитьсяToolStripMenuItem1 = MenuItem("Подключиться", this.подключитьсяToolStripMenuItem_Click);
            this.отключитьсяToolStripMenuItem1 = MenuItem("Отключиться", this.отключитьсяToolStripMenuItem_Click);
            this.отключитьсяToolStripMenuItem1.Enabled = false;
            this.выходToolStripMenuItem1 = MenuItem("Выход", this.выходToolStripMenuItem1_Click);
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
            this.показатьОкноToolStripMenuItem,
            this.скрытьОкноToolStripMenuItem,
            this.toolStripMenuItem3,
            this.подключитьсяToolStripMenuItem1,
            this.отключитьсяToolStripMenuItem1,
            this.toolStripMenuItem4,
            this.выходToolStripMenuItem1});
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = SystemIcons.Application;
            this.notifyIcon1.Text = "ICQChat Manager";
            this.notifyIcon1.Visible = true;
            // 
            // timer1: секунды бездействия пользователей
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // timer2: викторина (quiztime — число тиков)
            // 
            this.timer2.Enabled = true;
            this.timer2.Interval = 10000;
            this.timer2.Tick += new EventHandler(this.timer2_Tick);
            // 
            // timer3: отправка очереди сообщений
            // 
            this.timer3.Enabled = true;
            this.timer3.Interval = 500;
            this.timer3.Tick += new EventHandler(this.timer3_Tick);
            // 
            // MainForm
            // 
            this.ClientSize = new Size(800, 560);
            this.Controls.Add(this.errorBox);
            this.Controls.Add(this.menuStrip1);
            this.IsMdiContainer = true;
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ICQChat Manager";
            this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
        }
    }
}
