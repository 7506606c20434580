using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace 产品图片生成
{
    /// <summary>
    /// Resolves assemblies the loader cannot find beside the program from the program folder's
    /// first-level subfolders (libraries shipped in a folder of their own).
    /// </summary>
    public static class WELNEREXDependencyBootstrap
    {
        private static int installed;

        public static void Install()
        {
            if (Interlocked.Exchange(ref installed, 1) == 1) return;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        /// <summary>The dll or exe named like the requested assembly in base or its subfolders, or null.</summary>
        public static string Find(string baseDir, string assemblyName)
        {
            string simple = new AssemblyName(assemblyName).Name;
            if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir)) return null;
            var dirs = new System.Collections.Generic.List<string> { baseDir };
            try { dirs.AddRange(Directory.GetDirectories(baseDir)); } catch { }
            foreach (string d in dirs)
                foreach (string ext in new[] { ".dll", ".exe" })
                {
                    string p = Path.Combine(d, simple + ext);
                    if (File.Exists(p)) return p;
                }
            return null;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            try
            {
                string p = Find(AppDomain.CurrentDomain.BaseDirectory, e.Name);
                if (p == null) return null;
                AppGuard.Note("DependencyBootstrap: " + e.Name + " <- " + p);
                return Assembly.LoadFrom(p);
            }
            catch (Exception ex) { AppGuard.Log("DependencyBootstrap " + e.Name, ex); return null; }
        }
    }
}
