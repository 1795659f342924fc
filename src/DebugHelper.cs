/*
 * Delay sleeps only in DEBUG builds; otherwise the Conditional attribute drops the calls and the
 * evaluation of their arguments.
 */
using System;
using System.Diagnostics;
using System.Threading;

internal static class DebugHelper
{
    [Conditional("DEBUG")]
    public static void Delay(Int32 milliseconds)
    {
        Thread.Sleep(milliseconds);
    }
}
