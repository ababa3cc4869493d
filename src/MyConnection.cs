/*
 * Acts as one socket endpoint whose base-class callbacks are wired in the constructor to
 * program-wide state. State changes go to the worker window. An accepted TCP socket, or the sender
 * of each UDP datagram, is registered through Program.AddServerClient, and the resulting
 * connection's window receives the data.
 */
using System;
using System.Windows.Forms;
using System.Net;

namespace TCPUDP
{
    class MyConnection:MySocket
    {
        #region Fields

        private string name;
        private DummyMain docForm;
        private MyConnection serverConn;
        private bool isAuto;

        #endregion

        #region Properities

        internal string Name
        {
            get { return name; }
            set { name = value; }
        }

        internal DummyMain DocForm
        {
            get { return docForm; }
            set { docForm = value; }
        }

        internal MyConnection ServerConn
        {
            get { return serverConn; }
            set { serverConn = value; }
        }

        internal bool IsAuto
        {
            get { return isAuto; }
            set { isAuto = value; }
        }

        /// <summary>
        /// Every state change of this socket is forwarded to the worker window held by
        /// Program.form1, so that form must exist before the first change is raised.
        /// </summary>
        private void changeState(WorkTypeState state)
        {
            Program.form1.m_workerWindow.ChangeState(this,state);
        }

        private void tcpListenCallBack(Object o, System.Net.Sockets.Socket s)
        {
            // The object passed in is cast to MyConnection, so the base must supply one here; a
            // null result or a closed window means nothing is read.
            MyConnection conn = Program.AddServerClient((MyConnection)o, s);
            if ((conn != null)&&(conn.DocForm !=null)&&(!conn.DocForm.IsDisposed))
                conn.DocForm.ReceiveData();
        }

        private void udpListenCallBack(byte[] data, int length, EndPoint s)
        {
            MyConnection conn = Program.AddServerClient(this, s);
            // As for TCP, with no connection or no open window there is nothing to show; returning
            // lets the receive loop post the next receive.
            if ((conn == null) || (conn.DocForm == null) || conn.DocForm.IsDisposed)
                return;
            if (Program.ISEVERYONE)
            {
                conn.docForm.receiveData(data, length);

            }
            else
            {
                IPEndPoint ip = (IPEndPoint)s;
                conn.docForm.receiveData(data, length, ip.Address + ":" + ip.Port);
            }
            
        }
        #endregion

        internal MyConnection()
        {
            this.ChangeStateMethod = new MySocket.ChangeStateDel(changeState);

            this.tcpListenCallBackDelMethod = new MySocket.TCPListenCallBackDel(tcpListenCallBack);
            this.udpListenCallBackDelMethod = new MySocket.UDPListenCallBackDel(udpListenCallBack);
        }

    }
}
