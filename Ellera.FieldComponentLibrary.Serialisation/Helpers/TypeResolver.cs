/*
 * Turns an assembly-qualified type name into a Type, or null, and caches every outcome, nulls
 * included, so later calls with the same string skip resolution. Names with an assembly part are
 * looked up by full type name in three places, in order: the executing assembly, then a loaded
 * assembly named after a leading part of the namespace, then every loaded assembly with the latest
 * loaded first. Other strings go to Type.GetType, with a resolver that ignores assembly versions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Ellera.FieldComponentLibrary.Serialisation.Interfaces;

namespace Ellera.FieldComponentLibrary.Serialisation.Helpers
{
    public class TypeResolver : ITypeResolver
    {
        readonly ConcurrentDictionary<string, Type> _cache = new ConcurrentDictionary<string, Type>();

        public Type TryResolveType(string assemblyQualifiedName)
        {
            if (_cache.TryGetValue(assemblyQualifiedName, out var resolvedType))
            {
                return resolvedType;
            }

            // Takes everything before the comma that follows the type name and any bracketed type
            // arguments as the full type name, e.g. "A.B.C, A.B" gives "A.B.C" and
            // "A.G`1[[A.B.C, A.B]], A" gives "A.G`1[[A.B.C, A.B]]".
            var match = Regex.Match(assemblyQualifiedName, @"^(?<fullName>[^,\[]*(?:\[.*\])?),.*");
            if (match.Success)
            {
                var fullName = match.Groups["fullName"].Value;
                // Each step runs inside TryGetType, so a step that throws counts as not found and
                // the next one is tried.
                resolvedType = TryGetType(() => Assembly.GetExecutingAssembly().GetType(fullName))
                               ?? TryGetType(() => TryGetAssemblyForFullName(fullName)?.GetType(fullName))
                               ?? TryGetType(() => AppDomain.CurrentDomain.GetAssemblies().AsEnumerable().Reverse().Select(assembly => assembly.GetType(fullName)).FirstOrDefault(t => t != null));
            }
            else
            {
                resolvedType = Type.GetType(assemblyQualifiedName, AssemblyResolver, null);
            }

            // If two threads resolve the same name at once, TryAdd keeps whichever result was
            // stored first.
            _cache.TryAdd(assemblyQualifiedName, resolvedType);
            return resolvedType;
        }

        /// <summary>
        /// For "A.B.C" it tries the assembly names "A", "A.B", then "A.B.C" among loaded assemblies
        /// and returns the first match, so the shortest matching prefix wins.
        /// </summary>
        static Assembly TryGetAssemblyForFullName(string fullName)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var namespaceParts = fullName.Split('.');
            for (var i = 0; i < namespaceParts.Length; i++)
            {
                var potentialNamespace = string.Join('.', namespaceParts.Take(i+1));
                var resolvedAssembly = assemblies.FirstOrDefault(x => x.GetName().Name == potentialNamespace);
                if (resolvedAssembly != null)
                {
                    return resolvedAssembly;
                }
            }

            return null;
        }

        private static Type TryGetType(Func<Type> method)
        {
            try
            {
                return method();
            }
            catch
            {
                // ignored
            }

            return null;
        }

        private static Assembly AssemblyResolver(AssemblyName assemblyName)
        {
            // With the version cleared, Assembly.Load binds by name without requiring the version
            // written in the type name.
            assemblyName.Version = null;
            return Assembly.Load(assemblyName);
        }
    }
}
