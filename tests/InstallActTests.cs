/*
 * Runs Mono's installutil on InstallAct.dll to install it twice and then uninstall it. The checks
 * are that each run succeeds whether or not the leftover file exists, and that a leftover file
 * present before a run is deleted by that run.
 */
using System;
using System.IO;
using Xunit;

public class InstallActTests
{
    [Fact]
    public void Install_And_Uninstall_Delete_The_Leftover_File()
    {
        string path = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\ExampleVendor\\example-vendor.dat";
        int exit_code;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // File.Delete does not throw for a missing file, so the first install starts with no
        // leftover file.
        File.Delete(path);

        Mono_Process.Run(Installutil + " InstallAct.dll", out exit_code);   // nothing left over: install goes through
        Assert.Equal(0, exit_code);

        File.WriteAllText(path, "left over");
        Mono_Process.Run(Installutil + " InstallAct.dll", out exit_code);
        Assert.Equal(0, exit_code);
        Assert.False(File.Exists(path));

        File.WriteAllText(path, "left over");
        Mono_Process.Run(Installutil + " /u InstallAct.dll", out exit_code);
        Assert.Equal(0, exit_code);
        Assert.False(File.Exists(path));
    }

    const string Installutil = "/usr/lib/mono/4.5/installutil.exe";
}
