using System.Diagnostics;
namespace SolsaTec.Hardware;

// Runs a command-line tool (lp, lpstat) without a shell and gives back its exit code and output.
internal static class Shell
{
    public static int Run(string file, string[] args, int timeoutMs, out string output)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var outp = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(timeoutMs))
        {
            try { p.Kill(true); } catch { }
            throw new TimeoutException(file + " did not finish in " + timeoutMs + " ms");
        }
        output = outp.Result + err.Result;
        return p.ExitCode;
    }
}
