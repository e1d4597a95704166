using LorneTor.Utils;
using System;
using System.Text;

namespace LorneTor.Debug
{
	// 결과 문자열을 호출한 프로그램으로 넘긴다 (표준출력 등)
	public delegate void CB_Redirect(string msg);
}

namespace LorneTor.IRIS
{
	public enum E_Info_Type
	{
		SYS,
		WIN,
		IRIS,
		REG,
	}

	public enum E_Msg_Type
	{
		Msg_Real,
		Msg_Close,
	}

	public struct S_User_Info
	{
		public E_Info_Type Type;
		public string      Usr_Name;
		public string      Usr_ID;
		public string      Usr_PW;
	}

	public static class IRIS_Util
	{
		// byte 배열 -> 16진수 문자열
		public static string ToString(byte[] buf)
		{
			if (buf == null) return "";

			return BitConverter.ToString(buf).Replace("-", "");
		}

		// UDP 메시지 : 메시지 종류, 정보 종류, 이름, ID, PW (TAB 구분, UTF-8)
		public static byte[] Encode_Msg(E_Msg_Type type, S_User_Info info)
		{
			return Encoding.UTF8.GetBytes(string.Join("\t", type, info.Type, info.Usr_Name, info.Usr_ID, info.Usr_PW));
		}

		public static byte[] Convert_Object_To_Bytes(object obj)
		{
			return Data_Recorder.Convert_Object_To_Bytes(obj);
		}

		// AES_256.MakeKey 용 seed
		public static string[] Get_Seed(string seed, int num)
		{
			return new string[] { seed, num.ToString() };
		}
	}
}
