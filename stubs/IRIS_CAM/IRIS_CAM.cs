// Stand-in for the IRIS-K iris camera (a device, not on this machine).
// It shows a blank frame. The eye in front of it is the file named by the setting IRIS_EYE
// (none set, or no file: no eye, startScan returns false); its SHA-256 is the iris template.
// Enrolled users: the file named by IRIS_USERS, a line a user, tab-separated:
//   template(hex)  Usr_ID  Usr_Name  Sys_UID  Sys_UPW  Win_UID  Win_UPW   (credentials as frmAuth.Encrypt gives them)
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using LorneTor.Hardware;

namespace LorneTor.Hardware
{
	public enum E_Camera_Type
	{
		IRIS,
	}

	public interface ICAM_INF
	{
		bool Camera_Opened { get; }
		bool openCamera(E_Camera_Type type, PictureBox view);
		bool startScan(bool regist, bool preview);
		void closeCamera();
	}
}

namespace LorneTor.CAM.SEC
{
	[Serializable]
	public class S_IRIS_Info : ICloneable
	{
		public bool   Matched;
		public string Usr_ID;
		public string Usr_Name;
		public string Sys_UID;
		public string Sys_UPW;
		public string Win_UID;
		public string Win_UPW;

		public object Clone() { return MemberwiseClone(); }
	}

	public delegate void CB_IRIS_Certif(S_IRIS_Info info);
	public delegate void CB_IRIS_Regist(byte[] ticket, byte[] receipt, Bitmap image);

	public class IRIS_CAM : ICAM_INF
	{
		private const int SCAN_DELAY = 1000;

		private CB_IRIS_Certif CB_Certif;
		private CB_IRIS_Regist CB_Regist;
		private Bitmap Frame;

		public bool Camera_Opened { get; private set; }

		public IRIS_CAM(CB_IRIS_Certif cb_certif, CB_IRIS_Regist cb_regist)
		{
			CB_Certif = cb_certif;
			CB_Regist = cb_regist;
		}

		public bool openCamera(E_Camera_Type type, PictureBox view)
		{
			Frame = new Bitmap(view.Width, view.Height);
			using (Graphics g = Graphics.FromImage(Frame)) g.Clear(Color.Black);
			view.Image = Frame;

			Camera_Opened = true;
			return true;
		}

		public bool startScan(bool regist, bool preview)
		{
			string eye = Environment.GetEnvironmentVariable("IRIS_EYE");
			if (string.IsNullOrEmpty(eye) || !File.Exists(eye)) return false;

			Thread scan = new Thread(() => Scan(eye, regist));
			scan.IsBackground = true;
			scan.Start();
			return true;
		}

		public void closeCamera()
		{
			Camera_Opened = false;
		}

		// the device calls back from its own thread
		private void Scan(string eye, bool regist)
		{
			Thread.Sleep(SCAN_DELAY);
			if (!Camera_Opened) return;

			using (SHA256 sha = SHA256.Create())
			{
				byte[] template = sha.ComputeHash(File.ReadAllBytes(eye));

				if (regist)
				{
					byte[] time    = BitConverter.GetBytes(DateTime.Now.Ticks);
					byte[] receipt = new byte[template.Length + time.Length];
					template.CopyTo(receipt, 0);
					time.CopyTo(receipt, template.Length);
					CB_Regist(template, sha.ComputeHash(receipt), Frame);
				}
				else CB_Certif(Find_User(template));
			}
		}

		private static S_IRIS_Info Find_User(byte[] template)
		{
			string users = Environment.GetEnvironmentVariable("IRIS_USERS");
			string hex   = BitConverter.ToString(template).Replace("-", "");
			if (string.IsNullOrEmpty(users) || !File.Exists(users)) return null;

			foreach (string line in File.ReadAllLines(users))
			{
				string[] f = line.Split('\t');
				if (f.Length < 7 || !string.Equals(f[0], hex, StringComparison.OrdinalIgnoreCase)) continue;

				S_IRIS_Info info = new S_IRIS_Info();
				info.Matched  = true;
				info.Usr_ID   = f[1];
				info.Usr_Name = f[2];
				info.Sys_UID  = f[3];
				info.Sys_UPW  = f[4];
				info.Win_UID  = f[5];
				info.Win_UPW  = f[6];
				return info;
			}
			return null;
		}
	}
}
