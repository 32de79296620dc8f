/*
 * Maps the manifest reply: directories, each naming a target path and the files to place there,
 * and optional dependencies, each listing source, destination and MD5 for its files. Several JSON
 * keys differ from the C# names, such as "altURL" for SourceUrl, "name" for TargetFileName and
 * "fileDetails" for SourceFileList, so the attribute, not the property name, decides what is read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telletro.NetworkApi.Telletro.Models
{
    public class Manifest
    {
        [JsonProperty("directories")]
        public List<ManifestDirectory> Directories { get; set; }
        [JsonProperty("optionalDependencies")]
        public List<ManifestOptionalDependency> OptionalDependencies { get; set; }
    }

    public class ManifestDirectory
    {
        [JsonProperty("fileDetails")]
        public List<ManifestFileDetail> SourceFileList { get; set; }
        [JsonProperty("path")]
        public string TargetPath { get; set; }
    }

    public class ManifestFileDetail
    {
        [JsonProperty("altURL")]
        public string SourceUrl { get; set; }
        [JsonProperty("name")]
        public string TargetFileName { get; set; }
        [JsonProperty("bytes")]
        public long LengthBytes { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
        /// <summary>
        /// Both flags read false when their key is absent, the bool default.
        /// </summary>
        [JsonProperty("encrypt")]
        public bool ShouldEncrypt { get; set; }
        [JsonProperty("external")]
        public bool IsExternal { get; set; }
    }

    public class ManifestOptionalDependency
    {
        /// <summary>
        /// The PropertyName form sets the JSON key just as the positional form above does.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string DependencyId { get; set; }
        [JsonProperty(PropertyName = "files")]
        public List<ManifestOptionalDependencyFile> Files { get; set; }
    }

    public class ManifestOptionalDependencyFile
    {
        [JsonProperty(PropertyName = "src")]
        public string SourceUrl { get; set; }
        [JsonProperty(PropertyName = "dest")]
        public string DestinationPath { get; set; }
        [JsonProperty(PropertyName = "md5")]
        public string Md5 { get; set; }
    }
}
