using System;
using System.Windows.Forms;

namespace ICQChat_Manager
{
    public class GroupsEditor : Form
    {
        public DataGridView dataGridView1;

        public GroupsEditor()
        {
            InitializeComponent();
        }

        private void GroupsEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // The form is hidden rather than disposed, so the same instance is reused. Only a
                // close by the user saves; other close reasons skip saving.
                e.Cancel = true;
                Hide();
                // Rows need an id and a name. Columns 2 and 3 are written as 1/0 flags.
                GridXml.Save(dataGridView1, ".\\data\\groups.xml", "groups", "group",
                    new string[] { "id", "name", "blocked", "unavautokick" }, new int[] { 0, 1 },
                    (row, i) => (i >= 2) ? GridXml.Flag(row, i) : GridXml.Text(row, i));
                // Cleared after saving, so the hidden form keeps no rows.
                dataGridView1.Rows.Clear();
            }
        }

        private void InitializeComponent()
        {
            this.dataGridView1 = GridXml.Grid(this, GridXml.Column("ID"), GridXml.Column("Название"), GridXml.Column("Заблокирована"), GridXml.Column("Без автокика"));
            this.ClientSize = new System.Drawing.Size(600, 300);
            this.Name = "GroupsEditor";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Редактор групп";
            this.FormClosing += new FormClosingEventHandler(this.GroupsEditor_FormClosing);
        }
    }
}
