/*
 * Loads the built ResurrectionLauncher.exe from the test output folder and reaches its non-public
 * static methods, and one non-public class, through reflection. Call finds a type by full name and
 * a static non-public method by name, then invokes it with the given arguments. The tests cover
 * three rules: where the data and runtime folders sit, which return rectangle a debrief end state
 * selects, and how a held map arrow repeats over time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using Xunit;

public class FrontendRulesTests {
    /// <summary>
    /// The assembly loads once, when the class is first used. If the executable is not beside the
    /// test assembly, the type initializer throws and every test in this class fails.
    /// </summary>
    private static readonly Assembly Frontend = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ResurrectionLauncher.exe"));
    /// <summary>
    /// Call looks the method up by name alone, so the name must match exactly one static non-public
    /// method on that type.
    /// </summary>
    private static object Call(string type, string method, params object[] args) { return Frontend.GetType(type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args); }

    [Fact]
    public void DataSitsBesidePrograms() {
        // The front end in <install>/Programs/Game/ finds <install>/Data, with or without the trailing separator.
        string root = Path.Combine(Path.GetTempPath(), "install");
        // For <root>/Programs/Game/ the expected result is <root>/Data, two levels up. The next
        // line expects the same answer without the trailing separator.
        Assert.Equal(Path.Combine(root, "Data"), Call("BetaPaths", "Data", Path.Combine(root, "Programs", "Game") + Path.DirectorySeparatorChar));
        Assert.Equal(Path.Combine(root, "Data"), Call("BetaPaths", "Data", Path.Combine(root, "Programs", "Game")));
        // A plain file name resolves into the runtime subfolder of the program folder.
        Assert.Equal(Path.Combine(root, "Programs", "Game", "runtime", "frontend_store.py"), Call("BetaPaths", "Runtime", Path.Combine(root, "Programs", "Game"), "frontend_store.py"));
        // A rooted path is expected to come back exactly as given.
        Assert.Equal("/elsewhere/x.py", Call("BetaPaths", "Runtime", Path.Combine(root, "Programs", "Game"), "/elsewhere/x.py"));
    }

    [Fact]
    public void ReturnRectangleAcceptsOnlyBoxedKnownEndStates() {
        // Each row pairs a boxed int end state with the rectangle it should give. State 2 gives
        // the 239×179 box at (21, 86); states 0 and 3 both give the full 640×480 area.
        foreach (var row in new[] { Tuple.Create((object)2, new Rect(21, 86, 239, 179)), Tuple.Create((object)0, new Rect(0, 0, 640, 480)), Tuple.Create((object)3, new Rect(0, 0, 640, 480)) }) {
            // The second slot stands for the out parameter. Invoke writes the result back into
            // this array, which is why args[1] is read afterwards.
            object[] args = { new Dictionary<string, object> { { "nativeEndState", row.Item1 } }, null };
            Assert.True((bool)Frontend.GetType("EarthSiege2.Resurrection.DebriefLayout").GetMethod("TryReturnRectangle", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args));
            Assert.Equal(row.Item2, (Rect)args[1]);
        }
        // 2L and 2.0 have the same value as the accepted 2 but a different boxed type, so they
        // must be refused. State 4 is not a known end state, and a null dictionary is refused too.
        foreach (object state in new object[] { 2L, 2.0, 4, null }) {
            object[] args = { state == null ? null : new Dictionary<string, object> { { "nativeEndState", state } }, null };
            Assert.False((bool)Frontend.GetType("EarthSiege2.Resurrection.DebriefLayout").GetMethod("TryReturnRectangle", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args));
        }
    }

    [Fact]
    public void HeldMapArrowRepeatsEvery500MillisecondsAndALongGapFiresOnce() {
        // The non-public constructor takes the press time in milliseconds, here 1000.
        object repeat = Activator.CreateInstance(Frontend.GetType("EarthSiege2.Resurrection.TacticalRepeat"), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { 1000L }, null);
        MethodInfo poll = repeat.GetType().GetMethod("Poll", BindingFlags.Instance | BindingFlags.NonPublic);
        // Tracing the rule: 499 ms after the press nothing fires, and the first repeat fires at
        // exactly 1500. The next one is due at 2000, so 1999 is still quiet. After the long gap to
        // 5000 only one repeat fires, and the next is measured from 5000: quiet at 5499, firing at
        // 5500.
        Assert.False((bool)poll.Invoke(repeat, new object[] { 1499L }));
        Assert.True((bool)poll.Invoke(repeat, new object[] { 1500L }));
        Assert.False((bool)poll.Invoke(repeat, new object[] { 1999L }));
        Assert.True((bool)poll.Invoke(repeat, new object[] { 5000L }));
        Assert.False((bool)poll.Invoke(repeat, new object[] { 5499L }));
        Assert.True((bool)poll.Invoke(repeat, new object[] { 5500L }));
    }
}
