using System.Globalization;
using System.Threading.Tasks;

namespace BelvoNia;

// Detected NUMA nodes and their usable CPU count.
internal static class VectorNuma
{
    /// <summary>
    /// Detection runs once per process on first use; later topology changes are not seen.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<VectorNumaNode>> Nodes = new(Detect);

    // All detected nodes, ascending by id. Always at least one.
    public static IReadOnlyList<VectorNumaNode> Topology => Nodes.Value;

    // Number of detected NUMA nodes.
    public static int NodeCount => Math.Max(1, Topology.Count);

    // Parallel-loop options bounded to the detected CPU budget. The shared host pool is already a
    // containment surface; this states the same intent explicitly for the topology-aware stages.
    public static ParallelOptions For(CancellationToken cancellationToken = default)
    {
        // On multi-node hosts the budget is the sum of CPUs listed per node, e.g. nodes "0-3" and
        // "4-7" give 8; a single node falls back to VectorCpu.Degree.
        var degree = Topology.Count > 1 ? Topology.Sum(n => n.CpuCount) : VectorCpu.Degree;
        // Clamped to at least one because a zero or negative degree is rejected by
        // ParallelOptions.
        return new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, degree), CancellationToken = cancellationToken };
    }

    // Linux sysfs first. Single node otherwise.
    internal static IReadOnlyList<VectorNumaNode> Detect()
    {
        if (OperatingSystem.IsLinux())
        {
            var discovered = ReadLinuxSysfs();
            if (discovered.Count > 0)
                return discovered;
        }
        // Fallback keeps the topology non-empty, which the Topology and NodeCount contracts rely
        // on.
        return [new VectorNumaNode(0, VectorCpu.Degree)];
    }

    private static IReadOnlyList<VectorNumaNode> ReadLinuxSysfs()
    {
        const string SysfsNodeRoot = "/sys/devices/system/node";
        if (!Directory.Exists(SysfsNodeRoot))
            return Array.Empty<VectorNumaNode>();

        var found = new List<VectorNumaNode>();
        foreach (var candidate in Directory.EnumerateDirectories(SysfsNodeRoot, "node*"))
        {
            var name = Path.GetFileName(candidate);
            // Entries like "node0" parse the suffix after the four-letter prefix; names with
            // signs, spaces or no digits are skipped.
            if (name.Length < 5 || !int.TryParse(name.AsSpan(4), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                continue;
            var cpuListPath = Path.Combine(candidate, "cpulist");
            var cpuCount = File.Exists(cpuListPath) ? CountCpuList(File.ReadAllText(cpuListPath)) : 0;
            // Nodes with no readable or empty cpulist are left out, so memory-only nodes do not
            // add a zero-CPU entry.
            if (cpuCount > 0)
                found.Add(new VectorNumaNode(id, cpuCount));
        }
        // Directory enumeration order is unspecified, so nodes are sorted by id to keep Topology
        // ascending.
        found.Sort(static (a, b) => a.Id.CompareTo(b.Id));
        return found;
    }

    // Parses a sysfs cpulist such as "0-3,8-9" and returns the CPU count it describes.
    internal static int CountCpuList(string text)
    {
        var total = 0;
        foreach (var tok in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = tok.IndexOf('-', StringComparison.Ordinal);
            if (dash < 0)
            {
                if (int.TryParse(tok, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                    total++;
            }
            else if (int.TryParse(tok.AsSpan(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out var a)
                  && int.TryParse(tok.AsSpan(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var b)
                  && b >= a)
            {
                // Ranges are inclusive, so "8-9" counts two CPUs; a reversed or malformed range
                // such as "9-8" adds nothing.
                total += b - a + 1;
            }
        }
        return total;
    }
}

internal readonly struct VectorNumaNode
{
    public VectorNumaNode(int id, int cpuCount)
    {
        Id = id;
        CpuCount = cpuCount;
    }

    public int Id { get; }

    public int CpuCount { get; }
}
