/*
 * Describes selectable file types; Background pairs a filter in the label|patterns form used by
 * file dialog Filter properties with a set of wildcard patterns, both for PNG and JPG.
 */
using System.Collections.Generic;

namespace Fennedor.Reactiv.Services
{
    public class FileTypeSelector
    {
        public class FileType
        {
            public string OSMask { get; internal set; }
            public HashSet<string> ReMask { get; internal set; }
        }

        public static FileType Background { get;} = new FileType
        {
            OSMask = "Image Files (*.png;*.jpg)|*.png;*.jpg",
            ReMask = new HashSet<string>() { "*.jpg", "*.png" }
        };
    }
}
