/*
 * Lets the user edit chat commands in a five-column grid and saves them to .\data\commands.xml
 * when the window is closed. A user close is turned into hiding: the handler cancels the close,
 * rebuilds the file from scratch out of the grid rows, then empties the grid. Each complete row
 * becomes one command element with type, value, access, helptype and helptext children, and the
 * section chosen in the combo column is stored as its number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ICQLibrary_NET;
namespace ICQChat_Manager
{
    public class CommandsEditor : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Columns 1 to 5 are cells 0 to 4 and are saved as type, value, access, helptype and
        /// helptext, in that order.
        /// </summary>
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewTextBoxColumn Column2;
        private DataGridViewTextBoxColumn Column3;
        private DataGridViewComboBoxColumn Column4;
        private DataGridViewTextBoxColumn Column5;
        public DataGridView dataGridView1;
        public CommandsEditor()
        {
            InitializeComponent();
        }

        private void CommandsEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close is caught; other close reasons, such as Windows shutting down or
            // the application exiting, let the form close without writing the file.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                
                // Overwrites the file with an empty commands root, because WriteEndDocument closes
                // the element that is still open. The relative path resolves against the working
                // directory, so the data folder must already exist there.
                XmlTextWriter xmlTextWriter = new XmlTextWriter(".\\data\\commands.xml", System.Text.Encoding.UTF8);
                xmlTextWriter.WriteStartDocument();
                xmlTextWriter.WriteStartElement("commands");
                xmlTextWriter.WriteEndDocument();

                xmlTextWriter.Close();

                // Reloading the file gives a document whose DocumentElement is that root, and each
                // row is appended under it.
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(".\\data\\commands.xml");


                for (int i = 0; i < dataGridView1.Rows.Count; i++)
                {
                    // A row with any null cell is skipped, which also drops the grid's blank new
                    // row. A cell that holds an empty string still counts as filled.
                    if (dataGridView1.Rows[i].Cells[0].Value != null && dataGridView1.Rows[i].Cells[1].Value != null && dataGridView1.Rows[i].Cells[2].Value != null && dataGridView1.Rows[i].Cells[3].Value != null && dataGridView1.Rows[i].Cells[4].Value != null)
                    {

                        XmlNode parentNode = xDoc.CreateElement("command");
                        xDoc.DocumentElement.AppendChild(parentNode);


                        XmlNode childNode;
                        childNode = xDoc.CreateElement("type");
                        childNode.InnerText = dataGridView1.Rows[i].Cells[0].Value.ToString();
                        parentNode.AppendChild(childNode);


                        childNode = xDoc.CreateElement("value");
                        childNode.InnerText = dataGridView1.Rows[i].Cells[1].Value.ToString();
                        parentNode.AppendChild(childNode);


                        childNode = xDoc.CreateElement("access");
                        childNode.InnerText = dataGridView1.Rows[i].Cells[2].Value.ToString();
                        parentNode.AppendChild(childNode);

                        int helptype = 0;
                        // The number is the item's position in Column4's list, so "Игровые" gives
                        // 3. Text that matches no case stays 0.
                        switch (this.dataGridView1.Rows[i].Cells[3].Value.ToString())
                        {
                            case "- Не указано -":
                                {
                                    helptype = 0;
                                    break;
                                }
                            case "Основные":
                                {
                                    helptype = 1;
                                    break;
                                }
                            case "Пользовательские":
                                {
                                    helptype = 2;
                                    break;
                                }
                            case "Игровые":
                                {
                                    helptype = 3;
                                    break;
                                }
                            case "Вип команды":
                                {
                                    helptype = 4;
                                    break;
                                }
                            case "Администраторские":
                                {
                                    helptype = 5;
                                    break;
                                }
                        }
                        childNode = xDoc.CreateElement("helptype");
                        childNode.InnerText = Convert.ToString(helptype);
                        parentNode.AppendChild(childNode);


                        childNode = xDoc.CreateElement("helptext");
                        childNode.InnerText = dataGridView1.Rows[i].Cells[4].Value.ToString();
                        parentNode.AppendChild(childNode);
                    }
                    
                }
                // Saving replaces the empty file written above with the full document.
                xDoc.Save(".\\data\\commands.xml");
                dataGridView1.Rows.Clear();
            }
        }

        /// <summary>
        /// Disposes the designer container, if there is one, before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The order of Column4's items must stay in step with the helptype
        /// numbers in the closing handler, which is also wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.dataGridView1 = new DataGridView();
            this.Column1 = new DataGridViewTextBoxColumn();
            this.Column2 = new DataGridViewTextBoxColumn();
            this.Column3 = new DataGridViewTextBoxColumn();
            this.Column4 = new DataGridViewComboBoxColumn();
            this.Column5 = new DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Column1,
            this.Column2,
            this.Column3,
            this.Column4,
            this.Column5});
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(811, 424);
            this.dataGridView1.TabIndex = 4;
            // 
            // Column1
            // 
            this.Column1.HeaderText = "Тип";
            this.Column1.Name = "Column1";
            // 
            // Column2
            // 
            this.Column2.HeaderText = "Значение";
            this.Column2.Name = "Column2";
            // 
            // Column3
            // 
            this.Column3.HeaderText = "Доступ";
            this.Column3.Name = "Column3";
            // 
            // Column4
            // 
            this.Column4.HeaderText = "Раздел";
            this.Column4.Items.AddRange(new object[] {
            "- Не указано -",
            "Основные",
            "Пользовательские",
            "Игровые",
            "Вип команды",
            "Администраторские"});
            this.Column4.Name = "Column4";
            // 
            // Column5
            // 
            this.Column5.HeaderText = "Описание";
            this.Column5.Name = "Column5";
            // 
            // CommandsEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(811, 424);
            this.Controls.Add(this.dataGridView1);
            this.Name = "CommandsEditor";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Редактор команд";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CommandsEditor_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
