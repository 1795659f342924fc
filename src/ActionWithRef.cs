/// <summary>
/// Delegate taking two inputs by value and a third by reference, so the callee can replace it.
/// </summary>
internal delegate void ActionWithRef<T0, T1, T2>(T0 first, T1 second, ref T2 third);
