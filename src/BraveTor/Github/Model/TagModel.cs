/*
 * Maps one GitHub release from JSON to its name field and its list of downloadable assets.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BraveTor.Launcher.Model
{
    [DataContract]
    public class TagModel
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "assets")]
        public List<Asset> Assets { get; set; }
    }
}
