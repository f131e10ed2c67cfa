/*
 * Sums the Windows "GPU Engine" counters of every 3D engine instance into one load figure. Both
 * init and update rebuild the counter set first, so processes that start or end between calls are
 * picked up; the counters live in one static dictionary keyed by instance name.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Rendering_Window
{
    public static class GPUWatcher
    {
        static Dictionary<string, PerformanceCounter> counters = new Dictionary<string, PerformanceCounter>();

        public static void init()
        {
            refreshCounters();
        }

        // The 3D engine's load in percent, summed over all processes
        public static double update()
        {
            refreshCounters();
            // NextValue on a newly made counter returns 0, so an instance added by this call only
            // counts from the next update on.
            return counters.Values.Sum(counter => (double)counter.NextValue());
        }

        // Adds counters for new 3D engine instances and drops those whose process ended
        static void refreshCounters()
        {
            HashSet<string> instances = new HashSet<string>(new PerformanceCounterCategory("GPU Engine").GetInstanceNames().Where(name => name.EndsWith("engtype_3D")));
            // ToList copies the stale names first, because removing from the dictionary while
            // enumerating its keys throws.
            foreach (string ended in counters.Keys.Where(name => !instances.Contains(name)).ToList())
            {
                counters[ended].Dispose();
                counters.Remove(ended);
            }
            foreach (string name in instances.Where(name => !counters.ContainsKey(name)))
            {
                counters[name] = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true);
            }
        }
    }
}
