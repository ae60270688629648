// Stand-in for the Windows Runtime API (Windows.Foundation) and a Niimbot printer: only what RollSmith calls.
using System.Threading.Tasks;

namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

/// <summary>Awaited through System.WindowsRuntimeSystemExtensions, as the real projection is.</summary>
public interface IAsyncOperation<TResult>
{
}

internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
{
    public Task<TResult> Task { get; } = task;
}

internal static class AsyncOperation
{
    /// <summary>The simulated printer answers at once, so every operation starts completed.</summary>
    public static IAsyncOperation<T> Done<T>(T value) => new AsyncOperation<T>(Task.FromResult(value));
}
