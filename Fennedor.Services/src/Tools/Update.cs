/*
 * Holds the settings for one update: blob storage account name, key, container and connection URL,
 * a signed message and public key, version and update file names, a download location and file,
 * and a process name, along with an assembly reference. The class has no logic beyond its
 * constructors and accessors. Each named property reads and writes its own private field, while
 * Version, Description and Filename are separate auto-properties.
 */
using System.Reflection;
using System;

namespace Fennedor.Services.Tools {
    public class Update {
        private string blobAccountName;

        private string blobAccountKey;

        private string blobContainerName;

        private string signedMessage;

        private string downloadFile;

        private string publicKey;

        private string versionFileName;

        private string updateFileName;

        private string downloadLocation;

        private string blobConnectionUrl;

        private Assembly executingAssembly;
        private string _ProcessName;

        /// <summary>
        /// Leaves executingAssembly null until ExecutingAssembly is set.
        /// </summary>
        public Update() {
            this.updateFileName = null;
        }

        /// <summary>
        /// Stores the given assembly reference as it is.
        /// </summary>
        public Update(Assembly executingAssembly) {
            this.executingAssembly = executingAssembly;
            this.updateFileName = null;
        }

        public string Version { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Filename, UpdateFileName and DownloadFile are stored separately, and setting one never
        /// changes the others.
        /// </summary>
        public string Filename { get; set; }
        public Assembly ExecutingAssembly
        {
            get { return executingAssembly; }
            set { executingAssembly = value; }
        }

        public string SignedMessage
        {
            get { return signedMessage; }
            set{ signedMessage = value; } 
        }

        public string UpdateFileName
        {
            get { return updateFileName; }
            set { updateFileName = value; }
        }

        public string DownloadLocation
        {
            get { return downloadLocation; }
            set { downloadLocation = value; }
        }

        public string VersionFileName 
        {
            get { return versionFileName; }
            set { versionFileName = value; }
        }

        public string BlobConnectionURL
        {
            get { return blobConnectionUrl; }
            set { blobConnectionUrl = value; }
        }

        public string BlobAccountName 
        {
            get { return blobAccountName; }
            set { blobAccountName = value; }
        }

        public string BlobAccountKey 
        {
            get { return blobAccountKey; }
            set { blobAccountKey = value; }
        }

        public string BlobContainerName 
        {
            get { return blobContainerName; }
            set { blobContainerName = value; }
        }
        public string PublicKey
        {
            get { return publicKey; }
            set { publicKey = value; }
        }

        public string DownloadFile 
        {
            get { return downloadFile; }
            set { downloadFile = value; }
        }

		/// <summary>
		/// ProcessName is the only accessor here backed by an underscore-prefixed field, and it
		/// behaves like the rest.
		/// </summary>
		public string ProcessName
		{
			get { return _ProcessName; }
			set { _ProcessName = value; }
		}
	}
}
