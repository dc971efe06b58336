/*
 * Builds the plugin list for an opened base. Every DLL directly in the base's Plugins subfolder is
 * loaded, and each exported class that is concrete, not open-generic, assignable to IPlugin and
 * has a public parameterless constructor is created once. The instances are kept in load order and
 * exposed through AllPlugins. If the folder is missing, the list stays empty. A failing assembly
 * or constructor is logged and skipped, so one bad file does not stop the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Alnotor.Warehouse.Plugins;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// Плагины открытой базы: из каждой сборки Plugins/*.dll в папке базы создаётся по объекту каждого открытого
    /// неабстрактного класса, реализующего IPlugin (с конструктором без параметров).
    /// </summary>
    public class PluginManager
    {
        internal const string PluginsFolder = "Plugins";

        private readonly List<IPlugin> plugins = new List<IPlugin>();

        internal PluginManager(string folder)
        {
            string pluginsFolder = Path.Combine(folder, PluginsFolder);
            if (!Directory.Exists(pluginsFolder))
                return;
            foreach (string file in Directory.GetFiles(pluginsFolder, "*.dll"))
            {
                try
                {
                    // The ContainsGenericParameters and GetConstructor checks drop types that
                    // Activator.CreateInstance could not build without arguments, so those types
                    // are skipped quietly instead of being logged as errors.
                    foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t)
                        && t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && t.GetConstructor(Type.EmptyTypes) != null))
                    {
                        // This inner try wraps a single type, so a throwing constructor drops only
                        // that plugin and the assembly's other types still load.
                        try
                        {
                            plugins.Add((IPlugin)Activator.CreateInstance(type));
                        }
                        catch (Exception ex)
                        {
                            Log.Write(string.Format("Ошибка создания плагина '{0}'", type.FullName), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка загрузки сборки плагинов '{0}'", file), ex);
                }
            }
        }

        /// <summary>Все плагины базы (IPlugin).</summary>
        public IEnumerable AllPlugins
        {
            // Returns the internal list itself as a non-generic IEnumerable, so callers must cast
            // each item, for example to IApiExtenderPlugin.
            get { return plugins; }
        }
    }
}
