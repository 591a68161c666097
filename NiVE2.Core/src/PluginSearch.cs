/*
 * Finds plugin types and assemblies on disk through reflection. Search loads every DLL under a
 * directory tree and returns the public, non-abstract classes with a parameterless constructor
 * that derive, directly or through intermediate classes, from a given base class. GetAssembly
 * reduces such types to their distinct assemblies. The two SearchAssembly overloads look in a
 * single directory for an assembly by short name: first by file name, then by loading files and
 * comparing each assembly's own name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using NiVE2.Plugin.Interface;

namespace NiVE2.Core
{
    internal static class PluginSearch
    {
        public static Type[] Search(string path, Type baseClass)
        {
            List<Type> pluginType = new List<Type>();

            if (Directory.Exists(path))
            {
                // Searches subdirectories too. A missing directory yields an empty array rather
                // than an exception.
                string[] files = Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories);
                List<Assembly> assemblies = new List<Assembly>();
                for (int i = 0; i < files.Length; i++)
                {
                    // Files that fail to load are skipped silently.
                    try { assemblies.Add(Assembly.LoadFile(files[i])); }
                    catch { }
                }
                for (int i = 0; i < assemblies.Count; i++)
                {
                    try
                    {
                        // If GetTypes throws, none of this assembly's types are considered.
                        Type[] types = assemblies[i].GetTypes();
                        for (int j = 0; j < types.Length; j++)
                        {
                            if (types[j].IsClass &&
                                !types[j].IsAbstract &&
                                types[j].IsPublic &&
                                types[j].GetConstructor(Type.EmptyTypes) != null)
                            {
                                // Walks the base chain up to object, so only classes deriving from
                                // baseClass match and baseClass itself never does. Interfaces are
                                // not checked.
                                for (Type t = types[j].BaseType; t != typeof(object); t = t.BaseType)
                                {
                                    if (t == baseClass)
                                    {
                                        pluginType.Add(types[j]);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            return pluginType.ToArray();
        }

        /// <summary>
        /// Returns each distinct assembly once, in the order first seen.
        /// </summary>
        public static Assembly[] GetAssembly(Type[] types)
        {
            List<Assembly> assembly = new List<Assembly>();

            for (int i = 0; i < types.Length; i++)
            {
                Assembly asm = types[i].Assembly;
                if (!assembly.Contains(asm)) assembly.Add(asm);
            }

            return assembly.ToArray();
        }

        /// <summary>
        /// Looks at every file in the directory, of any extension, without recursion. The file-name
        /// pass compares case-sensitively, and a load failure there is not caught.
        /// </summary>
        public static Assembly SearchAssembly(string path, AssemblyName name)
        {
            string[] files = Directory.GetFiles(path);
            string shortName = name.Name;

            for (int i = 0; i < files.Length; i++)
            {
                if (shortName.Equals(Path.GetFileNameWithoutExtension(files[i])))
                {
                    return Assembly.LoadFile(files[i]);
                }
            }

            // The fallback pass loads each file in turn and compares the assembly's own name, so
            // it still finds a file whose name differs. Files that fail to load are skipped.
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    Assembly a = Assembly.LoadFile(files[i]);
                    if (shortName.Equals(a.GetName().Name)) return a;                
                }
                catch { }
            }

            // Null when neither pass finds a match.
            return null;
        }

        /// <summary>
        /// Same two-pass search, but limited to *.dll files and taking the short name as a plain
        /// string.
        /// </summary>
        public static Assembly SearchAssembly(string path, string name)
        {
            string[] files = Directory.GetFiles(path, "*.dll");

            for (int i = 0; i < files.Length; i++)
            {
                if (name.Equals(Path.GetFileNameWithoutExtension(files[i])))
                {
                    return Assembly.LoadFile(files[i]);
                }
            }

            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    Assembly a = Assembly.LoadFile(files[i]);
                    if (name.Equals(a.GetName().Name)) return a;
                }
                catch { }
            }

            return null;
        }
    }
}
