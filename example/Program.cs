// The host's part, as Grasshopper does it: load LMCface.gha, list its components, read a mesh from OBJ and wire
// LMCface Settings -> (ReduceMesh) -> LMCface -> LMCface Regions. Inputs come as NICKNAME=value.
// Usage: mono LMCfaceExample.exe mesh.obj [F=20000] [RF=1024] [OI=1] [VA=15] [DBG=true] ... [out=result.obj]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Geometry;

static class Program
{
    /// <summary>
    /// Exits with 2 when no arguments are given. Otherwise it exits with 0 when LMCface reports no
    /// error and 1 when it does.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 0) { Console.WriteLine("usage: LMCfaceExample.exe mesh.obj [NICKNAME=value ...] [out=result.obj]"); return 2; }
        // Each argument after the mesh path splits at its first '=' only, so out=a=b.obj gives key
        // out and value a=b.obj. Values stay strings for the components to convert. A key given
        // twice makes ToDictionary throw, and an argument with no '=' throws an
        // IndexOutOfRangeException at kv[1].
        var inputs = args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0], kv => kv[1]);

        // The plug-in is looked up next to the executable, not in the working directory.
        var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LMCface.gha"));
        // Only the first type deriving from GH_AssemblyInfo is used, and First throws when the
        // plug-in has none.
        var info = (GH_AssemblyInfo)Activator.CreateInstance(plugin.GetTypes().First(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))));
        Console.WriteLine($"Plug-in {info.Name} {info.AssemblyVersion}");
        // Each concrete GH_Component subclass is built through its parameterless constructor,
        // which registers its parameters. The dictionary is keyed by Name, which the lookups below
        // rely on, and two components with the same Name make ToDictionary throw.
        var components = plugin.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_Component)) && !t.IsAbstract)
            .Select(t => (GH_Component)Activator.CreateInstance(t)).ToDictionary(c => c.Name);
        foreach (var c in components.Values)
            Console.WriteLine($"  {c.Name} ({c.NickName}) on {c.Category}/{c.SubCategory}: {c.Description}");

        // A key matching an input's nickname is set on that input in every component that has one,
        // before anything is solved. Keys matching no nickname are ignored here.
        foreach (var c in components.Values)
            foreach (var p in c.Params.Input.Where(p => inputs.ContainsKey(p.NickName)))
                p.VolatileData = inputs[p.NickName];

        Mesh mesh = ReadObj(args[0]);
        Console.WriteLine($"Read {args[0]}: {mesh.Vertices.Count} vertices, {mesh.Faces.Count} faces");

        // Settings is solved first because LMCface's input 4 takes its first output.
        var settings = Solve(components["LMCface Settings"]);
        // ReduceMesh runs only when an F argument was given; otherwise LMCface gets the mesh as
        // read.
        if (inputs.ContainsKey("F"))
        {
            var reduce = components["ReduceMesh"];
            reduce.Params.Input[0].VolatileData = mesh;
            Solve(reduce);
            // A null output, as after a failed solve, keeps the unreduced mesh; a non-null output
            // that is not a Mesh makes the cast throw.
            mesh = (Mesh)reduce.Params.Output[0].VolatileData ?? mesh;
        }

        var lmc = components["LMCface"];
        // Inputs are set by position, so 0 and 4 must match the order in which LMCface registers
        // its inputs.
        lmc.Params.Input[0].VolatileData = mesh;
        lmc.Params.Input[4].VolatileData = settings.Params.Output[0].VolatileData;
        Solve(lmc);
        // Nothing is written unless LMCface put out a Mesh and an out path was given.
        if (lmc.Params.Output[0].VolatileData is Mesh result && inputs.TryGetValue("out", out var outPath))
        {
            WriteObj(result, outPath);
            Console.WriteLine($"Wrote {outPath}");
        }

        var regions = components["LMCface Regions"];
        // Regions gets whatever LMCface stored in its second output, null included.
        regions.Params.Input[0].VolatileData = lmc.Params.Output[1].VolatileData;
        Solve(regions);
        // Only LMCface's errors decide the exit code; errors from Settings, ReduceMesh or Regions
        // are printed but do not count.
        return lmc.RuntimeMessages(GH_RuntimeMessageLevel.Error).Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// ComputeData clears the component's earlier outputs and messages, so each call prints only
    /// this run. The component is returned so the caller can read its outputs, as with settings.
    /// </summary>
    static GH_Component Solve(GH_Component component)
    {
        Console.WriteLine($"== {component.Name}");
        component.ComputeData();
        // Levels print in the enum's declared order.
        foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
            foreach (string message in component.RuntimeMessages(level))
                Console.WriteLine($"  {level}: {message}");
        foreach (var output in component.Params.Output)
            Console.WriteLine($"  {output.Name} ({output.NickName}): {Describe(output.VolatileData)}");
        return component;
    }

    static string Describe(object data)
    {
        switch (data)
        {
            case null: return "(none)";
            case Mesh m: return $"mesh, {m.Vertices.Count} vertices, {m.Faces.Count} faces";
            case Point3d p: return Format(p);
            case Transform t:
                // Prints the matrix row by row, rows joined by " | ", up to four decimals; the
                // identity gives 1 0 0 0 | 0 1 0 0 | 0 0 1 0 | 0 0 0 1.
                return string.Join(" | ", Enumerable.Range(0, 4).Select(r => string.Join(" ", Enumerable.Range(0, 4).Select(c => t[r, c].ToString("0.####", CultureInfo.InvariantCulture)))));
            case DataTree<string> tree: return $"tree, {tree.Paths.Count} paths";
            // A wrapper around null gives null, which prints as empty text.
            case Grasshopper.Kernel.Types.GH_ObjectWrapper w: return w.Value?.ToString();
            // Each item is described recursively on its own indented line, numbered from 0, so
            // nested lists are shown the same way.
            case IList list: return $"{list.Count} items\n    " + string.Join("\n    ", list.Cast<object>().Select((item, i) => $"{i}: {Describe(item)}"));
            // Strings, numbers and anything else go through Convert.ToString with the invariant
            // culture, so decimals print with a dot.
            default: return Convert.ToString(data, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Rounds to at most three decimals in the invariant culture: (1.23456, 0, -2) prints as
    /// (1.235, 0, -2).
    /// </summary>
    static string Format(Point3d p) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", p.X, p.Y, p.Z);

    /// <summary>
    /// Reads only v and f records, parsing coordinates with the invariant culture; normals, texture
    /// coordinates, groups and comments are skipped.
    /// </summary>
    static Mesh ReadObj(string path)
    {
        var mesh = new Mesh();
        foreach (var line in File.ReadLines(path))
        {
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A line with fewer than four tokens is skipped, which also drops a face with only two
            // corners.
            if (parts.Length < 4) continue;
            if (parts[0] == "v")
                mesh.Vertices.Add(double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture), double.Parse(parts[3], CultureInfo.InvariantCulture));
            else if (parts[0] == "f")
            {
                // Each corner keeps the part before its first '/', so 5/2/7 gives vertex 5, which
                // becomes the 0-based index 4.
                int[] v = parts.Skip(1).Select(s => int.Parse(s.Split('/')[0]) - 1).ToArray();
                // Three corners make a triangle; any other count is read as a quad from the first
                // four corners.
                if (v.Length == 3) mesh.Faces.AddFace(v[0], v[1], v[2]);
                else mesh.Faces.AddFace(v[0], v[1], v[2], v[3]);
            }
        }
        return mesh;
    }

    /// <summary>
    /// Writes all vertices and then all faces, shifting indices back to 1-based so ReadObj reads
    /// the file back with the same counts; normals are not written.
    /// </summary>
    static void WriteObj(Mesh mesh, string path)
    {
        // A face counts as a quad when C differs from D, since a triangle stores C twice.
        var lines = mesh.Vertices.Select(v => string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", v.X, v.Y, v.Z))
            .Concat(mesh.Faces.Select(f => f.IsQuad ? $"f {f.A + 1} {f.B + 1} {f.C + 1} {f.D + 1}" : $"f {f.A + 1} {f.B + 1} {f.C + 1}"));
        File.WriteAllLines(path, lines);
    }
}
