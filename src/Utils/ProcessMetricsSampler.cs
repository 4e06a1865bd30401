/*
 * Samples CPU, memory, I/O, thread and handle figures for the current process. Each Sample call
 * reads cumulative CPU time and I/O byte totals and turns them into rates by diffing against the
 * values stored by the previous call. The first call after construction or Reset therefore reports
 * 0 for CPU and both I/O rates. I/O totals come from GetProcessIoCounters, with a /proc/self/io
 * fallback, and are 0 when neither source works. The sampler owns its Process object and disposes
 * it, and Sample throws after Dispose.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LargeFileViewer.Utils;

public readonly record struct ProcessMetricsSnapshot(
    DateTime Timestamp,
    double CpuPercent,
    long WorkingSetBytes,
    long PrivateMemoryBytes,
    long ManagedHeapBytes,
    double ReadBytesPerSecond,
    double WriteBytesPerSecond,
    ulong TotalReadBytes,
    ulong TotalWriteBytes,
    int ThreadCount,
    int HandleCount);

public sealed class ProcessMetricsSampler : IDisposable
{
    private readonly Process _process;
    private readonly int     _processorCount;

    private DateTime _lastTimestamp;
    private TimeSpan _lastCpuTime;
    private ulong    _lastReadBytes;
    private ulong    _lastWriteBytes;
    private bool     _hasPrevious;
    private bool     _disposed;

    public ProcessMetricsSampler()
    {
        _process = Process.GetCurrentProcess();
        // Divisor so that 100 percent means all logical processors are busy; Math.Max keeps it at
        // least 1.
        _processorCount = Math.Max(1, Environment.ProcessorCount);
    }

    public ProcessMetricsSnapshot Sample()
    {
        ThrowIfDisposed();

        var now = DateTime.UtcNow;
        // Process caches property values once read, so without Refresh the working set, thread
        // count and CPU time would stay stale between samples.
        _process.Refresh();

        var cpuTime = _process.TotalProcessorTime;
        var hasIo = NativeProcessIo.TryGetCounters(_process.Handle, out var io);
        var readBytes = hasIo ? io.ReadTransferCount : 0UL;
        var writeBytes = hasIo ? io.WriteTransferCount : 0UL;

        double cpuPercent = 0;
        double readPerSecond = 0;
        double writePerSecond = 0;

        if (_hasPrevious)
        {
            // The 1 ms floor avoids division by zero when two samples share a timestamp. Example:
            // 500 ms wall, 1000 ms CPU, 4 processors gives 1000/500/4*100 = 50 percent.
            var wallMs = Math.Max(1.0, (now - _lastTimestamp).TotalMilliseconds);
            var cpuMs = Math.Max(0.0, (cpuTime - _lastCpuTime).TotalMilliseconds);
            cpuPercent = Math.Clamp(
                cpuMs / wallMs / _processorCount * 100.0,
                0.0,
                100.0);

            var wallSeconds = wallMs / 1000.0;
            // When a total drops below the previous one, for example after counters became
            // unavailable and read as 0, the rate stays 0 instead of underflowing the unsigned
            // subtraction.
            if (readBytes >= _lastReadBytes)
                readPerSecond = (readBytes - _lastReadBytes) / wallSeconds;
            if (writeBytes >= _lastWriteBytes)
                writePerSecond = (writeBytes - _lastWriteBytes) / wallSeconds;
        }

        // Stored only after the rates are computed, so the next call diffs against this sample.
        _lastTimestamp = now;
        _lastCpuTime = cpuTime;
        _lastReadBytes = readBytes;
        _lastWriteBytes = writeBytes;
        _hasPrevious = true;

        int handleCount = 0;
        // Any exception reading HandleCount is swallowed and reported as 0 rather than failing the
        // whole sample.
        try { handleCount = _process.HandleCount; }
        catch { }

        // GC.GetTotalMemory without a forced collection includes garbage that has not yet been
        // collected.
        return new ProcessMetricsSnapshot(
            Timestamp: now,
            CpuPercent: cpuPercent,
            WorkingSetBytes: _process.WorkingSet64,
            PrivateMemoryBytes: _process.PrivateMemorySize64,
            ManagedHeapBytes: GC.GetTotalMemory(forceFullCollection: false),
            ReadBytesPerSecond: readPerSecond,
            WriteBytesPerSecond: writePerSecond,
            TotalReadBytes: readBytes,
            TotalWriteBytes: writeBytes,
            ThreadCount: _process.Threads.Count,
            HandleCount: handleCount);
    }

    /// <summary>
    /// CPU と I/O の差分計算に使う基準点を消す。
    /// 観察開始や対象プロセス変更時に、古い値から誤った使用率を作らないために使う。
    /// </summary>
    public void Reset()
    {
        // With _hasPrevious cleared, the next Sample records a fresh baseline and returns zero
        // rates.
        _hasPrevious = false;
        _lastTimestamp = default;
        _lastCpuTime = default;
        _lastReadBytes = 0;
        _lastWriteBytes = 0;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // A second Dispose call is a no-op because of the _disposed check.
        _process.Dispose();
        _disposed = true;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ProcessMetricsSampler));
    }

    private static class NativeProcessIo
    {
        /// <summary>
        /// Sequential layout and field order must match the native IO_COUNTERS structure of six
        /// 64-bit counters; reordering fields would break marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IoCounters
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessIoCounters(
            IntPtr hProcess,
            out IoCounters lpIoCounters);

        /// <summary>
        /// The fallback runs only when the native call throws; a call that returns false is passed
        /// through unchanged.
        /// </summary>
        public static bool TryGetCounters(IntPtr processHandle, out IoCounters counters)
        {
            try
            {
                return GetProcessIoCounters(processHandle, out counters);
            }
            catch
            {
                counters = default;
                // Without kernel32 (Mono on Linux) the totals of this process come from
                // /proc/self/io; rchar and wchar count all reads and writes, as the Windows
                // counters do.
                try
                {
                    foreach (var line in File.ReadAllLines("/proc/self/io"))
                    {
                        // Substring(6) strips the six-character prefix; a malformed number throws
                        // and makes the method return false.
                        if (line.StartsWith("rchar:", StringComparison.Ordinal)) counters.ReadTransferCount = ulong.Parse(line.Substring(6).Trim());
                        else if (line.StartsWith("wchar:", StringComparison.Ordinal)) counters.WriteTransferCount = ulong.Parse(line.Substring(6).Trim());
                    }
                    // Returns true even when neither line is found, leaving both totals at 0.
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
