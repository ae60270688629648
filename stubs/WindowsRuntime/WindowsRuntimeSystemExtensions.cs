// Stand-in for the Windows Runtime API (await and AsTask on its operations) and a Niimbot printer: only what RollSmith calls.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System;

public static class WindowsRuntimeSystemExtensions
{
    public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> op) => ((AsyncOperation<TResult>)op).Task;

    public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> op) => op.AsTask().GetAwaiter();
}
