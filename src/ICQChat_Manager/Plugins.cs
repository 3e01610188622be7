using System;
using System.Windows.Forms;

namespace ICQChat_Manager
{
    public class Plugins : Form
    {
        public DataGridView dataGridView1;

        public Plugins()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.dataGridView1 = GridXml.Grid(this, GridXml.Column("Название"), GridXml.Column("Описание"), GridXml.Column("Версия"), GridXml.Column("Автор"));
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.AllowUserToAddRows = false;
            this.ClientSize = new System.Drawing.Size(600, 250);
            this.Name = "Plugins";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Плагины";
        }
    }
}
