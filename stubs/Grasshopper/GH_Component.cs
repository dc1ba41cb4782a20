// Stand-in for Grasshopper's component kernel (Grasshopper.Kernel): the members LMCface calls, plus the host's
// small part (Params, ComputeData, RuntimeMessages) that lets a program set inputs, solve and read outputs.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    /// <summary>
    /// Grasshopper also has the Blank and Remark levels, which this stub lacks.
    /// </summary>
    public enum GH_RuntimeMessageLevel { Warning, Error }
    public enum GH_Exposure { primary, secondary }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string AssemblyVersion => null;
    }

    /// <summary>One input or output of a component. PersistentData is the default typed into it,
    /// VolatileData what flows in (wired or set by the host) or what the component put out.</summary>
    public class GH_Param
    {
        public string Name, NickName, TypeName;
        public bool Optional;
        /// <summary>
        /// VolatileData holds a single object here, whereas Grasshopper keeps a data tree of items
        /// in each parameter.
        /// </summary>
        public object PersistentData, VolatileData;
    }

    public class GH_ComponentParamServer
    {
        public List<GH_Param> Input { get; } = new List<GH_Param>();
        public List<GH_Param> Output { get; } = new List<GH_Param>();
    }

    public abstract class GH_Component
    {
        private readonly Dictionary<GH_RuntimeMessageLevel, List<string>> _messages = new Dictionary<GH_RuntimeMessageLevel, List<string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public abstract Guid ComponentGuid { get; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.ContainsKey(level)) _messages[level] = new List<string>();
            _messages[level].Add(text);
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.TryGetValue(level, out var list) ? list : new List<string>();

        /// <summary>The host's solution: clears messages and outputs, then solves once with the inputs' data.</summary>
        public void ComputeData()
        {
            _messages.Clear();
            foreach (var output in Params.Output) output.VolatileData = null;
            // SolveInstance runs exactly once here, whereas Grasshopper calls it once per
            // iteration over the items and branches of the inputs.
            SolveInstance(new GH_DataAccess(Params));
        }

        public class GH_InputParamManager
        {
            private readonly List<GH_Param> _params;
            internal GH_InputParamManager(List<GH_Param> list) { _params = list; }

            public GH_Param this[int index] => _params[index];

            private int Add(string type, string name, string nickname, object defaultValue)
            {
                _params.Add(new GH_Param { TypeName = type, Name = name, NickName = nickname, PersistentData = defaultValue });
                return _params.Count - 1;
            }

            /// <summary>
            /// The description and access arguments are ignored here; in Grasshopper, access
            /// decides whether an input reaches SolveInstance as one item, a list or a tree.
            /// </summary>
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Mesh", name, nickname, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Point", name, nickname, null);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Generic", name, nickname, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int defaultValue) => Add("Integer", name, nickname, defaultValue);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double defaultValue) => Add("Number", name, nickname, defaultValue);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool defaultValue) => Add("Boolean", name, nickname, defaultValue);
        }

        public class GH_OutputParamManager
        {
            private readonly List<GH_Param> _params;
            internal GH_OutputParamManager(List<GH_Param> list) { _params = list; }

            private int Add(string type, string name, string nickname)
            {
                _params.Add(new GH_Param { TypeName = type, Name = name, NickName = nickname });
                return _params.Count - 1;
            }

            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Mesh", name, nickname);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Point", name, nickname);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Generic", name, nickname);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Integer", name, nickname);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Number", name, nickname);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Text", name, nickname);
            public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Transform", name, nickname);
        }
    }
}
