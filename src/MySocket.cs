/*
 * Runs one TCP or UDP endpoint (IPv4 or IPv6, unicast or multicast) over a single
 * System.Net.Sockets.Socket, as a listener, a connecting client or a datagram peer, and reports
 * results through delegate fields rather than return values. A caller fills LocalPoint,
 * RemotePoint, PType, Mode and the callbacks, then calls StartServer to listen or ConnectServer to
 * connect. The UDP branch of StartServer shows the order UDP needs: ConnectServer creates the
 * socket, then ReceiveData binds it and starts reading. Receiving and sending are chains of
 * Begin/End calls in which each completion callback posts the next operation. These chains share
 * workSocket, tempRemoteRevEP, sentCount and the send sources as instance state, and the
 * IsSendStop and IsSendPause flags steer a send between chunks. StopServer, DisConnectServer and
 * Close tear the socket down through the private close helper.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
namespace TCPUDP
{
    class MySocket
    {
        /// <summary>
        /// Raised with the SocketException that ended an operation, always after ChangeStateMethod
        /// has been told Error; every call site checks it for null, so it may be left unset.
        /// </summary>
        internal delegate void SocketErrorDel(SocketException e);
        internal SocketErrorDel SocketErrorMethod;

        /// <summary>
        /// Told Open, Close or Error as the socket changes state and null-checked at every use. It
        /// is called on the caller's thread from ReceiveData, StartServer and the stop methods, and
        /// on a thread-pool thread from the asynchronous callbacks.
        /// </summary>
        internal delegate void ChangeStateDel(WorkTypeState worktypeState);
        internal ChangeStateDel ChangeStateMethod;

        /// <summary>
        /// Called once per accepted TCP connection with the object given to StartServer and the new
        /// client socket; this class keeps no reference to that socket, so the callback decides its
        /// lifetime.
        /// </summary>
        internal delegate void TCPListenCallBackDel(object o, Socket s);
        internal TCPListenCallBackDel tcpListenCallBackDelMethod;
        /// <summary>
        /// In Server mode every UDP datagram arrives here with its sender. It is invoked without a
        /// null check, so it must be set before a UDP server receives. The array is the shared
        /// receive buffer: only the first length bytes are valid, and only during the call, because
        /// the next read refills it.
        /// </summary>
        internal delegate void UDPListenCallBackDel(byte[] data, int length,EndPoint s);
        internal UDPListenCallBackDel udpListenCallBackDelMethod;
        /// <summary>
        /// Progress hook for both SendData overloads: called with (bytes, false) after each
        /// completed chunk and once with (0, true) when the data runs out or IsSendStop ends the
        /// send. It is invoked without a null check.
        /// </summary>
        internal delegate void StopSendDel(int sendSize,bool isOver);
        internal StopSendDel MethodAfterSendStop;

        /// <summary>
        /// Data sink for TCP and for UDP outside Server mode; it follows the same buffer rules as
        /// udpListenCallBackDelMethod and is also invoked without a null check.
        /// </summary>
        internal delegate void ReceiveDataDele(byte[] data,int length);
        internal ReceiveDataDele receiveMethod;

        /// <summary>
        /// Told true when a TCP connect completes or as soon as a UDP socket is created, and false
        /// when a connect fails; the failure paths call it without a null check.
        /// </summary>
        internal delegate void ConnectedDel(bool isConnected);
        internal ConnectedDel ConnectedMethod;

        /// <summary>
        /// Raised last by DisConnectServer, after the state report and the log entry.
        /// </summary>
        internal delegate void DisConnectedDel();
        internal DisConnectedDel DisConnectedMethod;
        

        #region 局部变量
        /// <summary>
        /// Each EndReceiveFrom writes the sender into this field through ref, so it always holds
        /// the source of the latest datagram. It starts as the IPv4 wildcard and ConnectServer
        /// resets it to the wildcard of the socket's family, so the endpoint matches the family the
        /// socket receives on.
        /// </summary>
        private EndPoint tempRemoteRevEP;
        /// <summary>
        /// Static, so the lock in ConnectServer serializes socket creation across every MySocket
        /// instance, not only this one.
        /// </summary>
        private static object SynObject = new object();//互斥量
        /// <summary>
        /// Read chunk by chunk by the file-send callbacks; nothing here closes or disposes it, so
        /// the stream stays the caller's to dispose.
        /// </summary>
        private FileStream sendFileStream;
        /// <summary>
        /// Held by reference while a byte-array send runs; the callbacks slice it by sentCount, so
        /// its contents have to stay unchanged until the final MethodAfterSendStop(0, true).
        /// </summary>
        private byte[] sendStringStream;
        /// <summary>
        /// Polled by the send callbacks only after a chunk has completed; once the stop is reported
        /// the flag is cleared again, so the next send starts normally.
        /// </summary>
        private bool isSendStop;
        private bool isBsdUrgent;
        /// <summary>
        /// While true, a send callback sleeps in 500 ms steps before touching the next chunk,
        /// holding its completion thread for the whole pause.
        /// </summary>
        private bool isSendPause;
        private Socket workSocket;
        /// <summary>
        /// Bytes confirmed sent in the current transfer. It is zeroed at the start, at completion
        /// and at stop, and it doubles as the offset of the next piece in byte-array sends.
        /// </summary>
        private long sentCount;
        /// <summary>
        /// Network interface index used for multicast membership; the IPv4 option takes it cast to
        /// int.
        /// </summary>
        private long InterfaceIndex;
        private IPEndPoint localPoint;
        private IPEndPoint remotePoint;

        private MyconnType protocolType;
        /// <summary>
        /// Set true by StopServer before it closes the socket, which both ends the accept loop in
        /// StartServer and tells that method's catch block the failure was expected.
        /// </summary>
        private bool isClose;
        /// <summary>
        /// Server routes UDP datagrams to udpListenCallBackDelMethod with their sender.
        /// ServerClient stops close from shutting a UDP workSocket and makes DisConnectServer
        /// report Error instead of Close.
        /// </summary>
        private ModeState mode;//工作模式-网络通信
        /// <summary>
        /// Read only by ConnectServer, which does nothing at all while this is Close.
        /// </summary>
        private WorkTypeState workType;//工作状态——打开/关闭
        /// <summary>
        /// Multicast group that ReceiveData joins for the UDPmul types; it defaults to null.
        /// </summary>
        private IPAddress groupIP=null;
        #endregion

        #region 公共属性

        /// <summary>
        /// Read-only view of sentCount; it drops back to zero when a transfer ends or is stopped.
        /// </summary>
        internal long SendCount
        {
            get { return sentCount; }
        }
        internal bool IsSendStop
        {
            get { return isSendStop; }
            set { isSendStop = value; }
        }

        internal bool IsBsdUrgent
        {
            get { return isBsdUrgent; }
            set { isBsdUrgent = value; }
        }
        internal bool IsSendPause
        {
            get { return isSendPause; }
            set { isSendPause = value; }
        }
        internal Socket WorkSocket
        {
            get { return workSocket; }
            set { workSocket = value; }
        }

        internal  long interfaceIndex
        {
            get { return InterfaceIndex; }
            set { InterfaceIndex = value; }
        }
        internal IPEndPoint LocalPoint
        {
            get { return localPoint; }
            set { localPoint = value; }
        }
        internal IPEndPoint RemotePoint
        {
            get { return remotePoint; }
            set { remotePoint = value; }
        }
        internal MyconnType PType
        {
            get { return protocolType; }
            set { protocolType = value; }
        }
        internal bool IsClose
        {
            get { return isClose; }
            set { isClose = value; }
        }
        internal ModeState Mode
        {
            get { return mode; }
            set { mode = value; }
        }
        internal WorkTypeState WorkType
        {
            get { return workType; }
            set { workType = value; }
        }
        internal IPAddress GroupIP
        {
            get { return groupIP; }
            set { groupIP = value; }
        }

        #endregion
        
       
        /// <summary>
        /// Gives tempRemoteRevEP a valid IPv4 wildcard, so the field is non-null even before
        /// ConnectServer resets it for the socket's family.
        /// </summary>
        internal MySocket()
        {
            IPEndPoint anyEndPoint = new IPEndPoint(IPAddress.Any, 0);
            tempRemoteRevEP=anyEndPoint;
        }
       
        #region 接收数据
        /// <summary>
        /// Starts the receive chain on the existing workSocket. TCP only posts BeginReceive. UDP
        /// first binds to LocalPoint, and the multicast types also join GroupIP on InterfaceIndex,
        /// before posting BeginReceiveFrom. Only the UDP paths report Open here; for a TCP client
        /// Open comes from Connect_Callback. A SocketException closes the socket and reports Error,
        /// ObjectDisposedException is ignored, and other exceptions are only logged.
        /// </summary>
        internal void ReceiveData()
        {
            // One StateObject serves a whole chain: its RevData buffer is reused for every read,
            // and it carries the socket to the callbacks.
            StateObject state = new StateObject();
            try
            {
                state.WorkSocket = workSocket;//remote socket
                switch (PType)
                {
                    case MyconnType.TCP:
                    case MyconnType.TCP_IPv6:
                        workSocket.BeginReceive(state.RevData, 0, state.Buffer_Size, 0,
                               new AsyncCallback(Read_CallbackByTCP), state);
                        break;
                    case MyconnType.UDP:
                    case MyconnType.UDP_IPv6:
                        // UDP binding happens here rather than in ConnectServer, so the socket
                        // stays unbound until ReceiveData runs.
                        workSocket.Bind(localPoint);
                        workSocket.BeginReceiveFrom(state.RevData, 0, state.Buffer_Size, 0, ref tempRemoteRevEP,
                                new AsyncCallback(Read_CallbackByUDP), state);

                        if (ChangeStateMethod != null)
                        {
                            ChangeStateMethod(WorkTypeState.Open);
                        }
                        break;

                    case MyconnType.UDPmul:
                    case MyconnType.UDPmul_IPv6:
                        workSocket.Bind(localPoint);
                        workSocket.EnableBroadcast = true;
                        if (PType == MyconnType.UDPmul)
                        {
                            // The membership names the address the socket actually bound to, which
                            // is why the join has to come after Bind. With LocalPoint on
                            // IPAddress.Any this is the wildcard address.
                            MulticastOption op = new MulticastOption(groupIP, ((IPEndPoint)(workSocket.LocalEndPoint)).Address);
                            op.InterfaceIndex = (int)interfaceIndex;
                            workSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, op);
                        }
                        else
                        {
                            // IPv6 membership picks the interface by index alone, with no local
                            // address.
                            IPv6MulticastOption op = new IPv6MulticastOption(groupIP);
                            op.InterfaceIndex = interfaceIndex;

                            workSocket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, op);
                        }
                        workSocket.BeginReceiveFrom(state.RevData, 0, state.Buffer_Size, 0, ref tempRemoteRevEP,
                                new AsyncCallback(Read_CallbackByUDP), state);
                        if (ChangeStateMethod != null)
                        {
                            ChangeStateMethod(WorkTypeState.Open);
                        }
                        break;
                } 
            }
            catch (SocketException e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Receive Error :" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                // A failure while starting to receive closes the socket before listeners hear
                // Error, so handlers see a socket that is already closed.
                close(workSocket);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
                if (SocketErrorMethod != null)
                {
                    SocketErrorMethod(e);
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Receive Error :" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
            }
        }

        /// <summary>
        /// Completion of each TCP read. A positive count goes to receiveMethod and then the next
        /// read is posted, so data is delivered in order on one chain. A zero count means the peer
        /// shut the connection down in an orderly way; the socket is closed and Error, not Close,
        /// is reported.
        /// </summary>
        private void Read_CallbackByTCP(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;//得到远程socket
            Socket so = state.WorkSocket;
            try
            {
                int numberOfBytesRead = so.EndReceive(ar);// 结束异步接收，并读取数据存入StateObject.revData
                if (numberOfBytesRead > 0)
                {
                    // receiveMethod runs before the next BeginReceive is posted, so RevData cannot
                    // be overwritten while it is being handled.
                    receiveMethod(state.RevData, numberOfBytesRead);
                    so.BeginReceive(state.RevData, 0, state.Buffer_Size, 0,
                       new AsyncCallback(Read_CallbackByTCP), state);//从远程接收
                }
                else
                {
                    close(workSocket);
                    if (ChangeStateMethod != null)
                    {
                        ChangeStateMethod(WorkTypeState.Error);
                    }
                }
            }
            catch (SocketException e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------ReceiveData Error :" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                close(so);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
                if (SocketErrorMethod != null)
                {
                    SocketErrorMethod(e);
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------ReceiveData Error :" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
            }
        }

        /// <summary>
        /// Completion of each datagram read. tempRemoteRevEP receives the sender through ref. In
        /// Server mode that sender goes out with the data so replies can be addressed; otherwise
        /// only the bytes reach receiveMethod. Only a positive count posts the next read.
        /// </summary>
        private void Read_CallbackByUDP(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            Socket so = state.WorkSocket;
            try
            {
                int numberOfBytesRead = so.EndReceiveFrom(ar, ref tempRemoteRevEP);
                if (numberOfBytesRead > 0)
                {
                    if (mode == ModeState.Server)
                    {
                        udpListenCallBackDelMethod(state.RevData, numberOfBytesRead, tempRemoteRevEP);
                    }
                    else
                        receiveMethod(state.RevData, numberOfBytesRead);
                    // The next read is posted only after the handler returns, so the shared buffer
                    // and tempRemoteRevEP stay stable during the call.
                    so.BeginReceiveFrom(state.RevData, 0, state.Buffer_Size, 0, ref tempRemoteRevEP,
                                new AsyncCallback(Read_CallbackByUDP), state);
                    
                }
            }
            catch (SocketException e)
            {
                // 10054 is the Winsock connection-reset code. On a UDP socket it follows an ICMP
                // port-unreachable for an earlier send rather than a broken link, so the read is
                // posted again without logging, closing or any state report.
                if (e.ErrorCode == 10054)
                {
                    so.BeginReceiveFrom(state.RevData, 0, state.Buffer_Size, 0, ref tempRemoteRevEP,
                           new AsyncCallback(Read_CallbackByUDP), state);
                    return;
                }

                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------ReceiveData Error :" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                close(so);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
                if (SocketErrorMethod != null)
                {
                    SocketErrorMethod(e);
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------ReceiveData Error :" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
            }
        }

        #endregion

        #region 监听线程
        //开启工作线程
        internal void StartServer(object o)
        {
            // For TCP this builds, binds and listens on a socket, then blocks the calling thread
            // in an accept loop until StopServer sets isClose; o travels with every accept to
            // tcpListenCallBackDelMethod. For every UDP type there is no loop: ConnectServer
            // creates the socket, ReceiveData binds it and starts reading, and the method returns.
            try
            {
                switch (protocolType)
                {
                    case MyconnType.TCP:
                    case MyconnType.TCP_IPv6:
                        // The listening socket's family follows LocalPoint, so the same code
                        // serves TCP and TCP_IPv6.
                        workSocket = new Socket(localPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        workSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
                        if (Program.KEEPALIVETIMEOUT > 5)
                        {
                            UInt32 dummy = 0;
                            // This is the tcp_keepalive layout for KeepAliveValues: three 32-bit
                            // fields holding on/off, the idle time and the retry interval, both
                            // times in milliseconds. With KEEPALIVETIMEOUT = 30 the bytes encode
                            // 1, 30000 and 5000, so probes start after 30 s of silence and repeat
                            // every 5 s. A timeout of 5 or less skips this block and leaves the
                            // system defaults.
                            byte[] inOptionValues = new byte[System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 3];
                            BitConverter.GetBytes((UInt32)(1)).CopyTo(inOptionValues, 0);
                            BitConverter.GetBytes((UInt32)Program.KEEPALIVETIMEOUT * 1000).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy));
                            BitConverter.GetBytes((UInt32)5 * 1000).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 2);
                            workSocket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
                            workSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                        }

                        workSocket.Bind(localPoint);
                        // Allows a backlog of up to 1000 pending connections; the system may cap
                        // it lower.
                        workSocket.Listen(1000);
                        if (ChangeStateMethod != null)
                        {
                            ChangeStateMethod(WorkTypeState.Open);
                        }
                        // Cleared here so a server restarted after StopServer enters the loop
                        // again.
                        isClose = false;
                        while (!isClose)
                        {
                            // The event is reset before BeginAccept, so WaitOne blocks until
                            // listen_Callback sets it. The callback sets it first thing, so the
                            // next accept is posted while the previous connection is still being
                            // handed over. After StopServer closes the socket, the pending accept
                            // completes with an error, the callback still sets the event, and the
                            // loop sees isClose and ends.
                            allDone.Reset();
                            workSocket.BeginAccept(new AsyncCallback(listen_Callback), o);
                            allDone.WaitOne();
                        }
                        break;
                    case MyconnType.UDP:
                    case MyconnType.UDPmul:
                    case MyconnType.UDP_IPv6:
                    case MyconnType.UDPmul_IPv6:
                        isBsdUrgent = false;
                        // Order matters: ConnectServer creates workSocket, and ReceiveData then
                        // binds it and starts reading.
                        ConnectServer();
                        ReceiveData();
                        break;
                }
            }
            catch (SocketException e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Remote Connect to me Error :" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                // When StopServer caused the failure, isClose is already true, so a deliberate
                // shutdown is only logged.
                if (!isClose)
                {
                    if (ChangeStateMethod != null)
                    {
                        ChangeStateMethod(WorkTypeState.Error);
                    }
                    Close();
                    // The modal message box blocks this thread until it is dismissed, so
                    // SocketErrorMethod fires only afterwards.
                    System.Windows.Forms.MessageBox.Show(e.Message);
                    if (SocketErrorMethod != null)
                    {
                        SocketErrorMethod(e);
                    }
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
        }
        //有客户端连接之后的后续处理请求(接收数据)
        private ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// Runs for each completed accept. The event is set before anything can throw, so
        /// StartServer never stays blocked. Any exception, including the one EndAccept throws once
        /// the listening socket is closed, is swallowed.
        /// </summary>
        private void listen_Callback(IAsyncResult ar)
        {
            try
            {
                allDone.Set();
                object o = ar.AsyncState;
                Socket state2 = workSocket.EndAccept(ar);
                if (tcpListenCallBackDelMethod != null)
                {
                    tcpListenCallBackDelMethod(o, state2);
                }
            }
            catch
            {
                return;
            }
        }
        //停止线程
        internal delegate void StopServerDel(object o);
        /// <summary>
        /// Tears down a listener. For TCP only the first call while open acts: isClose is set
        /// before the socket closes so StartServer's loop and catch treat the shutdown as expected,
        /// then stopServerMethod(o) runs and Close is reported. For UDP it defers to
        /// DisConnectServer, which reports state and raises DisConnectedMethod itself, and then
        /// calls stopServerMethod.
        /// </summary>
        internal void StopServer(object o,StopServerDel stopServerMethod)
        {
            if (protocolType == MyconnType.TCP || protocolType==MyconnType.TCP_IPv6)
            {
                if (workSocket != null)
                {
                    try
                    {
                        if (!isClose)
                        {
                            isClose = true;
                            close(workSocket);
                            if (stopServerMethod != null)
                            {
                                // A CanNotFindNodeException escaping this callback is ignored, and
                                // the Close report and log entry after it are then skipped.
                                stopServerMethod(o);
                            }
                            if (ChangeStateMethod != null)
                            {
                                ChangeStateMethod(WorkTypeState.Close);
                            }
                            if (Program.ISLOG)
                            {
                                Log.WriteLog(DateTime.Now.ToString("HH:mm:ss") + "-------Stop Server:" + Program.GetLocalName(this));
                            }
                        }
                    }
                    catch (SocketException e)
                    {
                        Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Stop Server Error:" + e.Message + "(" + Program.GetLocalName(this) + ")");
                        if (ChangeStateMethod != null)
                        {
                            ChangeStateMethod(WorkTypeState.Error);
                        }
                        if (SocketErrorMethod != null)
                        {
                            SocketErrorMethod(e);
                        }
                    }
                    catch (System.ObjectDisposedException)
                    {
                    }
                    catch (CanNotFindNodeException)
                    { }
                    catch (Exception e)
                    {
                        System.Windows.Forms.MessageBox.Show(e.Message);
                        Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Stop Server Error:" + e.Message + "(" + Program.GetLocalName(this) + ")");
                    }
                }

            }
            else
            {
                DisConnectServer();
                if (stopServerMethod != null)
                {
                    stopServerMethod(o);
                }
            }
        }
        #endregion
        #region 发送数据
        /// <summary>
        /// Sends a file as a chain of chunks of at most Buffer_Size bytes: this method reads and
        /// posts the first chunk, and sendFileCallbackByTCP or sendFileCallbackByUDP post the rest.
        /// The branch follows the real socket's ProtocolType, not PType. An empty file reports (0,
        /// true) at once without sending. Because sentCount and sendFileStream are shared fields,
        /// one send per instance can be in flight at a time.
        /// </summary>
        internal void SendData(FileStream fileStream)//发送文件
        {
            sentCount = 0;
            sendFileStream = fileStream;
            try
            {
                Socket sendSocket = workSocket;
                int size=0;
                switch (sendSocket.ProtocolType)
                {
                    case ProtocolType.Tcp:
                        StateObject tcpSendState = new StateObject();
                        tcpSendState.WorkSocket = sendSocket;
                        // A fresh buffer per chunk means a buffer handed to BeginSend is never
                        // refilled before its send finishes.
                        byte[] bytef = new byte[tcpSendState.Buffer_Size];
                        if ((size = sendFileStream.Read(bytef, 0, tcpSendState.Buffer_Size)) > 0)
                        {
                            sendSocket.BeginSend(bytef, 0, size, 0,
                                new AsyncCallback(sendFileCallbackByTCP), tcpSendState);
                        }
                        else
                        {
                            MethodAfterSendStop(0, true);
                            sentCount = 0;
                        }
                        break;
                    case ProtocolType.Udp:
                        StateObject udpSendState = new StateObject();
                        udpSendState.WorkSocket = sendSocket;
                        byte[] byteu = new byte[udpSendState.Buffer_Size];
                        if ((size = sendFileStream.Read(byteu, 0, udpSendState.Buffer_Size)) > 0)
                        {
                            // Each UDP chunk goes to RemotePoint as one datagram, so Buffer_Size
                            // bounds the datagram size.
                            sendSocket.BeginSendTo(byteu, 0, size, 0, remotePoint,
                               new AsyncCallback(sendFileCallbackByUDP), udpSendState);
                        }
                        else
                        {
                            MethodAfterSendStop(0, true);
                            sentCount = 0;
                        }
                        break;
                }
            }
            catch (SocketException e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                close(workSocket);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
                if (SocketErrorMethod != null)
                {
                    SocketErrorMethod(e);
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
            }
        }
        /// <summary>
        /// Sends a byte array by offset into the same array rather than by copied chunks. The first
        /// piece is min(Length, Buffer_Size) bytes, and the callbacks continue from sentCount. An
        /// empty array still posts a zero-byte send; its callback then sees sentCount 0 equal to
        /// Length 0 and reports completion.
        /// </summary>
        internal void SendData(byte[] data)//发送文本
        {
            sentCount = 0;
            sendStringStream = data;
            try
            {
                Socket sendSocket = workSocket;
                int size=0;
                switch (sendSocket.ProtocolType)
                {
                    case ProtocolType.Tcp:
                        StateObject state = new StateObject();
                        state.WorkSocket = sendSocket;

                        if (sendStringStream.Length < state.Buffer_Size)
                        {
                            size = sendStringStream.Length;
                        }
                        else
                        {
                            size = state.Buffer_Size;
                        }
                        sendSocket.BeginSend(sendStringStream, 0, size, 0,
                            new AsyncCallback(sendStringCallbackByTCP), state);
                        break;
                    case ProtocolType.Udp:
                        StateObject udpstate = new StateObject();
                        udpstate.WorkSocket = sendSocket;

                        if (sendStringStream.Length < udpstate.Buffer_Size)
                        {
                            size = sendStringStream.Length;
                        }
                        else
                        {
                            size = udpstate.Buffer_Size;
                        }

                        sendSocket.BeginSendTo(sendStringStream, 0, size, 0, remotePoint,
                            new AsyncCallback(sendStringCallbackByUDP), udpstate);
                        break;
                }
            }
            catch (SocketException e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                close(workSocket);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
                if (SocketErrorMethod != null)
                {
                    SocketErrorMethod(e);
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
            }
        }
        //发送完毕后连续发送回调过程
        private void sendFileCallbackByTCP(IAsyncResult ar)
        {
            // After each TCP chunk the callback reports the chunk's size, adds it to sentCount,
            // honours IsSendStop (report the end, reset the count, clear the flag) and
            // IsSendPause, then reads and posts the next chunk or, at end of file, reports (0,
            // true).
            StateObject state = (StateObject)ar.AsyncState;
            Socket so = state.WorkSocket;
            int size = 0;
            try
            {
                int byteSent = so.EndSend(ar);
                // The per-chunk report comes before the stop check, so a stopped send still
                // reports the chunk that was in flight and then (0, true).
                MethodAfterSendStop(byteSent,false);
                sentCount += byteSent;
                if (isSendStop)
                {
                    MethodAfterSendStop(0,true);
                    sentCount = 0;
                    isSendStop = false;
                    return;
                }
                // The pause is checked after the stop test, so a stop set during a pause takes
                // effect only after one more chunk has been read, sent and completed.
                while (isSendPause)
                {
                    Thread.Sleep(500);
                }
 
                byte[] readByte1 = new byte[state.Buffer_Size];
                // A read of 0 bytes means end of file, which ends the chain.
                if ((size = sendFileStream.Read(readByte1, 0, state.Buffer_Size)) > 0)
                {
                    so.BeginSend(readByte1, 0, size, 0,
                        new AsyncCallback(sendFileCallbackByTCP), state);
                }
                else
                {
                    MethodAfterSendStop(0, true);
                    sentCount = 0;
                }
            }
            catch (SocketException e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                close(workSocket);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
                if (SocketErrorMethod != null)
                {
                    SocketErrorMethod(e);
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
            }
        }
        private void sendFileCallbackByUDP(IAsyncResult ar)
        {
            // UDP counterpart of sendFileCallbackByTCP with the same report, stop, pause and
            // end-of-file rules; each chunk goes to RemotePoint as its own datagram.
            StateObject state = (StateObject)ar.AsyncState;
            Socket so = state.WorkSocket;
            int size = 0;
          
            try
            {
                int byteSent = so.EndSendTo(ar);
                MethodAfterSendStop(byteSent, false);
                sentCount += byteSent;
                if (isSendStop)
                {

                    MethodAfterSendStop(0, true);
                    sentCount = 0;
                    isSendStop = false;
                    return;
                }
                while (isSendPause)
                {
                    Thread.Sleep(500);
                }

               
                byte[] readByte1 = new byte[state.Buffer_Size];
                if ((size = sendFileStream.Read(readByte1, 0, state.Buffer_Size)) > 0)
                {
                    so.BeginSendTo(readByte1, 0, size, 0, remotePoint,
                         new AsyncCallback(sendFileCallbackByUDP), state);
                    
                }
                else
                {
                    MethodAfterSendStop(0, true);
                    sentCount = 0;
                }
            }
            catch (SocketException e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                close(workSocket);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
                if (SocketErrorMethod != null)
                {
                    SocketErrorMethod(e);
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
            }          
        }

        private void sendStringCallbackByTCP(IAsyncResult ar)
        {
            // Continues a byte-array send from offset sentCount, so a short EndSend simply makes
            // the next piece start where the previous one stopped. With Buffer_Size 4096 and 10000
            // bytes: pieces of 4096 and 4096, then 10000 < 4096 + 8192 gives 10000 - 8192 = 1808.
            // After that sentCount is 10000, equal to Length, and completion is reported.
            StateObject state = (StateObject)ar.AsyncState;
            Socket so = state.WorkSocket;
            int size = 0;

            try
            {
                int byteSent = so.EndSend(ar);
                MethodAfterSendStop(byteSent,false);
                sentCount += byteSent;
                if (isSendStop)
                {
                    MethodAfterSendStop(0,true);
                    sentCount = 0;
                    isSendStop = false;
                    return;
                }
                while (isSendPause)
                {
                    Thread.Sleep(500);
                }

                // Completion is detected by exact equality with Length, and it is checked before
                // the next piece is sized.
                if (sendStringStream.Length == sentCount)
                {
                    MethodAfterSendStop(0,true);
                    sentCount = 0;
                    return;
                }

                // The next piece is the remainder when less than a full buffer is left, and a full
                // buffer otherwise.
                if (sendStringStream.Length < state.Buffer_Size + sentCount)
                {
                    size = sendStringStream.Length - (int)sentCount;
                }
                else
                {
                    size = state.Buffer_Size;
                }
                so.BeginSend(sendStringStream, (int)sentCount, size, 0,
                        new AsyncCallback(sendStringCallbackByTCP), state);
            }
            catch (SocketException e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                close(workSocket);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
                if (SocketErrorMethod != null)
                {
                    SocketErrorMethod(e);
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
            }
        }

        private void sendStringCallbackByUDP(IAsyncResult ar)
        {
            // UDP twin of sendStringCallbackByTCP: it uses the same offset arithmetic, but each
            // piece goes to RemotePoint as one datagram.
            StateObject state = (StateObject)ar.AsyncState;
            Socket so = state.WorkSocket;
            int size = 0;

            try
            {
                int byteSent = so.EndSendTo(ar);
                MethodAfterSendStop(byteSent,false);
                sentCount += byteSent;
                if (isSendStop)
                {
                    MethodAfterSendStop(0,true);
                    sentCount = 0;
                    isSendStop = false;
                    return;
                }
                while (isSendPause)
                {
                    Thread.Sleep(500);
                }

                if (sendStringStream.Length == sentCount)
                {
                    MethodAfterSendStop(0,true);
                    sentCount = 0;
                    return;
                }

                if (sendStringStream.Length < state.Buffer_Size + sentCount)
                {
                    size = sendStringStream.Length - (int)sentCount;
                }
                else
                {
                    size = state.Buffer_Size;
                }
                so.BeginSendTo(sendStringStream, (int)sentCount, size, 0, remotePoint,
                         new AsyncCallback(sendStringCallbackByUDP), state);
            }
            catch (SocketException e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                close(workSocket);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
                if (SocketErrorMethod != null)
                {
                    SocketErrorMethod(e);
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------Send Data Error:" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
            }
        }
        #endregion

        #region 连接、关闭服务器
        /// <summary>
        /// Creates workSocket for the configured protocol, under the static lock and only while
        /// WorkType is not Close. TCP binds to LocalPoint and starts an asynchronous connect whose
        /// outcome arrives in Connect_Callback. UDP only creates the socket, prepares
        /// tempRemoteRevEP and reports success at once, leaving binding to ReceiveData.
        /// </summary>
        internal void ConnectServer()//连接远程Server主机
        {
            lock (SynObject)
            {
                if (workType != WorkTypeState.Close)
                {
                    try
                    {
                        switch (protocolType)
                        {
                            #region TCP
                            case MyconnType.TCP:
                            case MyconnType.TCP_IPv6:
                                // The socket's family follows LocalPoint, so RemotePoint has to be
                                // of the same family for the connect to work.
                                workSocket = new Socket(localPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                                workSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
                                if (Program.KEEPALIVETIMEOUT > 5)
                                {
                                    UInt32 dummy = 0;
                                    byte[] inOptionValues = new byte[System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 3];
                                    BitConverter.GetBytes((UInt32)(1)).CopyTo(inOptionValues, 0);
                                    BitConverter.GetBytes((UInt32)Program.KEEPALIVETIMEOUT * 1000).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy)); 
                                    BitConverter.GetBytes((UInt32)5 * 1000).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 2);
                                    workSocket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
                                    workSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                                }

                                workSocket.Bind(localPoint);
                                if (isBsdUrgent)
                                {
                                    workSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.AcceptConnection, true);
                                }
                                // The socket itself is the async state, so Connect_Callback ends
                                // the connect on this exact instance.
                                workSocket.BeginConnect(remotePoint, new AsyncCallback(Connect_Callback), workSocket);
                                break;
                            #endregion

                            #region UDP
                            case MyconnType.UDP:
                            case MyconnType.UDPmul:
                            case MyconnType.UDP_IPv6:
                            case MyconnType.UDPmul_IPv6:
                                workSocket = new Socket(localPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

                                IPEndPoint hostEP;
                                // IPv6 sockets get the IPv6 wildcard. Broadcast exists only in
                                // IPv4, so only the IPv4 branch checks for 255.255.255.255.
                                if (localPoint.AddressFamily == AddressFamily.InterNetworkV6)
                                {
                                    hostEP = new IPEndPoint(IPAddress.IPv6Any, 0);
                                }
                                else
                                {
                                    hostEP = new IPEndPoint(IPAddress.Any, 0);
                                    if (remotePoint != null)
                                    {
                                        if (remotePoint.Address.Equals(IPAddress.Broadcast))
                                        {
                                            // Sending to the limited broadcast address requires
                                            // the Broadcast option; without it SendTo is refused.
                                            workSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                                        }
                                    }
                                }
                                tempRemoteRevEP = (EndPoint)hostEP;
                                if (ConnectedMethod != null)
                                {
                                    // UDP has no handshake, so success is reported as soon as the
                                    // socket exists.
                                    ConnectedMethod(true);
                                }

                                break;
                                #endregion
                        }

                    }
                    catch (SocketException e)
                    {
                        Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------ConnectServer Error :" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                        if (ChangeStateMethod != null)
                        {
                            ChangeStateMethod(WorkTypeState.Error);
                        }
                        ConnectedMethod(false);
                    }
                    catch (System.ObjectDisposedException)
                    {
                    }
                    catch (Exception e)
                    {
                        System.Windows.Forms.MessageBox.Show(e.Message);
                        Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------ConnectServer Error :" + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Finishes a TCP connect. On success it reports Open and calls ConnectedMethod(true). On a
        /// SocketException it closes workSocket, reports Error and calls ConnectedMethod(false).
        /// </summary>
        private void Connect_Callback(IAsyncResult ar)
        {
            Socket so = (Socket)ar.AsyncState;
           
            try
            {
                so.EndConnect(ar);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Open);
                }
                ConnectedMethod(true);
            }
            catch (SocketException e)
            {
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------ConnectServer Error :" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                close(workSocket);
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
                ConnectedMethod(false);
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------ConnectServer Error :" + e.Message);
            }
        }

        /// <summary>
        /// Closes workSocket if there is one, then reports Close for Client or Server mode, Error
        /// for ServerClient, and nothing for any other mode. It then logs when Program.ISLOG is set
        /// and raises DisConnectedMethod. Under close's rules a UDP socket in ServerClient mode
        /// stays open.
        /// </summary>
        internal void DisConnectServer()//断开对方主机Server
        {
            if (workSocket != null)
            {
                try
                {
                    close(workSocket);
                }
                catch (SocketException e)
                {
                    Log.WriteError(DateTime.Now.ToString("HH:mm:ss") + "-------DisConnectServer Error :" + e.Message + " Local:" + Program.GetLocalName(this) + " Remote:" + Program.GetRemoteName(this));
                    if (ChangeStateMethod != null)
                    {
                        ChangeStateMethod(WorkTypeState.Error);
                    }
                    if (SocketErrorMethod != null)
                    {
                        SocketErrorMethod(e);
                    }
                }
                catch (System.ObjectDisposedException)
                {
                }
            }
            if (mode == ModeState.Client || mode == ModeState.Server)
            {
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Close);
                }
            }
            else if (mode == ModeState.ServerClient)
            {
                if (ChangeStateMethod != null)
                {
                    ChangeStateMethod(WorkTypeState.Error);
                }
            }

              if (Program.ISLOG)
            {
                Log.WriteLog(DateTime.Now.ToString("HH:mm:ss") + "-------DisConnectServer :" + Program.GetLocalName(this));
            }
            if (DisConnectedMethod != null)
            {
                DisConnectedMethod();
            }
        }

        /// <summary>
        /// Closes workSocket under close's rules, with no state report and no callback.
        /// </summary>
        internal void Close()
        {
            close(workSocket);
        }

        /// <summary>
        /// Closes s with a zero timeout. When s is workSocket, a UDP socket in ServerClient mode is
        /// left open; any other socket is closed. Every exception is swallowed, so close never
        /// throws.
        /// </summary>
        private void close(Socket s)
        {
            try
            {
                if (s != null)
                {
                    if (s==workSocket)
                    {
                        if (PType == MyconnType.TCP||PType == MyconnType.TCP_IPv6 || Mode != ModeState.ServerClient)
                        {
                            s.Close(0);
                        }
                    }
                    else
                        s.Close(0);
                }
            }
            catch 
            {
            }
            
        }
        #endregion

    }
}
