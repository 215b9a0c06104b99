/*
 * Declares internal Action delegates that take zero, two, three or four arguments, and internal
 * Func delegates that take zero to four arguments and return a result, all inside the System
 * namespace.
 */
namespace System
{

    internal delegate void Action();
    internal delegate void Action<T1, T2>(T1 arg1, T2 arg2);
    internal delegate void Action<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);
    internal delegate void Action<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);

    internal delegate TResult Func<TResult>();
    internal delegate TResult Func<T, TResult>(T a);
    internal delegate TResult Func<T1, T2, TResult>(T1 arg1, T2 arg2);
    internal delegate TResult Func<T1, T2, T3, TResult>(T1 arg1, T2 arg2, T3 arg3);
    internal delegate TResult Func<T1, T2, T3, T4, TResult>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);

}
