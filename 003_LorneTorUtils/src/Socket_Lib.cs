/*
 * Declares the callback signatures, the socket kind and role enums, and the settings struct that
 * together describe one socket interface.
 */
using System.Windows.Forms;
using System.Net.Sockets;

namespace LorneTor.Utils
{
    public delegate void CB_Socket_Rx(byte[] buf, int rx_size, int rx_id);
    /// <summary>
    /// Same as CB_Socket_Rx, but also passes the socket object that received the data.
    /// </summary>
    public delegate void CB_Socket_Rx2(object socket, byte[] buf, int rx_size, int rx_id);
    public delegate void CB_Socket_Tx(byte[] buf, int tx_size);
    public delegate void CB_Socket_Remote(object socket, bool connected);

    public enum E_Socket_Type
    {
        SOCK_UDP,
        SOCK_TCP,
    }
    public enum E_Socket_TR
    {
        SOCK_TxRx,
        SOCK_TX,
        SOCK_Server,
        SOCK_Client,
    }
    /// <summary>
    /// Plain value type, so assigning it or passing it copies every setting and callback reference.
    /// </summary>
    public struct S_Interface_Info
    {
        public E_Socket_Type Socket_Type;
        public E_Socket_TR Socket_TR;
        public CB_Socket_Rx CB_Rx_Func;
        public CB_Socket_Rx2 CB_Rx_Func2;
        public CB_Socket_Remote CB_Remote;
        public int Socket_ID;
        public string Own_IP;
        public string Target_IP;
        public int Port;
        public int Options;
        public bool Broadcast;
        public bool MultiLoop;
        public int Buf_Size;
        public bool ReuseAddr;
    }
}
