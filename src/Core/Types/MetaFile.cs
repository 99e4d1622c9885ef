/*
 * Loads a YAML file into an object that keeps only its guid and compares that guid against a given
 * string; failures are logged and come back as null.
 */
using System;
using System.IO;
using YamlDotNet.Serialization;

namespace VRC.PackageManagement.Core.Types
{
    
    [Serializable]
    public class MetaFile
    {
        //not crash if metafile has extra fields
        public string guid { get; set; }
        
        public static MetaFile GetMetaFileAtPath(string metafilePath)
        {
            try
            {
                var fileContents = File.ReadAllText(metafilePath);
                var deserializer = new DeserializerBuilder()
                    .IgnoreUnmatchedProperties()
                    .Build();

                // An empty document deserializes to null, which is turned into an exception here
                // so it takes the same logging path as a read or parse error.
                var metaFile = deserializer.Deserialize<MetaFile>(fileContents);
                if (metaFile == null) 
                    throw new Exception("Couldn't deserialize");

                return metaFile;
            }
            catch (Exception e)
            {
                // Every failure is logged as fatal and swallowed, so callers must check the result
                // for null.
                VRCLibLogger.Log.Fatal($"Couldn't deserialize {metafilePath}: {e.Message}");
            }

            return null;
        }
        
        public bool GuidMatchesFile(string guidString)
        {
            // Ordinal, case-sensitive comparison, in which two nulls count as a match.
            return string.Equals(guidString, guid);
        }
        
    }
}
