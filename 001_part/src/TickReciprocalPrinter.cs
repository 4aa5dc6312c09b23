using System;

class TickReciprocalPrinter {
    /// <summary>
    /// Prints 1 divided by the date's 100-nanosecond tick count, then divided by e.
    /// </summary>
    static void Main()
        => Console.Out.WriteLine((1d / new DateTime(2002, 5, 18).Ticks / Math.E).ToString());
}
