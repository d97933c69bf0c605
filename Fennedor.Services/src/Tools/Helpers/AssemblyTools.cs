/*
 * Finds the folder this assembly was loaded from and reads embedded resources from whichever
 * assembly calls in. A resource is matched by a case-insensitive suffix of its name, and that
 * suffix must pick out exactly one manifest name. Image lookups log any failure and return null,
 * while text lookups throw.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;

using Fennedor.Services.Tools.Internal.Common;

using System.Drawing;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;

namespace Fennedor.Services.Tools.Helpers
{
    public static class AssemblyTools
    {
        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI with a percent-escaped path, so unescaping turns %20 in a
                // folder name back into a space before the file name is stripped.
                var codeBase = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(codeBase.Path));
            }
        }

        public static Image GetImage(string resourceName)
        {
            try {
                Assembly assembly = Assembly.GetCallingAssembly();
                string lowerResourceName = resourceName.ToLower();
                // Single throws when no name ends with the given text, or when more than one does;
                // the catch below logs that and returns null.
                string fullResourceName = assembly.GetManifestResourceNames().Single(str => str.ToLower().EndsWith(lowerResourceName));
                using (Stream stream = assembly.GetManifestResourceStream(fullResourceName)) {
                    Image img = Image.FromStream(stream);
                    // A full-size thumbnail is a copy that no longer needs the stream, which the
                    // using block closes next; an image made by FromStream alone needs its stream
                    // kept open.
                    return img.GetThumbnailImage(img.Width, img.Height, null, IntPtr.Zero);
                }
            }
            catch (Exception ex) {
                Logger.Config.LogError(ex);
                return null;
            }

        }

        /// <summary>
        /// Retrieves a string stored as an Embedded Resource
        /// </summary>
        public static string GetStringResource(string resourceName)
        {
            string fullResourceName = null;
            try {

                string lowerResourceName = resourceName.ToLower();
                Assembly assembly = Assembly.GetCallingAssembly();
                fullResourceName = assembly.GetManifestResourceNames().Single(str => str.ToLower().EndsWith(lowerResourceName));

                using (Stream stream = assembly.GetManifestResourceStream(fullResourceName))
                using (StreamReader reader = new StreamReader(stream)) {
                    return reader.ReadToEnd();
                }

            }

            catch (System.InvalidOperationException ex) {
                // A missing resource becomes a FileNotFoundException that names it; several
                // matches keep the original InvalidOperationException.
                if (ex.Message.Equals("Sequence contains no matching element")) {
                    throw new FileNotFoundException("Resource " + resourceName + " needs to be included as an Embedded Respurce");
                }
                throw;
            }
            catch (Exception) {
                throw;
            }
        }
    }
}
