/*
 * Runs LMCface on the relief from FaceRelief and checks the landmarks against pixel positions in
 * the photo, the orientation step, the raw tree of camera results and the debug images. FaceRuns
 * is an xunit class fixture, so it is built once for all FaceTests. It writes the relief out as
 * OBJ, clears the debug folder and solves the component twice. The tests only read the outputs of
 * those two solved components.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Xunit;

namespace LMCface.Tests
{
    /// <summary>The face relief through LMCface twice, as a user wires it: LMCface Settings into S, OI = 0 and, turned a quarter in its own plane, OI = 1.</summary>
    public class FaceRuns
    {
        public const int CamerasPerCone = 12; // LMCface Settings' default
        /// <summary>
        /// The relief's heights sit in a Lazy in FaceRelief, so the photo is read and solved once
        /// even if the fixture is built again.
        /// </summary>
        public readonly Mesh Relief = FaceRelief.Build();
        /// <summary>
        /// A quarter turn about Z through the origin; the orientation test applies it again to
        /// follow a vertex through the run.
        /// </summary>
        public static readonly Transform QuarterTurn = Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin);
        public readonly GH_Component Unmoved, Oriented;
        /// <summary>
        /// DebugImagesAreWrittenWhenAsked looks for its images in this folder.
        /// </summary>
        public static readonly string DebugFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "LMCface_debug");

        public FaceRuns()
        {
            // Left for the README's example: mono example/bin/Debug/net48/LMCfaceExample.exe tests/bin/Debug/net48/astronaut_relief.obj
            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "astronaut_relief.obj"),
                Relief.Vertices.Select(v => $"v {v.X} {v.Y} {v.Z}").Concat(Relief.Faces.Select(f => $"f {f.A + 1} {f.B + 1} {f.C + 1} {f.D + 1}")));
            if (Directory.Exists(DebugFolder)) Directory.Delete(DebugFolder, true); // no images from an earlier run
            // The folder is cleared before both runs and only the second asks for images, so every
            // image found later comes from the Oriented run.
            Unmoved = Run(Transform.Identity, 0, false);
            Oriented = Run(QuarterTurn, 1, true);
        }

        /// <summary>
        /// The mesh is duplicated before it is turned, so Relief stays as built for the comparisons
        /// in the tests.
        /// </summary>
        GH_Component Run(Transform turn, int orientIterations, bool debugImages)
        {
            // Each run solves its own settings component, with VA at 15 and debug images switched
            // on only when asked.
            var settings = Host.Solve("LMCface Settings", ("VA", 15.0), ("DBG", debugImages));
            var mesh = Relief.DuplicateMesh();
            mesh.Transform(turn);
            // The settings component's S output goes unchanged into LMCface's S input.
            return Host.Solve("LMCface", ("M", mesh), ("OI", orientIterations), ("S", settings.Output("S")));
        }
    }

    public class FaceTests : IClassFixture<FaceRuns>
    {
        readonly FaceRuns _runs;
        /// <summary>
        /// xunit passes in the one shared FaceRuns instance.
        /// </summary>
        public FaceTests(FaceRuns runs) { _runs = runs; }

        /// <summary>
        /// LM holds boxed Point3d values in a List&lt;object&gt;.
        /// </summary>
        static List<Point3d> Landmarks(GH_Component lmc) => ((List<object>)lmc.Output("LM")).Cast<Point3d>().ToList();

        [Fact]
        public void LandmarksLandOnThePhotosOwnLandmarks()
        {
            Assert.Empty(_runs.Unmoved.Errors());
            var landmarks = Landmarks(_runs.Unmoved);
            Assert.Equal(68, landmarks.Count);
            // At maps a photo pixel to its point on the relief, so 10 mm of slack is about 6.7
            // pixels at 1.5 mm a pixel.
            Assert.InRange(landmarks[30].DistanceTo(FaceRelief.At(225, 127)), 0, 10);
            Assert.InRange(landmarks[8].DistanceTo(FaceRelief.At(221, 178)), 0, 10);
            // Renders are mirror views: dlib's 36 and 45 may fall on either of the photo's outer eye corners.
            Point3d first = FaceRelief.At(195, 101), second = FaceRelief.At(255, 104);
            bool straight = landmarks[36].DistanceTo(first) < 10 && landmarks[45].DistanceTo(second) < 10;
            bool mirrored = landmarks[36].DistanceTo(second) < 10 && landmarks[45].DistanceTo(first) < 10;
            Assert.True(straight || mirrored, $"eye corners at {landmarks[36]} and {landmarks[45]}");

            var mesh = (Mesh)_runs.Unmoved.Output("M");
            // With OI = 0 the output mesh must keep the input vertices, and T must be the
            // identity.
            Assert.Equal(_runs.Relief.Vertices, mesh.Vertices);
            Assert.True(((Transform)_runs.Unmoved.Output("T")).IsIdentity);
        }

        [Fact]
        public void OrientationPutsTheNoseTipAtTheOriginUpright()
        {
            Assert.Empty(_runs.Oriented.Errors());
            var landmarks = Landmarks(_runs.Oriented);
            // After orientation the nose-tip landmark 30 must sit at the origin.
            Assert.InRange(landmarks[30].DistanceTo(Point3d.Origin), 0, 1e-6);
            Vector3d eyes = landmarks[45] - landmarks[36];
            // The eye-corner line must lie along X: its Y and Z parts together stay within a
            // millionth of its length.
            Assert.InRange(Math.Abs(eyes.Y) + Math.Abs(eyes.Z), 0, 1e-6 * eyes.Length);
            Assert.True(landmarks[8].Z < 0 && landmarks[27].Z > 0, "chin below, nose bridge above the nose tip");

            // The transform out is the one that moved the mesh.
            var transform = (Transform)_runs.Oriented.Output("T");
            var mesh = (Mesh)_runs.Oriented.Output("M");
            // Vertex 1234 of the 24,000 is turned as the input was, then moved by T, and must land
            // on the same vertex of the output mesh.
            Point3d moved = _runs.Relief.Vertices[1234];
            moved.Transform(FaceRuns.QuarterTurn);
            moved.Transform(transform);
            Assert.InRange(moved.DistanceTo(mesh.Vertices[1234]), 0, 1e-3);
        }

        [Fact]
        public void RawTreeHasAPathPerConeCameraAndLandmarkAndEachLandmarkAConfidence()
        {
            var tree = (DataTree<string>)_runs.Unmoved.Output("RP");
            // Paths are {cone, camera, landmark}: 3 cones × 12 cameras × 68 landmarks = 2448.
            Assert.Equal(3 * FaceRuns.CamerasPerCone * 68, tree.Paths.Count);
            Assert.Equal("", tree.Branch(new GH_Path(0, 0, 0)).Single()); // jaw: not from the centre cone
            // Landmark 30 from cone 0 holds text that starts with a brace.
            Assert.StartsWith("{", tree.Branch(new GH_Path(0, 0, 30)).Single());
            // All 68 confidences must lie in (0, 1].
            Assert.Equal(68, ((List<object>)_runs.Unmoved.Output("C")).Cast<double>().Count(c => c > 0 && c <= 1));
        }

        [Fact]
        public void DebugImagesAreWrittenWhenAsked()
        {
            Assert.NotEmpty(Directory.GetFiles(FaceRuns.DebugFolder, "ORIENT_*.png"));
            // One FINAL image per camera: 3 cones × 12 = 36.
            Assert.Equal(3 * FaceRuns.CamerasPerCone, Directory.GetFiles(FaceRuns.DebugFolder, "FINAL_*.png").Length);
        }
    }
}
