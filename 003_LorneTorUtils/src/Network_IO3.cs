/*
 * Wraps either a UDP or a TCP socket behind one object, picked by S_Interface_Info.Socket_Type,
 * and hands received bytes to the caller through callbacks. Network_IO3 builds a UDP_Socket or a
 * TCP_Socket in its constructor and leaves the other field null. Sends, status queries and
 * disposal are then forwarded to whichever one was built. UDP_Socket either binds and keeps an
 * asynchronous receive loop going, or connects to a fixed target for sending only. TCP_Socket
 * either listens and accepts on a background thread or connects once as a client. Each receive
 * buffer is re-armed only after the callback returns, so callbacks must finish with the buffer
 * before returning.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace LorneTor.Utils
{
   /// <summary>
   /// 범용 네트웍 통신 클라이언트
   /// 
   /// TCP/IP, UDP/IP에 대한 송,수신부를 하나의 모듈로 사용가능한 네트웍 입출력 모듈입니다.
   /// </summary>
   public class Network_IO3 : IDisposable
   {
      /// <summary>
      /// Text returned by Version().
      /// </summary>
      private string s_Version = "Network_IO3 Class Library 1.0.1";
      private bool disposed = false;
      /// <summary>
      /// Decides which of UDP or TCP is set; the getters below check it before touching a field,
      /// because the other field stays null. The constructor replaces this default with
      /// s_inf.Socket_Type.
      /// </summary>
      private E_Socket_Type Socket_Type = E_Socket_Type.SOCK_UDP;
      private UDP_Socket UDP;
      private TCP_Socket TCP;
      /// <summary>
      /// Prefix added to err_report when the UDP_Socket or TCP_Socket constructor throws.
      /// </summary>
      public const string ERR_STRING = "<NetIO-Failed>\r\n";//debug message

      public string Version() { return s_Version; }
      public bool IsMulticast
      {
         get
         {
            // True only for a UDP instance whose Target_IP was in the multicast range.
            if (Socket_Type == E_Socket_Type.SOCK_UDP) return UDP.IsMulticast;
            return false;
         }
      }
      public int Multicast_TTL
      {
         get
         {
            // Reads the TTL back from the socket; gives -1 for TCP or for non-multicast UDP.
            if (Socket_Type == E_Socket_Type.SOCK_UDP && UDP.IsMulticast)
               return (int)UDP.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive);
            return -1;
         }
      }

      public bool TCP_Server_Connected
      {
         get
         {
            // Always false on a UDP instance; on TCP it reflects the client connect or send state.
            if (Socket_Type == E_Socket_Type.SOCK_TCP) return TCP.Server_Connected;
            return false;
         }
      }
      public int TCP_Client_Count
      {
         get
         {
            // Count of accepted connections that are still open; always 0 on UDP.
            if (Socket_Type == E_Socket_Type.SOCK_TCP) return TCP.Client_Connected_Count;
            return 0;
         }
      }

      /// <summary>
      /// 범용 네트웍 통신 클라이언트 생성자
      /// UDP는 Socket_TR을 Server, Client로 둘 중 하나로 설정하면 Tx 또는 Rx Only로 동작한다.
      /// Client는 연결시 Endpoint Port를 0으로 설정하면 Windows에서 지원하는 읽지 않는 포트로 자동연결 해준다
      /// 
      /// 수신 Callback 함수 사용시 CB_Socket_Rx() 수신 함수가 CB_Rx_Func, Socket Callback 함수가 CB_Rx_Func2에 각각 선언
      /// 되어 있다.
      ///
      ///   - Buf 			: 수신된 Data
      ///   - Recv_Size 	: Buf에 복사된 수신 byte
      ///   - Socket 		: 연결된 상대방 소켓 객체(TCP Only)
      ///   - Socket_ID       : 현재 소켓이 통신에서 Identify 하기 위해 할당받은 ID
      ///   
      /// </summary>
      /// <param name="s_inf"> Socket 정보</param>
      /// <param name="err_report"> 네트웍 동작 상태 정보 출력(정상 기동시 공백임)</param>
      public Network_IO3(ref S_Interface_Info s_inf, ref string err_report)
      {
         // Cleared first so an empty string means success. The socket constructors may still
         // overwrite it with a message without throwing, e.g. for an invalid target IP.
         err_report = "";
         Socket_Type = s_inf.Socket_Type;
         try
         {
            // If this constructor throws (e.g. Bind fails because the port is taken), the field
            // stays null and the Send_Data overloads that check for null return 0.
            if (Socket_Type == E_Socket_Type.SOCK_UDP) UDP = new UDP_Socket(s_inf, ref err_report);
            else TCP = new TCP_Socket(s_inf, ref err_report);
         }
         catch (Exception ex)
         {
            // The exception text is appended after ERR_STRING, so any earlier message is kept.
            err_report += ERR_STRING + ex.Message;
         }
      }

      /// <summary>
      /// Standard dispose pattern; SuppressFinalize stops the finalizer from running again after an
      /// explicit Dispose.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }
      protected virtual void Dispose(bool disposing)
      {
         try
         {
            // The inner sockets are disposed only on the explicit path (disposing true); the
            // finalizer path only sets the flag.
            if (!this.disposed)
            {
               if (disposing)
               {
                  // Frees additional managed resources only. 
                  if (UDP != null) { UDP.Dispose(); UDP = null; }
                  if (TCP != null) { TCP.Dispose(); TCP = null; }
               }
            }
            disposed = true;
         }
         finally
         {
         }
      }
      ~Network_IO3()
      {
         Dispose(false);
      }

      /// <summary>
      /// UDP 송신 대상(IP, Port)을 설정한다.
      /// IP가 유효하지 않으면 무시된다.
      /// </summary>
      /// <param name="ip"> IP 주소</param>
      /// <param name="port"> Port</param>
      public void Set_UDP_Target(string ip, int port)
      {
         // Only meaningful for a UDP instance; an invalid ip leaves the previous target in place.
         UDP.Set_Target(ip, port);
      }

      /// <summary>
      /// 데이터 전송 함수(실행에 따라 자동형변환 UDP, TCP 공용함수)
      /// </summary>
      /// <param name="buf"> 송신 Data buffer 포인터</param>
      /// <param name="size">송신 Data buffer size</param>
      /// <returns>전송 성공시 송신 byte 리턴, 실패시 0 리턴</returns>
      public int Send_Data(byte[] buf, int size)
      {
         // Sends from the start of buf.
         return Send_Data(buf, 0, size);
      }

      public int Send_Data(byte[] buf, int offset, int size)
      {
         // Returns 0 when the socket for this type was never created.
         if (Socket_Type == E_Socket_Type.SOCK_UDP)
         {
            if (UDP != null) return UDP.Send_Data(buf, offset, size);
         }
         else
         {
            if (TCP != null) return TCP.Send_Data(buf, offset, size);
         }

         return 0;
      }

      public int Send_Data(object socket, byte[] buf, int size)
      {
         return Send_Data(socket, buf, 0, size);
      }
      public int Send_Data(object socket, byte[] buf, int offset, int size)
      {
         // The socket argument matters only for TCP, where it picks the accepted connection or the
         // client socket. For UDP it is ignored and data goes to the configured target.
         if (Socket_Type == E_Socket_Type.SOCK_TCP) return TCP.Send_Data(socket, buf, offset, size);
         else return UDP.Send_Data(buf, offset, size);
      }
      public int Send_Data(IPEndPoint iep, byte[] buf, int size)
      {
         return Send_Data(iep, buf, 0, size);
      }
      public int Send_Data(IPEndPoint iep, byte[] buf, int offset, int size)
      {
         // An explicit endpoint is only honored for UDP; a TCP instance sends nothing and returns
         // 0.
         if (Socket_Type == E_Socket_Type.SOCK_UDP) return UDP.Send_Data(iep, buf, offset, size);
         return 0;
      }

      /// <summary>
      /// Network_IO3 에 등록된 Socket 정보를 Return 한다
      /// </summary>
      /// <param name="title">debug message 제목</param>
      /// <returns>Debug message</returns>
      public string Debug_Net(string title)
      {
         // For title "Main" on a UDP instance this gives "Main : SOCK_UDP\r\n".
         string str = title + " : ";
         str += Socket_Type.ToString() + "\r\n";

         return str;
      }

      /// <summary>
      /// IP format valid value check
      /// 0.0.0.0 - 255.255.255.255
      /// </summary>
      /// <param name="addr"></param>
      /// <returns></returns>
      public static bool IsValidIP(string addr)
      {
         IPAddress ip;
         bool isValidIP = false;

         // Null or empty strings are rejected up front. Anything else IPAddress.TryParse accepts
         // counts as valid, IPv6 text included.
         if (String.IsNullOrEmpty(addr)) isValidIP = false;
         else isValidIP = IPAddress.TryParse(addr, out ip);

         return isValidIP;
      }

      /// <summary>
      /// IP is on multicast range
      /// </summary>
      /// <param name="addr"></param>
      /// <returns></returns>
      public static bool IsMulticastIP(string addr)
      {
         if (IsValidIP(addr) == false) return false;
         IPAddress ip = IPAddress.Parse(addr);
         Byte firstByte = ip.GetAddressBytes()[0];

         if (firstByte >= 224 && firstByte <= 239) return true;
         return false;
      }

      /// <summary>
      /// IP is on Broadcast Range
      /// </summary>
      /// <param name="addr"></param>
      /// <returns></returns>
      public static bool IsBroadcastIP(string addr)
      {
         if (IsValidIP(addr) == false) return false;
         IPAddress ip = IPAddress.Parse(addr);
         if ((ip == IPAddress.Broadcast) || (ip.GetAddressBytes()[3] == 255)) return true;
         return false;
      }

      /// <summary>
      /// Host is LocalHost
      /// </summary>
      /// <param name="host"></param>
      /// <returns></returns>
      public static bool IsLocalhostIP(string host)
      {
         try
         {
            // The host may be a name or IP text. It is resolved through DNS and compared with this
            // machine's own addresses. Any resolution error falls through to false.
            IPAddress[] hostIPs = Dns.GetHostAddresses(host);
            IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

            foreach (var hostIP in hostIPs)
            {
               // is localhost
               if (IPAddress.IsLoopback(hostIP)) return true;

               // is local address
               foreach (var localIP in localIPs)
               {
                  if (hostIP.Equals(localIP)) return true;
               }//end of foreach
            }//end of foreach
         }
         catch
         { }

         return false;
      }

      /// <summary>
      /// Get Local PC IPv4 Address
      /// </summary>
      /// <returns>IPv4 address array or empty array</returns>
      public static string[] GetLocalIPv4()
      {
         System.Collections.ArrayList list = new System.Collections.ArrayList();
         try
         {
            // Inspect network interface ip addresses for an ip V4 addresses.
            foreach (IPAddress hostIP in Dns.GetHostAddresses(Dns.GetHostName()))
            {
               // Only IPv4 entries are kept, loopback excluded. A DNS failure yields an empty
               // array rather than an exception.
               if (hostIP.AddressFamily != AddressFamily.InterNetwork) continue;
               if (!hostIP.IsIPv6LinkLocal && !IPAddress.IsLoopback(hostIP)) list.Add(hostIP.ToString());
            }
         }
         catch
         { }

         return (string[])list.ToArray(typeof(string));
      }

      /// <summary>
      /// Get socket information
      /// </summary>
      /// <param name="socket"> socket handle</param>
      /// <param name="remote_ip">remote ip</param>
      /// <param name="remote_port"> remote port</param>
      /// <param name="local_ip"> local ip</param>
      /// <param name="local_port"> local port</param>
      public static void GetSocketInfo(object socket, ref string remote_ip, ref int remote_port, ref string local_ip, ref int local_port)
      {
         // Exact type match. A derived socket such as UDP_Socket or TCP_Socket is rejected, and
         // the ref outputs are left unchanged.
         if (socket.GetType() != typeof(Socket)) return;

         Socket sock = (Socket)socket;
         IPEndPoint iep_remote = sock.RemoteEndPoint as IPEndPoint;
         IPEndPoint iep_local = sock.LocalEndPoint as IPEndPoint;

         // Needs a connected socket, since RemoteEndPoint supplies the remote values.
         remote_ip = iep_remote.Address.ToString();
         remote_port = iep_remote.Port;
         local_ip = iep_local.Address.ToString();
         local_port = iep_local.Port;
      }
   }//end of class


   /// <summary>
   /// UDP socket that, in SOCK_TxRx mode, binds its own port and receives asynchronously. In any
   /// other mode it only connects to the target for sending.
   /// </summary>
   internal class UDP_Socket : Socket
   {
      public bool IsMulticast { get { return Multicast; } }
      /// <summary>
      /// Text of the sender of the most recent datagram, updated on every receive.
      /// </summary>
      string Remoter = "";
      IPEndPoint iepTarget = null;//destination ep
      IPEndPoint iepOwn = null;//own ep
      AsyncCallback asyncCallBack;
      EndPoint epRemote;
      CB_Socket_Rx CB_Receive1;
      CB_Socket_Rx2 CB_Receive2;
      S_Interface_Info Sock_Info;
      /// <summary>
      /// Starts at 4096 bytes and is replaced only when Buf_Size is larger, so it never shrinks.
      /// </summary>
      byte[] rx_Buf = new byte[4096];
      bool disposed = false;
      bool Multicast = false;
      /// <summary>
      /// Overridden by s_inf.Options when positive. The byte cast wraps larger values, e.g. Options
      /// 300 gives a TTL of 44.
      /// </summary>
      byte Multi_TTL = 64;
      MulticastOption multiOption;

      public UDP_Socket(S_Interface_Info s_inf, ref string err_report) : base(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
      {
         CB_Receive1 = s_inf.CB_Rx_Func;
         CB_Receive2 = s_inf.CB_Rx_Func2;
         //UDP err message prohibit
         uint IOC_IN = 0x80000000;
         uint IOC_VENDOR = 0x18000000;
         uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;
         // On Windows NT, passing false through this Winsock control code stops an ICMP
         // port-unreachable reply from surfacing as a connection-reset error on later receives.
         if (Environment.OSVersion.Platform == PlatformID.Win32NT) IOControl(unchecked((int)SIO_UDP_CONNRESET), new byte[] { Convert.ToByte(false) }, null);
         //

         if (s_inf.Buf_Size > rx_Buf.Length) rx_Buf = new byte[s_inf.Buf_Size];

         // Broadcast
         if (s_inf.Broadcast == true)
         {
            this.iepTarget = new IPEndPoint(Network_IO3.IsBroadcastIP(s_inf.Target_IP) ? IPAddress.Parse(s_inf.Target_IP) : IPAddress.Broadcast, s_inf.Port);
            EnableBroadcast = true;
         }
         else
         {
            // An invalid target leaves iepTarget null, so sends return 0, but the receive side
            // below is still set up.
            if (Network_IO3.IsValidIP(s_inf.Target_IP)) this.iepTarget = new IPEndPoint(IPAddress.Parse(s_inf.Target_IP), s_inf.Port);
            else err_report = "Invalid Target IP Address : " + s_inf.Target_IP + " => Stopped Tx\r\n";
         }

         // Multicast
         if (Network_IO3.IsMulticastIP(s_inf.Target_IP))
         {
            // Multicast is detected from Target_IP alone, regardless of the Broadcast flag.
            Multicast = true;
            if (s_inf.Options > 0) Multi_TTL = (byte)s_inf.Options;
            // Joins on the Own_IP interface when that is valid, otherwise on any interface.
            multiOption = new MulticastOption(IPAddress.Parse(s_inf.Target_IP), Network_IO3.IsValidIP(s_inf.Own_IP) ? IPAddress.Parse(s_inf.Own_IP) : IPAddress.Any);
            MulticastLoopback = s_inf.MultiLoop;
            // The TTL is applied even in Tx-only mode, where membership is never added.
            SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, Multi_TTL);
         }

         // Only SOCK_TxRx binds and receives; SOCK_Server and SOCK_Client both behave as
         // transmit-only here.
         if (s_inf.Socket_TR == E_Socket_TR.SOCK_TxRx)
         {
            asyncCallBack = new AsyncCallback(asyncReceiver);

            // Binds to Own_IP on Port, or to every local interface when Own_IP is not a valid
            // address.
            if (Network_IO3.IsValidIP(s_inf.Own_IP)) iepOwn = new IPEndPoint(IPAddress.Parse(s_inf.Own_IP), s_inf.Port);
            else iepOwn = new IPEndPoint(IPAddress.Any, s_inf.Port);

            // ReuseAddress has to be set before Bind to take effect.
            SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, s_inf.ReuseAddr);
            Bind(iepOwn);

            if (Multicast)
            {
               // Membership is added only after Bind, on the bound socket.
               SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, multiOption);
            }

            // Wildcard endpoint that EndReceiveFrom overwrites with each sender's address.
            epRemote = new IPEndPoint(IPAddress.Any, 0);
            // Starts the receive loop; asyncReceiver posts the next receive after every
            // completion.
            BeginReceiveFrom(rx_Buf, 0, rx_Buf.Length, SocketFlags.None, ref epRemote, asyncCallBack, this);
         }
         else
         {
            // Connecting a UDP socket fixes its default peer. Send_Data still passes iepTarget
            // explicitly to SendTo.
            if (iepTarget != null) Connect(iepTarget);
         }

         Sock_Info = s_inf;
      }
      ~UDP_Socket()
      {
         Dispose(true);
         this.disposed = true;
      }

      /// <summary>
      /// disposed is set before Close so the pending receive, which fails once the socket closes,
      /// ends silently. Membership is dropped while the socket is still open.
      /// </summary>
      public void Dispose()
      {
         this.disposed = true;
         if (Multicast) SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, multiOption);
         if (Connected) Shutdown(SocketShutdown.Both);
         Close();
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// 수신 처리 콜백 함수
      /// </summary>
      /// <param name="ar"></param>
      void asyncReceiver(IAsyncResult ar)
      {
         int read = 0;

         try
         {
            // Also writes the sender's address into epRemote.
            read = EndReceiveFrom(ar, ref epRemote);
            Remoter = epRemote.ToString();

            if (read > 0)
            {
               // For UDP, CB_Rx_Func takes priority. CB_Rx_Func2 is called only when the first is
               // null, and its socket argument is null.
               if (CB_Receive1 != null) CB_Receive1(rx_Buf, read, Sock_Info.Socket_ID);
               else if (CB_Receive2 != null) CB_Receive2(null, rx_Buf, read, Sock_Info.Socket_ID);
            }

            // Re-armed with the same rx_Buf, which is why callbacks must not keep the buffer.
            BeginReceiveFrom(rx_Buf, 0, rx_Buf.Length, SocketFlags.None, ref epRemote, asyncCallBack, this);
         }
         catch (Exception ex)
         {
            // The catch does not re-post a receive, so after an error reception stops. The message
            // box appears only if the socket was not disposed.
            if (!disposed) System.Windows.Forms.MessageBox.Show(ex.Message + "\r\n" + "네트워크를 다시 시작하십시오", "UDP 수신 에러");
         };
      }

      public void Set_Target(string ip, int port)
      {
         // An invalid ip keeps the old target, but the reconnect below still runs.
         if (Network_IO3.IsValidIP(ip)) iepTarget = new IPEndPoint(IPAddress.Parse(ip), port);
         // A connected (Tx-only) socket is reconnected so its default peer matches the new target.
         if (Connected) Connect(iepTarget);//Tx Only는 연결된 대상으로만 송신되므로 다시 연결
      }

      public int Send_Data(byte[] buf, int offset, int size)
      {
         return Send_Data(iepTarget, buf, offset, size);
      }

      public int Send_Data(IPEndPoint iep, byte[] buf, int offset, int size)
      {
         int send = 0;
         // No target, either invalid or never set, means nothing is sent and 0 is returned.
         if (iep == null) return send;

         try
         {
            // Any SendTo exception is turned into a return value of 0.
            send = SendTo(buf, offset, size, SocketFlags.None, iep);
         }
         catch (Exception)
         {
            send = 0;
         }

         return send;
      }
   }//end of class UDP_Socket



   /// <summary>
   /// TCP socket that acts as a listening server, accepting many peers, or as a single client
   /// connection, depending on Socket_TR.
   /// </summary>
   internal class TCP_Socket : Socket
   {
      public bool Server_Connected { get { return Svr_Connected; } }
      public int Client_Connected_Count { get { return Accept_Count; } }

      private IPEndPoint iepTarget = null;//destination ep
      private IPEndPoint iepOwn = null;//own ep
      private CB_Socket_Rx CB_Receive1;
      private CB_Socket_Rx2 CB_Receive2;
      private CB_Socket_Remote CB_Remote;
      private S_Interface_Info Sock_Info;
      /// <summary>
      /// Background thread that keeps one BeginAccept outstanding at a time.
      /// </summary>
      private System.Threading.Thread taskAccept = null;

      private int Accept_Count = 0;
      /// <summary>
      /// Listen backlog; replaced by s_inf.Options when that is positive.
      /// </summary>
      private int Listen_Count = 100;//default connection pool
      private bool Svr_Connected = false;
      /// <summary>
      /// Stays 0 unless Buf_Size is positive; StateObject then falls back to its 1024-byte minimum.
      /// </summary>
      private int Buffer_Size = 0;
      private bool disposed = false;

      /// <summary>
      /// Blocks threadAccept until asyncAccepter signals that the current accept has completed.
      /// </summary>
      private System.Threading.ManualResetEvent allDone = new System.Threading.ManualResetEvent(false);
      /// <summary>
      /// State object for reading client data asynchronously
      /// </summary>
      private class StateObject
      {
         // Client Socket.
         public Socket workSocket = null;
         // Receive buffer.
         public byte[] buffer = new byte[BufferSize];//protocol message buffer
         /// <summary>
         /// BufferSize is static, so an enlargement applies to every later StateObject. For
         /// example, after one request for 4096, a later request for 0 still gets 4096 bytes.
         /// </summary>
         public StateObject(int buf_size)
         {
            if (buf_size > BufferSize) { BufferSize = buf_size; buffer = new byte[BufferSize]; }
         }
         // Size of receive buffer.
         public static int BufferSize = 1024;
      }

      public TCP_Socket(S_Interface_Info s_inf, ref string err_report) : base(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
      {
         CB_Receive1 = s_inf.CB_Rx_Func;
         CB_Receive2 = s_inf.CB_Rx_Func2;
         CB_Remote = s_inf.CB_Remote;

         if (s_inf.Buf_Size > Buffer_Size) Buffer_Size = s_inf.Buf_Size;

         // SOCK_TxRx and any other value are rejected; the object is then returned with no bind or
         // connect.
         if (s_inf.Socket_TR != E_Socket_TR.SOCK_Server && s_inf.Socket_TR != E_Socket_TR.SOCK_Client)
         {
            err_report = "Invalid TCP Type : " + s_inf.Socket_TR.ToString() + " => Stopped TCP Socket.\r\n";
            return;
         }

         if (s_inf.Socket_TR == E_Socket_TR.SOCK_Server)
         {
            Listen_Count = s_inf.Options > 0 ? s_inf.Options : Listen_Count;

            if (Network_IO3.IsValidIP(s_inf.Own_IP)) iepOwn = new IPEndPoint(IPAddress.Parse(s_inf.Own_IP), s_inf.Port);
            else iepOwn = new IPEndPoint(IPAddress.Any, s_inf.Port);

            // Bind, Listen and the thread start share one try. On failure err_report explains it
            // and no accept thread runs.
            try
            {
               Bind(iepOwn);
               Listen(Listen_Count);

               ThreadStart task_ThreadStart = new ThreadStart(threadAccept);
               taskAccept = new System.Threading.Thread(task_ThreadStart);
               taskAccept.IsBackground = true;
               taskAccept.Start();
            }
            catch (Exception ex)
            {
               err_report = "TCP Server Failed : " + ex.Message + " => Stopped Server\r\n";
            }
         }
         else
         {
            if (Network_IO3.IsValidIP(s_inf.Target_IP)) iepTarget = new IPEndPoint(IPAddress.Parse(s_inf.Target_IP), s_inf.Port);
            else err_report = "Invalid Target IP Address : " + s_inf.Target_IP + " => Stopped Client\r\n";
            // The connection completes in asyncConnecter, so Server_Connected stays false until it
            // succeeds.
            BeginConnect(iepTarget, new AsyncCallback(asyncConnecter), this);
         }

         Sock_Info = s_inf;
      }
      ~TCP_Socket()
      {
         Dispose(true);
         disposed = true;
      }

      public void Dispose()
      {
         disposed = true;
         // Aborting the thread ends the accept loop. Close then shuts the listener even though it
         // is never in a connected state.
         if (taskAccept != null) taskAccept.Abort();
         if (Connected) Shutdown(SocketShutdown.Both);
         Close();//Server(listener)는 연결 상태가 아니어도 닫음
         GC.SuppressFinalize(this);
      }

      private void threadAccept()
      {
         while (true)
         {
            // Reset, post one accept, then wait. The loop cannot post a second accept before the
            // first completes.
            allDone.Reset();
            BeginAccept(new AsyncCallback(asyncAccepter), this);
            allDone.WaitOne();
         }
      }

      void asyncAccepter(IAsyncResult ar)
      {
         // Signaled first so the accept loop is released even when the code below returns early or
         // throws.
         allDone.Set();
         if (disposed) return;//Dispose로 listener가 닫힘
         // AsyncState is this listener, passed by BeginAccept.
         Socket listener = (Socket)ar.AsyncState;
         Socket Accept_Skt = listener.EndAccept(ar);
         // CB_Remote gets true on connect here and false on disconnect in asyncReceiver.
         if (CB_Remote != null) CB_Remote(Accept_Skt, true);
         // Each accepted connection gets its own StateObject, so peers never share a receive
         // buffer.
         StateObject state = new StateObject(Buffer_Size);

         state.workSocket = Accept_Skt;
         Accept_Skt.BeginReceive(state.buffer, 0, state.buffer.Length, SocketFlags.None, new AsyncCallback(asyncReceiver), state);
         Interlocked.Increment(ref Accept_Count);
      }

      void asyncConnecter(IAsyncResult ar)
      {
         try
         {
            Socket client = (Socket)ar.AsyncState;
            // Throws if the connect failed; the catch then leaves Server_Connected false and makes
            // no retry.
            client.EndConnect(ar);
            StateObject state = new StateObject(Buffer_Size);

            state.workSocket = client;
            client.BeginReceive(state.buffer, 0, state.buffer.Length, SocketFlags.None, new AsyncCallback(asyncReceiver), state);

            Svr_Connected = true;
         }
         catch (Exception)
         {
            Svr_Connected = false;
         }
      }

      void asyncReceiver(IAsyncResult ar)
      {
         int read = 0;
         StateObject state = (StateObject)ar.AsyncState;
         Socket sock = state.workSocket;

         try
         {
            read = sock.EndReceive(ar);

            // A read of 0 means the peer closed. A SocketException is thrown so the catch below
            // handles it as a disconnect with read still 0.
            if (read > 0)
            {
               // For TCP the order is reversed from UDP: CB_Rx_Func2, which receives the socket,
               // takes priority over CB_Rx_Func.
               if (CB_Receive2 != null) CB_Receive2(sock, state.buffer, read, Sock_Info.Socket_ID);//Socket Rx 처리를 위함
               else if (CB_Receive1 != null) CB_Receive1(state.buffer, read, Sock_Info.Socket_ID);//Upward Compatibility를 위함

            }
            else throw new SocketException((int)SocketError.Disconnecting);//상대방이 연결을 끊음

            // Re-arms the same buffer after the callback has returned.
            sock.BeginReceive(state.buffer, 0, state.buffer.Length, SocketFlags.None, new AsyncCallback(asyncReceiver), state);
         }
         catch (Exception)
         {//rx error
            if (!disposed)
            {
               // An error after data was read, e.g. a callback that threw, on a still-connected
               // socket resumes receiving. Anything else counts as a disconnect.
               if (sock.Connected && read > 0)
               {
                  try
                  {
                     sock.BeginReceive(state.buffer, 0, state.buffer.Length, SocketFlags.None, new AsyncCallback(asyncReceiver), state);
                  }
                  catch { }
               }
               else
               {
                  // On a server, the peer is reported and the open-connection count drops. On a
                  // client, only the connected flag is cleared.
                  if (Sock_Info.Socket_TR == E_Socket_TR.SOCK_Server)
                  {
                     if (CB_Remote != null) CB_Remote(sock, false);//remoter disconnect action
                     Interlocked.Decrement(ref Accept_Count);
                  }
                  else Svr_Connected = false;
               }//end of else
            }
         }
      }

      public int Send_Data(byte[] buf, int offset, int size)
      {
         // Passes this socket itself, which is the connected socket in client mode.
         return Send_Data(this, buf, offset, size);
      }
      public int Send_Data(object socket, byte[] buf, int offset, int size)
      {
         int send = 0;
         // Accepts this class itself or a plain Socket such as an accepted connection. Any other
         // type returns 0.
         if (!socket.GetType().Equals(this.GetType()) && !socket.GetType().Equals(typeof(Socket))) return send;

         try
         {
            Socket sock = (Socket)socket;
            // In client mode, each send refreshes Server_Connected from the socket's Connected
            // state.
            if (Sock_Info.Socket_TR == E_Socket_TR.SOCK_Client) Svr_Connected = sock.Connected;
            send = sock.Send(buf, offset, size, SocketFlags.None);
         }
         catch (Exception)
         {//tx error
            // Any Send exception is reported as 0 bytes sent.
            send = 0;
         }

         return send;
      }
   }//end of class TCP_Socket
}//end of namespace
