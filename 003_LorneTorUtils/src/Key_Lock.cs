using System;
using System.Windows.Forms;

namespace LorneTor.Utils
{
    /// <summary>
    /// dll 에 내장 되는 키룩(lock)체계
    /// 실행 파일명에 "GDDS_" 가 포함되어 있는지 검사하여 임의 유출을 방지한다.
    ///		if (Key_Lock.Check_License() == false) system_exit_or_something();
    /// </summary>
    public static class Key_Lock
    {
        /// <summary>
        /// 라이센스 체크
        /// 라이센스가 성공일 경우 true를 리턴한다.
        /// 실패할 경우 오류 메시지를 보여준다.
        /// </summary>
        /// <returns></returns>
        public static bool Check_License()
        {
            // Shows the error dialog on failure.
            return Check_License(true); ;
        }

        /// <summary>
        /// 라이센스 체크
        /// 라이센스가 성공일 경우 true를 리턴한다.
        /// 실패할 경우 show_msg가 true이면 오류 메시지를 보여준다.
        /// </summary>
        /// <param name="show_msg"> 라이센스 실패시 메시지 보여줄지을 결정한다.</param>
        /// <returns></returns>
        public static bool Check_License(bool show_msg)
        {
            // The dialog is shown only when the check fails and show_msg is true.
            bool result = Check_GDDS();
            if (!result & show_msg)
                MessageBox.Show("Access violation at address 0x20382038 in module 'GDDS project'",
                    "GDDS project", MessageBoxButtons.OK, MessageBoxIcon.Error);

            return result;
        }

        private static bool Check_GDDS()
        {
            bool result = false;

            try
            {
                OperatingSystem os = Environment.OSVersion;
                string[] argv = Environment.GetCommandLineArgs();

                // Keeps the text after the last backslash. If there is none, n is -1 and the whole
                // argv[0] is used. For example, "C:\bin\gdds_tool.exe" gives "gdds_tool.exe". That
                // passes, because the comparison is upper-cased.
                int n = argv[0].LastIndexOf("\\");
                string CMD = argv[0].Substring(n + 1, argv[0].Length - n - 1);
                if (CMD.ToUpper().Contains("GDDS_")) result = true;
            }
            catch (Exception)
            {
                // Any exception counts as a failed check.
                result = false;
            }

            return result;
        }
    }//end of class
}//end of namespace
