/*
 * Emptiness tests for arrays and lists. They throw ArgumentNullException on null instead of
 * treating it as empty, and return true only when at least one element exists.
 */
using System;
using System.Collections.Generic;

static class EmptyChecks
{
    internal static bool HasElements<T>(T[] collection)
    {
        if (collection == null) throw new ArgumentNullException();
        return collection.Length != 0;
    }

    internal static bool HasItems<T>(List<T> collection)
    {
        if (collection == null) throw new ArgumentNullException();
        return collection.Count != 0;
    }
}
