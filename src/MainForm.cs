/*
 * Builds the docked layout and carries out the tree's commands on the shared lists
 * Program.Clients, Program.Servers and Program.ServerClients. Each command checks the selected
 * connection's mode and state itself, so a shortcut pressed on a selection that does not fit it
 * does nothing. Creating adds to a list, opens a document for a client, and tells the tree with
 * RefreshWorker(Create). Deleting a client tells the tree with RefreshWorker(Delete) and then
 * closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace TCPUDP
{
    /// <summary>
    /// The main window: a DockPanel holding the connection tree, the property window and one
    /// document per client and server-side client. The tree's commands end in the m_..._Click
    /// handlers here; shortcut keys reach them whatever the menu state, so each one acts only on
    /// a selection that fits it.
    /// </summary>
    class MainForm : Form
    {
        internal DockPanel dockPanel;
        internal DummyWorkerWindow m_workerWindow;
        internal DummyPropertyWindow m_proFrom;

        internal MainForm()
        {
            this.dockPanel = new DockPanel();
            this.dockPanel.Dock = DockStyle.Fill;
            this.dockPanel.Theme = new PlainTheme();
            this.dockPanel.DocumentStyle = DocumentStyle.DockingWindow;
            this.dockPanel.AllowEndUserDocking = false;
            this.Controls.Add(this.dockPanel);
            this.ClientSize = new Size(900, 600);
            this.Text = "TCPUDP";
            this.m_workerWindow = new DummyWorkerWindow();
            this.m_workerWindow.Show(this.dockPanel);
            this.m_proFrom = new DummyPropertyWindow();
            // The property window is docked below the tree's pane and takes 0.4 of that space.
            this.m_proFrom.Show(this.m_workerWindow.Pane, DockAlignment.Bottom, 0.4);
        }

        /// <summary>
        /// get gives null when the active document is not a DummyMain. set shows the form in the
        /// dock panel and brings it to the front; value must not be null.
        /// </summary>
        internal DummyMain ActiveMain
        {
            get { return this.dockPanel.ActiveDocument as DummyMain; }
            set
            {
                value.Show(this.dockPanel);
                value.Activate();
            }
        }

        internal void ChangeMenu(MyConnection m)
        {
            this.m_workerWindow.ChangeMenu(m);
        }

        /// <summary>
        /// The selected connection when it is in the given mode, else null.
        /// </summary>
        private MyConnection selected(ModeState mode)
        {
            MyConnection m = this.m_workerWindow.SelectedMyConn;
            return ((m != null) && (m.Mode == mode)) ? m : null;
        }

        /// <summary>
        /// Returns a new list, so loops over it are not disturbed if the underlying lists change
        /// during the loop.
        /// </summary>
        private List<MyConnection> allClients()
        {
            List<MyConnection> list = new List<MyConnection>(Program.Clients);
            list.AddRange(Program.ServerClients);
            return list;
        }

        internal void m_NewClient_Click(object sender, EventArgs e)
        {
            MyConnection m = NewConnForm.Ask(this, ModeState.Client);
            if (m != null)
            {
                Program.Clients.Add(m);
                // Only clients get a document when they are created; a server gets only its tree
                // node.
                new DummyMain(m).Show(this.dockPanel, DockState.Document);
                this.m_workerWindow.RefreshWorker(m, RefreshType.Create);
            }
        }

        internal void m_NewServer_Click(object sender, EventArgs e)
        {
            MyConnection m = NewConnForm.Ask(this, ModeState.Server);
            if (m != null)
            {
                Program.Servers.Add(m);
                this.m_workerWindow.RefreshWorker(m, RefreshType.Create);
            }
        }

        internal void m_Connect_Click(object sender, EventArgs e)
        {
            MyConnection m = this.selected(ModeState.Client);
            // Only from Close or Error. State becomes Connecting before ConnectServer, so further
            // clicks while Connecting or Open do nothing.
            if ((m != null) && ((m.WorkType == WorkTypeState.Close) || (m.WorkType == WorkTypeState.Error)))
            {
                m.WorkType = WorkTypeState.Connecting;
                m.ConnectServer();
            }
        }

        internal void m_DisConnect_Click(object sender, EventArgs e)
        {
            MyConnection m = this.m_workerWindow.SelectedMyConn;
            // Applies to clients and server-side clients, and only while they are Open.
            if ((m != null) && (m.Mode != ModeState.Server) && (m.WorkType == WorkTypeState.Open))
            {
                m.DisConnectServer();
            }
        }

        internal void m_DisconnectAll_Click(object sender, EventArgs e)
        {
            foreach (MyConnection m in this.allClients())
            {
                if (m.WorkType == WorkTypeState.Open)
                {
                    m.DisConnectServer();
                }
            }
        }

        internal void m_StartServer_Click(object sender, EventArgs e)
        {
            MyConnection m = this.selected(ModeState.Server);
            // Starting is allowed only from Close or Error, as for Connect.
            if ((m != null) && ((m.WorkType == WorkTypeState.Close) || (m.WorkType == WorkTypeState.Error)))
            {
                // A UDP server is set up through ConnectServer, which does nothing while Close.
                m.WorkType = WorkTypeState.Connecting;
                Program.StartServer(m);
            }
        }

        internal void m_StopServer_Click(object sender, EventArgs e)
        {
            MyConnection m = this.selected(ModeState.Server);
            if ((m != null) && (m.WorkType == WorkTypeState.Open))
            {
                Program.StopServer(m);
            }
        }

        internal void m_DelServer_Click(object sender, EventArgs e)
        {
            MyConnection m = this.selected(ModeState.Server);
            if (m != null)
            {
                this.m_workerWindow.RefreshWorker(m, RefreshType.Delete);
            }
        }

        internal void m_DelConnect_Click(object sender, EventArgs e)
        {
            MyConnection m = this.m_workerWindow.SelectedMyConn;
            if ((m != null) && (m.Mode != ModeState.Server))
            {
                this.delete(m);
            }
        }

        internal void m_DelAllConnect_Click(object sender, EventArgs e)
        {
            foreach (MyConnection m in this.allClients())
            {
                this.delete(m);
            }
        }

        private void delete(MyConnection m)
        {
            // The tree is updated before the connection is closed.
            this.m_workerWindow.RefreshWorker(m, RefreshType.Delete);
            m.Close();
        }

        internal void m_Exit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Servers are stopped and clients disconnected before the program saves its settings.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The lists are copied with ToArray, so stopping or disconnecting cannot change the
            // collection being looped over.
            foreach (MyConnection m in Program.Servers.ToArray())
            {
                if (m.WorkType == WorkTypeState.Open)
                {
                    Program.StopServer(m);
                }
            }
            foreach (MyConnection m in Program.Clients.ToArray())
            {
                // Every client that is not Closed is disconnected, including those that are
                // Connecting or in Error, unlike DisconnectAll, which takes only Open ones;
                // server-side clients are not looped over here.
                if (m.WorkType != WorkTypeState.Close)
                {
                    m.DisConnectServer();
                }
            }
            base.OnFormClosing(e);
        }
    }
}
