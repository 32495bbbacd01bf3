// Stand-in for the host framework's helpers (Thermo.Magellan.Utilities): not the real host, only
// the members that the node calls.
using System;

namespace Thermo.Magellan.Utilities
{
    public static class ArgumentHelper
    {
        public static void AssertNotNull(object argument, string name)
        {
            if (argument == null) throw new ArgumentNullException(name);
        }
    }

    public static class NumericHelper
    {
        public static bool AreAproximatelyEqual(double a, double b, double massAccuracy) => Math.Abs(a - b) <= massAccuracy;
    }

    public static class StringHelper
    {
        public static string GetDisplayString(TimeSpan span) => span.ToString(@"hh\:mm\:ss\.fff");
    }

    public class Pair<T1, T2>
    {
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; }
        public T2 Second { get; }
    }
}

namespace Thermo.Magellan.Utilities.Extensions
{
    // The node imports this namespace and calls nothing in it; a namespace with no type isn't
    // seen by another assembly.
    internal static class NamespaceHolder { }
}
