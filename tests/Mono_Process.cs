/*
 * Starts mono with the given arguments and reads its whole standard output as UTF-8. Extra
 * arguments are applied as environment variables. The exit code is reported, or -1 when the
 * process has not ended within 60 seconds and is killed.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

// runs a program under Mono as its caller does, from the tests' folder; returns its standard output
static class Mono_Process
{
    public static string Run(string args, out int exit_code, params string[] env)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", args);
        psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        // Environment values come as name, value pairs; an unpaired last name is ignored.
        for (int i = 0; i + 1 < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];

        using (Process p = Process.Start(psi))
        {
            // Output is read asynchronously before waiting, so a child that fills the pipe buffer
            // cannot block the wait.
            Task<string> output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(60000)) p.Kill();
            exit_code = p.HasExited ? p.ExitCode : -1;
            return output.Result;
        }
    }
}
