/*
 * Looks up and edits Windows registry keys. Find_Key_Path searches the tree under a given key,
 * depth first, for a subkey with a given name. The other methods open a path under a root key for
 * writing, then list its subkeys or value names, or get or set one value.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;


namespace LorneTor.Utils
{
    public class Registry_Handle
    {
	    RegistryKey REG_KEY = Registry.Users;
	    string CMP_KEY = "", KEY_PATH = "";

        public Registry_Handle()
	    {
        }

   
        /// <summary>
        /// Depth-first walk that records in KEY_PATH the full name of the key that holds a subkey
        /// named CMP_KEY. break stops only the current level, so the outer levels go on and a later
        /// match overwrites the earlier one. Subkeys that fail to open are skipped.
        /// </summary>
        void GetSubKeys(RegistryKey SubKey)
	    {
        RegistryKey TempRegistryKey = REG_KEY;
        foreach (string subKey in SubKey.GetSubKeyNames())
		{
        	if(subKey == CMP_KEY)
    		{
    			KEY_PATH = SubKey.Name;
    			break;
    		}
    		try
    		{
    			TempRegistryKey = SubKey.OpenSubKey(subKey);
    			GetSubKeys(TempRegistryKey);
    		}
    		catch (Exception)
    		{
            }
    	    }
        }


   	/// <summary>
   	/// KEY_PATH is not cleared here, so a search with no match returns the previous call's result,
   	/// or "" on the first call.
   	/// </summary>
   	public string Find_Key_Path(RegistryKey reg, string key)
	   {
		REG_KEY = reg;
		CMP_KEY = key;
		GetSubKeys(reg);
        return KEY_PATH;
	    }

    /// <summary>
    /// Opens the path writable, so the call needs write access even to list.
    /// </summary>
    public string[] Get_SubKeyNames(RegistryKey reg, string path)
        {
            RegistryKey full_path = reg.OpenSubKey(path, true);
            return full_path.GetSubKeyNames();
        }
    public string[] Get_SubValueNames(RegistryKey reg, string path)
        {
            RegistryKey full_path = reg.OpenSubKey(path, true);
            return full_path.GetValueNames();
        }
    public object Get_SubValue(RegistryKey reg, string path, string valuename)
        {
            RegistryKey full_path = reg.OpenSubKey(path, true);
            return full_path.GetValue(valuename);
        }
    public void Set_SubValue(RegistryKey reg, string path, string valuename, Object newValue)
        {
            RegistryKey full_path = reg.OpenSubKey(path, true);
            full_path.SetValue(valuename, newValue);
        }
    }
}
