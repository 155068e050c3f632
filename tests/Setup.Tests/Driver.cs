using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// Entry point for scenarios that must run as a standard user: "Class.Method argument…".
/// </summary>
internal static class Driver {
    [STAThread]
    private static int Main(string[] args) {
        try {
            string[] name = args[0].Split('.');
            Type type = typeof(Driver).Assembly.GetType(name[0]);
            type.GetMethod(name[1], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args.Skip(1).ToArray());
            return 0;
        } catch (TargetInvocationException error) { Console.Error.WriteLine(error.InnerException); return 1; }
    }
}
