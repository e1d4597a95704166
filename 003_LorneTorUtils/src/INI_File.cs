using System.Runtime.InteropServices;
using System.Text;


namespace LorneTor.Utils
{
    /// <summary>
    /// INI Format 파일을 읽고 쓰는 모듈
    /// INI 포멧은 C:\WINDOWS 폴더에 위치한 WIN.INI 파일이
    /// 그 한 예이다
    /// 
    /// 	[draw]
    /// 	PenColor=110,95,255,3  ; 11-R,09-G,255-B
    /// 	BrushColor=000,255,255 ; 00-R,255-G,255-B
    /// 	isFilled=True
    /// 	note1=this value is on draw..
    /// 	[Document]		
    /// 	autoLayout=True		
    ///
    /// 	※INI 형식은 [Section]-{Key=Value}로 구성되어 있다
    /// </summary>
    public static class INI_File
    {
        /// <summary>
        /// Win32 profile APIs. A path without a folder is looked up in the Windows directory, so
        /// pass a full path.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern long WritePrivateProfileString(string section, string key, 
            string val, string filePath);

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key,
            string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// IniWriteValue(ini파일 경로명, 섹션명, 키값, 변경할 값)
        /// </summary>
        public static void IniWriteValue(string path, string Section, string Key, string Value)
        {
            // A null Value removes the key, and a null Key removes the whole section.
            WritePrivateProfileString(Section, Key, Value, path);
        }

        /// <summary>
        /// IniReadValue(ini파일 경로명, 섹션명, 키값)
        /// </summary>
        public static string IniReadValue(string path, string Section, string Key)
        {
            // At most 254 characters come back, because the 255-character buffer includes the
            // terminator. A missing key or file yields "".
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, path);
            return temp.ToString();
        }
    }//end of class
}//end of namespace
