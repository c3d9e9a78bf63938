using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SensorEvaluation.Common;

namespace SensorEvaluation.Filters
{
    /// <summary>
    /// Finds the filters of the plug-in DLLs in the plug-in folder beside the program and imports new plug-ins.
    /// </summary>
    public class PluginManager
    {
        /// <summary>
        /// A filter found in a plug-in: a template whose parameters new sensor filters copy.
        /// </summary>
        public class FilterItem
        {
            public FilterItem(PluginFilterAdaptor filter)
            {
                this.Filter = filter;
            }

            public PluginFilterAdaptor Filter { get; }
        }

        /// <summary>
        /// The plug-in folder beside the program.
        /// </summary>
        public static string FilterFolder { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");

        /// <summary>
        /// The folder the last imported plug-in came from, null before the first import.
        /// </summary>
        public string FolderLastImportedPlugin { get; private set; }

        public List<FilterItem> AvailableFilters { get; private set; } = new List<FilterItem>();

        public bool HasFilters => 0 < this.AvailableFilters.Count;

        /// <summary>
        /// Scans the plug-in folder: every public class of its DLLs that PluginFilterAdaptor accepts becomes a filter.
        /// Filters found before keep their items. False when the scan fails.
        /// </summary>
        public bool Check()
        {
            try
            {
                Directory.CreateDirectory(FilterFolder);
                this.AvailableFilters = Directory.GetFiles(FilterFolder, "*.dll").SelectMany(this.LoadFilters).ToList();
                return true;
            }
            catch (Exception e)
            {
                Logger.err($"Failed to scan the filter folder '{FilterFolder}'. Issue: '{e.Message}'.");
                return false;
            }
        }

        /// <summary>
        /// Copies a plug-in DLL into the plug-in folder and returns its first filter, or null when it has none or fails.
        /// </summary>
        public FilterItem ImportPlugin(string path)
        {
            try
            {
                this.FolderLastImportedPlugin = Path.GetDirectoryName(path);
                // a file that is no .NET assembly stays out of the folder, or every later scan would fail
                AssemblyName.GetAssemblyName(path);
                Directory.CreateDirectory(FilterFolder);
                var target = Path.Combine(FilterFolder, Path.GetFileName(path));
                File.Copy(path, target, true);
                // after the scan the DLL's filters are listed items
                return this.Check() ? this.LoadFilters(target).FirstOrDefault() : null;
            }
            catch (Exception e)
            {
                Logger.err($"Failed to import the filter plug-in '{path}'. Issue: '{e.Message}'.");
                return null;
            }
        }

        /// <summary>
        /// The filters of a DLL, reusing the items of filters found before.
        /// </summary>
        private IEnumerable<FilterItem> LoadFilters(string dll)
        {
            foreach (var type in Assembly.LoadFrom(dll).GetExportedTypes())
            {
                if (false == type.IsClass || type.IsAbstract || null == type.GetConstructor(Type.EmptyTypes))
                {
                    continue;
                }
                var item = this.AvailableFilters.FirstOrDefault(f => f.Filter.GetFilterType() == type);
                if (null == item)
                {
                    var adaptor = PluginFilterAdaptor.createNewInstance(Activator.CreateInstance(type));
                    if (null == adaptor)
                    {
                        continue;
                    }
                    item = new FilterItem(adaptor);
                }
                yield return item;
            }
        }
    }
}
