// LorneTor.Utils example: a few of the library's jobs, with what they return (see README.md)
using LorneTor.Utils;

string key    = AES_256.MakeKey(new[] { "example", "seed" });
string secret = AES_256.Encrypt("hello", key);
print("AES_256         : " + secret + " -> " + AES_256.Decrypt(secret, key));

string ini = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "example.ini");
INI_File.IniWriteValue(ini, "draw", "PenColor", "110,95,255");
print("INI_File        : [draw] PenColor=" + INI_File.IniReadValue(ini, "draw", "PenColor"));

string rec = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "example.rec");
int written = Data_Recorder.Write_RecData(rec, new byte[] { 1, 2, 3 }, 1, DateTime.Now);
written += Data_Recorder.Write_RecData(rec, new byte[] { 4, 5 }, 2, DateTime.Now);
object data = null; int id = 0; DateTime time = DateTime.MinValue;
int last = Data_Recorder.Read_LastRecData(rec, ref data, ref id, ref time);
print("Data_Recorder   : " + written + " bytes written, last record " + id + " at " + time + ", " + BitConverter.ToString((byte[])data));

print("Network_IO3     : IsValidIP(127.0.0.1) " + Network_IO3.IsValidIP("127.0.0.1") + ", IsMulticastIP(239.1.2.3) " + Network_IO3.IsMulticastIP("239.1.2.3"));
print("Key_Lock        : Check_License " + Key_Lock.Check_License(false));
