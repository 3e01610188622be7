using System;
using System.Windows.Forms;
using System.Xml;

namespace ICQChat_Manager
{
    /// <summary>
    /// Запись таблицы редактора обратно в XML-файл (как в CommandsEditor)
    /// </summary>
    internal static class GridXml
    {
        /// <summary>
        /// Пишет каждую строку, в которой заполнены обязательные ячейки, как
        /// &lt;root&gt;&lt;element&gt;&lt;name&gt;value&lt;/name&gt;...&lt;/element&gt;&lt;/root&gt;.
        /// </summary>
        public static void Save(DataGridView grid, string path, string root, string element, string[] names, int[] required, Func<DataGridViewRow, int, string> value, string version = null)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.AppendChild(xDoc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement rootNode = xDoc.CreateElement(root);
            if (version != null) rootNode.SetAttribute("version", version);
            xDoc.AppendChild(rootNode);
            foreach (DataGridViewRow row in grid.Rows)
            {
                // The trailing "new row" placeholder is never written, even if someone has typed
                // into one of its required cells.
                bool filled = !row.IsNewRow;
                foreach (int column in required)
                {
                    // One null or empty required cell drops the whole row without a message. With
                    // an empty required array, every real row is kept.
                    if (row.Cells[column].Value == null || row.Cells[column].Value.ToString() == "") filled = false;
                }
                if (!filled) continue;
                XmlNode parentNode = rootNode.AppendChild(xDoc.CreateElement(element));
                // i is both the position in names and the column index passed to value, so element
                // names[i] is read from grid column i. names must follow the grid's column order.
                for (int i = 0; i < names.Length; i++)
                {
                    XmlNode childNode = xDoc.CreateElement(names[i]);
                    childNode.InnerText = value(row, i);
                    parentNode.AppendChild(childNode);
                }
            }
            // Save replaces the whole file, so rows not in the grid are gone afterwards.
            xDoc.Save(path);
        }

        /// <summary>
        /// Текст ячейки ("" для пустой)
        /// </summary>
        public static string Text(DataGridViewRow row, int column)
        {
            return row.Cells[column].Value == null ? "" : row.Cells[column].Value.ToString();
        }

        /// <summary>
        /// True/False (или флажок) обратно в 1/0
        /// </summary>
        public static string Flag(DataGridViewRow row, int column)
        {
            string text = Text(row, column);
            // The comparison ignores case, so a ticked checkbox cell ("True") and a typed "1" both
            // become "1". Anything else, including "yes" or an empty cell, becomes "0".
            return (text.Equals("True", StringComparison.OrdinalIgnoreCase) || text == "1") ? "1" : "0";
        }

        public static DataGridView Grid(Form form, params DataGridViewColumn[] columns)
        {
            DataGridView dataGridView = new DataGridView();
            dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView.Columns.AddRange(columns);
            dataGridView.Dock = DockStyle.Fill;
            // Every grid made here gets the same control name.
            dataGridView.Name = "dataGridView1";
            form.Controls.Add(dataGridView);
            return dataGridView;
        }

        public static DataGridViewColumn Column(string header)
        {
            return new DataGridViewTextBoxColumn { HeaderText = header };
        }
    }
}
