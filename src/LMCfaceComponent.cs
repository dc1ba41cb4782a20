using DlibDotNet.Extensions;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LMCface
{
    /// <summary>
    /// Derives from GH_Component. Besides locals, all working state is the light, debug-path and
    /// image-counter fields declared at the end of the class, which SolveInstance overwrites at the
    /// start of every solve before any render runs.
    /// </summary>
    public class LMCfaceComponent : GH_Component
    {
        /// <summary>
        /// Registers the display name, nickname and description, and places the component under a
        /// category and subcategory both named LMCface.
        /// </summary>
        public LMCfaceComponent()
          : base("LMCface", "LMCf", "Detects 68 facial landmarks from untextured 3D face scan meshes",
                "LMCface", "LMCface")
        {
        }
        #region "config"




        // Cone exclusions based on mesh facing direction
        private static readonly HashSet<int> CenterConeExclusions = new HashSet<int> { 0, 1, 2, 3, 4, 12, 13, 14, 15, 16 };
        /// <summary>
        /// Landmark indices accepted from Right-cone cameras: jaw points 0–6, brow points 17–21,
        /// nose points 31–32, eye points 36–41 and part of the mouth, using the index ranges
        /// coloured in AnnotateOrientImage. Any other index seen by a Right camera gets confidence
        /// 0 and stays out of clustering, and in the raw tree it is written as an empty string.
        /// </summary>
        private static readonly HashSet<int> RightConeLandmarks = new HashSet<int> { 0, 1, 2, 3, 4, 5, 6, 17, 18, 19, 20, 21, 31, 32, 36, 37, 38, 39, 40, 41, 48, 49, 50, 58, 59, 60, 61, 67 };
        /// <summary>
        /// Mirror of the Right set: jaw 10–16, brows 22–26, nose 34–35, eyes 42–47 and mouth points
        /// 52–56 and 63–65, 28 indices like the Right set. Indices 7–9, 27–30, 33, 51, 57, 62 and
        /// 66 are in neither side set, so only Center-cone cameras can supply them; if every Center
        /// camera misses one of these, the all-68 check in SolveInstance fails.
        /// </summary>
        private static readonly HashSet<int> LeftConeLandmarks = new HashSet<int> { 10, 11, 12, 13, 14, 15, 16, 22, 23, 24, 25, 26, 34, 35, 42, 43, 44, 45, 46, 47, 52, 53, 54, 55, 56, 63, 64, 65 };
        #endregion
        #region "grasshopper"
        /// <summary>
        /// Input order fixes the indices that SolveInstance reads with DA.GetData(0..4), so
        /// reordering here requires changing those reads too. The integer defaults (1024, 512, 1)
        /// apply when nothing is wired in, and the resolutions are clamped later to 256–4096.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Face scan mesh input. Recommend reducing to under 100k faces max!", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Resolution Final", "RF", "Final phase camera render resolution (pixels). 1024 is good for busts, increase for body scans", GH_ParamAccess.item, 1024);
            pManager.AddIntegerParameter("Resolution Orient", "RO", "Initial orientation phase camera render resolution (pixels). Usually 50% RF, 512 is good for busts, increase for body scans", GH_ParamAccess.item, 512);
            pManager.AddIntegerParameter("Orientation Iterations", "OI", "0=keep scan in current position, 1=place scan upright at origin, 2+=repeat passes", GH_ParamAccess.item, 1);
            pManager.AddGenericParameter("Settings", "S", "Optional advanced settings from LMCface Settings component", GH_ParamAccess.item);
            // Only the settings input is optional. When it is absent or holds something other than
            // LMCfaceSettings, a default LMCfaceSettings instance supplies every advanced value.
            pManager[4].Optional = true;
        }

        /// <summary>
        /// Output indices 0–4 match the DA.SetData calls at the end of SolveInstance. Outputs are
        /// only written after the iteration loop finishes without returning, so an error that
        /// returns leaves all five empty.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Output mesh (transformed to origin if OI 1+)", GH_ParamAccess.item);
            pManager.AddPointParameter("Landmarks", "LM", "68 facial landmark points", GH_ParamAccess.list);
            pManager.AddTransformParameter("Transform", "T", "Face orientation transform (0 if OI=0)", GH_ParamAccess.item);
            // The tree path is {cone; camera-within-cone; landmark}, with cone 0 = Center, 1 =
            // Right and 2 = Left, so {1;3;36} is landmark 36 of the fourth Right-cone camera. Each
            // item is a "{x, y, z}" string, null or an empty string, and the tree holds only the
            // last pass that got past coarse detection.
            pManager.AddTextParameter("Raw Points", "RP", "All raw detected points before clustering {Cone; Camera; Landmark}. Null = missed detections, Empty = not calculated from that view cone", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Confidence", "C", "Final 68 Landmark confidence values", GH_ParamAccess.list);
        }
        #endregion
        #region "unmanaged"
        /// <summary>
        /// Returns a file path to the Dlib 68-point model, because ShapePredictor.Deserialize is
        /// called with a path. The embedded resource is copied once into the user temp folder, and
        /// that copy is reused on every later solve without checking its contents. When the
        /// resource is missing, a copy next to the plugin assembly is used instead; if neither
        /// exists, the exception is caught by SolveInstance and shown as an error.
        /// </summary>
        private static string ExtractModelFile()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "LMCface.Resources.shape_predictor_68_face_landmarks.dat";
            string tempPath = Path.Combine(Path.GetTempPath(), "shape_predictor_68_face_landmarks.dat");

            // An existing temp file short-circuits the whole extraction, so whatever file an
            // earlier run left at that path is what gets loaded.
            if (!File.Exists(tempPath))
            {
                using (Stream s = assembly.GetManifestResourceStream(resourceName))
                {
                    // GetManifestResourceStream returns null when no resource has that name. The
                    // local-file fallback is only consulted in that case, and it is returned
                    // directly without being copied to temp.
                    if (s == null)
                    {
                        string dllDir = Path.GetDirectoryName(assembly.Location);
                        string localPath = Path.Combine(dllDir, "shape_predictor_68_face_landmarks.dat");
                        if (File.Exists(localPath)) return localPath;
                        throw new Exception("Resource not found: " + resourceName);
                    }
                    // File.Create creates or truncates the temp file and CopyTo streams the whole
                    // resource into it. Both streams are closed by their using blocks before the
                    // path is returned.
                    using (FileStream fs = File.Create(tempPath))
                        s.CopyTo(fs);
                }
            }
            return tempPath;
        }
        #endregion
        #region "main logic"
        /// <summary>
        /// Runs one full solve: read and clamp inputs, load the Dlib model, then for each
        /// orientation iteration run coarse detection, fine cone detection, clustering and optional
        /// alignment, and finally write the outputs. Every failure path adds a runtime message and
        /// then returns or breaks out of the loop.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The counters restart at zero each solve, so debug file names run from 0000 again.
            // Together with the png cleanup below, this leaves the folder holding only images from
            // the latest solve.
            _orientImageCounter = 0;
            _finalImageCounter = 0;

            Mesh inputMesh = null;
            int finalResolution = 0;
            int orientResolution = 0;
            int orientIterations = 0;
            LMCfaceSettings userSettings = null;

            // Get inputs
            if (!DA.GetData(0, ref inputMesh)) return;
            // Resolutions and iteration count fall back to the registered defaults when unwired.
            // The zero initialisers only matter if GetData fails, and the clamps below then raise
            // them to 256 and 0.
            DA.GetData(1, ref finalResolution);
            DA.GetData(2, ref orientResolution);
            DA.GetData(3, ref orientIterations);

            // Get optional settings
            object settingsInput = null;
            // Accepts both a direct LMCfaceSettings and one inside a GH_ObjectWrapper. Any other
            // object is silently ignored and the defaults are used.
            if (DA.GetData(4, ref settingsInput) && settingsInput != null)
            {
                // Try to unwrap GH_ObjectWrapper or direct cast
                LMCfaceSettings settings = settingsInput as LMCfaceSettings;
                if (settings == null && settingsInput is Grasshopper.Kernel.Types.GH_ObjectWrapper wrapper)
                {
                    settings = wrapper.Value as LMCfaceSettings;
                }
                if (settings != null)
                {
                    userSettings = settings;
                }
            }

            // Use settings or defaults
            if (userSettings == null)
            {
                userSettings = new LMCfaceSettings(); // defaults
            }
            // Cone and clustering values stay local and are passed as arguments. The lighting
            // values and the debug flag go into fields because RenderMeshView and the debug-image
            // code read them directly.
            double clusterRadius = userSettings.ClusterRadius;
            double outlierRejection = userSettings.OutlierRejection;
            double viewAngle = userSettings.ViewAngle;
            double coneAngle = userSettings.ConeAngle;
            int camerasPerCone = userSettings.CamerasPerCone;
            _lightAngle = userSettings.LightAngle;
            _lightIntensity = userSettings.LightIntensity;
            _lightAmbient = userSettings.LightAmbient;
            _debugImages = userSettings.DebugImages;

            // Validate and clamp resolution values to safe ranges (prevents memory errors with large meshes)
            finalResolution = Math.Max(256, Math.Min(4096, finalResolution));    // Final: 256 to 4096 pixels
            // Clamp examples: an RO of 100 becomes 256 and one of 8000 becomes 4096, while a value
            // inside the range passes unchanged.
            orientResolution = Math.Max(256, Math.Min(4096, orientResolution));  // Orient: 256 to 4096 pixels
            // An OI of -2 becomes 0 and one of 25 becomes 10. An OI of 0 still runs one pass, as
            // iterationsToRun below shows.
            orientIterations = Math.Max(0, Math.Min(10, orientIterations));       // Iterations: 0 to 10

            // Prepare debug folder
            _debugPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            "Temp", "LMCface_debug");
            // Debug images go to LocalApplicationData\Temp\LMCface_debug. Old png files are
            // deleted one by one, and any that cannot be removed are skipped. If the folder itself
            // cannot be created or listed, debug output is turned off for this solve instead of
            // failing it.
            if (_debugImages)
            {
                try
                {
                    if (!Directory.Exists(_debugPath))
                        Directory.CreateDirectory(_debugPath);
                    foreach (string f in Directory.GetFiles(_debugPath, "*.png"))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
                catch { _debugImages = false; }
            }

            // Validity is only checked after settings and debug setup, so an invalid mesh still
            // clears the debug folder before the error is reported.
            if (inputMesh == null || !inputMesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid mesh");
                return;
            }

            // Ensure mesh has normals
            if (inputMesh.Normals.Count == 0)
                inputMesh.Normals.ComputeNormals();
            // RenderMeshView reads vertex normals for its shading. Missing vertex normals, or a
            // face-normal count that does not match the face count, are recomputed here before the
            // working copy is duplicated, so the copy carries them.
            if (inputMesh.FaceNormals.Count != inputMesh.Faces.Count)
                inputMesh.FaceNormals.ComputeFaceNormals();

            string modelPath;
            try
            {
                modelPath = ExtractModelFile();
            }
            catch (Exception ex)
            {
                // Extraction errors, such as a missing resource or an unwritable temp folder, stop
                // the solve here before any rendering.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to load model: " + ex.Message);
                return;
            }

            try
            {
                // The predictor and detector are created once and shared by every render of every
                // iteration. Both are disposed when the using block ends, including on an early
                // return.
                using (var predictor = DlibDotNet.ShapePredictor.Deserialize(modelPath))
                using (var detector = DlibDotNet.Dlib.GetFrontalFaceDetector())
                {
                    // All iterations work on this copy, so inputMesh is never moved; that is why
                    // OI 0 can output a duplicate of the input unchanged.
                    Mesh currentMesh = inputMesh.DuplicateMesh();
                    // Accumulates every successful alignment of every iteration, so at the end it
                    // maps the original input onto the final output mesh.
                    Transform meshTransform = Transform.Identity;
                    List<Point3d> finalLandmarks = null;
                    var rawPoints = new DataTree<string>();
                    double[] finalConfidence = new double[68];

                    // ===== MULTI-ITERATION LOOP =====
                    int iterationsToRun = orientIterations == 0 ? 1 : orientIterations;

                    // OI 0 still makes one pass (detection only, no alignment), while OI n makes n
                    // passes, each starting from the mesh aligned by the previous one. For
                    // example, OI 3 runs detection three times and composes up to three alignment
                    // transforms.
                    for (int iteration = 0; iteration < iterationsToRun; iteration++)
                    {
                        // Recalculate bounding box from current mesh
                        BoundingBox bbox = currentMesh.GetBoundingBox(true);
                        // The bounding box is recomputed each pass because alignment moves the
                        // mesh. Its diagonal is used as the coarse camera distance and, through
                        // targetSize 0, as the image scale for the first coarse renders.
                        Point3d initCenter = bbox.Center;
                        double initRadius = bbox.Diagonal.Length;

                        // ===== HIERARCHICAL COARSE DETECTION =====
                        var cachedDetection = RunHierarchicalCoarseDetection(
                            currentMesh, initCenter, initRadius, orientResolution, detector, predictor);

                        // A coarse failure on the first pass aborts with no outputs. On a later
                        // pass the loop stops instead, and the mesh, landmarks and transform from
                        // the previous successful pass are written out.
                        if (!cachedDetection.success)
                        {
                            if (iteration == 0)
                            {
                                // First iteration failed - this is a real error
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No face detected from mesh input.");
                                return;
                            }
                            // Later iteration failed - use best from previous iterations
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Iteration {iteration + 1} failed - using previous result");
                            break;
                        }

                        // Force cleanup between coarse and fine stages (no bitmaps in memory)
                        System.GC.Collect(0, System.GCCollectionMode.Optimized);

                        // frame carries the right/up directions found by coarse detection and may
                        // be invalid (zero vectors); in that case the cone and render code use
                        // world-axis fallbacks. The face center falls back to the box center when
                        // raycasting found too few landmark hits.
                        ReferenceFrame frame = cachedDetection.frame;
                        Point3d faceCenter = cachedDetection.faceCenter != Point3d.Unset ?
                                            cachedDetection.faceCenter : initCenter;
                        // The fine stage sizes everything from a fixed head size (275 mm converted
                        // to document units), not from the mesh. It sets both the camera distance
                        // and the image scale, so a full-body scan shows only a head-sized region
                        // around faceCenter.
                        double headSize = GetHeadBBoxSizeInDocumentUnits();

                        // ===== GENERATE 3-CONE CAMERAS =====
                        var allDetections = new List<LandmarkDetection>();

                        // Generate cameras using actual documentUnit headSize (not normalized)
                        var cameras = GenerateConeCameras(
                            currentMesh, faceCenter, frame,
                            viewAngle, coneAngle, camerasPerCone, headSize);

                        // ===== SOLVE: Render and detect for each camera =====
                        int cameraCount = 0;
                        // Each camera renders, detects and projects independently. The running
                        // cameraCount also triggers a generation-0 garbage collection after every
                        // fifth camera.
                        foreach (var camera in cameras)
                        {
                            var detections = ProcessCamera(currentMesh, camera, faceCenter,
                                                          finalResolution, frame, headSize,
                                                          detector, predictor, cameraCount);
                            allDetections.AddRange(detections);
                            cameraCount++;
                            if (cameraCount % 5 == 0) // Periodically collect GC
                                System.GC.Collect(0, System.GCCollectionMode.Optimized);
                        }

                        // ===== Build Raw Matrix Output Tree with cone subtrees =====
                        rawPoints = new DataTree<string>();

                        // Group detections by camera for fast lookup
                        var detectionLookup = allDetections
                            .GroupBy(d => d.Camera)
                            .ToDictionary(g => g.Key, g => g.ToDictionary(d => d.LandmarkIndex));

                        foreach (var cam in cameras)
                        {
                            // Tree cone numbers are Center 0, Right 1, Left 2, which differ from
                            // the ConeType enum values (Left = 1, Right = 2), so this mapping must
                            // stay explicit.
                            int coneIndex = cam.Cone switch 
                            { 
                                ConeType.Center => 0, 
                                ConeType.Right => 1, 
                                ConeType.Left => 2, 
                                _ => 0 
                            };
                            var validLandmarks = GetValidLandmarksForCone(cam.Cone);

                            // Cameras whose image produced no projected landmark have no entry in
                            // the lookup. An empty dictionary is added so the TryGetValue below
                            // can run for every camera; the lookup keys are CameraData instances
                            // compared by reference.
                            if (!detectionLookup.ContainsKey(cam))
                                detectionLookup[cam] = new Dictionary<int, LandmarkDetection>();

                            // Every camera writes exactly 68 items, one per landmark path, so the
                            // tree's shape depends only on the camera count and not on what was
                            // detected.
                            for (int landmarkIdx = 0; landmarkIdx < 68; landmarkIdx++)
                            {
                                var path = new GH_Path(coneIndex, cam.ConeLocalIndex, landmarkIdx);

                                // Not valid for this cone = empty string in tree
                                if (!validLandmarks.Contains(landmarkIdx))
                                {
                                    // An empty string means the landmark is outside this cone's
                                    // set and was never considered. A null, below, means it was
                                    // considered but was missed, did not hit the mesh, or hit a
                                    // backface.
                                    rawPoints.Add("", path);
                                    continue;
                                }

                                // Valid for this cone - check if we have a detection
                                if (detectionLookup[cam].TryGetValue(landmarkIdx, out var det))
                                {
                                    // A detection only exists after a successful mesh hit, so
                                    // Position3D is set here; it is the backface flag that turns
                                    // some of these into null.
                                    if (det.Position3D != Point3d.Unset && !det.IsBackface)
                                    {
                                        // Produces text such as {12.5, -3.25, 40}. String
                                        // interpolation uses the current culture, so the decimal
                                        // separator follows system settings.
                                        rawPoints.Add($"{{{det.Position3D.X}, {det.Position3D.Y}, {det.Position3D.Z}}}", path);
                                    }
                                    else
                                    {
                                        // Detection failed or no mesh hit = null
                                        rawPoints.Add(null, path);
                                    }
                                }
                                else
                                {
                                    // No detection for this landmark = null
                                    rawPoints.Add(null, path); 
                                }
                            }
                        }

                        // ===== CLUSTER & AVERAGE per landmark =====
                        finalLandmarks = new List<Point3d>(new Point3d[68]);
                        // Both result arrays are rebuilt on each pass so they always describe the
                        // current working mesh.
                        finalConfidence = new double[68];
                        for (int i = 0; i < 68; i++)
                        {
                            // Only detections with positive confidence that are not on a backface
                            // are merged. This drops cone-invalid indices (set to 0) and hits
                            // whose surface normal is exactly perpendicular to the view.
                            var landmarkDetections = allDetections
                                .Where(d => d.LandmarkIndex == i && !d.IsBackface && d.Confidence > 0)
                                .ToList();

                            // A landmark with no usable detection is marked Unset, which the
                            // completeness check below turns into an error.
                            if (landmarkDetections.Count > 0)
                            {
                                var (avgPos, avgConf) = ClusterAndWeight(landmarkDetections,
                                    clusterRadius, outlierRejection);
                                finalLandmarks[i] = avgPos;
                                finalConfidence[i] = avgConf;
                            }
                            else
                            {
                                finalLandmarks[i] = Point3d.Unset;
                                finalConfidence[i] = 0;
                            }
                        }

                        // Check all 68 landmarks were detected - fail function if any are missing
                        int detectedCount = finalLandmarks.Count(p => p != Point3d.Unset);
                        // All 68 points must be present. A missing one returns from SolveInstance
                        // even on a later pass, so no outputs are written at all rather than
                        // falling back to the previous pass.
                        if (detectedCount < 68)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                $"Detection failed: Only {detectedCount}/68 landmarks detected. All 68 landmarks are required.");
                            return; // Fail the function
                        }

                        // ===== ORIENT: Align mesh and landmarks =====
                        if (orientIterations > 0)
                        {
                            // Skipped when OI is 0, so that pass only detects. On success, the
                            // working mesh and landmarks are replaced by their aligned copies, and
                            // the next pass re-detects on the aligned mesh.
                            var alignResult = AlignMeshAndLandmarks(currentMesh, finalLandmarks);
                            if (alignResult.Success)
                            {
                                currentMesh = alignResult.AlignedMesh;
                                finalLandmarks = alignResult.AlignedLandmarks;
                                // Left-multiplying applies the new alignment after the ones
                                // already collected. For example, after passes with A1 then A2,
                                // meshTransform is A2 * A1, which maps the input to the output.
                                meshTransform = alignResult.Transform * meshTransform;
                            }
                            else
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                    $"Alignment failed at iteration {iteration + 1}");
                                // On a failed alignment, currentMesh and meshTransform stay at the
                                // last aligned state, and finalLandmarks are this pass's points
                                // detected on that same mesh, so the outputs stay consistent with
                                // each other.
                                break;
                            }
                        }
                    }

                    // ===== OUTPUT =====
                    // If OI=0, output original unchanged mesh with identity transform
                    Mesh finalMesh = (orientIterations == 0) ? inputMesh.DuplicateMesh() : currentMesh;
                    // With OI 0, the input is returned duplicated with an identity transform and
                    // the landmarks are in the input mesh's own coordinates. Otherwise mesh,
                    // landmarks and transform all describe aligned space.
                    Transform finalTransform = (orientIterations == 0) ? Transform.Identity : meshTransform;

                    DA.SetData(0, finalMesh);
                    DA.SetDataList(1, finalLandmarks ?? new List<Point3d>());   // Landmarks
                    DA.SetData(2, finalTransform);                              // Transform (identity if OI=0)
                    DA.SetDataTree(3, rawPoints);                               // Raw detections with cone subtrees
                    DA.SetDataList(4, finalConfidence.ToList());                // Final weighted confidence

                }
            }
            catch (Exception ex)
            {
                // Any exception thrown inside the model block, whether from Dlib, rendering or
                // geometry, becomes a single error message instead of propagating to Grasshopper.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Processing error: " + ex.Message);
            }
        }
        #endregion
        #region "multi angle attempts"
        // ============================================================================
        // HIERARCHICAL CAMERA DIRECTIONS
        // ============================================================================

        /// <summary>
        /// Level 1: Primary directions (Octahedron) - 6 cameras
        /// </summary>
        private static Vector3d[] GetOctahedronDirections()
        {
            // Order matters: indices 0–5 are +X, −X, +Y, −Y, +Z, −Z, and both
            // GetCubeChildrenOfOctahedron and octToRhombi are indexed by these positions.
            return new Vector3d[]
            {
                Vector3d.XAxis, -Vector3d.XAxis,
                Vector3d.YAxis, -Vector3d.YAxis,
                Vector3d.ZAxis, -Vector3d.ZAxis
            };
        }

        /// <summary>
        /// Level 2: Secondary directions (Cube) - 8 cameras
        /// </summary>
        private static Vector3d[] GetCubeDirections()
        {
            // a = 1/√3 ≈ 0.577 makes each diagonal a unit vector. Index order runs with the X sign
            // slowest and the Z sign fastest (0 = +++ … 7 = −−−), which is the numbering
            // GetCubeChildrenOfOctahedron relies on.
            double a = 1.0 / Math.Sqrt(3);
            return new Vector3d[]
            {
                new Vector3d(a, a, a),    // +X+Y+Z
                new Vector3d(a, a, -a),   // +X+Y-Z
                new Vector3d(a, -a, a),   // +X-Y+Z
                new Vector3d(a, -a, -a),  // +X-Y-Z
                new Vector3d(-a, a, a),   // -X+Y+Z
                new Vector3d(-a, a, -a),  // -X+Y-Z
                new Vector3d(-a, -a, a),  // -X-Y+Z
                new Vector3d(-a, -a, -a)  // -X-Y-Z
            };
        }

        /// <summary>
        /// Level 3: Tertiary directions (Rhombicuboctahedron) - 26 cameras
        /// All unique directions combining components
        /// </summary>
        private static Vector3d[] GetRhombicuboctahedronDirections()
        {
            var dirs = new List<Vector3d>();
            // Indices 0–11 are the twelve edge directions (a = 1/√2 ≈ 0.707 keeps them at unit
            // length), 12–17 repeat the octahedron axes and 18–25 the cube diagonals, 26
            // directions in all. Children lists from the hierarchy refer to these positions.
            double a = 1.0 / Math.Sqrt(2);

            // Edge cameras (XY)
            dirs.Add(new Vector3d(a, a, 0));   // +X+Y
            dirs.Add(new Vector3d(a, -a, 0));  // +X-Y
            dirs.Add(new Vector3d(-a, a, 0));  // -X+Y
            dirs.Add(new Vector3d(-a, -a, 0)); // -X-Y

            // Edge cameras (XZ)
            dirs.Add(new Vector3d(a, 0, a));   // +X+Z
            dirs.Add(new Vector3d(a, 0, -a));  // +X-Z
            dirs.Add(new Vector3d(-a, 0, a));  // -X+Z
            dirs.Add(new Vector3d(-a, 0, -a)); // -X-Z

            // Edge cameras (YZ)
            dirs.Add(new Vector3d(0, a, a));   // +Y+Z
            dirs.Add(new Vector3d(0, a, -a));  // +Y-Z
            dirs.Add(new Vector3d(0, -a, a));  // -Y+Z
            dirs.Add(new Vector3d(0, -a, -a)); // -Y-Z

            // Add the octahedron and cube dirs too
            dirs.AddRange(GetOctahedronDirections());
            // Because the axes and diagonals are repeated, level-3 renders and rhombi refinement
            // also revisit views already tried at levels 1 and 2.
            dirs.AddRange(GetCubeDirections());

            return dirs.ToArray();
        }

        /// <summary>
        /// Get cube vertex children for an octahedron vertex
        /// Based on tetrahedral cell relationships
        /// </summary>
        private static int[] GetCubeChildrenOfOctahedron(int octahedronIndex)
        {
            // Each octahedron vertex connects to 4 cube vertices
            return octahedronIndex switch
            {
                0 => new[] { 0, 1, 2, 3 }, // +X connects to cube +X vertices
                1 => new[] { 4, 5, 6, 7 }, // -X connects to cube -X vertices
                2 => new[] { 0, 1, 4, 5 }, // +Y connects to cube +Y vertices
                3 => new[] { 2, 3, 6, 7 }, // -Y connects to cube -Y vertices
                4 => new[] { 0, 2, 4, 6 }, // +Z connects to cube +Z vertices
                5 => new[] { 1, 3, 5, 7 }, // -Z connects to cube -Z vertices
                _ => new int[0]
            };
        }

        /// <summary>
        /// Get rhombi vertex children for a cube vertex
        /// </summary>
        private static int[] GetRhombiChildrenOfCube(int cubeIndex, Vector3d[] cubeDirs, Vector3d[] rhombiDirs)
        {
            // Selects every level-3 direction whose dot product with the cube diagonal exceeds 0.3
            // (acos 0.3 ≈ 72.5°). For the +X+Y+Z diagonal this gives 10 children: the three
            // matching edges (dot ≈ 0.816), the three positive axes (≈ 0.577), the diagonal itself
            // (1) and the three diagonals that differ in one sign (1/3 ≈ 0.333).
            var children = new List<int>();
            Vector3d cubeDir = cubeDirs[cubeIndex];

            // Find rhombi vertices that are close to this cube vertex
            for (int i = 0; i < rhombiDirs.Length; i++)
            {
                double dot = cubeDir * rhombiDirs[i];
                if (dot > 0.3) // Within ~72 degrees
                    children.Add(i);
            }

            return children.ToArray();
        }

        /// <summary>
        /// Get rhombi vertex children for an octahedron vertex (direct connection)
        /// </summary>
        private static int[] GetRhombiChildrenOfOctahedron(int octIndex, Vector3d[] octDirs, Vector3d[] rhombiDirs)
        {
            // Uses a tighter cutoff of 0.5 (60°). For +X the children are the four edges with a +X
            // component (dot ≈ 0.707), the +X axis itself and the four cube diagonals with
            // positive X (≈ 0.577), nine in all.
            var children = new List<int>();
            Vector3d octDir = octDirs[octIndex];

            for (int i = 0; i < rhombiDirs.Length; i++)
            {
                double dot = octDir * rhombiDirs[i];
                if (dot > 0.5) // More restrictive for direct connections
                    children.Add(i);
            }

            return children.ToArray();
        }

        /// <summary>
        /// Build full camera hierarchy with parent-child relationships
        /// </summary>
        private static void BuildCameraHierarchy(
            out Vector3d[] octDirs, out Vector3d[] cubeDirs, out Vector3d[] rhombiDirs,
            out int[][] octToCube, out int[][] cubeToRhombi, out int[][] octToRhombi)
        {
            // The hierarchy is rebuilt on each coarse detection call and is deterministic, so
            // every call yields the same six arrays. octToCube entries index cubeDirs, while
            // cubeToRhombi and octToRhombi entries index rhombiDirs.
            octDirs = GetOctahedronDirections();
            cubeDirs = GetCubeDirections();
            rhombiDirs = GetRhombicuboctahedronDirections();

            // Build octahedron -> cube children mapping
            octToCube = new int[6][];
            for (int i = 0; i < 6; i++)
            {
                octToCube[i] = GetCubeChildrenOfOctahedron(i);
            }

            // Build cube -> rhombi children mapping
            cubeToRhombi = new int[8][];
            for (int i = 0; i < 8; i++)
            {
                cubeToRhombi[i] = GetRhombiChildrenOfCube(i, cubeDirs, rhombiDirs);
            }

            // Build octahedron -> rhombi direct connections
            octToRhombi = new int[6][];
            for (int i = 0; i < 6; i++)
            {
                octToRhombi[i] = GetRhombiChildrenOfOctahedron(i, octDirs, rhombiDirs);
            }
        }
        #endregion

        #region "coarse"
        /// <summary>
        /// Get the fixed headBBoxSize in document's current unit system.
        /// This ensures the camera FOV is properly scaled regardless of mesh units.
        /// </summary>
        private static double GetHeadBBoxSizeInDocumentUnits()
        {
            // Converts the fixed 275 mm head size into model units: a document in centimetres
            // gives 27.5 and one in metres gives 0.275. If the unit lookup throws, for instance
            // when there is no active document, the millimetre value is used unchanged.
            try
            {
                // Get unit scale from mm to document's unit system
                double scale = Rhino.RhinoMath.UnitScale(
                    Rhino.UnitSystem.Millimeters,
                    Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem);
                return HEAD_BBOX_SIZE_MM * scale;
            }
            catch
            {
                // If no active doc, assume mm
                return HEAD_BBOX_SIZE_MM;
            }
        }

        /// <summary>
        /// Run hierarchical coarse detection with shared reference frame.
        /// </summary>
        private FaceDetectionData RunHierarchicalCoarseDetection(
            Mesh mesh, Point3d initCenter, double initRadius, int res,
            DlibDotNet.FrontalFaceDetector detector, DlibDotNet.ShapePredictor shapePredictor)
        {
            // The search first takes the upright rotation group (0, 90, 180, 270°): octahedron
            // views at each rotation, then cube views, then rhombicuboctahedron views. It then
            // repeats this for the tilted group (45, 135, 225, 315°). The first image in which
            // Dlib finds a face ends the search and hands over to refinement, so in the worst case
            // (6 + 8 + 26) × 8 = 320 views are rendered and tested.
            FaceDetectionData result = new FaceDetectionData { success = false };

            // Build camera hierarchy
            Vector3d[] octDirs, cubeDirs, rhombiDirs;
            int[][] octToCube, cubeToRhombi, octToRhombi;
            BuildCameraHierarchy(out octDirs, out cubeDirs, out rhombiDirs,
                                 out octToCube, out cubeToRhombi, out octToRhombi);

            // Rotation angles to try (upright first, then tilted)
            int[][] rotationAttempts = { new[] { 0, 90, 180, 270 }, new[] { 45, 135, 225, 315 } };

            foreach (int[] angleGroup in rotationAttempts)
            {
                // ===== ORIENT A: Octahedron (6 cameras) =====
                foreach (int rotDeg in angleGroup)
                {
                    // Each rotation renders the whole level at the bounding-box diagonal distance
                    // with targetSize 0, so the image scale comes from the mesh diagonal and not
                    // from the head size.
                    using (var cacheA = RenderLevelCacheWithRotation(1, octDirs, initRadius, initCenter, mesh, res, rotDeg))
                    {
                        // Returns on the first render in which a face is found, carrying its
                        // landmarks, a quality score and a frame derived from the eye corners.
                        var resultA = TestLevelNoRotation(cacheA, 1, initCenter, res, detector, shapePredictor, mesh, rotDeg);
                        if (resultA != null)
                        {
                            var initDet = CreateFaceDetectionData(resultA.Value.det, 1, resultA.Value.vertexIndex, initCenter, res, mesh);
                            // The level's bitmaps are freed here because refinement renders more
                            // images while this using block is still open. Dispose at the end of
                            // the block would only release them after refinement returns.
                            cacheA.Clear();
                            // Run branch refinement from this result
                            return RunBranchRefinement(initDet, mesh, initRadius, res, detector, shapePredictor,
                                                      octDirs, cubeDirs, rhombiDirs, octToCube, cubeToRhombi, octToRhombi);
                        }
                    }
                }

                // ===== ORIENT B: Cube (8 cameras) =====
                foreach (int rotDeg in angleGroup)
                {
                    using (var cacheB = RenderLevelCacheWithRotation(2, cubeDirs, initRadius, initCenter, mesh, res, rotDeg))
                    {
                        var resultB = TestLevelNoRotation(cacheB, 2, initCenter, res, detector, shapePredictor, mesh, rotDeg);
                        if (resultB != null)
                        {
                            var initDet = CreateFaceDetectionData(resultB.Value.det, 2, resultB.Value.vertexIndex, initCenter, res, mesh);
                            // Released before refinement for the same reason as cacheA. A cube hit
                            // goes straight to refinement through its rhombi children.
                            cacheB.Clear();
                            // Run refinement from cube vertex through rhombi
                            return RunBranchRefinement(initDet, mesh, initRadius, res, detector, shapePredictor,
                                                      octDirs, cubeDirs, rhombiDirs, octToCube, cubeToRhombi, octToRhombi);
                        }
                    }
                }

                // ===== ORIENT C: Rhombicuboctahedron (26 cameras) =====
                foreach (int rotDeg in angleGroup)
                {
                    using (var cacheC = RenderLevelCacheWithRotation(3, rhombiDirs, initRadius, initCenter, mesh, res, rotDeg))
                    {
                        var resultC = TestLevelNoRotation(cacheC, 3, initCenter, res, detector, shapePredictor, mesh, rotDeg);
                        if (resultC != null)
                        {
                            var initDet = CreateFaceDetectionData(resultC.Value.det, 3, resultC.Value.vertexIndex, initCenter, res, mesh);
                            // A level-3 hit has no deeper level, so it is refined by four small
                            // tilts around the detecting view instead of through branch children.
                            cacheC.Clear();
                            // Run final refinement
                            return RunLevel3Refinement(initDet, mesh, initRadius, res, detector, shapePredictor);
                        }
                    }
                }
            }

            // Reached only when none of the tested views produced a face. success is false, and
            // SolveInstance reports that no face was detected.
            return result; // No face found
        }

        /// <summary>
        /// Run branch refinement from initial detection.
        /// </summary>
        private FaceDetectionData RunBranchRefinement(
            FaceDetectionData initDet, Mesh mesh, double radius, int res,
            DlibDotNet.FrontalFaceDetector detector, DlibDotNet.ShapePredictor shapePredictor,
            Vector3d[] octDirs, Vector3d[] cubeDirs, Vector3d[] rhombiDirs,
            int[][] octToCube, int[][] cubeToRhombi, int[][] octToRhombi)
        {
            // Callers pass results built by CreateFaceDetectionData from successful detections; a
            // failed input is handed straight back.
            if (!initDet.success) return initDet;

            // Get current center from initial detection (or mesh center if not computed)
            Point3d curCenter = initDet.faceCenter != Point3d.Unset ?
                               initDet.faceCenter :
                               mesh.GetBoundingBox(true).Center;

            // Calculate camera radius using fixed headBBoxSize
            double headSize = GetHeadBBoxSizeInDocumentUnits();
            // Refinement cameras sit at 1.5 × head size (412.5 in millimetre documents) around the
            // detected face center and render with targetSize equal to the head size. The image is
            // therefore framed on a head-sized area around the face center rather than on the
            // whole mesh.
            double cameraRadius = headSize * COARSE_DISTANCE_FACTOR;

            FaceDetectionData bestResult = initDet;

            // Level-1 hits refine through their four cube children. A better cube view continues
            // to that cube's rhombi children; otherwise the octahedron's own rhombi children are
            // tried.
            if (initDet.levelDetected == 1)
            {
                // Detected on Octahedron - refine through Cube children
                int[] cubeChildren = octToCube[initDet.vertexIndex];

                // Cube children use the frame derived from the level-1 landmarks for their up
                // direction, instead of the rotated per-camera frames used in the coarse pass.
                using (var cacheCube = RenderBranchVertices(2, cubeChildren, cubeDirs, cameraRadius, curCenter, mesh, res, initDet.frame, headSize))
                {
                    var results = TestBranchVertices(cacheCube, curCenter, res, detector, shapePredictor, mesh, initDet.frame);

                    // Find best Cube result
                    FaceDetectionData bestCube = new FaceDetectionData { success = false };
                    int bestCubeIdx = -1;

                    foreach (var (det, vertexIdx) in results)
                    {
                        var faceDet = CreateFaceDetectionData(det, 2, vertexIdx, curCenter, res, mesh, headSize);
                        // The first result is always taken, because bestCube.success stays false
                        // until then. Later results replace it only with higher confidence, and
                        // bestCubeIdx is kept in step with the chosen vertex.
                        if (faceDet.confidence > bestCube.confidence || !bestCube.success)
                        {
                            bestCube = faceDet;
                            bestCubeIdx = vertexIdx;
                        }
                    }

                    // The best cube view must strictly beat the level-1 confidence to be adopted.
                    // Both confidences come from CalculateDetectionQuality, which depends on how
                    // large the landmark box appears in each image.
                    if (bestCube.success && bestCube.confidence > bestResult.confidence)
                    {
                        bestResult = bestCube;
                        // Update center for next level
                        if (bestCube.faceCenter != Point3d.Unset)
                            curCenter = bestCube.faceCenter;

                        // Cube bitmaps are released before the rhombi renders start, and curCenter
                        // has just been updated to the cube view's face center if one was
                        // computed.
                        cacheCube.Clear();
                        // Continue through the Rhombi children of the best Cube vertex
                        bestResult = RefineAtRhombi(bestResult, cubeToRhombi[bestCubeIdx], rhombiDirs,
                                                  cameraRadius, curCenter, mesh, res, detector, shapePredictor, headSize);
                    }
                    else
                    {
                        // When no cube view beats the octahedron detection, the octahedron's
                        // direct rhombi children (dot > 0.5) are tried from the unchanged center.
                        cacheCube.Clear();
                        // No good Cube result, try direct Octahedron→Rhombi
                        bestResult = RefineAtRhombi(bestResult, octToRhombi[initDet.vertexIndex], rhombiDirs,
                                                  cameraRadius, curCenter, mesh, res, detector, shapePredictor, headSize);
                    }
                }
            }
            else if (initDet.levelDetected == 2)
            {
                // Detected on Cube - refine through Rhombi children
                bestResult = RefineAtRhombi(initDet, cubeToRhombi[initDet.vertexIndex], rhombiDirs,
                                           cameraRadius, curCenter, mesh, res, detector, shapePredictor, headSize);
            }

            // Any levelDetected other than 1 or 2 returns the input detection unchanged.
            return bestResult;
        }

        /// <summary>
        /// Refine at rhombi positions and return best result.
        /// </summary>
        private FaceDetectionData RefineAtRhombi(
            FaceDetectionData current, int[] rhombiChildren, Vector3d[] rhombiDirs,
            double radius, Point3d center, Mesh mesh, int res,
            DlibDotNet.FrontalFaceDetector detector, DlibDotNet.ShapePredictor shapePredictor, double headSize)
        {
            // Keeps the incoming detection unless some rhombi view has strictly higher confidence,
            // so ties keep the earlier view. Every rendered child uses current.frame for its up
            // direction and inherits that frame in its result.
            FaceDetectionData best = current;

            using (var cacheRhombi = RenderBranchVertices(3, rhombiChildren, rhombiDirs, radius, center, mesh, res, current.frame, headSize))
            {
                var results = TestBranchVertices(cacheRhombi, center, res, detector, shapePredictor, mesh, current.frame);

                foreach (var (det, vertexIdx) in results)
                {
                    var faceDet = CreateFaceDetectionData(det, 3, vertexIdx, center, res, mesh, headSize);
                    if (faceDet.confidence > best.confidence)
                    {
                        best = faceDet;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Run Level 3 refinement (Rhombicuboctahedron orient phase).
        /// Tests 4 cameras tilted 15 degrees from the detecting camera direction
        /// (toward +/- up and +/- right) and keeps the one with the highest confidence.
        /// </summary>
        private FaceDetectionData RunLevel3Refinement(
            FaceDetectionData initDet, Mesh mesh, double radius, int res,
            DlibDotNet.FrontalFaceDetector detector, DlibDotNet.ShapePredictor shapePredictor)
        {
            // Only the best of the four tilted views replaces initDet, and only with strictly
            // higher confidence. The original level-3 detection therefore stays when every tilt
            // scores lower or finds nothing.
            if (!initDet.success) return initDet;

            // Get center from initial detection
            Point3d center = initDet.faceCenter != Point3d.Unset ?
                           initDet.faceCenter :
                           mesh.GetBoundingBox(true).Center;

            // Calculate camera radius using fixed headBBoxSize
            double headSize = GetHeadBBoxSizeInDocumentUnits();
            double cameraRadius = headSize * COARSE_DISTANCE_FACTOR;

            // Direction from center toward the detecting camera
            Vector3d centerToCam = initDet.cameraPosition - center;
            // Unit direction from the face center toward the camera that detected the face. The
            // tilts below rotate this direction, and cameras are then placed along the results at
            // cameraRadius.
            centerToCam.Unitize();

            // Calculate original center cone "up" direction (from frame)
            Vector3d up, right;
            // A valid coarse frame supplies the tilt axes. Otherwise a frame is built from world
            // Z, switching to world Y when the view is within about 25.8° of vertical (|dot| ≥
            // 0.9).
            if (initDet.frame.IsValid)
            {
                up = initDet.frame.Up;
                up.Unitize();
                right = initDet.frame.Right;
                right.Unitize();
            }
            else
            {
                // Fallback: compute from camera direction
                if (Math.Abs(centerToCam * Vector3d.ZAxis) < 0.9)
                {
                    right = Vector3d.CrossProduct(Vector3d.ZAxis, centerToCam);
                    right.Unitize();
                    up = Vector3d.CrossProduct(centerToCam, right);
                    up.Unitize();
                }
                else
                {
                    right = Vector3d.CrossProduct(Vector3d.YAxis, centerToCam);
                    right.Unitize();
                    up = Vector3d.CrossProduct(centerToCam, right);
                    up.Unitize();
                }
            }

            double angle15 = 15.0 * Math.PI / 180.0;
            
            // Create 4 tilted directions: toward +up, -up, +right, -right
            Vector3d[] rotatedDirs = new Vector3d[4];
            
            // cos 15° ≈ 0.966 and sin 15° ≈ 0.259, so each direction keeps most of the original
            // view and leans 15° toward one of the four frame directions when that axis is
            // perpendicular to the view. The Unitize below corrects the length when it is not.
            rotatedDirs[0] = centerToCam * Math.Cos(angle15) + up * Math.Sin(angle15); // tilt toward +up
            rotatedDirs[1] = centerToCam * Math.Cos(angle15) - up * Math.Sin(angle15); // tilt toward -up
            rotatedDirs[2] = centerToCam * Math.Cos(angle15) + right * Math.Sin(angle15); // tilt toward +right
            rotatedDirs[3] = centerToCam * Math.Cos(angle15) - right * Math.Sin(angle15); // tilt toward -right

            // Normalize
            for (int i = 0; i < 4; i++) rotatedDirs[i].Unitize();

            FaceDetectionData bestResult = initDet;

            // Render and test each rotated camera
            using (var cacheRotated = new LevelCache { Level = 3 })
            {
                for (int i = 0; i < 4; i++)
                {
                    // All four cameras look at the same center, so each tilt changes only the
                    // viewing angle and not the target.
                    Point3d camPos = center + rotatedDirs[i] * cameraRadius;

                    // Keep the reference frame up for the render
                    Vector3d renderUp = initDet.frame.IsValid ? initDet.frame.Up : up;

                    // VertexIndex here is the tilt number 0–3, not a rhombi index, and it is what
                    // TestBranchVertices labels and returns.
                    var render = new CachedRender
                    {
                        VertexIndex = i,
                        CameraPosition = camPos,
                        Image = RenderMeshView(mesh, camPos, center, res, res,
                                             initDet.frame, headSize, renderUp)
                    };
                    cacheRotated.Renders.Add(render);
                }

                // Test all 4 and pick best
                var results = TestBranchVertices(cacheRotated, center, res, detector, shapePredictor,
                                                 mesh, initDet.frame);

                foreach (var (det, vertexIdx) in results)
                {
                    // Each detection is converted at level 3 with the tilt index as its
                    // vertexIndex, and its face center is raycast again from the tilted view.
                    var faceDet = CreateFaceDetectionData(det, 3, vertexIdx, center, res, mesh, headSize);
                    if (faceDet.confidence > bestResult.confidence)
                        bestResult = faceDet;
                }

                cacheRotated.Clear();
            }

            return bestResult;
        }

        /// <summary>
        /// Render the given vertices of a level using the parent reference frame.
        /// </summary>
        private LevelCache RenderBranchVertices(
            int level, int[] indices, Vector3d[] dirs, double radius, Point3d center,
            Mesh mesh, int res, ReferenceFrame frame, double targetSize = 0)
        {
            // Renders the selected direction indices in one batch; TestBranchVertices reads the
            // cache's Level back for debug names. The caller owns the returned cache and must
            // clear or dispose it to free the bitmaps.
            LevelCache cache = new LevelCache { Level = level };

            foreach (int index in indices)
            {
                // dirs point outward from the center, so the camera sits on that side and
                // RenderMeshView looks back at center.
                Point3d camPos = center + dirs[index] * radius;
                // Up comes from the inherited frame. World Z is used only for an invalid frame;
                // RenderMeshView then builds its own image axes and uses this Z only as the
                // light's up direction.
                Vector3d renderUp = frame.IsValid ? frame.Up : Vector3d.ZAxis;

                var render = new CachedRender
                {
                    VertexIndex = index,
                    CameraPosition = camPos,
                    Image = RenderMeshView(mesh, camPos, center, res, res, frame, targetSize, renderUp)
                };

                cache.Renders.Add(render);
            }

            return cache;
        }

        /// <summary>
        /// Render a level of cameras with specified direction set and rotation.
        /// </summary>
        private LevelCache RenderLevelCacheWithRotation(
            int level, Vector3d[] dirs, double radius, Point3d center,
            Mesh mesh, int res, int rotationDeg)
        {
            // Gives every camera its own in-image orientation: world Z (or world Y when looking
            // nearly straight up or down) is projected into the image plane and then turned by
            // rotationDeg. For example, at 90° rotatedUp equals −tempRight, so the mesh appears
            // turned a quarter turn; this lets the upright-only face detector find faces lying
            // sideways.
            LevelCache cache = new LevelCache { Level = level };
            double rotRad = rotationDeg * Math.PI / 180.0;

            for (int i = 0; i < dirs.Length; i++)
            {
                // Camera points FROM direction TOWARD center (negative of direction)
                Vector3d toward = -dirs[i];
                // toward is the camera's view direction (center minus camera), the negative of the
                // outward direction stored in dirs.
                toward.Unitize();

                // Calculate rotated up for this camera
                Vector3d tempUp, tempRight;
                // |toward·Z| < 0.99 means the view is more than about 8.1° from vertical. Closer
                // than that, crossing with Z would give a near-zero vector, so Y is used instead.
                if (Math.Abs(toward * Vector3d.ZAxis) < 0.99)
                {
                    tempRight = Vector3d.CrossProduct(Vector3d.ZAxis, toward);
                    tempRight.Unitize();
                    tempUp = Vector3d.CrossProduct(toward, tempRight);
                }
                else
                {
                    tempRight = Vector3d.CrossProduct(Vector3d.YAxis, toward);
                    tempRight.Unitize();
                    tempUp = Vector3d.CrossProduct(toward, tempRight);
                }
                tempUp.Unitize();
                // Right is recomputed from the unitized up so that right, up and toward form an
                // orthonormal set before the rotation is applied.
                tempRight = Vector3d.CrossProduct(tempUp, toward);
                tempRight.Unitize();

                Vector3d rotatedUp = tempUp * Math.Cos(rotRad) - tempRight * Math.Sin(rotRad);
                rotatedUp.Unitize();

                // This per-camera frame is only used for the render. TestLevelNoRotation later
                // derives a new frame from the detected eye corners.
                ReferenceFrame frame = new ReferenceFrame
                {
                    Up = rotatedUp,
                    Right = Vector3d.CrossProduct(rotatedUp, toward)
                };

                Point3d camPos = center + dirs[i] * radius;

                // targetSize 0 makes RenderMeshView scale by the mesh bounding-box diagonal, so
                // the whole mesh fits in the image whatever the model units.
                var render = new CachedRender
                {
                    VertexIndex = i,
                    CameraPosition = camPos,
                    Image = RenderMeshView(mesh, camPos, center, res, res, frame, 0, rotatedUp)
                };

                cache.Renders.Add(render);
            }

            return cache;
        }

        /// <summary>
        /// Test level cache with ONLY original rotation - return first result at primary level.
        /// </summary>
        private (CoarseDetection det, int vertexIndex)? TestLevelNoRotation(
            LevelCache cache, int level,
            Point3d meshCenter, int res,
            DlibDotNet.FrontalFaceDetector detector, DlibDotNet.ShapePredictor shapePredictor,
            Mesh mesh, int rotationUsed)
        {
            // Walks the renders in level order and stops at the first image with a face, so lower
            // vertex indices win when several views could see the face.
            foreach (var render in cache.Renders)
            {
                if (!render.IsValid) continue;

                var landmarks = DetectFaceLandmarks(render.Image, detector, shapePredictor);
                
                // Save orient debug image
                if (_debugImages)
                {
                    // The counter only advances while debug images are on. The name records level,
                    // counter, vertex and rotation, as in ORIENT_A1_0003_v2_rot90.png.
                    string fileName = Path.Combine(_debugPath, $"ORIENT_A{level}_{_orientImageCounter++:D4}_v{render.VertexIndex}_rot{rotationUsed}.png");
                    if (landmarks != null)
                    {
                        using (var annotated = AnnotateOrientImage(render.Image, landmarks, level, "A", render.VertexIndex, rotationUsed))
                        {
                            annotated.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                    else
                    {
                        render.Image.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }

                if (landmarks != null)
                {
                    // quality scores the landmark box. The frame is rebuilt from the eye corners
                    // with rotationUsed undone, so later stages get an up direction tied to the
                    // face rather than to the render.
                    var det = new CoarseDetection
                    {
                        success = true,
                        cameraPosition = render.CameraPosition,
                        landmarks2D = landmarks,
                        rotationUsed = rotationUsed,
                        quality = CalculateDetectionQuality(landmarks, res),
                        frame = CalculateReferenceFrameFromLandmarks(
                            landmarks, rotationUsed, render.CameraPosition, meshCenter, res)
                    };
                    return (det, render.VertexIndex);
                }
            }
            return null;
        }

        /// <summary>
        /// Test branch vertices, save debug images.
        /// </summary>
        private List<(CoarseDetection det, int vertexIndex)> TestBranchVertices(
            LevelCache cache, Point3d center, int res,
            DlibDotNet.FrontalFaceDetector detector, DlibDotNet.ShapePredictor shapePredictor,
            Mesh mesh, ReferenceFrame parentFrame)
        {
            // Unlike TestLevelNoRotation, this tests every render and returns all views with a
            // face, in render order. Each result inherits parentFrame instead of computing one
            // from its landmarks, and rotationUsed is recorded as 0.
            var results = new List<(CoarseDetection, int)>();
            int level = cache.Level; // Use actual level from cache

            foreach (var render in cache.Renders)
            {
                if (!render.IsValid) continue;

                var landmarks = DetectFaceLandmarks(render.Image, detector, shapePredictor);
                
                // Save orient debug image
                if (_debugImages)
                {
                    // Branch images are named ORIENT_B{level}_{counter}_v{vertex}.png and share
                    // the orient counter with the A images.
                    string fileName = Path.Combine(_debugPath, $"ORIENT_B{level}_{_orientImageCounter++:D4}_v{render.VertexIndex}.png");
                    if (landmarks != null)
                    {
                        using (var annotated = AnnotateOrientImage(render.Image, landmarks, level, "B", render.VertexIndex, 0))
                        {
                            annotated.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                    else
                    {
                        render.Image.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }

                if (landmarks != null)
                {
                    var det = new CoarseDetection
                    {
                        success = true,
                        cameraPosition = render.CameraPosition,
                        landmarks2D = landmarks,
                        rotationUsed = 0,
                        quality = CalculateDetectionQuality(landmarks, res),
                        frame = parentFrame // Inherit parent reference frame
                    };
                    results.Add((det, render.VertexIndex));
                }
            }

            return results;
        }

        /// <summary>
        /// Create FaceDetectionData from CoarseDetection with center computation.
        /// </summary>
        private FaceDetectionData CreateFaceDetectionData(
            CoarseDetection det, int level, int vertexIndex,
            Point3d curCenter, int imgSize, Mesh mesh, double targetSize = 0)
        {
            // Copies the detection fields and adds a face center by raycasting the landmarks from
            // the detecting camera. With targetSize 0, as in the initial coarse calls, the ray
            // mapping uses the mesh diagonal, matching how those images were rendered; refinement
            // calls pass the head size they rendered with.
            var data = new FaceDetectionData
            {
                success = det.success,
                levelDetected = level,
                vertexIndex = vertexIndex,
                cameraPosition = det.cameraPosition,
                confidence = det.quality,
                frame = det.frame,
                landmarks2D = det.landmarks2D,
                rotationUsed = det.rotationUsed
            };

            // Compute face center from landmarks if available
            if (det.landmarks2D != null && det.landmarks2D.Count > 33)
            {
                // The center is only computed when more than 33 landmarks exist. curCenter, the
                // point the camera looked at, is passed because the ray origins are laid out
                // around the view line through it.
                data.faceCenter = CalculateFaceCenterFromLandmarks(
                    det.landmarks2D, det.rotationUsed, det.cameraPosition,
                    curCenter, imgSize, mesh, det.frame, targetSize);
            }

            return data;
        }
        #endregion
        #region "multi phase detection"
        /// <summary>
        /// Quality score for detection completeness.
        /// </summary>
        private double CalculateDetectionQuality(List<Point> landmarks, int imageSize)
        {
            // Scores a detection from its 2D landmark box: coverage is box area over a quarter of
            // the image area, capped at 1, times a shape score that peaks at width/height 0.8. At
            // 512 px, a 200 × 250 box gives coverage 50000 / 65536 ≈ 0.763 and shape 1.0, so
            // 0.763. A 300 × 300 box gives coverage 1 and shape 1 − 0.2 × 0.5 = 0.9. Fewer than 68
            // points score 0.
            if (landmarks == null || landmarks.Count < 68)
                return 0.0;

            // Calculate bounding box of landmarks
            int minX = int.MaxValue, maxX = int.MinValue;
            int minY = int.MaxValue, maxY = int.MinValue;

            foreach (var lm in landmarks)
            {
                if (lm.X < minX) minX = lm.X;
                if (lm.X > maxX) maxX = lm.X;
                if (lm.Y < minY) minY = lm.Y;
                if (lm.Y > maxY) maxY = lm.Y;
            }

            double width = maxX - minX;
            double height = maxY - minY;
            double area = width * height;

            // Quality based on:
            // 1. Coverage of landmarks (area)
            // 2. Aspect ratio (should be face-like)
            double coverage = Math.Min(1.0, area / (imageSize * imageSize * 0.25));
            // Height is floored at 1 so a degenerate box cannot divide by zero. The shape score
            // drops below zero once the ratio passes 2.8; a ratio of 3 gives −0.1.
            double aspectRatio = width / Math.Max(1, height);
            double aspectScore = 1.0 - Math.Abs(aspectRatio - 0.8) * 0.5; // Ideal ~0.8

            return coverage * aspectScore;
        }

        /// <summary>
        /// Build reference frame from 2D landmarks before mesh conversion.
        /// This provides consistent up/right directions for subsequent renders.
        /// </summary>
        private ReferenceFrame CalculateReferenceFrameFromLandmarks(
            List<Point> landmarks, int rotation,
            Point3d camPos, Point3d center, int imageSize)
        {
            // The default frame has zero-length vectors and so fails IsValid. It is returned for
            // incomplete landmark sets and makes later stages use world-axis fallbacks.
            ReferenceFrame frame = default;
            if (landmarks == null || landmarks.Count < 68) return frame;

            // Get 2D landmark positions
            Point leftCorner = landmarks[36]; // Outer corner of one eye
            Point rightCorner = landmarks[45];  // Outer corner of the other eye

            // Calculate 2D direction vector in image coordinates
            double dx = rightCorner.X - leftCorner.X;
            // The image vector from landmark 36 to landmark 45, the outer eye corners, gives the
            // face's horizontal direction as seen in the render.
            double dy = rightCorner.Y - leftCorner.Y;

            // Account for render rotation: rotate vector back to canonical space
            double unrotRad = -rotation * Math.PI / 180.0;
            // Rotates the eye vector by −rotation to undo the in-image turn. With rotation 90 and
            // corners 112 px apart straight down the image (dx 0, dy 112), canonicalDx is 112 and
            // canonicalDy is 0, a level eye line.
            double canonicalDx = dx * Math.Cos(unrotRad) - dy * Math.Sin(unrotRad);
            double canonicalDy = dx * Math.Sin(unrotRad) + dy * Math.Cos(unrotRad);

            // Build 3D reference frame from camera viewpoint
            // Camera looks at center from camPos
            Vector3d viewDir = center - camPos;
            viewDir.Unitize();

            // Pick a world up that is not parallel to the view direction
            Vector3d worldUp = Vector3d.ZAxis;
            // World Z serves as the screen up unless the view is within about 25.8° of vertical,
            // where Y is used instead.
            if (Math.Abs(viewDir * Vector3d.ZAxis) > 0.9)
                worldUp = Vector3d.YAxis;

            // Screen axes perpendicular to viewDir
            Vector3d screenRight = Vector3d.CrossProduct(worldUp, viewDir);
            screenRight.Unitize();
            Vector3d screenUp = Vector3d.CrossProduct(viewDir, screenRight);
            screenUp.Unitize();

            // Right vector: along the eye-corner line (image Y is inverted)
            Vector3d right = screenRight * canonicalDx + screenUp * -canonicalDy;
            // Image y grows downward, so the y component is negated when the eye vector is mapped
            // onto the screen axes.
            right.Unitize();

            frame.Right = right;
            // Up is view × right, perpendicular to both, so the frame's up follows the face's own
            // tilt instead of world Z.
            frame.Up = Vector3d.CrossProduct(viewDir, right); // perpendicular to view
            frame.Up.Unitize();

            return frame;
        }

        /// <summary>
        /// Calculate 3D face center from detected 2D landmarks using raycasting.
        /// Returns center point that can be used for focused detection passes.
        /// </summary>
        private Point3d CalculateFaceCenterFromLandmarks(
            List<Point> landmarks, int rotation, Point3d camPos, Point3d curCenter,
            int imgSize, Mesh mesh, ReferenceFrame frame, double targetSize = 0)
        {
            // Needs all 68 landmarks and at least 10 mesh hits. Otherwise it returns Unset, and
            // callers fall back to the center they already had or to the bounding-box center.
            if (landmarks == null || landmarks.Count < 68)
                return Point3d.Unset;

            List<Point3d> hit3d = new List<Point3d>();
            double unrotRad = -rotation * Math.PI / 180.0;
            double cx = imgSize / 2.0, cy = imgSize / 2.0;

            // Calculate precomputed trig for rotation
            double cos = Math.Cos(unrotRad);
            double sin = Math.Sin(unrotRad);

            // Raycast each landmark to get 3D positions
            foreach (var lm in landmarks)
            {
                // Rotate pixel coords back to canonical render space
                double rx = lm.X - cx, ry = lm.Y - cy;
                // Each pixel is rotated by −rotation about the image center (cx, cy), back into
                // the unrotated image, before raycasting. With rotation 90, pixel (cx + 10, cy)
                // maps to (cx, cy − 10).
                float canX = (float)(cx + rx * cos - ry * sin);
                float canY = (float)(cy + rx * sin + ry * cos);

                // Raycast to find 3D position
                Point3d hit = ProjectLandmarkToMesh(camPos, curCenter, canX, canY, imgSize, mesh, frame, targetSize);
                if (hit != Point3d.Unset)
                    hit3d.Add(hit);
            }

            // Fewer than 10 hits is treated as too few to place a center, for example when most
            // rays miss a thin or partial scan.
            if (hit3d.Count < 10)
                return Point3d.Unset;

            // Calculate center of bounding box (avoids outliers like mesh boundaries being weighted)
            BoundingBox bbox = new BoundingBox(hit3d);
            // The bounding-box center depends only on the extreme hits, so many points clustered
            // in one region do not shift it, while a single stray hit can.
            return bbox.Center;
        }

        /// <summary>
        /// Projects a 2D landmark point back to 3D mesh space via ray intersection.
        /// </summary>
        private Point3d ProjectLandmarkToMesh(
            Point3d camPos, Point3d targetCenter,
            float pixelX, float pixelY, int imageSize,
            Mesh mesh, ReferenceFrame frame, double targetSize = 0)
        {
            // Use the same "Right" vector calculation as rendering
            // Camera looks at center from camPos
            Vector3d viewDir = targetCenter - camPos;
            // Inverts RenderMeshView's orthographic mapping. The pixel offset from the image
            // center, divided by the same scale (0.8 × image size / size), becomes an offset in
            // the camera plane, and a ray is shot from there along the view direction. Right and
            // up are built as in RenderMeshView, so a pixel rendered with the same frame, target
            // and size maps back to the surface point drawn there.
            viewDir.Unitize();

            // Use reference frame up if available, otherwise fallback
            Vector3d up, right;
            if (frame.IsValid)
            {
                // Make sure frame.Up is perpendicular to viewDir
                Vector3d upProj = frame.Up - viewDir * (frame.Up * viewDir);
                // An up nearly parallel to the view (projected length under 0.01) is replaced by
                // axes built from world Z.
                if (upProj.Length < 0.01)
                {
                    // Frame up is parallel to viewDir, use world Z
                    right = Vector3d.CrossProduct(Vector3d.ZAxis, viewDir);
                    right.Unitize();
                    upProj = Vector3d.CrossProduct(viewDir, right);
                    upProj.Unitize();
                }
                else
                {
                    upProj.Unitize();
                    right = Vector3d.CrossProduct(upProj, viewDir);
                    right.Unitize();
                }
                up = upProj;
            }
            else
            {
                // Fallback: create arbitrary frame
                if (Math.Abs(viewDir * Vector3d.ZAxis) < 0.99)
                {
                    right = Vector3d.CrossProduct(Vector3d.ZAxis, viewDir);
                    right.Unitize();
                    up = Vector3d.CrossProduct(viewDir, right);
                    up.Unitize();
                }
                else
                {
                    right = Vector3d.CrossProduct(Vector3d.XAxis, viewDir);
                    right.Unitize();
                    up = Vector3d.CrossProduct(viewDir, right);
                    up.Unitize();
                }
            }

            // Calculate vertical FOV
            double effectiveSize = targetSize > 0 ? targetSize : mesh.GetBoundingBox(true).Diagonal.Length;
            // Worked example: an image of 1024 and a head size of 275 give a scale of 819.2 / 275
            // ≈ 2.979 px per unit. Pixel (612, 412) is 100 px right of and 100 px above the
            // center, so the ray starts about 33.6 units along right and 33.6 along up from the
            // camera.
            double scale = imageSize * 0.8 / effectiveSize;

            // Pixel to world offset
            double worldX = (pixelX - imageSize / 2.0) / scale;
            double worldY = -(pixelY - imageSize / 2.0) / scale; // Y is inverted

            // Project point: camera position + offset in camera space
            Point3d rayOrigin = camPos + right * worldX + up * worldY;
            Vector3d rayDir = viewDir;

            Ray3d ray = new Ray3d(rayOrigin, rayDir);
            // MeshRay returns the distance along the unit ray to the first hit, or a negative
            // value when the ray misses, which becomes Unset.
            double t = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, ray);

            if (t >= 0)
                return ray.PointAt(t);

            return Point3d.Unset;
        }
        #endregion
        #region "cone rendering"
        /// <summary>
        /// Generate 3-cone camera positions with symmetric radial arrangement.
        /// Each cone has 1 center + N perimeter cameras arranged around the view axis.
        /// </summary>
        private List<CameraData> GenerateConeCameras(Mesh mesh, Point3d faceCenter,
                                                    ReferenceFrame frame,
                                                    double viewAngleDeg, double coneAngleDeg,
                                                    int camerasPerCone, double headSize)
        {
            // Builds three cones of cameras at twice the head size from faceCenter (550 in
            // millimetre documents). Global camera indices run Center, Right, Left through the
            // shared cameraIndex, so with 5 per cone Center gets 0–4, Right 5–9 and Left 10–14.
            var cameras = new List<CameraData>();

            // Use actual headSize directly - matches coarse detection camera distance
            double cameraDist = headSize * 2.0; // 2x headSize keeps entire head visible
            double viewAngleRad = viewAngleDeg * Math.PI / 180.0;
            double coneAngleRad = coneAngleDeg * Math.PI / 180.0;
            double halfConeAngle = coneAngleRad / 2.0; // Angle from cone central axis to camera

            // Base viewing directions (pointing FROM camera TO face)
            Vector3d baseTowardFace, right, cameraUp;
            if (frame.IsValid)
            {
                right = frame.Right;
                cameraUp = frame.Up;
                // With a valid frame, the view direction is right × up, the same handedness
                // RenderMeshView uses (right = up × view), so center-cone images show the frame's
                // right on the image's right.
                baseTowardFace = Vector3d.CrossProduct(right, cameraUp);
                baseTowardFace.Unitize();
            }
            else
            {
                // Fallback
                baseTowardFace = -Vector3d.ZAxis; // Point toward origin/face
                right = Vector3d.XAxis;
                // Without a valid frame, the cameras sit above the face center along +Z and look
                // down −Z.
                cameraUp = Vector3d.ZAxis;
            }

            int cameraIndex = 0;

            // ===== CENTER CONE =====
            var centerCone = GenerateConePattern(
                faceCenter, baseTowardFace, right, cameraUp, cameraDist,
                halfConeAngle, camerasPerCone, ConeType.Center,
                ref cameraIndex);
            cameras.AddRange(centerCone);

            // ===== RIGHT CONE =====
            Vector3d rightTowardFace = baseTowardFace * Math.Cos(viewAngleRad) + right * Math.Sin(viewAngleRad);
            // The side-cone axes turn the central view by viewAngle; 45° gives an axis of ≈
            // 0.707·base + 0.707·right. Because cameras sit at center − axis × distance,
            // Right-cone cameras are displaced toward −right of the frame and Left-cone cameras
            // toward +right.
            rightTowardFace.Unitize();
            var rightCone = GenerateConePattern(
                faceCenter, rightTowardFace, right, cameraUp, cameraDist,
                halfConeAngle, camerasPerCone, ConeType.Right,
                ref cameraIndex);
            cameras.AddRange(rightCone);

            // ===== LEFT CONE =====
            Vector3d leftTowardFace = baseTowardFace * Math.Cos(viewAngleRad) - right * Math.Sin(viewAngleRad);
            leftTowardFace.Unitize();
            var leftCone = GenerateConePattern(
                faceCenter, leftTowardFace, right, cameraUp, cameraDist,
                halfConeAngle, camerasPerCone, ConeType.Left,
                ref cameraIndex);
            cameras.AddRange(leftCone);

            return cameras;
        }

        /// <summary>
        /// Generate camera pattern for one cone: center + perimeter.
        /// </summary>
        private List<CameraData> GenerateConePattern(Point3d center, Vector3d coneAxis,
                                                    Vector3d baseRight, Vector3d baseUp, double distance,
                                                    double halfAngleRad, int count,
                                                    ConeType coneType, ref int cameraIndex)
        {
            // Places the center camera on the cone axis and count − 1 cameras evenly around it,
            // all at the same distance from center. With count 5 and a 30° cone, the half angle is
            // 15°, the ring tilt 0.7 × 15° = 10.5°, and four ring cameras sit at 0°, 90°, 180° and
            // 270° around the axis. A count of 0 or less yields no cameras, and a count of 1
            // yields only the axis camera.
            var cameras = new List<CameraData>();

            if (count <= 0) return cameras;

            // localIndex restarts at 0 for each cone and becomes the second index of the raw tree
            // path. cameraIndex is shared across cones and labels the debug images.
            int localIndex = 0;

            // Center camera: directly along cone axis
            Point3d centerCamPos = center - coneAxis * distance;
            cameras.Add(new CameraData(centerCamPos, coneType, cameraIndex++, localIndex++));

            // Perimeter cameras in a ring around cone axis
            if (count == 1) return cameras;

            int ringCount = count - 1;

            // Ring tilt angle from the cone axis
            double ringAngle = halfAngleRad * 0.7; // Adjust for proper ring placement

            for (int i = 0; i < ringCount; i++)
            {
                double angle = (2.0 * Math.PI * i) / ringCount;

                // Direction perpendicular to cone axis, in ring
                Vector3d ringDir = Math.Cos(angle) * baseRight + Math.Sin(angle) * baseUp;

                // Toward direction: mix of cone axis and ring direction
                Vector3d toward = coneAxis * Math.Cos(ringAngle) + ringDir * Math.Sin(ringAngle);
                // Each ring camera's view mixes the cone axis and ringDir by the cosine and sine
                // of ringAngle and is then normalized, so all ring cameras stay at the same
                // distance from center.
                toward.Unitize();

                // Camera position: center - direction * distance
                Point3d camPos = center - toward * distance;
                cameras.Add(new CameraData(camPos, coneType, cameraIndex++, localIndex++));
            }

            return cameras;
        }
        #endregion
        #region "fine detect / multi angle combine"
        /// <summary>
        /// Process a single camera: render, detect landmarks, project to 3D.
        /// </summary>
        private List<LandmarkDetection> ProcessCamera(Mesh mesh, CameraData camera, Point3d faceCenter,
                                                     int resolution, ReferenceFrame frame, double headSize,
                                                     DlibDotNet.FrontalFaceDetector detector, 
                                                     DlibDotNet.ShapePredictor shapePredictor,
                                                     int imageIndex)
        {
            // Returns one LandmarkDetection per landmark that lies inside the image and hits the
            // mesh; misses are simply absent, which the raw tree shows as null. Rendering and
            // projection share faceCenter, frame and headSize, so each pixel's ray comes back to
            // the surface drawn under it.
            var results = new List<LandmarkDetection>();

            // Camera up for the render
            Vector3d inputUp = frame.IsValid ? frame.Up : Vector3d.ZAxis;

            // Render the view
            using (var cameraImage = RenderMeshView(mesh, camera.Position, faceCenter, resolution, resolution, frame, headSize, inputUp))
            {
                // RenderMeshView returns null after a render error. The using statement accepts
                // null, and the camera then contributes no detections.
                if (cameraImage == null) return results;

                // Detect landmarks with DLIB
                var landmarks = DetectFaceLandmarks(cameraImage, detector, shapePredictor);

                // Get valid landmarks for this cone
                var validLandmarks = GetValidLandmarksForCone(camera.Cone);
                var ignoredLandmarks = GetIgnoredLandmarksForCone(camera.Cone);

                // Project landmarks to 3D
                if (landmarks != null)
                {
                    // The loop stops at 68 so a predictor with more parts cannot index beyond the
                    // landmark arrays.
                    for (int j = 0; j < landmarks.Count && j < 68; j++)
                    {
                        float pixelX = landmarks[j].X;
                        // Points on the border or outside the image (x or y ≤ 0, or ≥ resolution)
                        // are dropped before raycasting.
                        float pixelY = landmarks[j].Y;

                        // Check bounds
                        if (pixelX <= 0 || pixelY <= 0 || pixelX >= resolution || pixelY >= resolution)
                            continue;

                        // Project to mesh
                        Point3d pos3D = ProjectLandmarkToMesh(camera.Position, faceCenter,
                                                             pixelX, pixelY, resolution, mesh, frame, headSize);
                        if (pos3D == Point3d.Unset) continue;

                        // Calculate confidence
                        double confidence = CalculateLandmarkConfidence(mesh, camera, pos3D, j);

                        var detection = new LandmarkDetection(j, pos3D, confidence, camera);
                        // Backface status is stored next to the confidence. Such detections still
                        // appear in results and debug images, but they are null in the raw tree
                        // and skipped by clustering.
                        detection.IsBackface = IsBackface(mesh, camera.Position, pos3D);

                        // If landmark should be ignored for this cone but was detected, mark as ignored
                        if (!validLandmarks.Contains(j))
                        {
                            // Kept in the results with zero confidence rather than dropped; the
                            // clustering filter requires confidence above 0.
                            detection.Confidence = 0; // Ignored
                        }

                        results.Add(detection);
                    }
                }

                // Save annotated debug image AFTER projection so ignored/valid status is known
                if (_debugImages)
                {
                    // Fine images are named FINAL_{CNT|RGT|LFT}_{counter}.png, with _NOFACE
                    // appended when Dlib found no face. The counter is shared by all cones.
                    string coneShort = camera.Cone switch
                    {
                        ConeType.Center => "CNT",
                        ConeType.Right => "RGT",
                        ConeType.Left => "LFT",
                        _ => "UNK"
                    };
                    if (landmarks != null)
                    {
                        using (var annotated = AnnotateFineImage(cameraImage, landmarks.ToArray(), camera,
                                                                validLandmarks, ignoredLandmarks, resolution, results))
                        {
                            string fileName = Path.Combine(_debugPath, $"FINAL_{coneShort}_{_finalImageCounter++:D4}.png");
                            annotated.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                    else
                    {
                        // No face detected - save image with NO FACE annotation
                        using (var annotated = AnnotateNoFaceImage(cameraImage, camera))
                        {
                            string fileName = Path.Combine(_debugPath, $"FINAL_{coneShort}_{_finalImageCounter++:D4}_NOFACE.png");
                            annotated.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Get landmarks valid for this cone direction.
        /// </summary>
        private HashSet<int> GetValidLandmarksForCone(ConeType cone)
        {
            // Returns a fresh set on each call, so callers may modify it. Center allows 58 indices
            // (all but the 10 listed exclusions), Right and Left allow 28 each, and an unknown
            // cone allows none.
            switch (cone)
            {
                case ConeType.Center:
                    var center = new HashSet<int>();
                    for (int i = 0; i < 68; i++)
                        if (!CenterConeExclusions.Contains(i)) center.Add(i);
                    return center;
                case ConeType.Right:
                    return new HashSet<int>(RightConeLandmarks);
                case ConeType.Left:
                    return new HashSet<int>(LeftConeLandmarks);
                default:
                    return new HashSet<int>();
            }
        }

        /// <summary>
        /// Get landmarks that should be ignored for this cone (excluded from confidence/clustering).
        /// </summary>
        private HashSet<int> GetIgnoredLandmarksForCone(ConeType cone)
        {
            // The complement of the valid set over 0–67, used to draw ignored landmarks as grey
            // crosses.
            var valid = GetValidLandmarksForCone(cone);
            var ignored = new HashSet<int>();
            for (int i = 0; i < 68; i++)
                if (!valid.Contains(i)) ignored.Add(i);
            return ignored;
        }

        /// <summary>
        /// Render a view of the mesh from a camera position using simple flat shading.
        /// Works with both coarse and fine preprocessing.
        /// </summary>
        private Bitmap RenderMeshView(Mesh mesh, Point3d camPos, Point3d targetPt,
                                     int width, int height,
                                     ReferenceFrame frame, double targetSize = 0,
                                     Vector3d? cameraUp = null)
        {
            // Draws an orthographic, flat-filled view: each front-facing polygon is projected onto
            // the image plane, shaded by Lambert lighting of its vertex normals, and painted back
            // to front. Camera distance does not change the size; the scale is 0.8 × min(width,
            // height) / size, so a span of targetSize (or the mesh diagonal when targetSize is 0)
            // covers 80% of the image, about 1.49 px per unit for 512 px and 275. The target point
            // lands on the image center whenever the camera lies on the view line through it.
            try
            {
                // Camera looks AT target from camPos
                // targetPt IS where we're looking (face center)
                Vector3d viewDir = targetPt - camPos;
                viewDir.Unitize();

                // Create bitmap with black background
                Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                using (Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    // BACKGROUND_GRAY 0 gives a black background. Shaded faces start at gray 55
                    // when ambient is not negative, so the mesh always stands out from it.
                    g.Clear(Color.FromArgb(255, BACKGROUND_GRAY, BACKGROUND_GRAY, BACKGROUND_GRAY));
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // Camera coordinate system: 
                    // viewDir = camera -> target direction (where camera looks)
                    // right/up = components perpendicular to viewDir
                    Vector3d right, up;
                    // With a valid frame, the supplied cameraUp (or frame.Up) is projected
                    // perpendicular to the view, which is where the coarse in-image rotation takes
                    // effect. With an invalid frame, cameraUp is ignored for the axes, and world Z
                    // (or X near vertical) is used.
                    if (frame.IsValid)
                    {
                        // Use provided camera up (rotated for original orient), fallback to frame.Up
                        var inputUp = cameraUp ?? frame.Up;
                        inputUp.Unitize();

                        // Project up perpendicular to viewDir to get rotated up
                        up = inputUp - viewDir * (inputUp * viewDir);
                        if (up.Length < 0.01)
                        {
                            // Degenerate - viewDir parallel to up, use fallback
                            if (Math.Abs(viewDir * Vector3d.ZAxis) < 0.99)
                            {
                                right = Vector3d.CrossProduct(Vector3d.ZAxis, viewDir);
                                right.Unitize();
                                up = Vector3d.CrossProduct(viewDir, right);
                                up.Unitize();
                            }
                            else
                            {
                                right = Vector3d.CrossProduct(Vector3d.XAxis, viewDir);
                                right.Unitize();
                                up = Vector3d.CrossProduct(viewDir, right);
                                up.Unitize();
                            }
                        }
                        else
                        {
                            up.Unitize();
                            // right = up × view makes the image's right follow the frame's right
                            // when the view is right × up; ProjectLandmarkToMesh builds its axes
                            // the same way.
                            right = Vector3d.CrossProduct(up, viewDir);
                            right.Unitize();
                        }
                    }
                    else
                    {
                        // Fallback: create arbitrary frame
                        if (Math.Abs(viewDir * Vector3d.ZAxis) < 0.99)
                        {
                            right = Vector3d.CrossProduct(Vector3d.ZAxis, viewDir);
                            right.Unitize();
                            up = Vector3d.CrossProduct(viewDir, right);
                            up.Unitize();
                        }
                        else
                        {
                            right = Vector3d.CrossProduct(Vector3d.XAxis, viewDir);
                            right.Unitize();
                            up = Vector3d.CrossProduct(viewDir, right);
                            up.Unitize();
                        }
                    }

                    // Calculate vertical FOV from provided size or mesh bounding box
                    double effectiveSize = targetSize > 0 ? targetSize : mesh.GetBoundingBox(true).Diagonal.Length;
                    double scale = Math.Min(width, height) * 0.8 / effectiveSize;

                    // Collect all faces with their depths and brightness for z-sorting
                    var faceData = new List<(Point3d[] pts, double depth, double brightness)>();

                    foreach (MeshFace face in mesh.Faces)
                    {
                        // Quads contribute four points and normals, triangles three. The face
                        // normal used for culling comes from the first three vertices only.
                        int numVerts = face.IsQuad ? 4 : 3;
                        Point3d[] pts = new Point3d[numVerts];
                        Vector3d[] normals = new Vector3d[numVerts];

                        pts[0] = mesh.Vertices[face.A];
                        pts[1] = mesh.Vertices[face.B];
                        pts[2] = mesh.Vertices[face.C];
                        normals[0] = mesh.Normals[face.A];
                        normals[1] = mesh.Normals[face.B];
                        normals[2] = mesh.Normals[face.C];

                        if (face.IsQuad)
                        {
                            pts[3] = mesh.Vertices[face.D];
                            normals[3] = mesh.Normals[face.D];
                        }

                        // Backface culling - check if face pointing away from camera
                        Vector3d e1 = pts[1] - pts[0];
                        Vector3d e2 = pts[2] - pts[0];
                        Vector3d fn = Vector3d.CrossProduct(e1, e2);
                        fn.Unitize();

                        // Faces whose normal points along the view (dot ≥ 0) are culled, and with
                        // an orthographic view the same viewDir applies to every face. The mesh's
                        // vertex winding therefore decides which side counts as the front.
                        if (fn * viewDir >= 0) continue; // Facing away from camera

                        // Calculate average brightness using camera up for light direction
                        double brightness = 0;
                        // Use camera "up" (inputUp/rotated up) for light center
                        Vector3d lightUp = cameraUp ?? up;
                        double lightRad = _lightAngle * Math.PI / 180.0;
                        // The light comes from the camera, leaned by _lightAngle toward the
                        // image's up direction: 0° is a pure headlight, and 90° lights from the
                        // image's up side.
                        Vector3d lightMixed = -viewDir * Math.Cos(lightRad) + lightUp * Math.Sin(lightRad);
                        lightMixed.Unitize();
                        for (int i = 0; i < numVerts; i++)
                        {
                            normals[i].Unitize();
                            // Standard Lambert dot product: normal · lightDir
                            double dot = Math.Max(0, normals[i] * lightMixed);
                            double rawBrightness = dot * _lightIntensity;
                            // Per-vertex brightness is max(ambient, dot × intensity + ambient),
                            // averaged over the face. With ambient 0.1 and intensity 0.8, a vertex
                            // facing the light gives 0.9 and one facing sideways gives 0.1.
                            brightness += Math.Max(_lightAmbient, rawBrightness + _lightAmbient);
                        }
                        brightness /= numVerts;

                        // Calculate depth along view direction (larger = farther)
                        double depth = pts.Sum(v => (v - camPos) * viewDir) / pts.Length;

                        // Depth is the mean distance of the face's vertices along the view
                        // direction. Sorting in descending order paints far faces first so near
                        // faces cover them, since there is no depth buffer.
                        faceData.Add((pts, depth, brightness));
                    }

                    // Sort faces by depth (farthest first / back-to-front)
                    faceData.Sort((a, b) => b.depth.CompareTo(a.depth));

                    // Pre-allocate brushes for brightness levels (0-255)
                    var brushes = new SolidBrush[256];
                    // Brushes and pens are created on demand per gray level, at most 256 of each,
                    // shared by all faces of that shade and disposed in the finally block.
                    var pens = new Pen[256];

                    try
                    {
                        // Draw faces sorted by depth
                        foreach (var (pts, depth, brightness) in faceData)
                        {
                            PointF[] screenPts = new PointF[pts.Length];
                            for (int i = 0; i < pts.Length; i++)
                            {
                                Vector3d relative = pts[i] - camPos;
                                // Screen x adds the right component and screen y subtracts the up
                                // component, because image y grows downward.
                                screenPts[i] = new PointF(
                                    (float)(width / 2 + relative * right * scale),
                                    (float)(height / 2 - relative * up * scale)
                                );
                            }

                            // Use grayscale directly for brightness
                            int gray = Math.Max(0, Math.Min(255, (int)(brightness * 200) + 55));
                            // A brightness of 0.9 gives 0.9 × 200 + 55 = 235, and values above 1
                            // saturate at 255.
                            if (brushes[gray] == null)
                            {
                                var color = Color.FromArgb(gray, gray, gray);
                                brushes[gray] = new SolidBrush(color);
                                pens[gray] = new Pen(color, 1f);
                            }

                            g.FillPolygon(brushes[gray], screenPts);
                            // Stroking each polygon's outline in its own colour after filling
                            // closes the hairline gaps that anti-aliased fills leave between
                            // neighbouring faces.
                            g.DrawPolygon(pens[gray], screenPts);
                        }
                    }
                    finally
                    {
                        // Properly dispose all brushes and pens
                        for (int i = 0; i < 256; i++)
                        {
                            brushes[i]?.Dispose();
                            pens[i]?.Dispose();
                        }
                    }
                }

                // The caller owns the returned bitmap and must dispose it.
                return bmp;
            }
            catch (Exception ex)
            {
                // Any rendering exception becomes a warning and a null image; callers treat null
                // as an invalid render and skip that view.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Render error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Annotate image with NO FACE DETECTED message when DLIB fails.
        /// </summary>
        private Bitmap AnnotateNoFaceImage(Bitmap source, CameraData camera)
        {
            // Adds an 8 px cone-coloured border around the image and a red label box; the caller
            // saves and disposes the result.
            int borderSize = 8;
            Bitmap annotated = new Bitmap(source.Width + borderSize * 2, source.Height + borderSize * 2);
            Color borderColor = GetConeColor(camera.Cone);

            using (Graphics g = System.Drawing.Graphics.FromImage(annotated))
            {
                g.Clear(borderColor);
                g.DrawImage(source, borderSize, borderSize);

                string coneLabel = camera.Cone.ToString().ToUpper() + " CONE";
                string text = $"FINE {camera.CameraIndex:D3}\n{coneLabel}\nNO FACE DETECTED";

                using (Font labelFont = new Font("Arial", 9, FontStyle.Bold))
                using (SolidBrush textBrush = new SolidBrush(Color.White))
                using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(200, 128, 0, 0)))
                {
                    var size = g.MeasureString(text, labelFont);
                    g.FillRectangle(bgBrush, borderSize + 5, borderSize + 5, size.Width + 10, size.Height + 10);
                    g.DrawString(text, labelFont, textBrush, borderSize + 10, borderSize + 10);
                }
            }

            return annotated;
        }

        /// <summary>
        /// Annotate image with landmark points for orient pass.
        /// Only shows annotation, no border coloring.
        /// </summary>
        private Bitmap AnnotateOrientImage(Bitmap source, List<Point> landmarks, int level, string phase, int vertexIndex, int rotation)
        {
            // Same size as the source, so the landmark pixel coordinates are drawn unchanged, each
            // as a dot coloured by index range with its number beside it.
            Bitmap annotated = new Bitmap(source.Width, source.Height);

            using (Graphics g = System.Drawing.Graphics.FromImage(annotated))
            {
                g.DrawImage(source, 0, 0);

                // Draw landmarks as colored dots
                if (landmarks != null)
                {
                    for (int i = 0; i < landmarks.Count && i < 68; i++)
                    {
                        float x = landmarks[i].X;
                        float y = landmarks[i].Y;

                        // Color by landmark type for orientation
                        Color color;
                        if (i <= 16) color = Color.Cyan;      // Jaw
                        else if (i <= 26) color = Color.Yellow; // Eyebrows
                        else if (i <= 35) color = Color.Lime;   // Nose
                        else if (i <= 47) color = Color.Magenta; // Eyes
                        else color = Color.Red;               // Mouth

                        using (SolidBrush brush = new SolidBrush(color))
                        {
                            g.FillEllipse(brush, x - 3, y - 3, 6, 6);
                        }

                        // Draw landmark index
                        using (Font font = new Font("Arial", 6))
                        using (SolidBrush textBrush = new SolidBrush(Color.White))
                        {
                            g.DrawString(i.ToString(), font, textBrush, x + 3, y - 3);
                        }
                    }

                    // Draw face center point (landmark 30 - nose)
                    if (landmarks.Count > 30)
                    {
                        // A white ring around landmark 30 marks the point that
                        // AlignMeshAndLandmarks later uses as the nose tip and origin.
                        float cx = landmarks[30].X;
                        float cy = landmarks[30].Y;
                        using (Pen pen = new Pen(Color.White, 2))
                        {
                            g.DrawEllipse(pen, cx - 8, cy - 8, 16, 16);
                        }
                    }
                }

                // Phase/level label - simple header text
                string phaseLabel = $"ORIENT {phase}{level} v{vertexIndex}" + (rotation != 0 ? $" rot{rotation}" : "");
                using (Font labelFont = new Font("Arial", 10, FontStyle.Bold))
                using (SolidBrush textBrush = new SolidBrush(Color.White))
                using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(180, 0, 0, 0)))
                {
                    var size = g.MeasureString(phaseLabel, labelFont);
                    g.FillRectangle(bgBrush, 5, 5, size.Width + 10, size.Height + 6);
                    g.DrawString(phaseLabel, labelFont, textBrush, 10, 8);
                }
            }

            return annotated;
        }

        /// <summary>
        /// Detect 68 facial landmarks using DLIB.
        /// </summary>
        private static List<Point> DetectFaceLandmarks(Bitmap bmp, DlibDotNet.FrontalFaceDetector detector, DlibDotNet.ShapePredictor predictor)
        {
            // Converts the bitmap to a Dlib RGB image, runs the frontal face detector and fits the
            // shape predictor to the first face rectangle only, ignoring any other faces. Returns
            // null when no face rectangle is found, which every caller treats as no detection.
            using (var array2d = bmp.ToArray2D<DlibDotNet.RgbPixel>())
            {
                var faceRects = detector.Operator(array2d);
                if (faceRects.Length == 0)
                    return null;

                var detection = predictor.Detect(array2d, faceRects[0]);

                try
                {
                    var landmarks = new List<Point>((int)detection.Parts);
                    for (uint i = 0; i < detection.Parts; i++)
                    {
                        var point = detection.GetPart(i);
                        // Part coordinates are integer pixel positions in the rendered image, in
                        // predictor order, so the list index equals the landmark index.
                        landmarks.Add(new Point(point.X, point.Y));
                    }
                    return landmarks;
                }
                finally
                {
                    // The shape result is disposed even if reading a part throws; the image array
                    // is disposed by the outer using.
                    detection?.Dispose();
                }
            }
        }

        /// <summary>
        /// Treats a hit as backface when the mesh normal at the closest mesh point is more than
        /// about 84.3° from the direction back to the camera (dot &lt; 0.1), so grazing hits are
        /// rejected along with truly rear-facing ones. A missing closest point also counts as
        /// backface.
        /// </summary>
        private bool IsBackface(Mesh mesh, Point3d cameraPos, Point3d hitPoint)
        {
            // Get closest mesh point to hit point
            MeshPoint closestPoint = mesh.ClosestMeshPoint(hitPoint, 0);
            if (closestPoint == null) return true;

            Vector3d meshNormal = mesh.NormalAt(closestPoint);
            Vector3d viewDir = cameraPos - hitPoint;
            viewDir.Unitize();

            // Backface if normal points away from camera (dot product below threshold)
            return meshNormal * viewDir < 0.1;
        }

        /// <summary>
        /// Calculate landmark confidence score based on view angle.
        /// </summary>
        private double CalculateLandmarkConfidence(Mesh mesh, CameraData camera, Point3d pos3D, int landmarkIndex)
        {
            // Confidence is |normal · direction to camera| at the hit point: 1 when viewed
            // head-on, 0.5 at 60° and near 0 at grazing angles. Because of the absolute value,
            // rear-facing hits also score, and IsBackface filters those separately. If no closest
            // point is found the score stays 1, and cone-invalid indices are forced to 0.
            double confidence = 1.0;

            // 1. View angle penalty - find closest mesh point and check normal alignment
            MeshPoint closestPoint = mesh.ClosestMeshPoint(pos3D, 0);
            if (closestPoint != null)
            {
                Vector3d normal = mesh.NormalAt(closestPoint);
                Vector3d viewDir = camera.Position - pos3D;
                viewDir.Unitize();

                double viewAlignment = Math.Abs(normal * viewDir);
                confidence *= viewAlignment;
            }

            // 2. Mark as ignored if not valid for this cone
            var validLandmarks = GetValidLandmarksForCone(camera.Cone);
            if (!validLandmarks.Contains(landmarkIndex))
            {
                confidence = 0; // Ignore - still output but don't cluster
            }

            return confidence;
        }

        /// <summary>
        /// Cluster and weight detections: reject outliers, weighted average.
        /// </summary>
        private (Point3d position, double confidence) ClusterAndWeight(
            List<LandmarkDetection> detections,
            double clusterRadius, double outlierSigma)
        {
            // Merges one landmark's detections: confidence-weighted centroid, distances to it,
            // rejection of distances more than outlierSigma standard deviations from their mean,
            // then a weighted average of the survivors. With equal weights and distances 1, 1, 1,
            // 5, the mean is 2 and the standard deviation √3 ≈ 1.73. With outlierSigma 1.5 the
            // limit is 2.6, so the detection at 5 (|5 − 2| = 3) is dropped.
            if (detections.Count == 0)
                return (Point3d.Unset, 0);

            // A single detection is returned as it is, with no outlier test.
            if (detections.Count == 1)
                return (detections[0].Position3D, detections[0].Confidence);

            // Step 1: Calculate centroid
            Point3d centroid = Point3d.Origin;
            double totalWeight = 0;
            foreach (var d in detections)
            {
                centroid += d.Position3D * d.Confidence;
                totalWeight += d.Confidence;
            }
            // If all weights are zero the centroid stays at the world origin; SolveInstance only
            // passes positive confidences.
            if (totalWeight > 0) centroid /= totalWeight;

            // Step 2: Calculate distances from centroid
            var distances = detections.Select(d => d.Position3D.DistanceTo(centroid)).ToList();

            // Step 3: Calculate standard deviation
            double meanDist = distances.Average();
            double stdDev = Math.Sqrt(distances.Select(d => (d - meanDist) * (d - meanDist)).Average());

            // Step 4: Reject outliers (beyond outlierSigma * stdDev)
            var filtered = new List<LandmarkDetection>();
            for (int i = 0; i < detections.Count; i++)
            {
                // With a standard deviation under 0.001 every detection is kept, since the sigma
                // test would otherwise compare against an almost-zero limit.
                if (stdDev < 0.001 || Math.Abs(distances[i] - meanDist) <= outlierSigma * stdDev)
                    filtered.Add(detections[i]);
            }

            // If the test rejects everything, all detections are used again.
            if (filtered.Count == 0) // All rejected, fall back to all
                filtered = detections;

            // Step 5: Recalculate weighted average of inliers
            Point3d result = Point3d.Origin;
            totalWeight = 0;
            foreach (var d in filtered)
            {
                result += d.Position3D * d.Confidence;
                totalWeight += d.Confidence;
            }
            if (totalWeight > 0) result /= totalWeight;

            // The returned confidence is the plain, unweighted mean of the inliers' confidences,
            // so it stays within 0–1 when the inputs do.
            double avgConf = filtered.Average(d => d.Confidence);

            return (result, avgConf);
        }
        #endregion
        #region "xform"
        /// <summary>
        /// Align mesh and landmarks to ISO coordinates.
        /// </summary>
        private static AlignmentResult AlignMeshAndLandmarks(Mesh mesh, List<Point3d> landmarks)
        {
            // Builds a right-handed face frame from the landmarks and moves mesh and points so the
            // nose tip (30) is at the world origin, the eye-corner line (36 → 45) lies along world
            // X, and the face's up runs along world Z. On degenerate input it returns the
            // untransformed copies with Success false.
            var result = new AlignmentResult
            {
                Success = false,
                AlignedMesh = mesh.DuplicateMesh(),
                AlignedLandmarks = new List<Point3d>(landmarks),
                Transform = Transform.Identity
            };

            // Fewer than 68 points cannot be aligned, so the copies are returned unchanged.
            if (landmarks.Count < 68)
                return result;

            // Reference points for alignment:
            // X: across the outer eye corners (36 -> 45)
            // Up: chin (8) to nose bridge (27)
            // Origin: nose tip (30)

            Point3d noseTip = landmarks[30];
            Point3d chin = landmarks[8];
            Point3d glabella = landmarks[27]; // Nose bridge
            Point3d leftCorner = landmarks[36]; // Outer left eye
            Point3d rightCorner = landmarks[45]; // Outer right eye
            Point3d leftInner = landmarks[39]; // Inner left eye
            Point3d rightInner = landmarks[42]; // Inner right eye

            if (noseTip == Point3d.Unset || rightCorner == Point3d.Unset || leftCorner == Point3d.Unset)
                return result;

            // Eye center: average of the four eye corners
            Point3d eyeCenter = new Point3d(
                (leftCorner.X + rightCorner.X + leftInner.X + rightInner.X) / 4,
                (leftCorner.Y + rightCorner.Y + leftInner.Y + rightInner.Y) / 4,
                (leftCorner.Z + rightCorner.Z + leftInner.Z + rightInner.Z) / 4
            );

            // X axis: from corner 36 to corner 45
            Vector3d xAxis = rightCorner - leftCorner;
            // Coincident eye corners give no X direction, and alignment stops.
            if (xAxis.Length < 0.001)
                return result;
            xAxis.Unitize();

            // Y axis: calculate from face geometry
            // Use chin to glabella as primary up reference
            Vector3d yAxis = glabella - chin; // Up
            // Chin (8) to nose bridge (27) gives the first up estimate. If that is unusable, the
            // direction from the nose tip to the mean of the four eye corners is used instead.
            if (yAxis == Vector3d.Unset || yAxis.Length < 0.001)
            {
                // Fallback to nose tip to eye center
                yAxis = eyeCenter - noseTip;
                if (yAxis.Length < 0.001)
                    return result;
            }
            yAxis.Unitize();

            // Z axis: cross product X x Y
            Vector3d zAxis = Vector3d.CrossProduct(xAxis, yAxis);
            // zAxis = X × Y is the face normal. It is flipped if it points away from the nose tip,
            // measured from the midpoint between eye center and chin, so that it points out of the
            // face.
            zAxis.Unitize();

            // Ensure Z points outward from the face (toward the nose tip)
            Point3d midEyeToChin = new Point3d(
                (eyeCenter.X + chin.X) / 2,
                (eyeCenter.Y + chin.Y) / 2,
                (eyeCenter.Z + chin.Z) / 2
            );
            if (zAxis * (noseTip - midEyeToChin) < 0)
                zAxis = -zAxis;

            // Recalculate Y to be perpendicular to both X and Z
            yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            // Y is rebuilt as Z × X so the three axes are exactly perpendicular, since the
            // chin-to-bridge line need not be perpendicular to the eye line.
            yAxis.Unitize();

            // Check face is right-side up and doesn't need flip
            // Calculate mouth area average position
            double mouthAreaAvgX = 0;
            double mouthAreaAvgY = 0;
            double mouthAreaAvgZ = 0;
            int mouthCount = 0;

            // Get mouth landmarks and calculate average position
            int[] mouthLandmarks = { 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67 };
            foreach (int mlm in mouthLandmarks)
            {
                if (landmarks[mlm] != Point3d.Unset)
                {
                    mouthAreaAvgX += landmarks[mlm].X;
                    mouthAreaAvgY += landmarks[mlm].Y;
                    mouthAreaAvgZ += landmarks[mlm].Z;
                    mouthCount++;
                }
            }

            // If the rebuilt up points from the eyes toward the mouth, it is reversed. zAxis is
            // left as it is, so the source plane's normal flips together with the up.
            if (mouthCount > 0)
            {
                Point3d mouthAreaAvg = new Point3d(mouthAreaAvgX / mouthCount,
                                                   mouthAreaAvgY / mouthCount,
                                                   mouthAreaAvgZ / mouthCount);
                // Up must point from the mouth toward the eyes
                if (yAxis * (eyeCenter - mouthAreaAvg) < 0)
                    yAxis = -yAxis; // Flip up direction to match target
            }

            // Construct alignment transform
            Plane sourcePlane = new Plane(noseTip, xAxis, yAxis);
            // Plane(origin, X, Z) maps the face's X to world X and its up to world Z. The source
            // plane's normal X × Y, which is the outward face normal when no flip happened, goes
            // to X × Z = −Y, so the face then looks along −Y.
            Plane targetPlane = new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis);

            // PlaneToPlane also moves the nose tip to the origin, because it is the source plane's
            // origin.
            Transform align = Transform.PlaneToPlane(sourcePlane, targetPlane);

            // Apply transformation to mesh and landmarks
            result.AlignedMesh.Transform(align);
            for (int i = 0; i < result.AlignedLandmarks.Count; i++)
            {
                if (result.AlignedLandmarks[i] != Point3d.Unset)
                {
                    Point3d transformed = result.AlignedLandmarks[i];
                    transformed.Transform(align);
                    result.AlignedLandmarks[i] = transformed;
                }
            }

            // Check if face is upside down after transform
            // Eye Y values are averaged; if negative, flip
            double eyeAvgY = 0;
            int eyeCount = 0;
            int[] eyeLandmarks = { 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47 };
            foreach (int el in eyeLandmarks)
            {
                if (result.AlignedLandmarks[el] != Point3d.Unset)
                {
                    eyeAvgY += result.AlignedLandmarks[el].Y;
                    eyeCount++;
                }
            }
            // After the transform, the mean world Y of the eye points is tested. If it is
            // negative, everything is turned 180° about world Z through the origin, which negates
            // X and Y and leaves up (Z) unchanged.
            if (eyeCount > 0 && eyeAvgY / eyeCount < 0)
            {
                // Flip transform to fix upside-down orientation
                Transform flip = Transform.Rotation(Math.PI, Vector3d.ZAxis, Point3d.Origin);
                result.AlignedMesh.Transform(flip);
                for (int i = 0; i < result.AlignedLandmarks.Count; i++)
                {
                    if (result.AlignedLandmarks[i] != Point3d.Unset)
                    {
                        Point3d flipped = result.AlignedLandmarks[i];
                        flipped.Transform(flip);
                        result.AlignedLandmarks[i] = flipped;
                    }
                }
                // flip * align applies align first and then the flip, so the stored Transform
                // reproduces both steps on the input.
                align = flip * align; // Combine transforms
            }

            result.Transform = align;
            result.Success = true;

            return result;
        }
        #region "debug / render"
        /// <summary>
        /// Draws this camera's landmarks inside an 8 px cone-coloured border: ignored indices as
        /// grey crosses, the others as dots coloured by the confidence of this camera's detection
        /// for that index. A landmark without a detection, because it was off the mesh or outside
        /// the image, gets confidence 0 and shows red.
        /// </summary>
        private Bitmap AnnotateFineImage(Bitmap source, Point[] landmarks, CameraData camera,
                                         HashSet<int> validLandmarks, HashSet<int> ignoredLandmarks,
                                         int resolution, List<LandmarkDetection> detections)
        {
            int borderSize = 8;
            Bitmap annotated = new Bitmap(source.Width + borderSize * 2, source.Height + borderSize * 2);
            Color borderColor = GetConeColor(camera.Cone);

            using (Graphics g = System.Drawing.Graphics.FromImage(annotated))
            {
                g.Clear(borderColor);
                g.DrawImage(source, borderSize, borderSize);

                // Draw all detected landmarks (even those not on mesh)
                if (landmarks != null)
                {
                    for (int i = 0; i < landmarks.Length && i < 68; i++)
                    {
                        float x = landmarks[i].X + borderSize;
                        float y = landmarks[i].Y + borderSize;

                        // Bounds are checked after adding the border offset, so the test still
                        // matches the image area 0–resolution.
                        if (x <= borderSize || y <= borderSize || x >= resolution + borderSize || y >= resolution + borderSize)
                            continue;

                        // Get confidence for this landmark
                        var detection = detections.FirstOrDefault(d => d.LandmarkIndex == i);
                        // FirstOrDefault searches only this camera's results, so conf is the value
                        // this view produced; backface hits keep their confidence here.
                        double conf = detection != null ? detection.Confidence : 0;
                        bool isIgnored = ignoredLandmarks.Contains(i);

                        if (isIgnored)
                        {
                            // Draw X for ignored landmarks (gray)
                            using (Pen pen = new Pen(Color.Gray, 2))
                            {
                                g.DrawLine(pen, x - 4, y - 4, x + 4, y + 4);
                                g.DrawLine(pen, x - 4, y + 4, x + 4, y - 4);
                            }
                        }
                        else
                        {
                            // Color by confidence: green (>0.7), yellow (0.4-0.7), red (<0.4)
                            Color color = GetLandmarkColor(conf);
                            using (SolidBrush brush = new SolidBrush(color))
                            {
                                g.FillEllipse(brush, x - 3, y - 3, 6, 6);
                            }
                            using (Pen pen = new Pen(Color.White, 1))
                            {
                                g.DrawEllipse(pen, x - 3, y - 3, 6, 6);
                            }
                        }
                    }
                }

                // Label
                string coneLabel = camera.Cone.ToString().ToUpper() + " CONE";
                string text = $"FINE {camera.CameraIndex:D3}\n{coneLabel}";
                using (Font labelFont = new Font("Arial", 9, FontStyle.Bold))
                using (SolidBrush textBrush = new SolidBrush(Color.White))
                using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
                {
                    var size = g.MeasureString(text, labelFont);
                    g.FillRectangle(bgBrush, borderSize + 5, borderSize + 5, size.Width + 10, size.Height + 10);
                    g.DrawString(text, labelFont, textBrush, borderSize + 10, borderSize + 10);
                }

                // Draw legend
                DrawLegend(g, borderSize, source.Height + borderSize - 80);
            }

            return annotated;
        }

        /// <summary>
        /// Draws a four-row key, 80 × 75 px at (x, y) with rows 17 px apart, which the caller
        /// places 80 px above the image bottom. The first three rows use dots and the fourth a grey
        /// cross matching ignored landmarks.
        /// </summary>
        private void DrawLegend(Graphics g, int x, int y)
        {
            using (Font legendFont = new Font("Arial", 8))
            using (SolidBrush textBrush = new SolidBrush(Color.White))
            using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
            {
                string[] labels = { "High Conf", "Med Conf", "Low Conf", "Ignored" };
                Color[] colors = { Color.Green, Color.Yellow, Color.Red, Color.Gray };

                g.FillRectangle(bgBrush, x + 5, y, 80, 75);

                for (int i = 0; i < labels.Length; i++)
                {
                    int rowY = y + 5 + i * 17;
                    if (i < 3)
                    {
                        using (SolidBrush brush = new SolidBrush(colors[i]))
                        {
                            g.FillEllipse(brush, x + 10, rowY, 10, 10);
                        }
                    }
                    else
                    {
                        // X for ignored
                        using (Pen pen = new Pen(colors[i], 2))
                        {
                            g.DrawLine(pen, x + 10, rowY, x + 20, rowY + 10);
                            g.DrawLine(pen, x + 10, rowY + 10, x + 20, rowY);
                        }
                    }
                    g.DrawString(labels[i], legendFont, textBrush, x + 25, rowY);
                }
            }
        }

        private Color GetConeColor(ConeType cone)
        {
            switch (cone)
            {
                case ConeType.Center: return Color.White;
                case ConeType.Right: return Color.FromArgb(191, 102, 255);
                case ConeType.Left: return Color.FromArgb(102, 255, 194);
                default: return Color.Gray;
            }
        }

        /// <summary>
        /// Thresholds are strict: exactly 0.7 shows yellow and exactly 0.4 shows red.
        /// </summary>
        private Color GetLandmarkColor(double confidence)
        {
            if (confidence > 0.7) return Color.FromArgb(50, 255, 50);
            if (confidence > 0.4) return Color.FromArgb(255, 255, 50);
            return Color.FromArgb(255, 50, 50);
        }
        /// <summary>
        /// Loads the embedded icon on each access; a missing resource gives a null icon instead of
        /// an exception.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream("LMCface.Resources.icon.png"))
                {
                    return stream != null ? new Bitmap(stream) : null;
                }
            }
        }
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// the same across builds.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("8fc3e175-7802-4860-af5e-16787d291f5b"); }
        }
        /// <summary>
        /// Holds one rendered view and the camera position that produced it; only the bitmap is
        /// stored. IsValid is false when rendering failed, and that view is then skipped.
        /// </summary>
        private class CachedRender : IDisposable
        {
            public int VertexIndex;
            public Point3d CameraPosition;
            public Bitmap Image; // NO Mesh - too memory heavy

            public bool IsValid => Image != null;

            public void Dispose()
            {
                Image?.Dispose();
                // Setting Image to null after disposing makes a second Dispose call do nothing and
                // marks the render invalid.
                Image = null;
            }
        }

        /// <summary>
        /// Groups the renders of one level or branch. Clear disposes every bitmap and empties the
        /// list, so an explicit Clear before refinement and the Dispose at the end of a using block
        /// can both run without disposing anything twice.
        /// </summary>
        private class LevelCache : IDisposable
        {
            public int Level;
            public List<CachedRender> Renders = new List<CachedRender>();

            public void Clear()
            {
                foreach (var r in Renders) r.Dispose();
                Renders.Clear();
            }

            public void Dispose() => Clear();
        }
        /// <summary>
        /// The right/up pair that orients renders and the ray mapping. The default value has zero
        /// vectors, fails IsValid, and serves as the no-frame marker that switches code to
        /// world-axis fallbacks.
        /// </summary>
        private struct ReferenceFrame
        {
            public Vector3d Right;
            public Vector3d Up;
            public bool IsValid => Right.Length > 0.5 && Up.Length > 0.5;
        }

        /// <summary>
        /// A reference type without Equals or GetHashCode overrides, so the dictionaries in
        /// SolveInstance key cameras by instance identity.
        /// </summary>
        private class CameraData
        {
            public Point3d Position;
            public ConeType Cone;
            public int CameraIndex;
            public int ConeLocalIndex;

            public CameraData(Point3d pos, ConeType cone, int globalIndex, int localIndex)
            {
                Position = pos;
                Cone = cone;
                CameraIndex = globalIndex;
                ConeLocalIndex = localIndex;
            }
        }

        /// <summary>
        /// One landmark seen by one camera after projection onto the mesh. A confidence of 0 marks
        /// a cone-invalid index, and ProcessCamera sets IsBackface after construction.
        /// </summary>
        private class LandmarkDetection
        {
            public int LandmarkIndex;
            public Point3d Position3D;
            public double Confidence;
            public CameraData Camera;
            public bool IsBackface;

            public LandmarkDetection(int idx, Point3d pos, double conf, CameraData cam)
            {
                LandmarkIndex = idx;
                Position3D = pos;
                Confidence = conf;
                Camera = cam;
                IsBackface = false;
            }
        }

        /// <summary>
        /// When Success is false, AlignedMesh and AlignedLandmarks are untransformed copies and
        /// Transform is the identity.
        /// </summary>
        private class AlignmentResult
        {
            public bool Success;
            public Mesh AlignedMesh;
            public List<Point3d> AlignedLandmarks;
            public Transform Transform;
        }
        #endregion
        /// <summary>
        /// The result of testing one coarse view: the Dlib landmarks in that image, the image
        /// rotation used, the quality score, and either a frame from the eye corners or the
        /// parent's inherited frame.
        /// </summary>
        private struct CoarseDetection
        {
            public bool success;
            public Point3d cameraPosition;
            public List<Point> landmarks2D;
            public int rotationUsed;
            public double quality;
            public ReferenceFrame frame;
        }

        // Multi-Angle Camera constants
        private const int BACKGROUND_GRAY = 0;              // Black background (perfect for landmark detection)
        /// <summary>
        /// A fixed head size in millimetres, converted to model units by
        /// GetHeadBBoxSizeInDocumentUnits. It sets the fine camera distance (2×) and the image
        /// scale for the refinement and fine renders.
        /// </summary>
        private const double HEAD_BBOX_SIZE_MM = 275.0;      // Average human head bbox diagonal in mm
        private const double COARSE_MIN_BRIGHTNESS = 0.05;
        /// <summary>
        /// Multiplies the head size to give the refinement camera distance; with an orthographic
        /// render this distance does not change the image size.
        /// </summary>
        private const double COARSE_DISTANCE_FACTOR = 1.5;  // Conservative 1.5x headBBoxSize
        /// <summary>
        /// Running counters for debug file names, reset at the start of each solve and only
        /// advanced while debug images are enabled.
        /// </summary>
        private int _orientImageCounter = 0;
        private int _finalImageCounter = 0;
        /// <summary>
        /// Set on every solve even when debug images are off, but only used when _debugImages is
        /// true.
        /// </summary>
        private string _debugPath;
        private bool _debugImages;
        /// <summary>
        /// Light settings copied from LMCfaceSettings each solve: the angle in degrees between the
        /// view direction and the image's up, the intensity scaling the Lambert term, and the
        /// ambient brightness floor added to every vertex.
        /// </summary>
        private double _lightAngle;
        private double _lightIntensity;
        private double _lightAmbient;

        // Enums and structs
        private enum ConeType { Center = 0, Left = 1, Right = 2 }

        /// <summary>
        /// The coarse search result handed to the fine stage; levelDetected and vertexIndex tell
        /// RunBranchRefinement which children to refine through.
        /// </summary>
        private struct FaceDetectionData
        {
            public bool success;
            public int levelDetected;      // 1 = octahedron, 2 = cube, 3 = rhombi
            public int vertexIndex;        // Index within that level's camera set
            public Point3d cameraPosition;
            public Point3d faceCenter;     // 3D face center from landmarks (for pivot correction)
            public double confidence;
            public ReferenceFrame frame;
            public List<Point> landmarks2D;
            public int rotationUsed;
        }
        #endregion
    }
}
