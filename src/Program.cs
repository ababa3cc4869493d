/*
 * Holds the program's shared state: four connection lists, the options read from and written back
 * to Settings.xml beside the executable, and the default shortcut keys. Main loads the options,
 * runs the main form until it closes, then saves them. Server threads report new peers through the
 * two AddServerClient overloads. Each overload uses form1.Invoke to do its list search, list
 * changes and form creation on the UI thread, so the calling server thread waits until the new
 * connection's form and tree node exist. USINGBEFORE lets a new peer take over the hidden form of
 * an earlier, failed peer from the same address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace TCPUDP
{
    static class Program
    {
        /// <summary>
        /// Created in Main before Application.Run; both AddServerClient overloads Invoke through
        /// it, so it must exist before any server is started.
        /// </summary>
        internal static MainForm form1;

        internal static List<MyConnection> Clients = new List<MyConnection>();
        internal static List<MyConnection> Servers = new List<MyConnection>();
        /// <summary>
        /// Each entry's ServerConn points at the server that accepted it; AddServerClient and
        /// stopServerClients find a server's clients by that reference.
        /// </summary>
        internal static List<MyConnection> ServerClients = new List<MyConnection>();
        /// <summary>
        /// Server-side clients in error whose hidden forms wait to be taken over (USINGBEFORE).
        /// </summary>
        internal static List<MyConnection> ErrorServerClients = new List<MyConnection>();

        #region Settings

        internal static bool ISEVERYONE = false;
        internal static bool ISRETRY = false;
        internal static bool USINGBEFORE = false;
        internal static bool ISLOG = false;
        internal static int KEEPALIVETIMEOUT = 30;
        internal static int RETRYTIMEOUT = 3;
        internal static int RETRYTIMES = 3;
        /// <summary>
        /// LoadSettings may replace this from the Language option; GetText compares its Name.
        /// </summary>
        internal static CultureInfo cultureInfo = CultureInfo.CurrentUICulture;

        /// <summary>
        /// The entries are positional: the trailing comment names the command at each index. Every
        /// command but delete sets the second flag and uses a letter key.
        /// </summary>
        internal static MyShortcutKey[] MyShortcutKeys = new MyShortcutKey[]
        {
            new MyShortcutKey(false, true, false, Keys.C),      // CreateConnKey
            new MyShortcutKey(false, true, false, Keys.S),      // CreateServerKey
            new MyShortcutKey(false, true, false, Keys.T),      // StartServerKey
            new MyShortcutKey(false, true, false, Keys.O),      // StopServerKey
            new MyShortcutKey(false, false, false, Keys.Delete),// DelKey
            new MyShortcutKey(false, true, false, Keys.N),      // ConnectKey
            new MyShortcutKey(false, true, false, Keys.I),      // DisConnectKey
            new MyShortcutKey(false, true, false, Keys.A),      // DisConnectAllKey
            new MyShortcutKey(false, true, false, Keys.L),      // DelAllKey
            new MyShortcutKey(false, true, false, Keys.Q)       // ExitKey
        };

        internal static string SettingsFile
        {
            // Built from the application's base directory rather than the working directory, so
            // the same file is read however the program is started.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml"); }
        }

        /// <summary>
        /// Reads every option; a missing or unreadable value keeps the one already set.
        /// </summary>
        internal static void LoadSettings(string fileName)
        {
            MySettings settings = new MySettings(fileName);
            // Each read passes the current value as the fallback, so a key the file lacks leaves
            // the default above in place.
            ISEVERYONE = readBool(settings, "ISEVERYONE", ISEVERYONE);
            ISRETRY = readBool(settings, "ISRETRY", ISRETRY);
            USINGBEFORE = readBool(settings, "USINGBEFORE", USINGBEFORE);
            ISLOG = readBool(settings, "ISLOG", ISLOG);
            KEEPALIVETIMEOUT = readInt(settings, "KEEPALIVETIMEOUT", KEEPALIVETIMEOUT);
            RETRYTIMEOUT = readInt(settings, "RETRYTIMEOUT", RETRYTIMEOUT);
            RETRYTIMES = readInt(settings, "RETRYTIMES", RETRYTIMES);
            // An empty or missing Language keeps cultureInfo. An unknown culture name throws
            // CultureNotFoundException, which derives from ArgumentException and is swallowed
            // here, so cultureInfo keeps its earlier value.
            try
            {
                string language = settings.GetValue("Language");
                if (!string.IsNullOrEmpty(language))
                {
                    cultureInfo = new CultureInfo(language);
                }
            }
            catch (ArgumentException)
            {
            }
        }

        private static bool readBool(MySettings settings, string types, bool value)
        {
            bool result;
            // bool.TryParse ignores case and accepts only true or false, so "True" gives true,
            // while "yes", an empty value or null falls back to value.
            return bool.TryParse(settings.GetValue(types), out result) ? result : value;
        }

        private static int readInt(MySettings settings, string types, int value)
        {
            int result;
            // Negative numbers are refused as well as text that does not parse. For example, "-1"
            // or "abc" keeps the default 3, and a number too large for an int fails TryParse and
            // also keeps the default.
            if (int.TryParse(settings.GetValue(types), out result) && (result >= 0))
            {
                return result;
            }
            return value;
        }

        internal static void SaveSettings(string fileName)
        {
            MySettings settings = new MySettings(fileName);
            // bool.ToString writes "True" or "False", which readBool parses back. The ints are
            // written in a form that readInt accepts on the next start.
            settings.SetValue("ISEVERYONE", ISEVERYONE.ToString());
            settings.SetValue("ISRETRY", ISRETRY.ToString());
            settings.SetValue("USINGBEFORE", USINGBEFORE.ToString());
            settings.SetValue("ISLOG", ISLOG.ToString());
            settings.SetValue("KEEPALIVETIMEOUT", KEEPALIVETIMEOUT.ToString());
            settings.SetValue("RETRYTIMEOUT", RETRYTIMEOUT.ToString());
            settings.SetValue("RETRYTIMES", RETRYTIMES.ToString());
            settings.SetValue("Language", cultureInfo.Name);
            settings.Save();
        }

        /// <summary>
        /// Picks a text by cultureInfo the way the tree window does: zh-CHS, zh-CHT, else English.
        /// </summary>
        internal static string GetText(string english, string chs, string cht)
        {
            string name = cultureInfo.Name;
            // The comparison is exact, so names such as "zh-CN" or "zh-TW" get the English text.
            return (name == "zh-CHS") ? chs : ((name == "zh-CHT") ? cht : english);
        }

        #endregion

        /// <summary>
        /// The WinForms UI thread must be a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Loaded before the form is constructed, so the options and culture are already set
            // when the form is built.
            LoadSettings(SettingsFile);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            form1 = new MainForm();
            Application.Run(form1);
            // Runs only after Application.Run returns, that is, once the main form has closed, so
            // changes made while the program runs are saved at exit.
            SaveSettings(SettingsFile);
        }

        #region Connections

        internal static string GetLocalName(MySocket s)
        {
            return getName(s.LocalPoint);
        }

        internal static string GetRemoteName(MySocket s)
        {
            return getName(s.RemotePoint);
        }

        private static string getName(IPEndPoint ep)
        {
            return (ep == null) ? "" : ep.Address + ":" + ep.Port;
        }

        /// <summary>
        /// Runs the server on a background thread, since it blocks in its accept loop.
        /// </summary>
        internal static void StartServer(MyConnection server)
        {
            Thread thread = new Thread(new ParameterizedThreadStart(server.StartServer));
            // As a background thread it does not keep the process alive once the main form has
            // closed.
            thread.IsBackground = true;
            thread.Start(server);
        }

        internal static void StopServer(MyConnection server)
        {
            // The server calls stopServerClients back with an object, which is compared by
            // reference with each client's ServerConn.
            server.StopServer(server, new MySocket.StopServerDel(stopServerClients));
        }

        /// <summary>
        /// Disconnects the server-side clients of the stopped server.
        /// </summary>
        private static void stopServerClients(object o)
        {
            // The loop runs over a copy, so changes to ServerClients while clients disconnect
            // cannot break the enumeration.
            foreach (MyConnection m in ServerClients.ToArray())
            {
                if (m.ServerConn == o)
                {
                    m.DisConnectServer();
                }
            }
        }

        /// <summary>
        /// A new server-side client for a socket the TCP server accepted.
        /// </summary>
        internal static MyConnection AddServerClient(MyConnection server, Socket s)
        {
            // For TCP the accepted socket's RemoteEndPoint is an IPEndPoint. The accepted socket
            // becomes the new client's own WorkSocket.
            MyConnection m = newServerClient(server, (IPEndPoint)s.RemoteEndPoint);
            m.WorkSocket = s;
            // Invoke blocks the accepting thread until the UI thread has shown the form and added
            // the node. It then returns the connection boxed as object.
            return (MyConnection)form1.Invoke(new Func<MyConnection, MyConnection>(addServerClient), m);
        }

        /// <summary>
        /// The server-side client of a UDP server for the sender of a datagram; the first datagram
        /// of a sender creates it, sharing the server's socket.
        /// </summary>
        internal static MyConnection AddServerClient(MyConnection server, EndPoint ep)
        {
            IPEndPoint remote = (IPEndPoint)ep;
            return (MyConnection)form1.Invoke(new Func<MyConnection>(delegate
            {
                foreach (MyConnection old in ServerClients)
                {
                    // Matches the whole endpoint, address and port. Two senders on one host with
                    // different ports therefore get separate server-side clients, while repeated
                    // datagrams from one sender reuse its client.
                    if ((old.ServerConn == server) && old.RemotePoint.Equals(remote))
                    {
                        return old;
                    }
                }
                // A new IPEndPoint is made with the same address and port, so the stored
                // RemotePoint is a separate object and later changes to ep do not reach it.
                MyConnection m = newServerClient(server, new IPEndPoint(remote.Address, remote.Port));
                // A UDP server-side client has no socket of its own; it uses the server's socket.
                m.WorkSocket = server.WorkSocket;
                return addServerClient(m);
            }));
        }

        private static MyConnection newServerClient(MyConnection server, IPEndPoint remote)
        {
            MyConnection m = new MyConnection();
            m.Mode = ModeState.ServerClient;
            m.PType = server.PType;
            m.ServerConn = server;
            // The local endpoint is the server's, because the peer reached the server there.
            m.LocalPoint = server.LocalPoint;
            m.RemotePoint = remote;
            m.Name = getName(remote);
            return m;
        }

        /// <summary>
        /// Shows the form of a new server-side client (with USINGBEFORE the hidden form of the
        /// earlier one from the same address), creates its node and opens it. Runs on the UI thread.
        /// </summary>
        private static MyConnection addServerClient(MyConnection m)
        {
            DummyMain form = null;
            if (USINGBEFORE)
            {
                foreach (MyConnection old in ErrorServerClients)
                {
                    // Only the address is compared, not the port, so a peer that reconnects from a
                    // new port still finds its old entry under the same server.
                    if ((old.ServerConn == m.ServerConn) && old.RemotePoint.Address.Equals(m.RemotePoint.Address))
                    {
                        // The entry is removed even when its form is already disposed. The break
                        // right after the removal is needed: continuing a foreach over a list just
                        // changed would throw InvalidOperationException.
                        ErrorServerClients.Remove(old);
                        if ((old.DocForm != null) && !old.DocForm.IsDisposed)
                        {
                            form = old.DocForm;
                            // The old, hidden form is rebound to the new connection and reused
                            // instead of creating a fresh one.
                            form.Bind(m);
                        }
                        break;
                    }
                }
            }
            if (form == null)
            {
                form = new DummyMain(m);
            }
            // Shown as a tabbed document in the main form's dock panel.
            form.Show(form1.dockPanel, WeifenLuo.WinFormsUI.Docking.DockState.Document);
            // The connection is added to the list before the tree is refreshed and before the
            // state changes to Open.
            ServerClients.Add(m);
            form1.m_workerWindow.RefreshWorker(m, RefreshType.Create);
            m.ChangeStateMethod(WorkTypeState.Open);
            return m;
        }

        #endregion
    }
}
