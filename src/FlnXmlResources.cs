/*
 * Supplies the XML description file for a device class as a stream, read either from resources
 * embedded in the assembly or from copies on disk. Calling InitDevMode switches every later
 * GetFlnStream call to disk for the rest of the process. It first copies any embedded fln files
 * that are missing on disk, so edited copies there are kept and used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;


namespace Calderix.Focus
{
    class FlnXmlResources
    {
        /// <summary>
        /// Static and shared by all callers; only InitDevMode sets it, and nothing shown clears it
        /// again.
        /// </summary>
        static bool devMode;
        public static bool DEVMODE
        {
            get { return devMode; }
        }

        // Get Fln xml File by device type
        public static Stream GetFlnStream(int deviceClass)
        {
            // The class is written as four uppercase hex digits, e.g. 300 (0x12C) gives
            // "fln012C.xml". Both sources use this same name.
            string fileName = string.Format("fln{0:X4}.xml", deviceClass);
            if (DEVMODE)
                return getStreamFromFile(fileName);

            return getStreamFromResource(fileName);
        }

        private static Stream getStreamFromResource(string fileName)
        {
            // GetManifestResourceStream returns null when no resource has this name;
            // LineDataSet.loadXml then returns early with its defaults.
            return Assembly.GetAssembly(typeof(FlnXmlResources))
                    .GetManifestResourceStream(string.Format("Calderix.Focus.Resources.{0}", fileName));
        }

        public static string GetDevModePath()
        {
            // Format slot 0 is the separator, so the result is the application-data folder plus
            // two fixed subfolders and a trailing separator, letting callers append "fln"
            // directly.
            string file = string.Format("{1}{0}{2}{0}{3}{0}",
                Path.DirectorySeparatorChar,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Calderix Audio AG",
                "Calderix Audio Soft"
                );

            return file;
        }  

        // Dev Mode for those who not trust the windows environment
        private static Stream getStreamFromFile(string fileName)
        {
            string path = String.Format("{1}{2}{0}", Path.DirectorySeparatorChar, GetDevModePath(), "fln");
            // The whole file is read into memory so no file handle stays open; a missing file
            // throws here rather than returning null.
            return new MemoryStream(File.ReadAllBytes(path + fileName));
        }

        // Copy from internal resource
        public static void InitDevMode()
        {
            // Resource names are listed from the calling assembly, while their content is read
            // from the assembly that holds this class.
            string[] res = Assembly.GetCallingAssembly().GetManifestResourceNames();

            string path = String.Format("{1}{2}{0}", Path.DirectorySeparatorChar, GetDevModePath(), "fln");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            foreach (string r in res)
            {
                if (r.StartsWith("Calderix.Focus.Resources.fln") && r.EndsWith(".xml"))
                {
                    string file = r.Replace("Calderix.Focus.Resources.", "");
                    // Existing files are never overwritten, so edits made on disk survive later
                    // calls.
                    if (!File.Exists(path + file))
                    {
                        FileStream sr = new FileStream(path + file, FileMode.CreateNew, FileAccess.Write);
                        using Stream resource = getStreamFromResource(file);
                        resource.CopyTo(sr);
                        sr.Close();
                    }
                }
            }

            // Set only after all copies finish, so an exception while copying leaves disk mode
            // off.
            devMode = true;
        }
    }
}
