using System.Diagnostics;
using System.Globalization;

namespace SolsaTec.Shell;

/// <summary>The shell's default log: one stamped line per entry to the trace listeners.</summary>
public static class Log
{
    public static void Write(string line)
    {
        Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line);
    }
}
