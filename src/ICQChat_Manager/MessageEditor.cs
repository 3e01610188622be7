using System;
using System.Windows.Forms;

namespace ICQChat_Manager
{
    public class MessageEditor : Form
    {
        public DataGridView dataGridView1;

        public MessageEditor()
        {
            InitializeComponent();
        }

        private void MessageEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                GridXml.Save(dataGridView1, ".\\data\\messages.xml", "messages", "message", new string[] { "type", "value" }, new int[] { 0, 1 },
                    (row, i) => GridXml.Text(row, i).Replace("<line:new>", Environment.NewLine));
                dataGridView1.Rows.Clear();
            }
        }

        private void InitializeComponent()
        {
            this.dataGridView1 = GridXml.Grid(this, GridXml.Column("Тип"), GridXml.Column("Значение"));
            this.dataGridView1.Columns[1].FillWeight = 300;
            this.ClientSize = new System.Drawing.Size(811, 424);
            this.Name = "MessageEditor";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Редактор сообщений";
            this.FormClosing += new FormClosingEventHandler(this.MessageEditor_FormClosing);
        }
    }
}
