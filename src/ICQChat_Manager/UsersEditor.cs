using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace ICQChat_Manager
{
    public class UsersEditor : Form
    {
        /// <summary>
        /// ID группы → { номер в списке, название }
        /// </summary>
        public Dictionary<string, string[]> groups = new Dictionary<string, string[]>();
        public DataGridView dataGridView1;

        public UsersEditor()
        {
            InitializeComponent();
        }

        private void UsersEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (groups.Count == 0) return;
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(".\\data\\users.xml");
                // Порядок полей как при регистрации; в скобках — столбец таблицы
                int[] columns = { 0, 1, 2, 3, 4, 11, 5, 6, 7, 8, 9, 10, 12 };
                GridXml.Save(dataGridView1, ".\\data\\users.xml", "users", "user",
                    new string[] { "uin", "id", "regtimestamp", "nick", "group", "personalinfo", "name", "sex", "city", "money", "status", "ignorepm", "blocknick" },
                    new int[] { 0, 1, 3, 4 }, (row, i) => Value(row, columns[i]), xDoc.DocumentElement.GetAttribute("version"));
                dataGridView1.Rows.Clear();
            }
        }

        private string Value(DataGridViewRow row, int column)
        {
            switch (column)
            {
                case 4:
                    foreach (KeyValuePair<string, string[]> group in groups)
                    {
                        if (group.Value[1] == GridXml.Text(row, column)) return group.Key;
                    }
                    return "1";
                case 6:
                    return Convert.ToString(Math.Max(0, ((DataGridViewComboBoxColumn)dataGridView1.Columns[6]).Items.IndexOf(GridXml.Text(row, column))));
                case 11:
                    return GridXml.Flag(row, column);
                case 12:
                    return GridXml.Flag(row, column) == "1" ? "0" : "1";
                default:
                    return GridXml.Text(row, column);
            }
        }

        private void InitializeComponent()
        {
            DataGridViewComboBoxColumn group = new DataGridViewComboBoxColumn { HeaderText = "Группа" };
            DataGridViewComboBoxColumn sex = new DataGridViewComboBoxColumn { HeaderText = "Пол" };
            sex.Items.AddRange(new object[] { "не указан", "мужской", "женский" });
            this.dataGridView1 = GridXml.Grid(this, GridXml.Column("UIN"), GridXml.Column("ID"), GridXml.Column("Регистрация"), GridXml.Column("Ник"),
                group, GridXml.Column("Имя"), sex, GridXml.Column("Город"), GridXml.Column("Деньги"), GridXml.Column("Статус"), GridXml.Column("Игнор ЛС"),
                new DataGridViewCheckBoxColumn { HeaderText = "Личная информация" }, new DataGridViewCheckBoxColumn { HeaderText = "Может менять ник" });
            this.ClientSize = new System.Drawing.Size(1000, 424);
            this.Name = "UsersEditor";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Редактор пользователей";
            this.FormClosing += new FormClosingEventHandler(this.UsersEditor_FormClosing);
        }
    }
}
