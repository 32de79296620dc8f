/*
 * Defines the data kept in a JSON file listing directories and their files, plus a per-file record
 * used for downloads. Directories holds a list of DirectoryContent entries, each a path with
 * FileDetails giving size, version, alternative URL and external and encrypt flags. ToString
 * writes the whole object as JSON, and Load reads such text back through
 * Utilities.GenerateStreamFromString. FileForDownload carries similar per-file data together with
 * the directory path it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZenlaZo
{
    class Structures
    {
        [Serializable()]
        internal class Directories
        {
            internal List<DirectoryContent> directories = new List<DirectoryContent>();

            /// <summary>
            /// The serializer writes into a memory stream whose bytes are decoded as UTF-8, so the
            /// returned text is the same JSON that Load can read back.
            /// </summary>
            public override string ToString()
            {
                System.IO.MemoryStream memStm = new System.IO.MemoryStream();
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Directories)).WriteObject(memStm, this);
                string result = System.Text.Encoding.UTF8.GetString(memStm.ToArray());
                memStm.Close();
                return result;
            }

            /// <summary>
            /// The current list is kept when the file is missing, is empty, cannot be parsed or
            /// parses without a list. Parse errors are printed instead of thrown. A failure while
            /// reading the file happens outside the try and is not caught.
            /// </summary>
            internal void Load(string path)
            {
                string json = "";

                System.IO.FileInfo file = new System.IO.FileInfo(path);
                if (file.Exists)
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(path))
                    {
                        json = reader.ReadToEnd();
                        reader.Close();
                    }

                    if (json != "")
                    {
                        System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Directories));
                        try
                        {
                            Directories loaded = (Directories)serializer.ReadObject(Utilities.GenerateStreamFromString(json));

                            // A JSON object without the list member gives null here, because the
                            // deserializer does not run the field initializer that would otherwise
                            // supply an empty list.
                            if (loaded.directories != null)
                            {
                                directories = loaded.directories;
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                }
            }
        }

        [Serializable()]
        internal class DirectoryContent
        {
            /// <summary>
            /// Directory whose files are listed in fileDetails.
            /// </summary>
            internal string path;
            internal List<FileDetails> fileDetails = new List<FileDetails>();
        }

        [Serializable()]
        internal class FileDetails
        {
            internal long bytes;
            [OptionalField]
            internal string altURL;
            [OptionalField]
            internal string version;
            [OptionalField]
            internal bool external;
            [OptionalField]
            internal bool encrypt;
            internal string name = "";

            internal FileDetails(string fileName, long bytes, string version)
            {
                this.name = fileName;
                this.bytes = bytes;
                this.version = version;
            }
        }

        internal class FileForDownload
        {
            internal string name = "";
            internal string DirectoryPath = "";
            /// <summary>
            /// The prefix is joined with no separator of its own, so DirectoryPath must start with
            /// a backslash: "\\maps" gives "\\download\\maps", while "maps" gives "\\downloadmaps".
            /// </summary>
            internal string DownloadDirectoryPath
            {
                get
                {
                    return "\\download" + DirectoryPath;
                }
            }
            internal string altURL;
            internal long bytes;
            internal bool external;
            internal bool encrypt;

            internal FileForDownload(string fileName, string path)
            {
                this.name = fileName;
                this.DirectoryPath = path;
            }
        }
    }
}
