using System;
using System.Reflection;
using Grasshopper.Kernel;

namespace LMCface
{
    public class LMCfaceInfo : GH_AssemblyInfo
    {
        public override string Name => "LMCface";
        public override System.Drawing.Bitmap Icon => null;
        public override string Description => "";
        public override Guid Id => new Guid("a032163e-1087-4a32-8042-c4b1cc946b8f");
        public override string AuthorName => "";
        public override string AuthorContact => "";
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
