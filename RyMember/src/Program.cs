/*
 * Starts the WPF application after hooking two process-wide events: one that loads referenced
 * assemblies from .dll resources embedded in this executable, and one that shows any unhandled
 * exception in a message box. Both handlers are attached before App.Main runs, so types from the
 * embedded libraries can be resolved as soon as the application first needs them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace RyMember
{
    public static class Program
    {
        private static Assembly ExecutingAssembly = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Relies on ExecutingAssembly being set first, because static field initialisers run in
        /// textual order; swapping these two lines would call GetManifestResourceNames on null.
        /// </summary>
        private static string[] EmbeddedLibraries = ExecutingAssembly.GetManifestResourceNames().Where(x => x.EndsWith(".dll")).ToArray();

        [STAThread]
        public static void Main()
        {
            AppDomain.CurrentDomain.AssemblyResolve += EmbeddedAssemblyResolver;
            AppDomain.CurrentDomain.UnhandledException += Overall_UnhandledException;
            App.Main();
        }

        private static void Overall_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // A null exception object yields "unknown error"; text longer than 2000 characters is
            // cut to its first 2000 followed by "...".
            var exceptionDetails = ((Exception)e.ExceptionObject)?.ToString() ?? "unknown error";
            if (!string.IsNullOrEmpty(exceptionDetails) && exceptionDetails.Length > 2000)
            {
                exceptionDetails = exceptionDetails.Substring(0, 2000) + "...";
            }
            MessageBox.Show($"Program exception: (press Ctrl+C to copy this message) \n{exceptionDetails}",
                "RyMember: Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private static Assembly EmbeddedAssemblyResolver(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name).Name + ".dll";
            var resourceName = EmbeddedLibraries.FirstOrDefault(x => x.EndsWith(assemblyName));

            if (resourceName == null)
            {
                return null;
            }

            using (Stream stream = ExecutingAssembly.GetManifestResourceStream(resourceName))
            {
                var assemblyData = new byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                return Assembly.Load(assemblyData);
            }
        }
    }
}
