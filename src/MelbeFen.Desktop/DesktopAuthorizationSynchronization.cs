/*
 * Serializes authorization work within and across processes using named system mutexes whose names
 * are SHA-256 hashes of a kind and an identity. EnterState holds the caller's monitor and then a
 * per-store mutex, waiting up to 5 seconds for it. RunRequestAsync holds a mutex per service and
 * installation, waiting up to 30 seconds, on its own thread. A mutex that cannot be opened or
 * obtained surfaces as an IOException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelbeFen.Desktop;

internal sealed class DesktopAuthorizationSynchronization
{
  private readonly string _stateName;
  private readonly string _serviceIdentity;

  public DesktopAuthorizationSynchronization(string storeIdentity, string serviceIdentity, bool storeIsPath = true)
  {
    _stateName = Name("state", storeIsPath ? NormalizeStore(storeIdentity) : storeIdentity);
    _serviceIdentity = serviceIdentity;
  }

  internal static string Name(string kind, string identity)
    => "Global\\MelbeFenAuth-" + kind + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
  private static string NormalizeStore(string path)
  {
    var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
    // Case is folded on Windows so that paths differing only in case, such as C:\Data\ and
    // c:\data, share one mutex.
    return OperatingSystem.IsWindows() ? full.ToUpperInvariant() : full;
  }

  public IDisposable EnterState(object gate) => new StateScope(gate, _stateName);
  public static IDisposable EnterLocalState(object gate) => new StateScope(gate, null);

  public Task<T> RunRequestAsync<T>(string installationId, Func<Task<T>> operation, Func<T> unavailable)
    => Task.Factory.StartNew(() =>
    {
      IDisposable mutex;
      try { mutex = Acquire(Name("request", _serviceIdentity + "|" + installationId), TimeSpan.FromSeconds(30)); }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return unavailable(); }
      // A mutex must be released by the thread that acquired it, so the operation is waited on
      // synchronously here instead of being awaited.
      using (mutex) return operation().GetAwaiter().GetResult();
    }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

  private sealed class StateScope : IDisposable
  {
    private readonly object _gate;
    private readonly IDisposable? _mutex;
    public StateScope(object gate, string? name)
    {
      _gate = gate;
      Monitor.Enter(gate);
      // If the mutex cannot be obtained, the monitor is released before rethrowing so the gate is
      // not left held.
      try { if (name is not null) _mutex = Acquire(name, TimeSpan.FromSeconds(5)); }
      catch { Monitor.Exit(gate); throw; }
    }
    public void Dispose()
    {
      try { _mutex?.Dispose(); }
      finally { Monitor.Exit(_gate); }
    }
  }

  private sealed class MutexScope(Mutex mutex) : IDisposable
  {
    public void Dispose()
    {
      try { mutex.ReleaseMutex(); }
      finally { mutex.Dispose(); }
    }
  }

  private static IDisposable Acquire(string name, TimeSpan timeout)
  {
    Mutex mutex;
    try { mutex = new(false, name); }
    catch (WaitHandleCannotBeOpenedException exception) { throw new IOException("Authorization coordination is unavailable.", exception); }
    try
    {
      try { if (!mutex.WaitOne(timeout)) throw new IOException("Another authorization operation is still running. Try again."); }
      catch (AbandonedMutexException) { }
      return new MutexScope(mutex);
    }
    catch { mutex.Dispose(); throw; }
  }
}
