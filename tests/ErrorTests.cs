/*
 * Gives LMCface meshes it must refuse and checks that it reports exactly one error for each: an
 * empty mesh, a face that points at vertices that do not exist, and a closed sphere that holds no
 * face.
 */
using System;
using Rhino.Geometry;
using Xunit;

namespace LMCface.Tests
{
    public class ErrorTests
    {
        [Fact]
        public void EmptyOrBrokenMeshIsInvalid()
        {
            Assert.Equal(new[] { "Invalid mesh" }, Host.Solve("LMCface", ("M", new Mesh())).Errors());
            var broken = new Mesh();
            broken.Vertices.Add(0, 0, 0);
            // Only vertex 0 exists, so this face's indices 1 and 2 point past the vertex list.
            broken.Faces.AddFace(0, 1, 2);
            Assert.Equal(new[] { "Invalid mesh" }, Host.Solve("LMCface", ("M", broken)).Errors());
        }

        [Fact]
        public void SphereHasNoFace()
        {
            var sphere = new Mesh();
            // Makes 13 rings of 24 vertices on a sphere of radius 100; at both poles all 24
            // vertices of a ring fall on one point.
            const int around = 24, down = 12;
            for (int j = 0; j <= down; j++)
                for (int i = 0; i < around; i++)
                {
                    double polar = Math.PI * j / down, azimuth = 2 * Math.PI * i / around;
                    sphere.Vertices.Add(100 * Math.Sin(polar) * Math.Cos(azimuth), 100 * Math.Sin(polar) * Math.Sin(azimuth), 100 * Math.Cos(polar));
                }
            for (int j = 0; j < down; j++)
                for (int i = 0; i < around; i++)
                    sphere.Faces.AddFace(j * around + i, (j + 1) * around + i, (j + 1) * around + (i + 1) % around, j * around + (i + 1) % around);
            var lmc = Host.Solve("LMCface", ("M", sphere), ("RO", 256));
            Assert.Equal(new[] { "No face detected from mesh input." }, lmc.Errors());
            // A face that is not found leaves the landmark output unset.
            Assert.Null(lmc.Output("LM"));
        }
    }
}
