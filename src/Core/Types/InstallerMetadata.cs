/*
 * Describes an installer file by its name, byte size and SHA-256 hash, and gives value equality
 * over those three fields so two descriptions of the same build compare equal. The path
 * constructor reads the file from disk, while the parameterless one leaves all three properties at
 * their defaults.
 */
using System.IO;

namespace VRC.PackageManagement.Core.Types
{
    public class InstallerMetadata
    {
        public static readonly string LatestBuildFileName = "latest.txt";
        public static readonly string InstallerMetadataFileName = "metadata.json";

        public InstallerMetadata(string pathToInstaller)
        {
            var installerFile = new FileInfo(pathToInstaller);

            Name = installerFile.Name;
            // FileInfo.Length throws if the file doesn't exist, so the constructor fails before
            // hashing.
            Size = installerFile.Length;

            // Hash is the Base64 SHA-256 produced by Utilities.ComputeFileHash.
            Hash = Utilities.ComputeFileHash(pathToInstaller);
        }

        public InstallerMetadata()
        {
        }

        public string Name { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }

        private bool Equals(InstallerMetadata other)
        {
            return Name == other.Name && Size == other.Size && Hash == other.Hash;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type check, so an instance of a derived type never equals a base instance,
            // even with equal fields.
            if (obj.GetType() != GetType()) return false;
            return Equals((InstallerMetadata) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor wrap on overflow instead of throwing; a null
            // Name or Hash contributes 0.
            unchecked
            {
                var hashCode = Name?.GetHashCode() ?? 0;
                hashCode = (hashCode * 397) ^ Size.GetHashCode();
                hashCode = (hashCode * 397) ^ (Hash?.GetHashCode() ?? 0);
                return hashCode;
            }
        }

        public static bool operator ==(InstallerMetadata left, InstallerMetadata right)
        {
            // The static object.Equals handles null on either side before reaching the override,
            // so two nulls compare equal and one null compares unequal.
            return Equals(left, right);
        }

        public static bool operator !=(InstallerMetadata left, InstallerMetadata right)
        {
            return !Equals(left, right);
        }
    }
}
