/*
 * Runs the callback with a result on the first Dispose only. Interlocked ensures that even
 * concurrent calls run it once. The parameterless Dispose passes default(T).
 */
namespace Mtc.Helpers
{
    public class DisposableWithResult<T> : IDisposable
    {
        private readonly Action<T> _dispose;
        private int _disposed;

        public DisposableWithResult(Action<T> dispose)
        {
            _dispose = dispose;
        }

        public void Dispose(T result)
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _dispose(result);
            }
        }

        public void Dispose()
        {
            Dispose(default);
        }
    }
}
