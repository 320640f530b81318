/*
 * Measures CPU load on Windows through kernel32 and ntdll. The instance Campiona keeps the last
 * system and process times and turns the change since the previous call into percentages, so its
 * first call only sets a baseline. The static Campiona primes an instance and takes two
 * per-process snapshots a sleep apart. It converts each process's CPU-time change into a share of
 * the machine's capacity over that wall time, then formats the top processes, the remaining load
 * and the total.
 */
using System.Runtime.InteropServices;

namespace Photobooth.Servizi
{
    internal sealed class CpuSampler
    {
        // ---- P/Invoke kernel32 ----
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(
            out long idleTime,
            out long kernelTime,
            out long userTime
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(
            IntPtr hProcess,
            out long creationTime,
            out long exitTime,
            out long kernelTime,
            out long userTime
        );

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        // ---- Stato ----
        private long _idle,
            _kernel,
            _user;
        private long _proc;
        /// <summary>
        /// Becomes true after the first successful read; until then there is no baseline to
        /// subtract from.
        /// </summary>
        private bool _pronto;

        /// <summary>
        /// Legge il carico CPU.
        /// Restituisce (processCpu, totalCpu). La prima chiamata restituisce false con (0, 0).
        /// </summary>
        public bool Campiona(out int processCpu, out int totalCpu)
        {
            processCpu = totalCpu = 0;

            if (!GetSystemTimes(out var idle, out var kernel, out var user))
                return false;

            if (!GetProcessTimes(GetCurrentProcess(), out _, out _, out var pk, out var pu))
                return false;

            long procCpu = pk + pu;

            bool pronto = _pronto;
            if (pronto)
            {
                // Kernel time from GetSystemTimes includes idle time, so sys is all CPU time
                // elapsed and sys minus idle is busy time. Example: kernel delta 800, user 200,
                // idle 600 gives sys 1000 and totalCpu 40; a process delta of 100 gives processCpu
                // 10.
                long sys = kernel - _kernel + (user - _user);
                if (sys > 0)
                {
                    long idleDelta = idle - _idle;
                    totalCpu = (int)Math.Round(100.0 * (sys - idleDelta) / sys);
                    processCpu = (int)Math.Round(100.0 * (procCpu - _proc) / sys);
                }
                else
                {
                    // A zero or negative interval yields no figures, but the new readings are
                    // still stored below as the next baseline.
                    pronto = false;
                }
            }

            _idle = idle;
            _kernel = kernel;
            _user = user;
            _proc = procCpu;
            _pronto = true;

            return pronto;
        }

        // ---------------- P/Invoke ntdll ----------------
        private const int SYSTEM_PROCESS_INFORMATION = 5;
        /// <summary>
        /// NTSTATUS for a buffer too small, written as a signed int to match the P/Invoke return
        /// type.
        /// </summary>
        private const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);

        [DllImport("ntdll.dll")]
        private static extern int NtQuerySystemInformation(
            int infoClass,
            IntPtr info,
            int len,
            out int retLen
        );

        // ---------------- Snapshot: tempi cumulati per ogni processo ----------------
        // chiave = PID, valore = (nome, CPU time = User + Kernel in 100ns)
        private static Dictionary<long, (string name, long cpu)> _snapshot()
        {
            // Offset dei campi di SYSTEM_PROCESS_INFORMATION (x64)
            const int OFF_NEXT = 0x00;
            const int OFF_USER_TIME = 0x28;
            const int OFF_KERNEL_TIME = 0x30;
            const int OFF_NAME_LEN = 0x38;
            const int OFF_NAME_BUF = 0x40;
            const int OFF_PID = 0x50;

            var res = new Dictionary<long, (string, long)>();

            int len = 512 * 1024;
            IntPtr buf = Marshal.AllocHGlobal(len);
            try
            {
                int status;
                // The process list can grow between calls, so each retry frees the buffer and
                // allocates the reported length plus 64 KiB.
                while ((status = NtQuerySystemInformation(SYSTEM_PROCESS_INFORMATION, buf, len, out int ret))
                       == STATUS_INFO_LENGTH_MISMATCH)
                {
                    Marshal.FreeHGlobal(buf);
                    len = ret + 64 * 1024;
                    buf = Marshal.AllocHGlobal(len);
                }

                // Any other failure status returns an empty dictionary.
                if (status != 0)
                    return res;

                IntPtr ptr = buf;
                while (true)
                {
                    int nextOffset = Marshal.ReadInt32(ptr, OFF_NEXT);
                    long cpu =
                        Marshal.ReadInt64(ptr, OFF_KERNEL_TIME) + Marshal.ReadInt64(ptr, OFF_USER_TIME);
                    // The length is in bytes of UTF-16, hence the halving below to get characters.
                    int nameLen = (ushort)Marshal.ReadInt16(ptr, OFF_NAME_LEN);
                    IntPtr pName = Marshal.ReadIntPtr(ptr, OFF_NAME_BUF);
                    long pid = Marshal.ReadIntPtr(ptr, OFF_PID).ToInt64();

                    // Entries with PID 0 are left out of the result.
                    if (pid != 0)
                    {
                        string name =
                            pName != IntPtr.Zero && nameLen > 0
                                ? Marshal.PtrToStringUni(pName, nameLen / 2)
                                : pid == 4
                                    ? apa.bgt.aAB()
                                    : apa.bgt.aAa() + pid;
                        // Drops a trailing four-character suffix when present, so names match
                        // across snapshots and merge by name later.
                        if (name.EndsWith(apa.bgt.aAb(), StringComparison.OrdinalIgnoreCase))
                            name = name[..^4];
                        res[pid] = (name, cpu);
                    }

                    // A next offset of zero marks the last entry; offsets are relative to the
                    // current entry.
                    if (nextOffset == 0)
                        break;
                    ptr += nextOffset;
                }
            }
            finally
            {
                // Frees whichever buffer is current, including one reallocated in the retry loop.
                Marshal.FreeHGlobal(buf);
            }

            return res;
        }

        // ============================================================
        // Riepilogo dei processi che usano più CPU
        // ============================================================
        internal static string Campiona(int topN = 5, int intervalloMs = 1000)
        {
            var cs = new CpuSampler();

            // 1) Baseline e due snapshot a distanza di intervalloMs
            cs.Campiona(out _, out _);
            // The timestamps bracket the sleep, so the capacity below uses the measured interval
            // rather than intervalloMs.
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            var snap0 = _snapshot();
            Thread.Sleep(intervalloMs);
            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            var snap1 = _snapshot();
            // This second call gives the system total over the same span as the snapshots; a
            // failure returns early.
            if (!cs.Campiona(out _, out int totalEnd))
                return apa.bgt.J();

            long dt = t1 - t0;
            // Capacity in 100 ns units across all cores. Example: 1 s with 8 processors gives 8e7,
            // so a process that used 2e7 counts as 25%.
            double capCpu = dt * 1e7 / System.Diagnostics.Stopwatch.Frequency * Environment.ProcessorCount;

            // 2) Delta: uso di CPU di ogni processo tra i due snapshot
            var diff = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var (pid, (name, cpu1)) in snap1)
            {
                if (!snap0.TryGetValue(pid, out var prev)) continue;
                // A PID whose name changed between snapshots is treated as a different process and
                // skipped.
                if (prev.name != name) continue; // PID riciclato
                double pct = 100.0 * (cpu1 - prev.cpu) / capCpu;
                if (pct <= 0) continue;
                // Processes sharing a name are summed into one entry.
                diff[name] = diff.TryGetValue(name, out double v) ? v + pct : pct;
            }

            var wanted = diff.OrderByDescending(kv => kv.Value).Take(topN).ToList();
            double somma = diff.Values.Sum();

            var s = new System.Text.StringBuilder();

            foreach (var kv in wanted)
            {
                if (s.Length > 0) s.Append(apa.bgt.gx());
                s.Append(kv.Key).Append(' ').Append((int)Math.Round(kv.Value)).Append('%');
            }
            // Remaining load is the system total minus the sum over all processes, not just the
            // listed ones, and is shown only when it reaches 5.
            int other = (int)Math.Round(totalEnd - somma);
            if (other >= 5)
                s.Append(apa.bgt.zy()).Append(other).Append('%');

            s.Append(apa.bgt.zZ()).Append(totalEnd).Append(apa.bgt.zz()).Append(Environment.ProcessorCount)
             .Append(apa.bgt.aAA());

            return s.ToString();
        }
    }
}
