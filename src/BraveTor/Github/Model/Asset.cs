/*
 * Maps one release asset from GitHub's JSON: its file name and its download URL.
 */
using System.Runtime.Serialization;

namespace BraveTor.Launcher.Model
{
    [DataContract]
    public class Asset
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "browser_download_url")]
        public string BrowserDownloadUrl { get; set; }
    }
}
