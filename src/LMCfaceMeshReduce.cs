/*
 * Decimates a mesh inside Grasshopper: the input mesh is copied, the copy is reduced toward a
 * clamped target face count with RhinoCommon's Mesh.Reduce, normals are computed if the result has
 * none, and the copy plus its real face count are output. The input mesh itself is never modified.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace LMCface
{
    public class LMCfaceMeshReduceComponent : GH_Component
    {
        public LMCfaceMeshReduceComponent()
            : base("ReduceMesh", "ReduceM", "Reduces mesh face count", "LMCface", "LMCface") { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Input mesh to decimate", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Target Faces", "F", "Target face count after reduction", GH_ParamAccess.item, 50000);
            pManager.AddBooleanParameter("Allow Distortion", "D", "Allow vertex repositioning for better reduction quality", GH_ParamAccess.item, true);
            pManager.AddIntegerParameter("Accuracy", "A", "Reduction accuracy (1=fast, 10=precise)", GH_ParamAccess.item, 1);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Reduced mesh", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Face Count", "FC", "Actual face count after reduction", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            int targetFaces = 50000;
            bool allowDistortion = true;
            int accuracy = 1;

            // Only the mesh is required; without it the solve stops and no outputs are set, while
            // the other three inputs keep their local starting values if GetData fails.
            if (!DA.GetData(0, ref mesh)) return;
            DA.GetData(1, ref targetFaces);
            DA.GetData(2, ref allowDistortion);
            DA.GetData(3, ref accuracy);

            // Targets below 100 are raised to 100 (e.g. 20 becomes 100), and accuracy is clamped
            // to 1..10 (e.g. 15 becomes 10, 0 becomes 1).
            targetFaces = Math.Max(100, targetFaces);
            accuracy = Math.Max(1, Math.Min(10, accuracy));

            // Reduction runs on a duplicate so the upstream mesh, which Grasshopper passes by
            // reference, stays intact; the final true argument is Reduce's normalize-size flag.
            Mesh reduced = mesh.DuplicateMesh();
            reduced.Reduce(targetFaces, allowDistortion, accuracy, true);

            if (reduced.Normals.Count == 0)
                reduced.Normals.ComputeNormals();

            DA.SetData(0, reduced);
            // Reports the count actually reached, which can differ from the requested target.
            DA.SetData(1, reduced.Faces.Count);
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Any failure while loading the embedded icon yields null instead of an exception.
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    using var stream = assembly.GetManifestResourceStream("LMCface.Resources.icon_mr.png");
                    return stream != null ? new System.Drawing.Bitmap(stream) : null;
                }
                catch { return null; }
            }
        }
        public override Guid ComponentGuid => new Guid("C3A4B8F1-2E6D-4A9C-B7E3-D5F8A1C2E4B6");
    }
}
