/*
 * Shows every connection of the program in a docked tree and gives them a context menu and
 * keyboard shortcuts. The tree has a client root, whose children are the entries of
 * Program.Clients, and a server root, whose children are the entries of Program.Servers; each
 * ServerClient entry sits under the node of its listening server. A tree node and a MyConnection
 * are linked only by the node's text matching the connection's Name, so names must be unique
 * within a branch. Other code reports state changes through ChangeState, RefreshWorker, ChangeText
 * and ChangeMenu, which move to the UI thread first. After each change, the current selection is
 * pushed to the main form's property pane and its menu. Every menu command and shortcut is passed
 * on to the matching handler on Program.form1.
 */
namespace TCPUDP
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using TCPUDP.Properties;
    using WeifenLuo.WinFormsUI.Docking;

    /// <summary>
    /// Docked connection list; HideOnClose is set in InitializeComponent, so closing the pane hides
    /// it and the instance is kept.
    /// </summary>
    public class DummyWorkerWindow : DockContent
    {
        /// <summary>
        /// Root of the client branch; its direct children stand for entries of Program.Clients.
        /// </summary>
        private TreeNode clientTreeNode;
        private IContainer components;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem c_Connect;
        private ToolStripMenuItem c_Disconnect;
        private ToolStripMenuItem c_DisAllconnect;
        private ToolStripMenuItem c_DelAllClient;
        private ToolStripMenuItem c_NewClient;
        private ToolStripMenuItem c_NewServer;
        private ToolStripMenuItem c_StartServer;
        private ToolStripMenuItem c_StopServer;
        private ToolStripMenuItem c_DelServer;
        private ToolStripMenuItem c_DelClient;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem c_Exit;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSeparator toolStripSeparator4;
        /// <summary>
        /// Last connection pushed to the property pane and the menus by setSelectNode, used to skip
        /// repeating that work when the same connection is selected again.
        /// </summary>
        private MyConnection oldSelected;
        private ImageList imageList1;
        private TreeView treeView1;
        /// <summary>
        /// Root of the server branch; its children stand for servers, and their children stand for
        /// ServerClient connections.
        /// </summary>
        private TreeNode serverTreeNode;

        /// <summary>
        /// Builds the controls, then adds the two roots with images 1 (Client.png) and 0
        /// (Server.png) from imageList1; RefreshLanguage runs last so the root captions follow the
        /// current culture rather than the fixed Chinese text given here.
        /// </summary>
        public DummyWorkerWindow()
        {
            this.InitializeComponent();
            this.clientTreeNode = new TreeNode("客户端模式", 1, 1);
            this.serverTreeNode = new TreeNode("服务端模式", 0, 0);
            this.treeView1.Nodes.Add(this.clientTreeNode);
            this.treeView1.Nodes.Add(this.serverTreeNode);
            this.RefreshLanguage();
        }
        /// <summary>
        /// Sets which context-menu items are usable for connection m and must run on the UI thread,
        /// so other threads go through ChangeMenu. With null, all per-connection items are
        /// disabled. For a server, exactly one of Start and Stop is enabled, depending on whether
        /// WorkType is Open. For a client, exactly one of Connect and Disconnect is enabled. For a
        /// ServerClient, Connect stays disabled and only Disconnect follows the state. Create and
        /// Exit items are never touched here.
        /// </summary>
        private void changeMenu(MyConnection m)
        {
            if (m == null)
            {
                this.c_StartServer.Enabled = false;
                this.c_StopServer.Enabled = false;
                this.c_DelServer.Enabled = false;
                this.c_Connect.Enabled = false;
                this.c_Disconnect.Enabled = false;
                this.c_DelClient.Enabled = false;
            }
            else
            {
                if (m.Mode == ModeState.Server)
                {
                    this.c_DelServer.Enabled = true;
                    if (m.WorkType == WorkTypeState.Open)
                    {
                        this.c_StopServer.Enabled = true;
                        this.c_StartServer.Enabled = false;
                    }
                    else
                    {
                        this.c_StopServer.Enabled = false;
                        this.c_StartServer.Enabled = true;
                    }
                }
                else
                {
                    this.c_StartServer.Enabled = false;
                    this.c_StopServer.Enabled = false;
                    this.c_DelServer.Enabled = false;
                }
                if (m.Mode == ModeState.Client)
                {
                    this.c_DelClient.Enabled = true;
                    if (m.WorkType == WorkTypeState.Open)
                    {
                        this.c_Disconnect.Enabled = true;
                        this.c_Connect.Enabled = false;
                    }
                    else
                    {
                        this.c_Disconnect.Enabled = false;
                        this.c_Connect.Enabled = true;
                    }
                }
                else if (m.Mode == ModeState.ServerClient)
                {
                    this.c_DelClient.Enabled = true;
                    this.c_Connect.Enabled = false;
                    if (m.WorkType == WorkTypeState.Open)
                    {
                        this.c_Disconnect.Enabled = true;
                    }
                    else
                    {
                        this.c_Disconnect.Enabled = false;
                    }
                }
                else
                {
                    this.c_Disconnect.Enabled = false;
                    this.c_Connect.Enabled = false;
                    this.c_DelClient.Enabled = false;
                }
            }
            // The bulk items depend only on the global lists and not on m: they are enabled when
            // any client or ServerClient exists, and servers alone do not count.
            if ((Program.Clients.Count > 0) || (Program.ServerClients.Count > 0))
            {
                this.c_DelAllClient.Enabled = true;
                this.c_DisAllconnect.Enabled = true;
            }
            else
            {
                this.c_DelAllClient.Enabled = false;
                this.c_DisAllconnect.Enabled = false;
            }
        }
        /// <summary>
        /// Each menu handler forwards to the same-named action on the main form, so the tree menu
        /// and the main menu share one implementation; the keyboard handler calls these with null
        /// arguments.
        /// </summary>
        private void c_Connect_Click(object sender, EventArgs e)
        {
            Program.form1.m_Connect_Click(sender, e);
        }

        private void c_DelAllClient_Click(object sender, EventArgs e)
        {
            Program.form1.m_DelAllConnect_Click(sender, e);
        }

        private void c_DelClient_Click(object sender, EventArgs e)
        {
            Program.form1.m_DelConnect_Click(sender, e);
        }

        private void c_DelServer_Click(object sender, EventArgs e)
        {
            Program.form1.m_DelServer_Click(sender, e);
        }

        private void c_DisAllconnect_Click(object sender, EventArgs e)
        {
            Program.form1.m_DisconnectAll_Click(sender, e);
        }

        private void c_Disconnect_Click(object sender, EventArgs e)
        {
            Program.form1.m_DisConnect_Click(sender, e);
        }

        private void c_Exit_Click(object sender, EventArgs e)
        {
            Program.form1.m_Exit_Click(sender, e);
        }

        private void c_NewClient_Click(object sender, EventArgs e)
        {
            Program.form1.m_NewClient_Click(sender, e);
        }

        private void c_NewServer_Click(object sender, EventArgs e)
        {
            Program.form1.m_NewServer_Click(sender, e);
        }

        private void c_StartServer_Click(object sender, EventArgs e)
        {
            Program.form1.m_StartServer_Click(sender, e);
        }

        private void c_StopServer_Click(object sender, EventArgs e)
        {
            Program.form1.m_StopServer_Click(sender, e);
        }

        /// <summary>
        /// Entry point for other threads; Invoke blocks the caller until changeMenu has run on the
        /// UI thread.
        /// </summary>
        internal void ChangeMenu(MyConnection m)
        {
            if (base.InvokeRequired)
            {
                base.Invoke(new ChangeMenuDele(this.ChangeMenu), new object[] { m });
            }
            else
            {
                this.changeMenu(m);
            }
        }

        /// <summary>
        /// Applies a new working state to connection m: it adjusts the connection's document form,
        /// stores the state in m.WorkType, then refreshes the tree through RefreshWorker. States
        /// other than Open, Close and Error return at once without changing WorkType. Every
        /// exception, including CanNotFindNodeException from the node lookup, is swallowed.
        /// WorkType is assigned before the refresh, so it is already updated even when the refresh
        /// throws.
        /// </summary>
        internal void ChangeState(MyConnection m, WorkTypeState workTypeState)
        {
            try
            {
                RefreshType refreshType;
                switch (workTypeState)
                {
                    // Open turns the send controls and the form's timer on. A client also resets
                    // its retry counter to zero and calls RetryTimer with false, passing the
                    // timeout scaled by 1000.
                    case WorkTypeState.Open:
                        refreshType = RefreshType.Open;
                        if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                        {
                            m.IsSendStop = false;
                            m.DocForm.setSendForm(true);
                            m.DocForm.StartTimer(true);
                            if (m.Mode == ModeState.Client)
                            {
                                m.DocForm.retrytimes = 0;
                                m.DocForm.RetryTimer(false, Program.RETRYTIMEOUT * 0x3e8);
                            }
                        }
                        break;

                    case WorkTypeState.Close:
                        refreshType = RefreshType.Close;
                        if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                        {
                            m.IsSendStop = false;
                            m.DocForm.setSendForm(false);
                            m.DocForm.StartTimer(false);
                        }
                        break;

                    // On Error with USINGBEFORE set, a ServerClient keeps its three button flags:
                    // they are read before setSendForm and StartTimer and written back afterwards,
                    // so whatever those calls do to the flags is undone.
                    case WorkTypeState.Error:
                        refreshType = RefreshType.Error;
                        if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                        {
                            if (Program.USINGBEFORE && (m.Mode == ModeState.ServerClient))
                            {
                                bool isAutoButtonClick = m.DocForm.isAutoButtonClick;
                                bool isSendFileButtonClick = m.DocForm.isSendFileButtonClick;
                                bool isRepeatSendButtonClick = m.DocForm.isRepeatSendButtonClick;
                                m.IsSendStop = false;
                                m.DocForm.setSendForm(false);
                                m.DocForm.StartTimer(false);
                                m.DocForm.isAutoButtonClick = isAutoButtonClick;
                                m.DocForm.isSendFileButtonClick = isSendFileButtonClick;
                                m.DocForm.isRepeatSendButtonClick = isRepeatSendButtonClick;
                            }
                            else
                            {
                                m.IsSendStop = false;
                                m.DocForm.setSendForm(false);
                                m.DocForm.StartTimer(false);
                                // Client retry: the counter grows on each error, and RETRYTIMES of
                                // 0 means no limit. With RETRYTIMES = 3, errors 1 to 3 start the
                                // retry timer and error 4 (retrytimes 4 > 3) does not, until an
                                // Open resets the counter.
                                if ((m.Mode == ModeState.Client) && Program.ISRETRY)
                                {
                                    m.DocForm.retrytimes++;
                                    if ((Program.RETRYTIMES == 0) || (m.DocForm.retrytimes <= Program.RETRYTIMES))
                                    {
                                        m.DocForm.RetryTimer(true, Program.RETRYTIMEOUT * 0x3e8);
                                    }
                                }
                            }
                        }
                        break;

                    default:
                        return;
                }
                m.WorkType = workTypeState;
                this.RefreshWorker(m, refreshType);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Sets every caption from the exact culture name: "zh-CHS" gives Simplified Chinese,
        /// "zh-CHT" gives Traditional Chinese, and any other name, including other Chinese
        /// variants, gives English. It touches controls directly, so it must run on the UI thread.
        /// </summary>
        internal void RefreshLanguage()
        {
            string name = Program.cultureInfo.Name;
            if (name == "zh-CHS")
            {
                this.clientTreeNode.Text = "客户端模式";
                this.serverTreeNode.Text = "服务端模式";
                this.c_NewClient.Text = "创建连接(&C)";
                this.c_NewServer.Text = "创建服务器(&S)";
                this.c_StartServer.Text = "启动服务器(&T)";
                this.c_StopServer.Text = "停止服务器(&O)";
                this.c_DelServer.Text = "删除服务器(&D)";
                this.c_Connect.Text = "连接(&N)";
                this.c_Disconnect.Text = "断开(&I)";
                this.c_DisAllconnect.Text = "全部断开(&A)";
                this.c_DelClient.Text = "删除连接(&E)";
                this.c_DelAllClient.Text = "删除所有连接(&L)";
                this.c_Exit.Text = "退出(&Q)";
                base.TabText = this.Text = "连接列表";
            }
            else if (name == "zh-CHT")
            {
                this.clientTreeNode.Text = "用戶端模式";
                this.serverTreeNode.Text = "服務端模式";
                this.c_NewClient.Text = "創建連接(&C)";
                this.c_NewServer.Text = "創建伺服器(&S)";
                this.c_StartServer.Text = "啟動伺服器(&T)";
                this.c_StopServer.Text = "停止伺服器(&O)";
                this.c_DelServer.Text = "刪除伺服器(&D)";
                this.c_Connect.Text = "連接(&N)";
                this.c_Disconnect.Text = "斷開(&I)";
                this.c_DisAllconnect.Text = "全部斷開(&A)";
                this.c_DelClient.Text = "刪除連接(&E)";
                this.c_DelAllClient.Text = "刪除所有連接(&L)";
                this.c_Exit.Text = "退出(&Q)";
                base.TabText = this.Text = "連接列表";
            }
            else
            {
                this.clientTreeNode.Text = "Client";
                this.serverTreeNode.Text = "Server";
                this.c_NewClient.Text = "Create &Client";
                this.c_NewServer.Text = "Create &Server";
                this.c_StartServer.Text = "S&tart Server";
                this.c_StopServer.Text = "St&op Server";
                this.c_DelServer.Text = "&Delete Server";
                this.c_Connect.Text = "Co&nnect";
                this.c_Disconnect.Text = "D&isconnect";
                this.c_DisAllconnect.Text = "Disconnect &All";
                this.c_DelClient.Text = "D&elete Client";
                this.c_DelAllClient.Text = "De&lete All";
                this.c_Exit.Text = "&Quit";
                base.TabText = this.Text = "Connection";
            }
        }
        /// <summary>
        /// Renames connection m in the tree, on m itself and on its open document form, moving to
        /// the UI thread if needed. The node must be found before m.Name is assigned, because
        /// getNode matches nodes against the old name. If no node is found, getNode throws and
        /// nothing is renamed.
        /// </summary>
        internal void ChangeText(MyConnection m, string newText)
        {
            if (base.InvokeRequired)
            {
                base.Invoke(new ChangeTextDele(this.ChangeText), new object[] { m, newText });
            }
            else
            {
                TreeNode node = this.getNode(m);
                node.Text = newText;
                m.Name = newText;
                if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                {
                    m.DocForm.Text = newText;
                    m.DocForm.TabText = newText;
                }
            }
        }
        /// <summary>
        /// Finds the tree node for m by comparing node text with m.Name and returns the first
        /// match. Clients are searched under the client root and servers under the server root.
        /// ServerClients are searched two levels down: first the server node named after
        /// m.ServerConn.Name, then its children. If m is missing from its global list, m is closed.
        /// In every failure case, including an unknown mode, CanNotFindNodeException is thrown.
        /// </summary>
        private TreeNode getNode(MyConnection m)
        {
            switch (m.Mode)
            {
                case ModeState.Client:
                    if (Program.Clients.Contains(m))
                    {
                        for (int i = 0; i < this.clientTreeNode.Nodes.Count; i++)
                        {
                            TreeNode node = this.clientTreeNode.Nodes[i];
                            if (node.Text == m.Name)
                            {
                                return node;
                            }
                        }
                    }
                    else
                    {
                        m.Close();
                    }
                    break;

                case ModeState.Server:
                    if (Program.Servers.Contains(m))
                    {
                        for (int j = 0; j < this.serverTreeNode.Nodes.Count; j++)
                        {
                            TreeNode node2 = this.serverTreeNode.Nodes[j];
                            if (node2.Text == m.Name)
                            {
                                return node2;
                            }
                        }
                    }
                    else
                    {
                        m.Close();
                    }
                    break;

                case ModeState.ServerClient:
                    if (Program.ServerClients.Contains(m))
                    {
                        for (int k = 0; k < this.serverTreeNode.Nodes.Count; k++)
                        {
                            TreeNode node3 = this.serverTreeNode.Nodes[k];
                            if (node3.Text == m.ServerConn.Name)
                            {
                                for (int m2 = 0; m2 < node3.Nodes.Count; m2++)
                                {
                                    TreeNode node4 = node3.Nodes[m2];
                                    if (node4.Text == m.Name)
                                    {
                                        return node4;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        m.Close();
                    }
                    break;
            }
            throw new CanNotFindNodeException();
        }
        /// <summary>
        /// Returns the tree's current selection, reading it on the UI thread through Invoke when
        /// called from another thread.
        /// </summary>
        private TreeNode getSelectNode()
        {
            if (this.InvokeRequired)
            {
                return (TreeNode)base.Invoke(new getSelect(this.getSelectNode));
            }
            return this.treeView1.SelectedNode;
        }

        /// <summary>
        /// Looks up the configured shortcut by the enum value cast to byte and requires an exact
        /// match of key code and of all three modifiers. For example, a shortcut set to Ctrl+N does
        /// not fire for Ctrl+Shift+N. An unset (null) shortcut never matches.
        /// </summary>
        private bool isKey(KeyEventArgs e, ShortcutKeyType type)
        {
            MyShortcutKey key = Program.MyShortcutKeys[(byte)type];
            return (((key != null) && ((key.IsAlt == e.Alt) && (key.IsCtrl == e.Control))) && ((key.IsShift == e.Shift) && (key.KeyCode == e.KeyCode)));
        }

        /// <summary>
        /// Thread-safe entry to refreshWorker; callers on other threads wait until the tree has
        /// been updated.
        /// </summary>
        internal void RefreshWorker(MyConnection m, RefreshType refreshType)
        {
            if (base.InvokeRequired)
            {
                base.Invoke(new refreshWConn(this.RefreshWorker), new object[] { m, refreshType });
            }
            else
            {
                this.refreshWorker(m, refreshType);
            }
        }

        /// <summary>
        /// Updates the tree and the document form of m for one kind of change, then refreshes the
        /// property pane and the main menu from whatever is selected afterwards. That last step
        /// also runs when m is null or the type matches no case.
        /// </summary>
        private void refreshWorker(MyConnection m, RefreshType refreshType)
        {
            if (m != null)
            {
                switch (refreshType)
                {
                    // Create adds a node with the image matching the mode: 2 (DisConn) for a
                    // client, 5 (Server_Off) for a server, 4 (Connect) for a ServerClient. A
                    // ServerClient is attached under the first server node whose text equals
                    // m.ServerConn.Name; if none matches, the node is built but not added, and
                    // selecting m later throws from getNode. Assigning SelectedMyConn makes the
                    // new connection the current one.
                    case RefreshType.Create:
                        switch (m.Mode)
                        {
                            case ModeState.Client:
                                {
                                    TreeNode node = new TreeNode(m.Name, 2, 2);
                                    this.clientTreeNode.Nodes.Add(node);
                                    if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                                    {
                                        m.DocForm.Icon = Resources.StopI;
                                        Program.form1.dockPanel.Refresh();
                                    }
                                    break;
                                }
                            case ModeState.Server:
                                {
                                    TreeNode node2 = new TreeNode(m.Name, 5, 5);
                                    this.serverTreeNode.Nodes.Add(node2);
                                    break;
                                }
                            case ModeState.ServerClient:
                                {
                                    TreeNode node3 = new TreeNode(m.Name, 4, 4);
                                    for (int i = 0; i < this.serverTreeNode.Nodes.Count; i++)
                                    {
                                        TreeNode node4 = this.serverTreeNode.Nodes[i];
                                        if (node4.Text == m.ServerConn.Name)
                                        {
                                            node4.Nodes.Add(node3);
                                            break;
                                        }
                                    }
                                    if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                                    {
                                        m.DocForm.Icon = Resources.StartI;
                                        Program.form1.dockPanel.Refresh();
                                    }
                                    break;
                                }
                        }
                        this.SelectedMyConn = m;
                        break;

                    // Open shows image 4 for a client and 6 (Server_on) for a server; a
                    // ServerClient node keeps its image.
                    case RefreshType.Open:
                        {
                            TreeNode node5 = this.getNode(m);
                            switch (m.Mode)
                            {
                                case ModeState.Client:
                                    node5.ImageIndex = 4;
                                    node5.SelectedImageIndex = 4;
                                    if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                                    {
                                        m.DocForm.Icon = Resources.StartI;
                                        Program.form1.dockPanel.Refresh();
                                    }
                                    break;

                                case ModeState.Server:
                                    node5.ImageIndex = 6;
                                    node5.SelectedImageIndex = 6;
                                    break;
                            }
                            break;
                        }
                    // Error shows image 3 (Error.png) for clients and servers. A ServerClient is
                    // removed from the tree and from Program.ServerClients. With USINGBEFORE its
                    // form is only hidden; otherwise the form is closed.
                    case RefreshType.Error:
                        {
                            TreeNode node6 = this.getNode(m);
                            switch (m.Mode)
                            {
                                case ModeState.Client:
                                    node6.ImageIndex = 3;
                                    node6.SelectedImageIndex = 3;
                                    if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                                    {
                                        m.DocForm.Icon = Resources.ErrorI;
                                        Program.form1.dockPanel.Refresh();
                                    }
                                    break;

                                case ModeState.Server:
                                    node6.ImageIndex = 3;
                                    node6.SelectedImageIndex = 3;
                                    break;

                                case ModeState.ServerClient:
                                    if (Program.USINGBEFORE)
                                    {
                                        // Keeps at most one stored errored connection per server
                                        // and remote address. The first entry with the same
                                        // ServerConn whose name, cut at the first colon, equals
                                        // m's remote address is dropped before m is added. A
                                        // stored name without a colon makes IndexOf return -1, and
                                        // Substring then throws ArgumentOutOfRangeException.
                                        for (int k = 0; k < Program.ErrorServerClients.Count; k++)
                                        {
                                            if ((Program.ErrorServerClients[k].ServerConn == m.ServerConn) && (Program.ErrorServerClients[k].Name.Substring(0, Program.ErrorServerClients[k].Name.IndexOf(":")) == m.RemotePoint.Address.ToString()))
                                            {
                                                Program.ErrorServerClients.Remove(Program.ErrorServerClients[k]);
                                                break;
                                            }
                                        }
                                        Program.ErrorServerClients.Add(m);
                                        if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                                        {
                                            m.DocForm.Hide();
                                        }
                                    }
                                    else if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                                    {
                                        m.DocForm.CloseForm(true);
                                    }
                                    Program.ServerClients.Remove(m);
                                    node6.Remove();
                                    break;
                            }
                            break;
                        }
                    // Close shows image 2 for a client and 5 for a server. A ServerClient is not
                    // kept after closing: its form is closed, and it is removed from the list and
                    // the tree.
                    case RefreshType.Close:
                        {
                            TreeNode node7 = this.getNode(m);
                            switch (m.Mode)
                            {
                                case ModeState.Client:
                                    node7.ImageIndex = 2;
                                    node7.SelectedImageIndex = 2;
                                    if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                                    {
                                        m.DocForm.Icon = Resources.StopI;
                                        Program.form1.dockPanel.Refresh();
                                    }
                                    break;

                                case ModeState.Server:
                                    node7.ImageIndex = 5;
                                    node7.SelectedImageIndex = 5;
                                    break;

                                case ModeState.ServerClient:
                                    if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                                    {
                                        m.DocForm.CloseForm(true);
                                    }
                                    Program.ServerClients.Remove(m);
                                    node7.Remove();
                                    break;
                            }
                            break;
                        }
                    // Delete removes m from its global list and its node from the tree; servers
                    // are stopped through Program.StopServer before removal. Setting m to null
                    // only clears this local variable.
                    case RefreshType.Delete:
                        {
                            TreeNode node8 = this.getNode(m);
                            switch (m.Mode)
                            {
                                case ModeState.Client:
                                    if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                                    {
                                        m.DocForm.CloseForm(true);
                                    }
                                    Program.Clients.Remove(m);
                                    m = null;
                                    node8.Remove();
                                    break;

                                case ModeState.Server:
                                    Program.StopServer(m);
                                    Program.Servers.Remove(m);
                                    m = null;
                                    node8.Remove();
                                    break;

                                case ModeState.ServerClient:
                                    if ((m.DocForm != null) && !m.DocForm.IsDisposed)
                                    {
                                        m.DocForm.CloseForm(true);
                                    }
                                    Program.ServerClients.Remove(m);
                                    m = null;
                                    node8.Remove();
                                    break;
                            }
                            break;
                        }
                }
            }
            // Reads the selection again rather than using m, because a removal may have changed or
            // cleared it; this keeps the property pane and the main menu in step with the tree.
            MyConnection selectedMyConn = this.SelectedMyConn;
            Program.form1.m_proFrom.LoadMyConn(selectedMyConn);
            Program.form1.ChangeMenu(selectedMyConn);
        }
        /// <summary>
        /// The getter maps the selected node back to a connection. The parent decides the list: the
        /// client root means Clients, the server root means Servers, and any other parent (a server
        /// node) means ServerClients. The first entry whose Name equals the node text is returned.
        /// Root nodes, no selection or no name match give null. The setter goes through
        /// setSelectNode.
        /// </summary>
        internal MyConnection SelectedMyConn
        {
            get
            {
                List<MyConnection> clients;
                TreeNode selectNode = this.getSelectNode();
                if ((selectNode != null) && (selectNode.Parent != null))
                {
                    if (selectNode.Parent == this.clientTreeNode)
                    {
                        clients = Program.Clients;
                    }
                    else if (selectNode.Parent == this.serverTreeNode)
                    {
                        clients = Program.Servers;
                    }
                    else
                    {
                        clients = Program.ServerClients;
                    }
                    for (int i = 0; i < clients.Count; i++)
                    {
                        if (selectNode.Text == clients[i].Name)
                        {
                            return clients[i];
                        }
                    }
                }
                return null;
            }
            set
            {
                this.setSelectNode(value);
            }
        }

        /// <summary>
        /// Makes m the current connection, moving to the UI thread if needed. Only when m differs
        /// from the last value does it activate m's document form and reload the property pane and
        /// the main menu, so reselecting the same connection skips that work. The tree selection is
        /// still set for any non-null m, and getNode throws if m has no node.
        /// </summary>
        private void setSelectNode(MyConnection m)
        {
            if (base.InvokeRequired)
            {
                base.Invoke(new setSelect(this.setSelectNode), new object[] { m });
            }
            else
            {
                if (m != this.oldSelected)
                {
                    if (((m != null) && (m.DocForm != null)) && !m.DocForm.IsDisposed)
                    {
                        Program.form1.ActiveMain = m.DocForm;
                    }
                    this.oldSelected = m;
                    Program.form1.m_proFrom.LoadMyConn(m);
                    Program.form1.ChangeMenu(m);
                }
                if (m != null)
                {
                    this.treeView1.SelectedNode = this.getNode(m);
                }
            }
        }

        /// <summary>
        /// Disposes the components container, which owns the context menu and the image list,
        /// before the base DockContent cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds the tree, its context menu and the image list. The list's key names fix what the
        /// image indices used in this class show: 0 Server, 1 Client, 2 DisConn, 3 Error, 4
        /// Connect, 5 Server_Off, 6 Server_on. The menu item captions set here are replaced by
        /// RefreshLanguage from the constructor. The pane docks to the right by default.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager manager = new ComponentResourceManager(typeof(DummyWorkerWindow));
            this.treeView1 = new TreeView();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.c_NewClient = new ToolStripMenuItem();
            this.c_NewServer = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.c_StartServer = new ToolStripMenuItem();
            this.c_StopServer = new ToolStripMenuItem();
            this.c_DelServer = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.c_Connect = new ToolStripMenuItem();
            this.c_Disconnect = new ToolStripMenuItem();
            this.c_DisAllconnect = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.c_DelClient = new ToolStripMenuItem();
            this.c_DelAllClient = new ToolStripMenuItem();
            this.toolStripSeparator4 = new ToolStripSeparator();
            this.c_Exit = new ToolStripMenuItem();
            this.imageList1 = new ImageList(this.components);
            this.contextMenuStrip1.SuspendLayout();
            base.SuspendLayout();
            this.treeView1.BackColor = SystemColors.Window;
            this.treeView1.ContextMenuStrip = this.contextMenuStrip1;
            this.treeView1.Dock = DockStyle.Fill;
            this.treeView1.ImageIndex = 0;
            this.treeView1.ImageList = this.imageList1;
            this.treeView1.Location = new Point(0, 0);
            this.treeView1.Name = "treeView1";
            this.treeView1.SelectedImageIndex = 0;
            this.treeView1.Size = new Size(0xc5, 0xf6);
            this.treeView1.TabIndex = 0;
            this.treeView1.NodeMouseClick += new TreeNodeMouseClickEventHandler(this.treeView1_NodeMouseClick);
            this.treeView1.KeyDown += new KeyEventHandler(this.treeView1_KeyDown);
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] { this.c_NewClient, this.c_NewServer, this.toolStripSeparator2, this.c_StartServer, this.c_StopServer, this.c_DelServer, this.toolStripSeparator1, this.c_Connect, this.c_Disconnect, this.c_DisAllconnect, this.toolStripSeparator3, this.c_DelClient, this.c_DelAllClient, this.toolStripSeparator4, this.c_Exit });
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(0xa3, 270);
            this.c_NewClient.Image = Resources.CreateConn;
            this.c_NewClient.Name = "c_NewClient";
            this.c_NewClient.Size = new Size(0xa2, 0x16);
            this.c_NewClient.Text = "创建连接(&C)";
            this.c_NewClient.Click += new EventHandler(this.c_NewClient_Click);
            this.c_NewServer.Image = Resources.Server;
            this.c_NewServer.Name = "c_NewServer";
            this.c_NewServer.Size = new Size(0xa2, 0x16);
            this.c_NewServer.Text = "创建服务器(&S)";
            this.c_NewServer.Click += new EventHandler(this.c_NewServer_Click);
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(0x9f, 6);
            this.c_StartServer.Enabled = false;
            this.c_StartServer.Image = Resources.start;
            this.c_StartServer.Name = "c_StartServer";
            this.c_StartServer.Size = new Size(0xa2, 0x16);
            this.c_StartServer.Text = "启动服务器(&T)";
            this.c_StartServer.Click += new EventHandler(this.c_StartServer_Click);
            this.c_StopServer.Enabled = false;
            this.c_StopServer.Image = Resources.Stop;
            this.c_StopServer.Name = "c_StopServer";
            this.c_StopServer.Size = new Size(0xa2, 0x16);
            this.c_StopServer.Text = "停止服务器(&O)";
            this.c_StopServer.Click += new EventHandler(this.c_StopServer_Click);
            this.c_DelServer.Enabled = false;
            this.c_DelServer.Image = Resources.DelServer;
            this.c_DelServer.Name = "c_DelServer";
            this.c_DelServer.Size = new Size(0xa2, 0x16);
            this.c_DelServer.Text = "删除服务器(&D)";
            this.c_DelServer.Click += new EventHandler(this.c_DelServer_Click);
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(0x9f, 6);
            this.c_Connect.Enabled = false;
            this.c_Connect.Image = Resources.connect;
            this.c_Connect.Name = "c_Connect";
            this.c_Connect.Size = new Size(0xa2, 0x16);
            this.c_Connect.Text = "连接(&N)";
            this.c_Connect.Click += new EventHandler(this.c_Connect_Click);
            this.c_Disconnect.Enabled = false;
            this.c_Disconnect.Image = Resources.DisConnect;
            this.c_Disconnect.Name = "c_Disconnect";
            this.c_Disconnect.Size = new Size(0xa2, 0x16);
            this.c_Disconnect.Text = "断开(&B)";
            this.c_Disconnect.Click += new EventHandler(this.c_Disconnect_Click);
            this.c_DisAllconnect.Enabled = false;
            this.c_DisAllconnect.Image = Resources.DisConnectAll;
            this.c_DisAllconnect.Name = "c_DisAllconnect";
            this.c_DisAllconnect.Size = new Size(0xa2, 0x16);
            this.c_DisAllconnect.Text = "全部断开(&A)";
            this.c_DisAllconnect.Click += new EventHandler(this.c_DisAllconnect_Click);
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(0x9f, 6);
            this.c_DelClient.Enabled = false;
            this.c_DelClient.Image = Resources.DelClient;
            this.c_DelClient.Name = "c_DelClient";
            this.c_DelClient.Size = new Size(0xa2, 0x16);
            this.c_DelClient.Text = "删除连接(&E)";
            this.c_DelClient.Click += new EventHandler(this.c_DelClient_Click);
            this.c_DelAllClient.Enabled = false;
            this.c_DelAllClient.Image = Resources.DelAllClient;
            this.c_DelAllClient.Name = "c_DelAllClient";
            this.c_DelAllClient.Size = new Size(0xa2, 0x16);
            this.c_DelAllClient.Text = "删除所有连接(&L)";
            this.c_DelAllClient.Click += new EventHandler(this.c_DelAllClient_Click);
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new Size(0x9f, 6);
            this.c_Exit.Image = Resources.Exit;
            this.c_Exit.Name = "c_Exit";
            this.c_Exit.Size = new Size(0xa2, 0x16);
            this.c_Exit.Text = "退出(&X)";
            this.c_Exit.Click += new EventHandler(this.c_Exit_Click);
            this.imageList1.ImageStream = (ImageListStreamer)manager.GetObject("imageList1.ImageStream");
            this.imageList1.TransparentColor = Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "Server.png");
            this.imageList1.Images.SetKeyName(1, "Client.png");
            this.imageList1.Images.SetKeyName(2, "DisConn.png");
            this.imageList1.Images.SetKeyName(3, "Error.png");
            this.imageList1.Images.SetKeyName(4, "Connect.png");
            this.imageList1.Images.SetKeyName(5, "Server_Off.png");
            this.imageList1.Images.SetKeyName(6, "Server_on.png");
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0xc5, 0xf6);
            base.Controls.Add(this.treeView1);
            base.HideOnClose = true;
            base.Icon = (Icon)manager.GetObject("$this.Icon");
            base.Name = "DummyWorkerWindow";
            base.ShowHint = DockState.DockRight;
            base.TabText = this.Text = "连接列表";
            this.contextMenuStrip1.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Checks shortcuts in a fixed order and runs only the first match. The delete key acts
        /// only when a node is selected and maps to a known connection; a server then uses the
        /// server-delete command and anything else uses the client-delete command. Other shortcuts
        /// run whether or not their menu item is enabled.
        /// </summary>
        private void treeView1_KeyDown(object sender, KeyEventArgs e)
        {
            if (this.isKey(e, ShortcutKeyType.CreateConnKey))
            {
                this.c_NewClient_Click(null, null);
            }
            else if (this.isKey(e, ShortcutKeyType.CreateServerKey))
            {
                this.c_NewServer_Click(null, null);
            }
            else if (this.isKey(e, ShortcutKeyType.StartServerKey))
            {
                this.c_StartServer_Click(null, null);
            }
            else if (this.isKey(e, ShortcutKeyType.StopServerKey))
            {
                this.c_StopServer_Click(null, null);
            }
            else if (this.isKey(e, ShortcutKeyType.DelKey))
            {
                if ((this.treeView1.SelectedNode != null) && (this.SelectedMyConn != null))
                {
                    if (this.SelectedMyConn.Mode == ModeState.Server)
                    {
                        this.c_DelServer_Click(null, null);
                    }
                    else
                    {
                        this.c_DelClient_Click(null, null);
                    }
                }
            }
            else if (this.isKey(e, ShortcutKeyType.ConnectKey))
            {
                this.c_Connect_Click(null, null);
            }
            else if (this.isKey(e, ShortcutKeyType.DisConnectKey))
            {
                this.c_Disconnect_Click(null, null);
            }
            else if (this.isKey(e, ShortcutKeyType.DisConnectAllKey))
            {
                this.c_DisAllconnect_Click(null, null);
            }
            else if (this.isKey(e, ShortcutKeyType.DelAllKey))
            {
                this.c_DelAllClient_Click(null, null);
            }
            else if (this.isKey(e, ShortcutKeyType.ExitKey))
            {
                this.c_Exit_Click(null, null);
            }
        }

        /// <summary>
        /// Only left clicks change the current connection; right clicks just open the context menu.
        /// A root node clears the selection. A child node is matched by name in the list chosen
        /// from its parent; the loop does not stop at a match, so with duplicate names the last
        /// match stays selected.
        /// </summary>
        private void treeView1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (e.Node.Parent != null)
                {
                    List<MyConnection> clients;
                    if (e.Node.Parent == this.clientTreeNode)
                    {
                        clients = Program.Clients;
                    }
                    else if (e.Node.Parent == this.serverTreeNode)
                    {
                        clients = Program.Servers;
                    }
                    else
                    {
                        clients = Program.ServerClients;
                    }
                    for (int i = 0; i < clients.Count; i++)
                    {
                        if (e.Node.Text == clients[i].Name)
                        {
                            this.SelectedMyConn = clients[i];
                        }
                    }
                }
                else
                {
                    this.SelectedMyConn = null;
                }
            }
        }

        /// <summary>
        /// Delegate types used to rerun the matching methods on the UI thread through
        /// Control.Invoke.
        /// </summary>
        private delegate void ChangeMenuDele(MyConnection m);

        private delegate void ChangeTextDele(MyConnection m, string newText);

        private delegate TreeNode getSelect();

        private delegate void refreshWConn(MyConnection m, RefreshType refreshType);

        private delegate void setSelect(MyConnection m);
    }
}
