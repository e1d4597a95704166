using LorneTor.Debug;
using System;
using System.Windows.Forms;

namespace IRIS_App
{
	static class Program
	{
		// args : <SYS|WIN|IRIS|REG> [port] [option], 결과는 port가 없으면 표준출력으로
		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new frmAuth(args, new CB_Redirect(Console.WriteLine)));
		}
	}
}
