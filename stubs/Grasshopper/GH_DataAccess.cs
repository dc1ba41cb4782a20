// Stand-in for Grasshopper's data access (IGH_DataAccess, DataTree, GH_Path, GH_ObjectWrapper): what LMCface calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataTree(int index, object tree);
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_ComponentParamServer _params;
        internal GH_DataAccess(GH_ComponentParamServer server) { _params = server; }

        // As Grasshopper casts: the value itself, a wrapped value, or a conversion (text to number, integer to number).
        private static bool TryCast<T>(object value, out T result)
        {
            if (value is GH_ObjectWrapper wrapper && !(wrapper is T)) value = wrapper.Value;
            if (value is T same) { result = same; return true; }
            try
            {
                if (value is IConvertible)
                {
                    result = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (FormatException) { }
            catch (InvalidCastException) { }
            result = default;
            return false;
        }

        // An input left empty gives its default; an empty input with no default gives nothing.
        private object Input(int index) => _params.Input[index].VolatileData ?? _params.Input[index].PersistentData;

        public bool GetData<T>(int index, ref T destination)
        {
            // A failed cast returns false silently here, whereas Grasshopper also adds an error
            // message to the component naming the conversion that failed.
            if (!TryCast(Input(index), out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (!(Input(index) is IEnumerable items)) return false;
            foreach (object item in items)
                if (TryCast(item, out T value)) list.Add(value);
            return list.Count > 0;
        }

        public bool SetData(int index, object data)
        {
            var output = _params.Output[index];
            output.VolatileData = output.TypeName == "Generic" && !(data is GH_ObjectWrapper) ? new GH_ObjectWrapper(data) : data;
            return true;
        }

        public bool SetDataList(int index, IEnumerable data)
        {
            _params.Output[index].VolatileData = data.Cast<object>().ToList();
            return true;
        }

        public bool SetDataTree(int index, object tree)
        {
            _params.Output[index].VolatileData = tree;
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    /// <summary>Carries any object through a generic parameter.</summary>
    public class GH_ObjectWrapper
    {
        public GH_ObjectWrapper(object value) { Value = value; }
        public object Value { get; set; }
    }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        public GH_Path(params int[] indices) { Indices = indices; }
        public int[] Indices { get; }
        public override bool Equals(object obj) => obj is GH_Path other && other.Indices.SequenceEqual(Indices);
        public override int GetHashCode() => Indices.Aggregate(17, (hash, i) => hash * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }
}

namespace Grasshopper
{
    using Grasshopper.Kernel.Data;

    /// <summary>Branches of items, each under a path, in the order they were first added.</summary>
    public class DataTree<T>
    {
        private readonly Dictionary<GH_Path, List<T>> _branches = new Dictionary<GH_Path, List<T>>();

        public List<GH_Path> Paths { get; } = new List<GH_Path>();

        public List<T> Branch(GH_Path path) => _branches.TryGetValue(path, out var branch) ? branch : null;

        public void Add(T data, GH_Path path)
        {
            if (!_branches.ContainsKey(path))
            {
                _branches[path] = new List<T>();
                Paths.Add(path);
            }
            _branches[path].Add(data);
        }
    }
}
