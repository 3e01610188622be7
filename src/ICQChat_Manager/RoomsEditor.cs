using System;
using System.Windows.Forms;

namespace ICQChat_Manager
{
    public class RoomsEditor : Form
    {
        public DataGridView dataGridView1;

        public RoomsEditor()
        {
            InitializeComponent();
        }

        private void RoomsEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                GridXml.Save(dataGridView1, ".\\data\\rooms.xml", "rooms", "room",
                    new string[] { "id", "name", "description", "closed", "hidden", "quiz", "access" }, new int[] { 0, 1 },
                    (row, i) => (i >= 3 && i <= 5) ? GridXml.Flag(row, i) : GridXml.Text(row, i));
                dataGridView1.Rows.Clear();
            }
        }

        private void InitializeComponent()
        {
            this.dataGridView1 = GridXml.Grid(this, GridXml.Column("ID"), GridXml.Column("Название"), GridXml.Column("Описание"),
                GridXml.Column("Закрыта"), GridXml.Column("Скрыта"), GridXml.Column("Викторина"), GridXml.Column("Доступ (группы)"));
            this.ClientSize = new System.Drawing.Size(811, 424);
            this.Name = "RoomsEditor";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Редактор комнат";
            this.FormClosing += new FormClosingEventHandler(this.RoomsEditor_FormClosing);
        }
    }
}
