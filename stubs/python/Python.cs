// Stand-in for the Python runtime that Setup's payload carries as programs/Python/python.exe.
// It hands its arguments to Debian's python3, which does the work, and passes back its output
// (inherited) and exit code.
using System;
using System.Diagnostics;
using System.Linq;

internal static class Python {
    private static int Main(string[] args) {
        // Mono splits a command line as a POSIX shell does, so \ " $ and ` are escaped inside quotes.
        string line = string.Join(" ", args.Select(a => "\"" + string.Concat(a.Select(c => "\\\"$`".IndexOf(c) >= 0 ? "\\" + c : c.ToString())) + "\""));
        using (Process python = Process.Start(new ProcessStartInfo("python3", line) { UseShellExecute = false })) {
            python.WaitForExit();
            return python.ExitCode;
        }
    }
}
