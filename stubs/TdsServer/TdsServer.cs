// Stand-in for SQL Server (not on this machine), for DBConn's SQL_Conn / SQL_Command.
// A plain TDS 7.4 server on 127.0.0.1: PRELOGIN is answered with encryption not supported,
// any LOGIN7 with LOGINACK, and each SQL batch is run on MariaDB through MySql.Data;
// rows come back as NVARCHAR columns, then DONE with the row count.
//   usage: TdsServer.exe <port> <MySQL connection string>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;

namespace LorneTor.Stubs
{
    /// <summary>
    /// The listener binds to the loopback address only, unlike SQL Server, which listens on the
    /// interfaces it is configured for.
    /// </summary>
    public static class TdsServer
    {
        const byte PRELOGIN = 0x12, LOGIN7 = 0x10, SQL_BATCH = 0x01, TABULAR = 0x04;
        const int PACKET_SIZE = 4096;

        static string MySql_ConnStr;

        public static void Main(string[] args)
        {
            MySql_ConnStr = args[1];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("TdsServer listening on 127.0.0.1:" + args[0]);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }//end of func

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (MySqlConnection conn = new MySqlConnection(MySql_ConnStr))
            {
                try
                {
                    conn.Open();
                    byte type;
                    byte[] msg;
                    while ((msg = Read_Message(stream, out type)) != null)
                    {
                        // Messages of any other type, such as RPC requests or attention signals,
                        // get no reply in this stub and the client waits, whereas SQL Server
                        // answers them.
                        if (type == PRELOGIN) Send(stream, PreLogin_Response());
                        else if (type == LOGIN7) Send(stream, LoginAck());
                        else if (type == SQL_BATCH) Send(stream, Run_Batch(conn, msg));
                    }
                }
                catch (IOException) { }
            }
        }//end of func

        // one message: its packets up to the one with status EOM
        static byte[] Read_Message(Stream stream, out byte type)
        {
            MemoryStream msg = new MemoryStream();
            byte[] hdr = new byte[8];
            type = 0;
            do
            {
                if (!Read_Full(stream, hdr, 8)) return null;
                type = hdr[0];
                byte[] body = new byte[((hdr[2] << 8) | hdr[3]) - 8];
                if (!Read_Full(stream, body, body.Length)) return null;
                msg.Write(body, 0, body.Length);
            } while ((hdr[1] & 0x01) == 0);
            return msg.ToArray();
        }//end of func

        static bool Read_Full(Stream stream, byte[] buf, int size)
        {
            for (int read = 0, n; read < size; read += n)
                if ((n = stream.Read(buf, read, size - read)) <= 0) return false;
            return true;
        }//end of func

        // tabular result, split into packets
        static void Send(Stream stream, byte[] data)
        {
            int offset = 0, id = 1;
            do
            {
                int size = Math.Min(PACKET_SIZE - 8, data.Length - offset);
                bool last = offset + size == data.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = TABULAR;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = (byte)id++;
                Array.Copy(data, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < data.Length);
        }//end of func

        static byte[] PreLogin_Response()
        {
            // options: VERSION (6 bytes), ENCRYPTION (1 byte: 2 = not supported), terminator
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 };
        }//end of func

        static byte[] LoginAck()
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            byte[] name = Encoding.Unicode.GetBytes("TdsServer");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write((byte)1);                                // interface: SQL
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            w.Write((byte)(name.Length / 2));
            w.Write(name);
            // The reported server version is fixed, unlike SQL Server, which reports its own
            // build.
            w.Write(new byte[] { 15, 0, 0, 0 });            // server version
            Write_Done(w, 0, 0);
            return ((MemoryStream)w.BaseStream).ToArray();
        }//end of func

        // ALL_HEADERS, then the SQL text in UCS-2
        static byte[] Run_Batch(MySqlConnection conn, byte[] msg)
        {
            int headers = BitConverter.ToInt32(msg, 0);
            string sql = Encoding.Unicode.GetString(msg, headers, msg.Length - headers);
            BinaryWriter w = new BinaryWriter(new MemoryStream());

            try
            {
                using (MySqlCommand comm = new MySqlCommand(sql, conn))
                using (MySqlDataReader rdr = comm.ExecuteReader())
                {
                    long rows = -1;
                    if (rdr.FieldCount > 0)
                    {
                        rows = 0;
                        Write_ColMetaData(w, rdr);
                        while (rdr.Read())
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < rdr.FieldCount; i++)
                                Write_NVarChar(w, rdr.IsDBNull(i) ? null : Convert.ToString(rdr.GetValue(i)));
                            rows++;
                        }
                    }
                    rdr.Close();
                    Write_Done(w, 0x10, rows >= 0 ? rows : rdr.RecordsAffected);
                }
            }
            catch (MySqlException ex)
            {
                Write_Error(w, ex.Message);
                Write_Done(w, 0x02, 0);
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }//end of func

        static void Write_ColMetaData(BinaryWriter w, MySqlDataReader rdr)
        {
            w.Write((byte)0x81);
            w.Write((ushort)rdr.FieldCount);
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                byte[] name = Encoding.Unicode.GetBytes(rdr.GetName(i));
                w.Write(0);                                             // user type
                w.Write((ushort)0x0001);                                // nullable
                w.Write((byte)0xE7);                                    // NVARCHAR(4000)
                w.Write((ushort)8000);
                w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });   // collation
                w.Write((byte)(name.Length / 2));
                w.Write(name);
            }
        }//end of func

        static void Write_NVarChar(BinaryWriter w, string value)
        {
            if (value == null) { w.Write((ushort)0xFFFF); return; }
            byte[] data = Encoding.Unicode.GetBytes(value.Length > 4000 ? value.Substring(0, 4000) : value);
            w.Write((ushort)data.Length);
            w.Write(data);
        }//end of func

        static void Write_Error(BinaryWriter w, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            w.Write(50000);         // number
            w.Write((byte)1);       // state
            w.Write((byte)16);      // class
            w.Write((ushort)(text.Length / 2));
            w.Write(text);
            w.Write((byte)0);       // server name
            w.Write((byte)0);       // proc name
            w.Write(1);             // line
        }//end of func

        static void Write_Done(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }//end of func
    }//end of class
}//end of namespace
