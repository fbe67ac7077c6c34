using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using Web=System.Web.Script.Serialization;

namespace ListEditor {
    /// <summary>
    /// Record of one pending update; it holds data only, with no behaviour.
    /// </summary>
    public sealed class UpdatePlan {
        public int Parent;
        public string Target;
        public string OriginalHash;
        public string NewHash;
        public string Version;
        public string[] OpenFiles;
    }
}
