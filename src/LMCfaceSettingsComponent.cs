/*
 * Gathers nine user inputs in Grasshopper, clamps each into a fixed range, and packs them into one
 * LMCfaceSettings object on a single output. Reading, clamping and construction happen in that
 * order within SolveInstance, so every value stored in the object already lies within its range.
 * The object goes out through a generic parameter, as it is not one of Grasshopper's built-in data
 * types.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace LMCface
{
    public class LMCfaceSettingsComponent : GH_Component
    {
        public LMCfaceSettingsComponent()
            : base("LMCface Settings", "LMCf Settings",
                  "Advanced settings for LMCface facial landmark detection",
                  "LMCface", "LMCface")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Registration order fixes the indices 0 to 8 that SolveInstance reads with GetData.
            pManager.AddNumberParameter("Cluster Radius", "CR",
                "Clustering radius for landmark refinement (mm)", GH_ParamAccess.item, 25.0);
            pManager.AddNumberParameter("Outlier Rejection", "OR",
                "Outlier rejection threshold (1.0=aggressive, 3.0=lenient)", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("View Angle", "VA",
                "Angle offset for left/right view cones (degrees)", GH_ParamAccess.item, 25.0);
            pManager.AddNumberParameter("View Cone", "VC",
                "Angle of cone to be populated with cameras (degrees)", GH_ParamAccess.item, 35.0);
            pManager.AddIntegerParameter("Cameras Per Cone", "CN",
                "Number of cameras per cone", GH_ParamAccess.item, 12);
            pManager.AddNumberParameter("Light Angle", "LA",
                "Light angle from vertical (0=overhead, 90=frontal)", GH_ParamAccess.item, 30.0);
            // This input defaults to 1.5, while an LMCfaceSettings built directly starts at 1.2.
            pManager.AddNumberParameter("Light Intensity", "LI",
                "Light intensity (0.0-3.0)", GH_ParamAccess.item, 1.5);
            pManager.AddNumberParameter("Light Fill", "LF",
                "Ambient light level (0.0-1.0)", GH_ParamAccess.item, 0.01);
            pManager.AddBooleanParameter("Debug Images", "DBG",
                "Output debug images to AppData/Local/Temp/LMCface_debug", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Settings", "S",
                "LMCface settings to connect to main component", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The zero starting values only survive if GetData fails; the clamps below then lift
            // them to each range's minimum, e.g. a cluster radius of 0 becomes 5.
            double clusterRadius = 0.0;
            double outlierRejection = 0.0;
            double viewAngle = 0.0;
            double coneAngle = 0.0;
            int camsPerCone = 0;
            double lightAngle = 0.0;
            double lightIntensity = 0.0;
            double lightAmbient = 0.0;
            bool debugImages = false;

            // No input is required: return values are ignored, and every value, read or not,
            // passes through the clamps below.
            DA.GetData(0, ref clusterRadius);
            DA.GetData(1, ref outlierRejection);
            DA.GetData(2, ref viewAngle);
            DA.GetData(3, ref coneAngle);
            DA.GetData(4, ref camsPerCone);
            DA.GetData(5, ref lightAngle);
            DA.GetData(6, ref lightIntensity);
            DA.GetData(7, ref lightAmbient);
            DA.GetData(8, ref debugImages);

            // Each line clamps to [min, max] by taking the max of the lower bound and the min of
            // the upper, e.g. an outlier rejection of 0.5 becomes 1.0 and 4.2 becomes 3.0.
            clusterRadius = Math.Max(5.0, Math.Min(50.0, clusterRadius));
            outlierRejection = Math.Max(1.0, Math.Min(3.0, outlierRejection));
            viewAngle = Math.Max(5.0, Math.Min(90.0, viewAngle));
            coneAngle = Math.Max(5.0, Math.Min(90.0, coneAngle));
            // Cameras per cone is an integer range of 1 to 30, so 0 becomes 1 and 40 becomes 30.
            camsPerCone = Math.Max(1, Math.Min(30, camsPerCone));
            lightAngle = Math.Max(0.0, Math.Min(90.0, lightAngle));
            // Intensity is limited to 0..3 and ambient light to 0..1, e.g. an intensity of 5
            // becomes 3.0.
            lightIntensity = Math.Max(0.0, Math.Min(3.0, lightIntensity));
            lightAmbient = Math.Max(0.0, Math.Min(1.0, lightAmbient));

            // Every property is set explicitly, so the class defaults do not affect the output.
            LMCfaceSettings settings = new LMCfaceSettings
            {
                ClusterRadius = clusterRadius,
                OutlierRejection = outlierRejection,
                ViewAngle = viewAngle,
                ConeAngle = coneAngle,
                CamerasPerCone = camsPerCone,
                LightAngle = lightAngle,
                LightIntensity = lightIntensity,
                LightAmbient = lightAmbient,
                DebugImages = debugImages
            };

            // Each solve outputs a fresh settings object rather than reusing one.
            DA.SetData(0, settings);
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    using var stream = assembly.GetManifestResourceStream("LMCface.Resources.icon_set.png");
                    return stream != null ? new System.Drawing.Bitmap(stream) : null;
                }
                catch { return null; }
            }
        }
        public override Guid ComponentGuid => new Guid("B5704D6E-4FD9-47C1-945E-EC56A0CFAB2C");
    }
}
