/*
 * Runs IRISApp.exe in its four modes against a fresh eye file and enrolled-users file that the
 * constructor writes for each test. The template is the SHA-256 of the eye bytes in uppercase hex,
 * the form the camera matches against the users file. The credentials are stored encrypted with
 * frmAuth.Encrypt. Each test checks either standard output or, when a port is given, the UDP
 * datagrams.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using IRIS_App;
using LorneTor.CAM.SEC;
using LorneTor.Utils;
using Xunit;

// runs IRISApp.exe as the program that starts it does, with an eye file and an enrolled-users file
public class IRISAppTests
{
    string Eye   = Path.GetTempFileName();
    string Users = Path.GetTempFileName();
    string Template;

    public IRISAppTests()
    {
        // A new GUID gives 16 random bytes, so each test instance has its own template.
        byte[] eye = Guid.NewGuid().ToByteArray();
        File.WriteAllBytes(Eye, eye);
        using (SHA256 sha = SHA256.Create()) Template = BitConverter.ToString(sha.ComputeHash(eye)).Replace("-", "");
        // One user line with the seven tab-separated fields that the camera's lookup requires;
        // with fewer than seven fields, the line would be skipped.
        File.WriteAllText(Users, string.Join("\t", Template, "u001", "Kim",
            frmAuth.Encrypt("sys-id"), frmAuth.Encrypt("sys-pw"), frmAuth.Encrypt("win-id"), frmAuth.Encrypt("win-pw")) + "\n");
    }

    string Run(string args)
    {
        int exit_code;
        string output = Mono_Process.Run("IRISApp.exe " + args, out exit_code, "IRIS_EYE", Eye, "IRIS_USERS", Users);
        Assert.Equal(0, exit_code);
        return output;
    }

    [Fact]
    public void SYS_Reports_System_Credentials_On_Stdout()
    {
        // SYS mode with no port writes the decrypted system ID and password to standard output,
        // each inside its own marker pair.
        Assert.Contains("@*i69d64?{<(sys-id)>}?i69d64*@@*p70w77?{<(sys-pw)>}?p70w77*@", Run("SYS"));
    }

    [Fact]
    public void REG_Reports_Ticket_And_Receipt()
    {
        string output = Run("REG");
        // The ticket is the template itself. The receipt hashes the template together with the
        // current clock ticks, so it changes on every run, and only its shape, 64 uppercase hex
        // digits, is checked.
        Assert.Contains("@*t74c63?{<(" + Template + ")>}?t74c63*@@*r72c63?{<(", output);
        Assert.Matches(@"\*r72c63\?\{<\([0-9A-F]{64}\)>\}\?r72c63\*@", output);
    }

    [Fact]
    public void IRIS_Reports_The_Matched_Info()
    {
        // IRIS mode prints the serialized S_IRIS_Info as hex; Trim drops the line end so the hex
        // length stays even.
        byte[] data = Hex_To_Bytes(Run("IRIS").Trim());
        S_IRIS_Info info = (S_IRIS_Info)Data_Recorder.Convert_Bytes_To_Object(data);
        Assert.True(info.Matched);
        Assert.Equal(new[] { "u001", "Kim", "sys-id", "sys-pw", "win-id", "win-pw" },
            new[] { info.Usr_ID, info.Usr_Name, info.Sys_UID, info.Sys_UPW, info.Win_UID, info.Win_UPW });
    }

    [Fact]
    public void With_A_Port_Sends_The_User_Then_Close_Over_UDP()
    {
        using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // A 30-second timeout makes a missing datagram fail the test rather than hang it.
            listener.Client.ReceiveTimeout = 30000;
            int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
            // With a port, nothing goes to standard output; the user is sent as one datagram and
            // then a close message as a second.
            Assert.Equal("", Run("WIN " + port));

            IPEndPoint from = null;
            string[] real = Encoding.UTF8.GetString(listener.Receive(ref from)).Split('\t');
            string[] close = Encoding.UTF8.GetString(listener.Receive(ref from)).Split('\t');
            Assert.Equal(new[] { "Msg_Real", "WIN", "Kim" }, new[] { real[0], real[1], real[2] });
            Assert.Equal("win-id", frmAuth.Decrypt(real[3]));
            Assert.Equal("win-pw", frmAuth.Decrypt(real[4]));
            Assert.Equal("Msg_Close", close[0]);
        }
    }

    [Fact]
    public void No_Eye_Reports_The_Camera_Error()
    {
        // Without the eye file, startScan returns false. The app prints the connection error and
        // still exits with code 0, which Run asserts.
        File.Delete(Eye);
        Assert.Equal("오류!!! IRIS-K를 연결하십시오", Run("SYS").Trim());
    }

    static byte[] Hex_To_Bytes(string hex)
    {
        // Two hex digits per byte; an odd trailing character is ignored.
        byte[] buf = new byte[hex.Length / 2];
        for (int i = 0; i < buf.Length; i++) buf[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return buf;
    }
}
