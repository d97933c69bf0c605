/*
 * Holds the display and file details of one sample item. Identity comes only from OrgID and
 * Filename: two Sample objects are equal and hash alike when their ID strings match, whatever
 * their Title, Description or thumbnail state.
 */
namespace Fennedor.Services.Tools {
    public class Sample {
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// OrgID and OrgName both start as "Fennedor", so a new Sample's ID is "Fennedor." plus its
        /// Filename until OrgID is changed.
        /// </summary>
        public string OrgID { get; set; } = "Fennedor";
        public string Filename { get; set; }
        public string PresentationFilename { get; set; }
        public string Thumb { get; set; }
        public bool ThumbnailDownloaded { get; set; }
        public string OrgName { get; set; } = "Fennedor";
        /// <summary>
        /// For example, OrgID "Fennedor" and Filename "intro" give "Fennedor.intro". A null part is
        /// concatenated as empty.
        /// </summary>
        public string ID { get { return OrgID + "." + Filename; } }
        public override string ToString()
            => $"{nameof(OrgName)}={OrgName}, {nameof(Title)}={Title}";
        public override bool Equals(object obj) {
            var other = obj as Sample;
            if (other != null) {
                return this.ID.Equals(other.ID);
            }
            // Any argument that is not a Sample, null included, falls back to the reference
            // equality of object.Equals.
            return base.Equals(obj);
        }
        public override int GetHashCode() {
            return this.ID.GetHashCode();
        }


    }
}
