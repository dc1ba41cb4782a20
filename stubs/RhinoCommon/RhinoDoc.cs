// Stand-in for Rhino's RhinoCommon (Rhino.RhinoDoc, Rhino.RhinoMath, Rhino.UnitSystem): the host's document is in millimetres.
using System;

namespace Rhino
{
    public enum UnitSystem { Millimeters = 2 }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();
        public UnitSystem ModelUnitSystem => UnitSystem.Millimeters;
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;

        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            if (from != to) throw new NotSupportedException("the stand-in knows millimetres only");
            return 1.0;
        }
    }
}
