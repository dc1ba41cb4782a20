/*
 * Plays Grasshopper's part in the tests. It loads LMCface.gha from the test output folder once and
 * makes fresh component instances on each call. Solve writes each input straight into VolatileData
 * by nickname, runs ComputeData and hands back the component, from which Output and Errors then
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;

namespace LMCface.Tests
{
    /// <summary>Does Grasshopper's part: loads LMCface.gha, sets inputs by nickname, solves, reads outputs.</summary>
    static class Host
    {
        /// <summary>
        /// Loaded once, when Host is first used; a missing LMCface.gha makes every test fail at
        /// this point.
        /// </summary>
        public static readonly Assembly Plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LMCface.gha"));

        /// <summary>
        /// Each call makes new instances, so no test sees inputs or messages left on a component by
        /// another test.
        /// </summary>
        public static IEnumerable<GH_Component> Components() =>
            Plugin.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_Component))).Select(t => (GH_Component)Activator.CreateInstance(t));

        public static GH_Component Solve(string name, params (string nickname, object value)[] inputs)
        {
            // Single throws if no component or more than one has this name.
            var component = Components().Single(c => c.Name == name);
            foreach (var (nickname, value) in inputs)
                component.Params.Input.Single(p => p.NickName == nickname).VolatileData = value;
            component.ComputeData();
            return component;
        }

        public static object Output(this GH_Component component, string nickname) =>
            component.Params.Output.Single(p => p.NickName == nickname).VolatileData;

        /// <summary>
        /// Only messages at error level count; warnings are left out.
        /// </summary>
        public static IList<string> Errors(this GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Error);
    }
}
