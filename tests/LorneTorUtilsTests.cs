/*
 * Tests the LorneTor.Utils helpers. One class covers AES_256 round trips, Data_Recorder record
 * files, INI_File values, Key_Lock and Registry_Handle. A second class covers Network_IO3 UDP and
 * TCP sockets, whose tests poll with short sleeps because receive callbacks run on other threads.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LorneTor.Utils;
using Microsoft.Win32;
using Xunit;

public class LorneTorUtilsTests
{
    [Fact]
    public void AES_256_Decrypts_Only_With_Its_Key()
    {
        // MakeKey takes an array of seed strings, the shape IRIS_Util.Get_Seed produces as a seed
        // and a number string.
        string key = AES_256.MakeKey(new[] { "seed", "190828" });
        string secret = AES_256.Encrypt("비밀 text", key);

        Assert.Equal("비밀 text", AES_256.Decrypt(secret, key));
        // A plain short string also works as a key, as long as the same string is used for Encrypt
        // and Decrypt.
        Assert.Equal("plain", AES_256.Decrypt(AES_256.Encrypt("plain", "short key"), "short key"));
        string other = null;
        // A wrong key may throw CryptographicException or return garbage. In the first case other
        // stays null, so either outcome passes the NotEqual below.
        try { other = AES_256.Decrypt(secret, AES_256.MakeKey(new[] { "other" })); }
        catch (CryptographicException) { }
        Assert.NotEqual("비밀 text", other);
    }

    struct S_Sample
    {
        public int    A;
        public double B;
    }

    [Fact]
    public void Data_Recorder_Reads_Records_Back_In_Order_And_The_Last()
    {
        string path = Path.GetTempFileName();
        // A fixed time lets each read-back timestamp be compared exactly: record n must carry t0
        // plus n-1 seconds.
        DateTime t0 = new DateTime(2026, 12, 13, 10, 20, 30);
        S_Sample sample = new S_Sample { A = 7, B = 2.5 };
        // Write_RecData returns a positive value on success. Each call appends a record carrying
        // its data, its id and its time.
        Assert.True(Data_Recorder.Write_RecData(path, sample, 1, t0) > 0);
        Data_Recorder.Write_RecData(path, new byte[] { 1, 2, 3 }, 2, t0.AddSeconds(1));
        Data_Recorder.Write_RecData(path, new byte[] { 4, 5 }, 3, t0.AddSeconds(2));

        object data = null;
        int id = 0, offset = 0, count = 0;
        DateTime time = DateTime.MinValue;
        // Read_RecData advances offset past the record it reads and returns a positive value while
        // one was read, so this loop runs exactly three times and ids come back as 1, 2, 3.
        while (Data_Recorder.Read_RecData(path, ref data, ref id, ref time, ref offset) > 0)
        {
            count++;
            Assert.Equal(count, id);
            Assert.Equal(t0.AddSeconds(count - 1), time);
            // A struct comes back as raw data, and Convert_RecData rebuilds it as the given type;
            // byte arrays come back as written.
            if (count == 1) Assert.Equal(sample, (S_Sample)Data_Recorder.Convert_RecData(data, typeof(S_Sample)));
            if (count == 2) Assert.Equal(new byte[] { 1, 2, 3 }, data);
        }
        Assert.Equal(3, count);

        // Read_LastRecData returns the final record (id 3) without walking offsets from the start.
        Assert.True(Data_Recorder.Read_LastRecData(path, ref data, ref id, ref time) > 0);
        Assert.Equal(3, id);
        Assert.Equal(t0.AddSeconds(2), time);
        Assert.Equal(new byte[] { 4, 5 }, data);
    }

    [Fact]
    public void INI_File_Writes_And_Reads_Sections()
    {
        // A new GUID name guarantees the file starts absent.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
        INI_File.IniWriteValue(path, "draw", "PenColor", "110,95,255");
        INI_File.IniWriteValue(path, "Document", "autoLayout", "True");
        INI_File.IniWriteValue(path, "draw", "isFilled", "True");
        // Writing an existing key replaces its value, so PenColor reads back as "0,0,0", and other
        // keys in the section keep theirs.
        INI_File.IniWriteValue(path, "draw", "PenColor", "0,0,0");

        Assert.Equal("0,0,0", INI_File.IniReadValue(path, "draw", "PenColor"));
        Assert.Equal("True", INI_File.IniReadValue(path, "draw", "isFilled"));
        Assert.Equal("True", INI_File.IniReadValue(path, "Document", "autoLayout"));
        // A missing key or a missing file reads as an empty string, not null.
        Assert.Equal("", INI_File.IniReadValue(path, "Document", "missing"));
        Assert.Equal("", INI_File.IniReadValue(path + ".none", "draw", "PenColor"));
    }

    [Fact]
    public void Key_Lock_Refuses_A_Program_Without_GDDS()
    {
        Assert.False(Key_Lock.Check_License(false));
    }

    [Fact]
    public void Registry_Handle_Sets_Gets_And_Finds_Keys()
    {
        // The subkey inner is created so Get_SubKeyNames has a child to list. Find_Key_Path
        // searches under the root for proofs_test and returns its parent's full path, here
        // HKEY_CURRENT_USER\software.
        Registry.CurrentUser.CreateSubKey("software\\proofs_test\\inner").Close();
        Registry_Handle reg = new Registry_Handle();
        reg.Set_SubValue(Registry.CurrentUser, "software\\proofs_test", "name", "value");

        Assert.Equal("value", reg.Get_SubValue(Registry.CurrentUser, "software\\proofs_test", "name"));
        Assert.Contains("inner", reg.Get_SubKeyNames(Registry.CurrentUser, "software\\proofs_test"));
        Assert.Contains("name", reg.Get_SubValueNames(Registry.CurrentUser, "software\\proofs_test"));
        Assert.Equal(Registry.CurrentUser.Name + "\\software", reg.Find_Key_Path(Registry.CurrentUser, "proofs_test"));
    }
}

public class NetworkTests
{
    /// <summary>
    /// Fills S_Interface_Info and builds a Network_IO3. The constructor reports failure through
    /// err, and the assertion requires err to be empty exactly when opened is true.
    /// </summary>
    static Network_IO3 Open(E_Socket_Type type, E_Socket_TR tr, int port, CB_Socket_Rx rx, CB_Socket_Rx2 rx2,
        int buf_size = 0, string own_ip = "127.0.0.1", string target_ip = "127.0.0.1", int options = 0, bool opened = true)
    {
        S_Interface_Info inf = new S_Interface_Info();
        string err = "";
        inf.Socket_Type = type;
        inf.Socket_TR   = tr;
        inf.Own_IP      = own_ip;
        inf.Target_IP   = target_ip;
        inf.Port        = port;
        inf.Buf_Size    = buf_size;
        inf.Options     = options;
        inf.CB_Rx_Func  = rx;
        inf.CB_Rx_Func2 = rx2;
        Network_IO3 net = new Network_IO3(ref inf, ref err);
        Assert.Equal(opened, err == "");
        return net;
    }

    /// <summary>
    /// Polls up to 100 times 50 ms, about 5 seconds. The callers' locals are captured by their
    /// callback lambdas, so ref reaches the same variable the callback writes.
    /// </summary>
    static string Wait(ref string received)
    {
        for (int i = 0; i < 100 && received == null; i++) Thread.Sleep(50);
        return received;
    }

    [Fact]
    public void UDP_Sends_A_Datagram_To_A_Receiver()
    {
        string received = null;
        // Opening and disposing a receiver first checks that Dispose frees the port: the next Open
        // on 47301 asserts success.
        Open(E_Socket_Type.SOCK_UDP, E_Socket_TR.SOCK_TxRx, 47301, (buf, size, id) => { }, null).Dispose();
        Network_IO3 rx = Open(E_Socket_Type.SOCK_UDP, E_Socket_TR.SOCK_TxRx, 47301, (buf, size, id) => received = Encoding.ASCII.GetString(buf, 0, size), null);
        Network_IO3 tx = Open(E_Socket_Type.SOCK_UDP, E_Socket_TR.SOCK_TX, 47301, null, null);

        // Send_Data returns the number of bytes sent, 5 for "hello".
        Assert.Equal(5, tx.Send_Data(Encoding.ASCII.GetBytes("hello"), 5));
        Assert.Equal("hello", Wait(ref received));

        // multicast sender (nothing is sent): no own IP means any, and the TTL option is applied
        Assert.Equal(5, Open(E_Socket_Type.SOCK_UDP, E_Socket_TR.SOCK_TX, 47301, null, null, own_ip: "", target_ip: "239.1.2.3", options: 5).Multicast_TTL);
    }

    [Fact]
    public void TCP_Server_Replies_To_Its_Client()
    {
        string reply = null;
        Network_IO3 server = null;
        Open(E_Socket_Type.SOCK_TCP, E_Socket_TR.SOCK_Server, 47302, null, null).Dispose();
        // The server callback gets the sending client's socket and replies on it. 7 is the length
        // of "re:ping". The lambda reads server only when data arrives, after the assignment.
        server = Open(E_Socket_Type.SOCK_TCP, E_Socket_TR.SOCK_Server, 47302, null,
            (socket, buf, size, id) => server.Send_Data(socket, Encoding.ASCII.GetBytes("re:" + Encoding.ASCII.GetString(buf, 0, size)), 7));
        // A third server on the busy port must fail, leaving err non-empty.
        Open(E_Socket_Type.SOCK_TCP, E_Socket_TR.SOCK_Server, 47302, null, null, opened: false);
        Network_IO3 client = Open(E_Socket_Type.SOCK_TCP, E_Socket_TR.SOCK_Client, 47302, (buf, size, id) => reply = Encoding.ASCII.GetString(buf, 0, size), null, buf_size: 8192);

        for (int i = 0; i < 100 && !client.TCP_Server_Connected; i++) Thread.Sleep(50);
        Assert.Equal(4, client.Send_Data(Encoding.ASCII.GetBytes("ping"), 4));
        Assert.Equal("re:ping", Wait(ref reply));
        Assert.Equal(1, server.TCP_Client_Count);

        // A second client with a larger buffer brings the count to 2. After client is disposed,
        // the server must drop back to 1, which the loop at 783 waits up to 5 seconds for.
        Network_IO3 larger = Open(E_Socket_Type.SOCK_TCP, E_Socket_TR.SOCK_Client, 47302, null, null, buf_size: 16384);
        for (int i = 0; i < 100 && !larger.TCP_Server_Connected; i++) Thread.Sleep(50);
        reply = null;
        client.Send_Data(Encoding.ASCII.GetBytes("ping"), 4);
        Assert.Equal("re:ping", Wait(ref reply));
        client.Dispose();
        for (int i = 0; i < 100 && server.TCP_Client_Count > 1; i++) Thread.Sleep(50);
        Assert.Equal(1, server.TCP_Client_Count);
        larger.Dispose();
        server.Dispose();
    }

    [Fact]
    public void Program_With_A_TCP_Server_Exits()
    {
        int exit_code;
        // csharp.exe evaluates a snippet that opens a TCP server and returns. Exit code 0 means
        // the process ended on its own; Mono_Process kills it after 60 seconds and reports -1.
        Mono_Process.Run("/usr/lib/mono/4.5/csharp.exe -r:LorneTorUtils.dll -e \"var inf = new LorneTor.Utils.S_Interface_Info(); string err = \\\"\\\"; " +
            "inf.Socket_Type = LorneTor.Utils.E_Socket_Type.SOCK_TCP; inf.Socket_TR = LorneTor.Utils.E_Socket_TR.SOCK_Server; inf.Own_IP = \\\"127.0.0.1\\\"; inf.Port = 47303; " +
            "new LorneTor.Utils.Network_IO3(ref inf, ref err);\"", out exit_code);
        Assert.Equal(0, exit_code);
    }

    [Fact]
    public void IP_Checks()
    {
        // Addresses must be four octets each within 0 to 255; an empty string is invalid.
        Assert.True(Network_IO3.IsValidIP("127.0.0.1"));
        Assert.False(Network_IO3.IsValidIP("300.1.2.3"));
        Assert.False(Network_IO3.IsValidIP(""));
        Assert.True(Network_IO3.IsMulticastIP("239.1.2.3"));
        Assert.False(Network_IO3.IsMulticastIP("192.0.2.1"));
        Assert.True(Network_IO3.IsBroadcastIP("255.255.255.255"));
        // Both the all-ones address and an address whose last octet is 255 count as broadcast; an
        // unparsable string does not.
        Assert.True(Network_IO3.IsBroadcastIP("192.0.2.255"));
        Assert.False(Network_IO3.IsBroadcastIP("nonsense"));
    }
}
