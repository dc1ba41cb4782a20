/*
 * Splits an ordered list of 68 facial landmark points into eight anatomical groups by fixed index
 * ranges and emits each group on its own output. The ranges are contiguous and together cover
 * indices 0 through 67 exactly once, so the group sizes 17, 5, 5, 9, 6, 6, 12 and 8 sum to 68.
 * Input order is therefore the contract: points are assigned purely by position, with no geometric
 * check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace LMCface
{
    public class LMCfaceRegionComponent : GH_Component
    {
        public LMCfaceRegionComponent()
            : base("LMCface Regions", "LMCf Regions",
                  "Splits 68 facial landmarks into anatomical regions",
                  "LMCface", "LMCface")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // List access lets the solve see all 68 points at once, which the index-range
            // splitting depends on.
            pManager.AddPointParameter("Landmarks", "LM",
                "68 facial landmarks from FacePoints", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Output registration order fixes the indices 0 to 7 that SolveInstance passes to
            // SetDataList at the end.
            pManager.AddPointParameter("Jaw", "J",
                "Jawline landmarks (0-16)", GH_ParamAccess.list);
            pManager.AddPointParameter("Brow Left", "BL",
                "Left eyebrow landmarks (17-21)", GH_ParamAccess.list);
            pManager.AddPointParameter("Brow Right", "BR",
                "Right eyebrow landmarks (22-26)", GH_ParamAccess.list);
            pManager.AddPointParameter("Nose", "N",
                "Nose landmarks (27-35)", GH_ParamAccess.list);
            pManager.AddPointParameter("Eye Left", "EL",
                "Left eye landmarks (36-41)", GH_ParamAccess.list);
            pManager.AddPointParameter("Eye Right", "ER",
                "Right eye landmarks (42-47)", GH_ParamAccess.list);
            pManager.AddPointParameter("Mouth Outer", "MO",
                "Outer mouth landmarks (48-59)", GH_ParamAccess.list);
            pManager.AddPointParameter("Mouth Inner", "MI",
                "Inner mouth landmarks (60-67)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Point3d> landmarks = new List<Point3d>();
            if (!DA.GetDataList(0, landmarks)) return;

            // Any other count, fewer or more, is rejected with an error and leaves every output
            // empty, which also keeps the fixed indices below within range.
            if (landmarks.Count != 68)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Expected 68 landmarks, got {landmarks.Count}");
                return;
            }

            // Each loop bound is inclusive, e.g. 0..16 gives the 17 jaw points and 17..21 gives
            // the 5 left-brow points.
            var jaw = new List<Point3d>();
            for (int i = 0; i <= 16; i++)
                jaw.Add(landmarks[i]);

            var browLeft = new List<Point3d>();
            for (int i = 17; i <= 21; i++)
                browLeft.Add(landmarks[i]);

            var browRight = new List<Point3d>();
            for (int i = 22; i <= 26; i++)
                browRight.Add(landmarks[i]);

            var nose = new List<Point3d>();
            for (int i = 27; i <= 35; i++)
                nose.Add(landmarks[i]);

            var eyeLeft = new List<Point3d>();
            for (int i = 36; i <= 41; i++)
                eyeLeft.Add(landmarks[i]);

            var eyeRight = new List<Point3d>();
            for (int i = 42; i <= 47; i++)
                eyeRight.Add(landmarks[i]);

            var mouthOuter = new List<Point3d>();
            for (int i = 48; i <= 59; i++)
                mouthOuter.Add(landmarks[i]);

            var mouthInner = new List<Point3d>();
            // The last range ends at 67, the final valid index of a 68-point list.
            for (int i = 60; i <= 67; i++)
                mouthInner.Add(landmarks[i]);

            DA.SetDataList(0, jaw);
            DA.SetDataList(1, browLeft);
            DA.SetDataList(2, browRight);
            DA.SetDataList(3, nose);
            DA.SetDataList(4, eyeLeft);
            DA.SetDataList(5, eyeRight);
            DA.SetDataList(6, mouthOuter);
            DA.SetDataList(7, mouthInner);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourcePath = "LMCface.Resources.icon_rs.png";

                // The stream is disposed on leaving the block; when the resource is missing the
                // getter falls through to null.
                using (var stream = assembly.GetManifestResourceStream(resourcePath))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                return null;
            }
        }

        public override Guid ComponentGuid => new Guid("B8C4D6E2-9F5A-4B3C-8D7E-6F9A0B1C2D3E");
    }
}
