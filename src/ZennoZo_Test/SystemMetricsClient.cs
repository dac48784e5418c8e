/*
 * Collects memory and CPU figures into one SystemMetrics object by running platform tools.
 * GetMetrics checks for Linux or macOS. On those, memory comes from bash running free -m and CPU
 * details from /proc/cpuinfo; otherwise memory comes from wmic OS and CPU details from wmic cpu
 * through wp. In both cases the memory method creates the object, and the CPU method fills in more
 * fields and returns that same object. RAM figures end up in megabytes on both paths.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ZennoZo_Test
{
    public class SystemMetricsClient
    {
        /// <summary>
        /// Gets system metrics
        /// </summary>
        /// <returns>parsed system metrics</returns>
        public SystemMetrics GetMetrics()
        {
            if (IsUnix())
                return GetUnixCPUMetrics(GetUnixMemoryMetrics());
            else
                return GetWindowsCPUMetrics(GetWindowsMemoryMetrics());
        }

        private bool IsUnix()
        {
            var isUnix = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            return isUnix;
        }

        /// <summary>
        /// Every line is tried against all four patterns, so each later match overwrites a field.
        /// On a file listing several processors, the values of the last one remain. cpu MHz is
        /// parsed with the invariant culture, so "2400.000" gives 2400. CPUCores isn't set on this
        /// path and stays 0.
        /// </summary>
        public SystemMetrics GetUnixCPUMetrics(SystemMetrics metrics)
        {
            var lines = File.ReadAllLines("/proc/cpuinfo");

            CpuInfoMatch[] matches = new[]
            {
            new CpuInfoMatch(@"^vendor_id\s+:\s+(.+)", value => metrics.VendorId = value),
            new CpuInfoMatch(@"^cpu family\s+:\s+(.+)", value => metrics.CpuFamily = value),
            new CpuInfoMatch(@"^model name\s+:\s+(.+)", value => metrics.CPUModelName = value),
            new CpuInfoMatch(@"^cpu MHz\s+:\s+(.+)", value => metrics.CPUMHz = Double.Parse(value, CultureInfo.InvariantCulture)),
            };

            foreach (var line in lines)
            {
                foreach (var match in matches)
                {
                    var regMatch = match.regex.Match(line);

                    if (regMatch.Groups[0].Success)
                    {
                        var value = regMatch.Groups[1].Value;
                        match.updateValue(value);
                    }
                }
            }
            return metrics;
        }

        /// <summary>
        /// All four reads share one try block, so a failure leaves that field and every later one
        /// at its default. On this path, CPUMHz holds wmic's maxclockspeed, CpuFamily holds the
        /// caption, and VendorId stays empty.
        /// </summary>
        public SystemMetrics GetWindowsCPUMetrics(SystemMetrics metrics)
        {
            try
            {
                metrics.CPUMHz = Double.Parse(wp("maxclockspeed"));
                metrics.CpuFamily = wp("caption");
                metrics.CPUModelName = wp("name");
                metrics.CPUCores = int.Parse(wp("NumberOfCores"));
            }
            catch { }
            return metrics;
        }

        private SystemMetrics GetWindowsMemoryMetrics()
        {
            //Free Physical Memory 3083004
            // Total Visible Memory Size 8247480

            string output = "";

            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = "wmic";
            start.Arguments = "OS get FreePhysicalMemory,TotalVisibleMemorySize /Value";
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;

            using (Process p = Process.Start(start))
            {
                output = p.StandardOutput.ReadToEnd();
            }



            // wmic reports kilobytes, and the code expects the FreePhysicalMemory line first and
            // TotalVisibleMemorySize second. With 8247480 total and 3083004 free, rounding gives
            // TotalRAM 8054, FreeRAM 3011 and UsedRAM 5043.
            var lines = output.Trim().Split("\n");
            var freeMemoryParts = lines[0].Split("=", StringSplitOptions.RemoveEmptyEntries);
            var totalMemoryParts = lines[1].Split("=", StringSplitOptions.RemoveEmptyEntries);

            var metrics = new SystemMetrics();
            metrics.TotalRAM = Math.Round(double.Parse(totalMemoryParts[1]) / 1024, 0);
            metrics.FreeRAM = Math.Round(double.Parse(freeMemoryParts[1]) / 1024, 0);
            metrics.UsedRAM = metrics.TotalRAM - metrics.FreeRAM;
            metrics.IsUnix = false;

            return metrics;
        }

        private SystemMetrics GetUnixMemoryMetrics()
        {
            //We are parsing the 'free' output:
            //              total        used        free      shared  buff/cache   available
            //Mem:        2041340      526820      666912        2408      847608     1390992
            //Swap:       2097148      163080     1934068

            string output = "";

            // The file name given to the constructor is replaced by /bin/bash, which runs free -m
            // through -c. The raw output is also echoed to the console.
            ProcessStartInfo start = new ProcessStartInfo("free -m");
            start.FileName = "/bin/bash";
            start.Arguments = "-c \"free -m\"";
            start.RedirectStandardOutput = true;

            using (Process p = Process.Start(start))
            {
                output = p.StandardOutput.ReadToEnd();
                Console.WriteLine(output);
            }


            //      total  used  free  shared  buff/cache   available
            //Mem:  8247480  5069816  2732940      650856      444724     2261288
            //Swap: 4194300        0  4194300
            var lines = output.Split("\n");
            // free -m already reports megabytes. lines[1] is the Mem row, and after splitting on
            // spaces, index 0 is the "Mem:" label, so indexes 1, 2 and 3 are total, used and free.
            // UsedRAM takes free's own used column rather than total minus free.
            var memory = lines[1].Split(" ", StringSplitOptions.RemoveEmptyEntries);


            var metrics = new SystemMetrics();
            metrics.TotalRAM = double.Parse(memory[1]);
            metrics.UsedRAM = double.Parse(memory[2]);
            metrics.FreeRAM = double.Parse(memory[3]);
            metrics.IsUnix = true;

            return metrics;
        }

        /// <summary>
        /// Runs wmic cpu get with the given property and returns the second non-empty line, which
        /// is the value under the header. On a machine listing several CPUs only the first value is
        /// returned. Output with fewer than two lines throws IndexOutOfRangeException.
        /// </summary>
        static internal string wp(string arg)
        {
            Process process = new Process();
            process.StartInfo.FileName = "wmic";
            process.StartInfo.Arguments = $"cpu get {arg}";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;

            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines[1];
        }
    }

    /// <summary>
    /// Pairs a pattern with the setter that receives group 1 of a match. Each GetUnixCPUMetrics
    /// call builds new compiled regexes.
    /// </summary>
    public class CpuInfoMatch
    {
        public CpuInfoMatch(string pattern, Action<string> update)
        {
            regex = new Regex(pattern, RegexOptions.Compiled);
            updateValue = update;
        }

        public Regex regex;

        public Action<string> updateValue;
    }

    /// <summary>
    /// SystemMetricsClient fills the RAM fields in megabytes. CPUCores can be set only inside this
    /// assembly.
    /// </summary>
    public class SystemMetrics
    {
        /// <summary>
        /// Total physical RAM
        /// </summary>
        public double TotalRAM;
        /// <summary>
        /// Used physical RAM
        /// </summary>
        public double UsedRAM;

        /// <summary>
        /// Free physical RAM
        /// </summary>
        public double FreeRAM;

        public bool IsUnix { get; set; }

        /// <summary>
        /// CPU vendor
        /// </summary>
        public string VendorId { get; set; } = "";

        public string CpuFamily { get; set; }

        public string CPUModelName { get; set; } = "";

        /// <summary>
        /// Current clock speed in MHz
        /// </summary>
        public double CPUMHz { get; set; }

        public int CPUCores { get; internal set; }
    }
}
