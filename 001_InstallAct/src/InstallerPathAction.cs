/*
 * Deletes a data file under the Windows folder before install and after uninstall, so each install
 * starts without it and uninstall leaves none behind.
 */
using System;
using System.Configuration.Install;
using System.ComponentModel;
using System.IO;
namespace InstallAct
{
    [RunInstaller(true)]
    public class InstallerPathAction : Installer
    {
        /// <summary>
        /// The path is built once per installer instance from the Windows folder.
        /// </summary>
        string Dat_Path = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\ExampleVendor\\example-vendor.dat";


        #region The overridden methods           
        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            // Base runs first, so BeforeInstall handlers fire before the deletion.
            base.OnBeforeInstall(savedState);
            
            if (File.Exists(Dat_Path)) File.Delete(Dat_Path);
        }

        protected override void OnAfterUninstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);

            if (File.Exists(Dat_Path)) File.Delete(Dat_Path);
        }
        #endregion

    }
}
