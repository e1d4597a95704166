/*
 * Runs one iris scan session in a small topmost window and passes the result to the program that
 * launched it. The constructor parses the arguments, opens the camera and starts a scan. The
 * camera library calls back with a match result or with registration data. Each callback is
 * marshalled onto the UI thread, reports the data over UDP when a port was given (otherwise
 * through the redirect delegate), shows a status label and sets flags. A timer polls those flags
 * and either closes the form or restarts the camera for another try.
 */
using LorneTor.Debug;
using LorneTor.Hardware;
using LorneTor.IRIS;
using LorneTor.Utils;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using System.Data.SqlClient;

using LorneTor.CAM.SEC;
using System.Reflection.Emit;
using Microsoft.Win32;

namespace IRIS_App
{
	public partial class frmAuth : Form
	{
	#region IRIS Variable & Proccess Code

		private const int WM_CLOSE				= 0x0010;

		private System.Windows.Forms.PictureBox picCam;
		private System.Windows.Forms.Label lblPrint;
		private System.Windows.Forms.Timer Timer;
		private System.ComponentModel.IContainer components;

		private string Dest_IP					= "127.0.0.1";
		private int    Dest_Port;

		private ICAM_INF INF;

		private Network_IO3 NET;
		private	CB_Certif_Proc CB_Cert;
		private	CB_Regist_Proc CB_Regi;
		private CB_Redirect CB_StdOut;

		private S_User_Info Usr_Info;
		private string Dat_Path;

		/// <summary>
		/// Closing decides whether the next timer pass closes the form or rescans; Reported gates
		/// the timer so it acts once per callback.
		/// </summary>
		private bool Closing;
		private bool Reported;
		private bool Exiting;

		private E_Info_Type Info_Type;
		private int Option;

		public frmAuth(string[] args, CB_Redirect cb_redir)
		{
			// If any step throws, the finally block disposes the form and the exception still
			// propagates to the caller.
			bool mValid = false;
			try
			{
				Directory.SetCurrentDirectory(Application.StartupPath);

				InitializeComponent();

				Initialize(args);

				// This must be assigned before Start_Camera, which may write a connection error
				// through it.
				CB_StdOut = cb_redir;

				Start_Camera();

				mValid = true;
			}
			finally
			{
				if (!mValid)
				{
					base.Dispose(true);
				}
			}
		}

		// args : <SYS|WIN|IRIS|REG> [port] [option]
		private void Initialize(string[] args)
		{
			S_Interface_Info mInf = new S_Interface_Info();
			string mErr = "";

			// Parsing is case-insensitive. A bad first or third argument throws here and aborts
			// construction. For example, "win 5000 255" gives WIN, port 5000 and option 255.
			if (args.Length > 0) Info_Type = (E_Info_Type)Enum.Parse(typeof(E_Info_Type), args[0], true);
			if (args.Length > 2) Option = int.Parse(args[2]);

			// Without a port NET stays null, and every report falls back to CB_StdOut.
			if (args.Length > 1)
			{
				Dest_Port = int.Parse(args[1]);

				mInf.Socket_Type = E_Socket_Type.SOCK_UDP;
				mInf.Socket_TR   = E_Socket_TR.SOCK_TX;
				mInf.Target_IP   = Dest_IP;
				mInf.Port        = Dest_Port;
				NET = new Network_IO3(ref mInf, ref mErr);
			}

			CB_Cert = new CB_Certif_Proc(Certif_Proc);
			CB_Regi = new CB_Regist_Proc(Regist_Proc);

			INF = new IRIS_CAM(CB_Certif, CB_Regist);
		}

		// override
		protected override void WndProc(ref Message wMessage)
		{
			switch (wMessage.Msg)
			{
				case WM_CLOSE:
					// With option 255 the message only reaches the default handler, so the window
					// closes without ending the application.
					if (Option == 255) break;
					else if (!Exiting) { Exiting = true; Application.Exit(); } // Mono's Exit sends WM_CLOSE again: exit once
					break;
			}
			base.WndProc(ref wMessage);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					Release_Resources();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}

		// dispose
		private void Release_Resources()
		{
			// The camera is closed before the UDP close message is sent. Disposing components also
			// disposes the timer.
			Close_Camera();
			Send_Close_Sign();

			if (components != null)
			{
				components.Dispose();
			}
		}

		//-------------------------------------------------------------------------

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.picCam = new System.Windows.Forms.PictureBox();
			this.lblPrint = new System.Windows.Forms.Label();
			this.Timer = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.picCam)).BeginInit();
			this.SuspendLayout();
			// 
			// picCam
			// 
			this.picCam.BackColor = System.Drawing.SystemColors.ButtonHighlight;
			this.picCam.Location = new System.Drawing.Point(0, -100);
			this.picCam.Name = "picCam";
			this.picCam.Size = new System.Drawing.Size(640, 480);
			this.picCam.TabIndex = 0;
			this.picCam.TabStop = false;
			// 
			// lblPrint
			// 
			this.lblPrint.BackColor = System.Drawing.SystemColors.Control;
			this.lblPrint.Font = new System.Drawing.Font("맑은 고딕", 36F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
			this.lblPrint.ForeColor = System.Drawing.Color.Green;
			this.lblPrint.Location = new System.Drawing.Point(76, 109);
			this.lblPrint.Name = "lblPrint";
			this.lblPrint.Size = new System.Drawing.Size(488, 75);
			this.lblPrint.TabIndex = 2;
			this.lblPrint.Text = "인증되었습니다.";
			this.lblPrint.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.lblPrint.Visible = false;
			// 
			// Timer
			// 
			this.Timer.Enabled = true;
			this.Timer.Tick += new System.EventHandler(this.Timer_Tick);
			// 
			// frmAuth
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(640, 380);
			this.Controls.Add(this.lblPrint);
			this.Controls.Add(this.picCam);
			this.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.Name = "frmAuth";
			this.Text = "홍채인식(IRIS-K)";
			this.Load += new System.EventHandler(this.frmAuth_Load);
			((System.ComponentModel.ISupportInitialize)(this.picCam)).EndInit();
			this.ResumeLayout(false);
		}

		private delegate void CB_Certif_Proc(S_IRIS_Info info);
		private void CB_Certif(S_IRIS_Info info)
		{
			// Invoke blocks the camera's thread until the handler has finished on the UI thread.
			if (this.InvokeRequired) this.Invoke(CB_Cert, new Object[] { info });
			else Certif_Proc(info);
		}

		private delegate void CB_Regist_Proc(byte[] ticket, byte[] receipt);
		private void CB_Regist(byte[] ticket, byte[] receipt, Bitmap image)
		{
			// The captured image is dropped; only the ticket and receipt go on to the handler.
			if (this.InvokeRequired) this.Invoke(CB_Regi, new Object[] { ticket, receipt });
			else Regist_Proc(ticket, receipt);
		}

		private void Certif_Proc(S_IRIS_Info info)
		{
			string mMsg = null;

			mMsg = "미등록 사용자입니다.";

			// A null result leaves Closing false, so the timer rescans. A non-null result closes
			// the form even when it did not match; an unmatched result with no user ID shows no
			// text.
			if (info != null)
			{
				Report_Data(info);

				Closing = true;

				if (info.Matched) mMsg = "인증되었습니다.";
				else if (info.Usr_ID == null) mMsg = null;
			}

			Show_Label(mMsg);
			Reported = true;
		}

		private void Regist_Proc(byte[] ticket, byte[] receipt)
		{
			string mMsg = null;

			mMsg = "등록 오류입니다.";

			// Registration counts as successful only when a redirect delegate exists, even though
			// the data may go out over UDP instead.
			if (ticket != null && receipt != null && CB_StdOut != null)
			{
				Report_Data(ticket, receipt);

				Closing = true;

				mMsg = "등록되었습니다.";
			}

			Show_Label(mMsg);
			Reported = true;
		}

		// Report from the camera
		private void Report_Data(byte[] ticket, byte[] receipt)
		{
			string mMsg     = null;
			byte[] mMsg_Buf = null;

			mMsg = "@*t74c63?{<(" + IRIS_Util.ToString(ticket) + ")>}?t74c63*@" +
				   "@*r72c63?{<(" + IRIS_Util.ToString(receipt) + ")>}?r72c63*@";

			if (NET != null)
			{
				mMsg_Buf = Encoding.ASCII.GetBytes(mMsg);
				NET.Send_Data(mMsg_Buf, mMsg_Buf.Length);
			}
			else if (CB_StdOut != null)
			{
				CB_StdOut(mMsg);
			}
		}

		// Report to UI app
		private void Report_Data(S_IRIS_Info src)
		{
			S_IRIS_Info mInfo = null;
			string      mMsg  = null;
			byte[]      mData = null;

			if (src == null) return;

			mMsg  = "";
			mData = null;

			mInfo = (S_IRIS_Info)src.Clone();

			// Credentials are decrypted only for the stdout path; over UDP they are forwarded in
			// their stored form.
			mInfo.Sys_UID = (NET != null ? src.Sys_UID : Decrypt(src.Sys_UID));
			mInfo.Sys_UPW = (NET != null ? src.Sys_UPW : Decrypt(src.Sys_UPW));
			mInfo.Win_UID = (NET != null ? src.Win_UID : Decrypt(src.Win_UID));
			mInfo.Win_UPW = (NET != null ? src.Win_UPW : Decrypt(src.Win_UPW));

			// For SYS and WIN, only the matching ID and password pair is reported, and Usr_Info
			// keeps it for the later close message. IRIS reports the whole serialized record, and
			// only through stdout. REG sends nothing from here.
			if (Info_Type == E_Info_Type.SYS || Info_Type == E_Info_Type.WIN)
			{
				Usr_Info.Type = Info_Type;

				Usr_Info.Usr_Name = mInfo.Usr_Name;

				Usr_Info.Usr_ID = (Info_Type == E_Info_Type.SYS ? mInfo.Sys_UID : mInfo.Win_UID);
				Usr_Info.Usr_PW = (Info_Type == E_Info_Type.SYS ? mInfo.Sys_UPW : mInfo.Win_UPW);

				if (NET != null)
				{
					mData = IRIS_Util.Encode_Msg(E_Msg_Type.Msg_Real, Usr_Info);
				}
				else if (CB_StdOut != null)
				{
					mMsg = "@*i69d64?{<(" + Usr_Info.Usr_ID + ")>}?i69d64*@" +
						   "@*p70w77?{<(" + Usr_Info.Usr_PW + ")>}?p70w77*@";
				}
			}
			else if (Info_Type == E_Info_Type.IRIS && CB_StdOut != null)
			{
				mMsg = IRIS_Util.ToString(IRIS_Util.Convert_Object_To_Bytes(mInfo));
			}

			if (NET != null && mData != null)
			{
				NET.Send_Data(mData, mData.Length);
			}
			else if (CB_StdOut != null && mMsg != null)
			{
				CB_StdOut(mMsg);
			}
		}

		private void Send_Close_Sign()
		{
			byte[] mData = null;

			if (NET == null) return;

			mData = IRIS_Util.Encode_Msg(E_Msg_Type.Msg_Close, Usr_Info);

			if (mData != null) NET.Send_Data(mData, mData.Length);
		}

		// Print Text
		private void Show_Label(string text)
		{
			// A null or empty string hides the label instead of showing blank text.
			lblPrint.Visible = (text == null || text == "" ? false : true);
			lblPrint.Text    = text;
		}

		// Start IRIS Camera
		private void Start_Camera()
		{
			// Re-entry is ignored while the camera is open, so a restart must close it first.
			if (INF.Camera_Opened == true) return;

			Closing = false;
			Show_Label(null);

			if (INF.openCamera(E_Camera_Type.IRIS, picCam) == false)
			{
				Show_Label("카메라 초기화 실패.");

				Closing = true;
				Reported = true;
			}
			else if (INF.startScan((Info_Type == E_Info_Type.REG ? true : false), true) == false)
			{
				Show_Label("카메라 연결 실패.");

				Closing = true;
				Reported = true;

				if (CB_StdOut != null) CB_StdOut("오류!!! IRIS-K를 연결하십시오");
			}
		}

		// Close IRIS Camera
		private void Close_Camera()
		{
			if (INF.Camera_Opened == false) return;

			INF.closeCamera();
			Show_Label(null);
		}

		private void frmAuth_Load(object sender, EventArgs e)
		{
			Rectangle mRect = Screen.PrimaryScreen.Bounds;
			Size mSize = mRect.Size;

			// This centres the form horizontally at the top edge: with a 1920-pixel screen and a
			// 640-pixel form, X is 640.
			int mX = (mSize.Width / 2) - (this.Width / 2);
			int mY = 0;

			this.Location = new Point(mX, mY);

			this.TopMost = true;
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			if (Reported == false) return;

			// The sleep blocks the UI thread for a second so the status text stays visible before
			// the form closes or rescans.
			System.Threading.Thread.Sleep(1000);

			if (Closing == true)
			{
				Close();
			}
			else
			{
				Show_Label(null);
				Close_Camera();
				Start_Camera();
			}

			// Clearing the flag stops later ticks from repeating the action until another callback
			// sets it.
			Reported = false;
		}

		public static string Encrypt(string plainText)
		{
			if (plainText == null) return null;

			return AES_256.Encrypt(plainText, AES_256.MakeKey(IRIS_Util.Get_Seed("SEED_PLACEHOLDER", 190828)));
		}

		public static string Decrypt(string cipherText)
		{
			// Unlike Encrypt, an empty input also yields null.
			if (cipherText == null || cipherText == "") return null;

			return AES_256.Decrypt(cipherText, AES_256.MakeKey(IRIS_Util.Get_Seed("SEED_PLACEHOLDER", 190828)));
		}

	#endregion
	}
}
