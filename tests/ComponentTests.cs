/*
 * Checks the four Grasshopper components of LMCface.gha through Host: the plugin's assembly info
 * and component metadata, the clamping of settings inputs, the split of 68 landmarks into regions,
 * and mesh reduction on a synthetic grid. Each test gets a fresh component from Host.Solve, which
 * sets inputs by nickname, solves it and then reads its outputs or error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;

namespace LMCface.Tests
{
    public class ComponentTests
    {
        [Fact]
        public void PluginOffersItsInfoAndFourComponents()
        {
            // Single throws unless the plugin holds exactly one GH_AssemblyInfo subclass, so a
            // second or missing info class fails here.
            var info = (GH_AssemblyInfo)Activator.CreateInstance(Host.Plugin.GetTypes().Single(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))));
            Assert.Equal("LMCface", info.Name);
            var components = Host.Components().ToList();
            // The names are sorted first, so the order in which GetTypes lists the classes does
            // not matter.
            Assert.Equal(new[] { "LMCface", "LMCface Regions", "LMCface Settings", "ReduceMesh" }, components.Select(c => c.Name).OrderBy(n => n));
            Assert.All(components, c => Assert.Equal("LMCface", c.Category));
            Assert.All(components, c => Assert.Equal(24, c.Icon_24x24.Width));
            // Four distinct GUIDs among four components means no two components share an id.
            Assert.Equal(4, components.Select(c => c.ComponentGuid).Distinct().Count());
        }

        /// <summary>
        /// The rows give every input a value below its range, then above it, then null, and expect
        /// each lower bound, each upper bound, and the defaults.
        /// </summary>
        [Theory]
        [InlineData(-1.0, -1, false, "[CR:5, OR:1, VA:5, VC:5, CN:1, LA:0, LI:0, LF:0, DBG:False]")]
        [InlineData(1000.0, 1000, true, "[CR:50, OR:3, VA:90, VC:90, CN:30, LA:90, LI:3, LF:1, DBG:True]")]
        [InlineData(null, null, null, "[CR:25, OR:2, VA:25, VC:35, CN:12, LA:30, LI:1.5, LF:0.01, DBG:False]")]
        public void SettingsClampEachValueToItsRange(double? number, int? cameras, bool? debug, string expected)
        {
            // The seven numeric inputs share one boxed double?, so a null case leaves every input
            // null; CN takes the int and DBG the bool.
            var inputs = new[] { "CR", "OR", "VA", "VC", "LA", "LI", "LF" }.Select(n => (n, (object)number))
                .Append(("CN", cameras)).Append(("DBG", debug)).ToArray();
            var settings = Host.Solve("LMCface Settings", inputs);
            // The S output is a GH_ObjectWrapper, and the test checks its Value's ToString, prefix
            // included.
            Assert.Equal("LMCface Settings " + expected, ((GH_ObjectWrapper)settings.Output("S")).Value.ToString());
        }

        [Fact]
        public void RegionsSplitSixtyEightLandmarksAndRefuseOtherCounts()
        {
            // Landmark i sits at X = i, so each output point's X gives back its index.
            var points = Enumerable.Range(0, 68).Select(i => new Point3d(i, 0, 0)).ToList();
            var regions = Host.Solve("LMCface Regions", ("LM", points));
            // Each output becomes (first index, last index, count); the eight rows cover 0..67
            // with no gap or overlap, 17+5+5+9+6+6+12+8 = 68.
            var firstAndLast = regions.Params.Output.Select(p => ((List<object>)p.VolatileData).Cast<Point3d>().Select(q => (int)q.X).ToList())
                .Select(r => (r.First(), r.Last(), r.Count));
            Assert.Equal(new[] { (0, 16, 17), (17, 21, 5), (22, 26, 5), (27, 35, 9), (36, 41, 6), (42, 47, 6), (48, 59, 12), (60, 67, 8) }, firstAndLast);

            // With 67 points the component must report this one error and leave every output
            // unset.
            var refused = Host.Solve("LMCface Regions", ("LM", points.Take(67).ToList()));
            Assert.Equal(new[] { "Expected 68 landmarks, got 67" }, refused.Errors());
            Assert.All(refused.Params.Output, p => Assert.Null(p.VolatileData));
        }

        /// <summary>
        /// Vertex (x, y) has index y*(cells+1)+x, and each quad runs (x,y), (x+1,y), (x+1,y+1),
        /// (x,y+1); cells = 100 gives 10,201 vertices and 10,000 quads on a sine-cosine surface
        /// with heights up to 5.
        /// </summary>
        static Mesh Grid(int cells)
        {
            var grid = new Mesh();
            for (int y = 0; y <= cells; y++)
                for (int x = 0; x <= cells; x++)
                    grid.Vertices.Add(x, y, 5 * Math.Sin(x * 0.2) * Math.Cos(y * 0.15));
            for (int y = 0; y < cells; y++)
                for (int x = 0; x < cells; x++)
                    grid.Faces.AddFace(y * (cells + 1) + x, y * (cells + 1) + x + 1, (y + 1) * (cells + 1) + x + 1, (y + 1) * (cells + 1) + x);
            return grid;
        }

        /// <summary>
        /// The rows ask a 10,000-face grid for 2000 and for 10 faces, and a 100-face grid for
        /// 50,000.
        /// </summary>
        [Theory]
        [InlineData(100, 2000, 1500, 2000)] // down to about the target
        [InlineData(100, 10, 70, 100)]      // never below 100
        [InlineData(10, 50000, 100, 100)]   // a coarser mesh stays as it is
        public void ReduceMeshBringsAFinerMeshNearItsTarget(int cells, int target, int fewest, int most)
        {
            var reduce = Host.Solve("ReduceMesh", ("M", Grid(cells)), ("F", target));
            var mesh = (Mesh)reduce.Output("M");
            Assert.InRange((int)reduce.Output("FC"), fewest, most);
            // FC must be the face count of the M output itself, not only lie within the range.
            Assert.Equal(mesh.Faces.Count, (int)reduce.Output("FC"));
            Assert.True(mesh.IsValid);
            // The reduced mesh must carry one normal per vertex.
            Assert.Equal(mesh.Vertices.Count, mesh.Normals.Count);
        }
    }
}
