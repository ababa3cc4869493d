/*
 * Lists a connection's name, protocol, mode, state, local and remote endpoints and group address
 * in a two-column table of labels and text boxes. LoadMyConn fills the boxes. Only the name box in
 * row 0 is editable, and Enter in it passes the new name to the tree window's ChangeText. The
 * values in LoadMyConn and the labels in refreshLanguage must stay in the same row order.
 */
using System;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace TCPUDP
{
    /// <summary>
    /// Shows the selected connection. Its name can be edited: Enter renames the connection
    /// through the tree window.
    /// </summary>
    class DummyPropertyWindow : DockContent
    {
        private MyConnection conn;
        private TableLayoutPanel table;
        /// <summary>
        /// Value box i sits in table row i; the table has one spare row after them.
        /// </summary>
        internal TextBox[] values = new TextBox[7];

        internal DummyPropertyWindow()
        {
            this.table = new TableLayoutPanel();
            this.table.Dock = DockStyle.Fill;
            this.table.ColumnCount = 2;
            this.table.RowCount = this.values.Length + 1;
            this.table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < this.values.Length; i++)
            {
                Label label = new Label();
                label.AutoSize = true;
                label.Anchor = AnchorStyles.Left;
                this.values[i] = new TextBox();
                this.values[i].Dock = DockStyle.Fill;
                this.values[i].ReadOnly = i > 0;
                this.table.Controls.Add(label, 0, i);
                this.table.Controls.Add(this.values[i], 1, i);
            }
            this.values[0].KeyDown += new KeyEventHandler(this.name_KeyDown);
            this.Controls.Add(this.table);
            this.HideOnClose = true;
            this.ShowHint = DockState.DockRight;
            this.refreshLanguage();
        }

        private void refreshLanguage()
        {
            // The '|'-separated labels give one label per row; adding a row needs a new label in
            // each of the three language strings.
            string[] texts = Program.GetText("Name|Protocol|Mode|State|Local|Remote|Group", "名称|协议|模式|状态|本地|远程|组播地址", "名稱|協定|模式|狀態|本機|遠端|群組位址").Split('|');
            for (int i = 0; i < texts.Length; i++)
            {
                this.table.GetControlFromPosition(0, i).Text = texts[i];
            }
            this.TabText = this.Text = Program.GetText("Property", "属性", "屬性");
        }

        /// <summary>
        /// Shows a connection's values; null clears them.
        /// </summary>
        internal void LoadMyConn(MyConnection m)
        {
            this.conn = m;
            // For null, the array holds seven null strings, and setting a TextBox's Text to null
            // leaves it empty.
            string[] texts = (m == null) ? new string[this.values.Length] : new string[]
            {
                m.Name, m.PType.ToString(), m.Mode.ToString(), m.WorkType.ToString(),
                Program.GetLocalName(m), Program.GetRemoteName(m), (m.GroupIP == null) ? "" : m.GroupIP.ToString()
            };
            for (int i = 0; i < texts.Length; i++)
            {
                this.values[i].Text = texts[i];
            }
        }

        private void name_KeyDown(object sender, KeyEventArgs e)
        {
            string name = this.values[0].Text.Trim();
            // A rename happens only on Enter, with a connection loaded and a trimmed name that is
            // not empty and differs from the current one. The spaces are trimmed off, so "  a " is
            // passed as "a".
            if ((e.KeyCode == Keys.Enter) && (this.conn != null) && (name.Length > 0) && (name != this.conn.Name))
            {
                Program.form1.m_workerWindow.ChangeText(this.conn, name);
            }
        }
    }
}
