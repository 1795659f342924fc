/*
 * Maps Int32 keys to Int32 values where an unknown key reads as 0. GetValue also inserts that 0,
 * so reads grow the dictionary, while SetValue adds or overwrites.
 */
using System;
using System.Collections.Generic;

[System.Reflection.DefaultMember("Item")]
internal sealed class IntegerStore
{
    private readonly Dictionary<Int32, Int32> values = new Dictionary<Int32, Int32>();

    public Int32 GetValue(Int32 key)
    {
        Int32 value;

        if (!values.TryGetValue(key, out value))
        {
            values.Add(key, 0);
            value = 0;
        }

        return value;
    }

    public void SetValue(Int32 key, Int32 value)
    {
        values[key] = value;
    }
}
