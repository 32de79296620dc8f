/*
 * Opens a resource embedded in the executing assembly by its manifest name through one shared
 * instance. A thrown exception is printed to the console and yields null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Common
{
    public class ResourceLoader
    {
        public static readonly ResourceLoader Shared = new ResourceLoader();

        public Stream Load(string resourceKey)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                return assembly.GetManifestResourceStream(resourceKey);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return null;
        }
    }
}
