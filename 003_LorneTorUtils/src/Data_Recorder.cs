/*
 * Stores records in a file by appending, and reads them back, either in order from a byte offset
 * or just the last one. Each record is the marshalled S_Record_Header (id and OLE time), then the
 * payload bytes, then the 4-byte CR separator. The public Write_RecData turns a value-type struct
 * into bytes with Marshal and passes it to the private writer. The readers find record ends by
 * scanning for CR and split the bytes back into header and payload with Convert_Bytes_To_RecData.
 * Convert_RecData can then rebuild the caller's struct from the payload.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace LorneTor.Utils
{
    internal struct S_Record_Header
    {
        public int          ID;
        public double       Time; // OLE date (DateTime.ToOADate)
    }
    internal struct S_Record_Data
    {
        public S_Record_Header     HDR;
        public  byte[]      Data;
    }
    public static class Data_Recorder
    {

        /// <summary>
        /// Separator written after every record; readers take its first match as the record end, so
        /// a payload holding these four bytes in a row would be cut short on reading.
        /// </summary>
        private static byte[] CR = { 0x7F, 0x0D, 0x0A, 0xF7 };
        /// <summary>
        /// Size of the scratch buffer the readers fill, so one record plus its separator has to fit
        /// in it.
        /// </summary>
        public const int MAX_DATA_SIZE = 1024 * 1024; // 임시버퍼 1MB
        /// <summary>
        /// Returns 0 for any reference type other than byte[], since only byte arrays and
        /// marshallable value types can be laid out as raw bytes. Otherwise it returns the header
        /// plus payload byte count, without the 4 separator bytes.
        /// </summary>
        public static int Write_RecData(string path, object data, int id, DateTime time)
        {
            S_Record_Data RecData   = new S_Record_Data();
            if (!data.GetType().IsValueType&& !data.GetType().Equals(typeof(byte[])))
                return 0;
            RecData.HDR.ID      = id;
            RecData.HDR.Time    = time.ToOADate();
            if (data.GetType().Equals(typeof(byte[])))
                RecData.Data = (byte[])data;
            else
                RecData.Data = Convert_Struct_To_Bytes(data);
            return Write_RecData(path, RecData);
        }
        /// <summary>
        /// Cursor-style reader: pass offset 0 first, then pass back the updated offset to get the
        /// next record. offset becomes -1 once the end of the file is reached. A record that is
        /// only a header, with no payload, is reported as size 0 and data stays null.
        /// </summary>
        public static int Read_RecData(string path, ref object data, ref int id, ref DateTime time, ref int offset)
        {
            S_Record_Data   RecData = new S_Record_Data();
            int size = 0;
            data = null;
            if ((size = Read_RecData(path, ref RecData, ref offset))>0)
            {
                if(RecData.Data!=null)
                {
                    id = RecData.HDR.ID;
                    time = DateTime.FromOADate(RecData.HDR.Time);
                    data = RecData.Data;
                }
                else
                    size = 0;
            }
            return size;
        }
        /// <summary>
        /// Same as the raw reader, but the payload is also rebuilt as data_type. data is left
        /// untouched when nothing is read.
        /// </summary>
        public static int Read_RecData(string path, Type data_type, ref object data, ref int id, ref DateTime time, ref int offset)
        {
            object obj = null;
            int size = Read_RecData(path, ref obj, ref id, ref time, ref offset);
            if(size>0)
                data = Convert_RecData(obj, data_type);
            return size;
        }
        /// <summary>
        /// Finds the last record by scanning back from the end of the file, so it needs no offset.
        /// It returns 0 when no record can be bounded.
        /// </summary>
        public static int Read_LastRecData(string path, ref object data, ref int id, ref DateTime time)
        {
            S_Record_Data   RecData = new S_Record_Data();
            int size = 0;
            data = null;
            if ((size = Read_LastRecData(path, ref RecData)) > 0)
            {
                if (RecData.Data != null)
                {
                    id = RecData.HDR.ID;
                    time = DateTime.FromOADate(RecData.HDR.Time);
                    data = RecData.Data;
                }
                else
                    size = 0;
            }
            return size;
        }
        public static int Read_LastRecData(string path, Type data_type, ref object data, ref int id, ref DateTime time, ref int offset)
        {
            object obj = null;
            int size = Read_LastRecData(path, ref obj, ref id, ref time);
            if (size > 0)
                data = Convert_RecData(obj, data_type);
            return size;
        }
        /// <summary>
        /// Returns null for a null or non-array input. Otherwise the bytes are marshalled into the
        /// given type, which gives null if that fails.
        /// </summary>
        public static object Convert_RecData(object data, Type type)
        {
            if (data == null)
                return null;
            if (!data.GetType().IsArray)
                return null;
            return Convert_Bytes_To_Struct((byte[])data, type);
        }
        /// <summary>
        /// BinaryFormatter-based conversion for [Serializable] objects; the record read and write
        /// methods do not call it.
        /// </summary>
        public static byte[] Convert_Object_To_Bytes(Object obj)
        {
            if (obj == null)
                return null;
            if (!obj.GetType().IsSerializable)
                return null;
            BinaryFormatter bfm = new BinaryFormatter();

            using (MemoryStream stream = new MemoryStream())
            {
                bfm.Serialize(stream, obj);
                return stream.ToArray();
            }
        }
        public static Object Convert_Bytes_To_Object(byte[] buf)
        {
            if (buf == null)  return null;
            BinaryFormatter bfm = new BinaryFormatter();

            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(buf, 0, buf.Length);
                stream.Seek(0, SeekOrigin.Begin);
                return bfm.Deserialize(stream);
            }
        }
        /// <summary>
        /// On a marshalling failure the exception is swallowed and a zero-filled array of the
        /// struct's size is returned. The native buffer is freed in both cases.
        /// </summary>
        private static byte[] Convert_Struct_To_Bytes(Object obj)
        {
            int size = Marshal.SizeOf(obj);
            IntPtr buf = Marshal.AllocHGlobal(size);
            byte[] bytes = new byte[size];

            try
            {
                Marshal.StructureToPtr(obj, buf, false);
                Marshal.Copy(buf, bytes, 0, size);
            }
            catch (Exception)
            {
            }
            Marshal.FreeHGlobal(buf);
            return bytes;
        }
        /// <summary>
        /// Returns null if copying or PtrToStructure throws, for example when the bytes are shorter
        /// than the type needs.
        /// </summary>
        private static Object Convert_Bytes_To_Struct(byte[] data, Type type)
        {
            Object obj = null;
            IntPtr p = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, p, data.Length);
                obj = Marshal.PtrToStructure(p, type);
            }
            catch (Exception)
            {
            }
            Marshal.FreeHGlobal(p);
            return obj;
        }
        private static Object Convert_Bytes_To_Struct(byte[] data, int offset, int size, Type type)
        {
            Object obj = null;
            IntPtr p = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(data, offset, p, size);
                obj = Marshal.PtrToStructure(p, type);
            }
            catch (Exception)
            {
            }
            Marshal.FreeHGlobal(p);
            return obj;
        }
        /// <summary>
        /// Splits buf[offset .. offset+size) into a header of Marshal.SizeOf bytes and a payload
        /// made of the rest. Data stays null when size equals the header size, and a size below the
        /// header size returns 0 with nothing changed.
        /// </summary>
        private static int Convert_Bytes_To_RecData(byte[] buf, int offset, int size, ref S_Record_Data data)
        {
            int hdr_size = Marshal.SizeOf<S_Record_Header>(data.HDR);

            if (size < hdr_size) return 0;
            // header data copy
            data.HDR = (S_Record_Header)Convert_Bytes_To_Struct(buf, offset, hdr_size, typeof(S_Record_Header));

            // data contents copy
            if (size - hdr_size > 0)
            {
                data.Data = new byte[size - hdr_size];
                Array.Copy(buf, offset + hdr_size, data.Data, 0, size - hdr_size);
            }
            return size;
        }
        /// <summary>
        /// Opens in Append mode so each call adds one record at the end of the file, creating the
        /// file if it is missing. Any I/O error is swallowed and gives 0.
        /// </summary>
        private static int Write_RecData(string path, S_Record_Data data)
        {
            byte[] header_buf = Convert_Struct_To_Bytes(data.HDR);
            try
            {
                using (Stream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None))
                {
                    using (BinaryWriter bw = new BinaryWriter(stream))
                    {
                        bw.Write(header_buf);
                        bw.Write(data.Data);
                        bw.Write(CR);
                        stream.Close();
                        return header_buf.Length + data.Data.Length;
                    }
                };

            }
            catch (Exception) { }
            return 0;
        }


        /// <summary>
        /// Reads one byte at a time from offset and stores it into tmp until the last four bytes
        /// stored equal CR. Example: a 20-byte record ends with the separator at tmp[20..23], so
        /// the loop breaks at index 23 and index -= 3 gives the length 20. At end of file offset is
        /// -1 and index is the number of bytes read, so trailing bytes with no separator come back
        /// whole.
        /// </summary>
        private static int Read_RecData(string path, ref S_Record_Data data, ref int offset)
        {
            byte[] tmp = new byte[MAX_DATA_SIZE];
            int data_read;
            int index = 0;

            try
            {
                using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    while (true)
                    {
                        data_read = stream.ReadByte();
                        if (data_read == -1)
                        {
                            offset = -1;
                            break;
                        }
                        offset++;
                        tmp[index] = (byte)data_read;
                        if (index>2 && tmp[index - 3] == CR[0] && tmp[index - 2] == CR[1] && tmp[index - 1] == CR[2] && tmp[index] == CR[3])
                        {
                            break;
                        }
                        index++;
                    }
                    stream.Close();
                }
            }
            catch (Exception) { }
            if (offset > -1)
                index -= 3;
            return Convert_Bytes_To_RecData(tmp, 0, index, ref data);
        }
        /// <summary>
        /// Fills tmp from its end backwards (index2 = tail_idx - index) and stops when a CR is
        /// found that begins 4 bytes before the current position and the file's last four bytes are
        /// also CR. Example: for a last record of length L, the match comes at index L+7.
        /// end_offset points just past the earlier separator, and index - 7 gives L.
        /// </summary>
        private static int Read_LastRecData(string path, ref S_Record_Data data)
        {
            byte[] tmp = new byte[MAX_DATA_SIZE];
            int data_read;
            int end_offset = -1;
            int index = 0;
            int index2 = 0;
            int tail_idx = tmp.Length - 1;
            try
            {
                using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    do
                    {
                        stream.Seek(-index - 1, SeekOrigin.End);
                        data_read = stream.ReadByte();
                        index2 = tail_idx - index;
                        tmp[index2] = (byte)data_read;
                        if (index > 4 && tmp[index2] == CR[0] && tmp[index2 + 1] == CR[1] && tmp[index2 + 2] == CR[2] && tmp[index2 + 3] == CR[3] && tmp[tail_idx - 3] == CR[0] && tmp[tail_idx - 2] == CR[1] && tmp[tail_idx - 1] == CR[2] && tmp[tail_idx] == CR[3])
                        {
                            end_offset = index2+4;
                            index -= 7;
                            break;
                        }
                        index++;
                    } while (stream.Position > 0);
                    stream.Close();
                }
            }
            catch (Exception) { }
            // With no match, a size of 0 makes Convert_Bytes_To_RecData return 0 before end_offset
            // is used.
            if (end_offset < 0)
                index = 0;
            return Convert_Bytes_To_RecData(tmp, end_offset, index, ref data);
        }

    }


}
