using System.Windows;
using System.Text.Json;
using OpenCvSharp;
using System.Windows.Threading;
using System.Net.Sockets;

#pragma warning disable CS0169, CS0414, CS0649
// V4: Safe Mat wrapper - prevents disposed object access
namespace Photobooth
{
    /// <summary>
    /// V4: Thread-safe wrapper around OpenCV Mat that prevents disposed object access.
    /// Use TryUse() instead of direct _liveMat access to avoid NullReferenceException.
    /// </summary>
    public class SafeMat : IDisposable
    {
        private Mat? _mat = new Mat();
        private readonly object _lock = new object();
        private bool _disposed;

        /// <summary>
        /// V4: Safely execute an action on the Mat. Returns false if Mat is null or disposed.
        /// </summary>
        public bool TryUse(Action<Mat> action)
        {
            // One lock serializes every action with Dispose, so the Mat cannot be released while
            // an action is running on it.
            lock (_lock)
            {
                // The IsDisposed check also covers a Mat released directly through a reference an
                // action kept, not only through this wrapper.
                if (_disposed || _mat == null || _mat.IsDisposed)
                {
                    return false;
                }

                try
                {
                    // The action runs while holding the lock, so a slow action blocks Dispose and
                    // every other TryUse caller until it returns.
                    action(_mat);
                    return true;
                }
                catch
                {
                    // V4: Swallow any errors from accessing disposed resources
                    return false;
                }
            }
        }

        /// <summary>
        /// V4: Dispose the underlying Mat safely
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                // Repeated Dispose calls are no-ops, so several owners may each dispose without
                // coordinating.
                if (_disposed) return;

                if (_mat != null && !_mat.IsDisposed)
                {
                    _mat.Dispose();
                }
                _mat = null;
                _disposed = true;
            }
        }
    }
}
