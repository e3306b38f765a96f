// Stand-in for the LightBuzz.Archiver script library: unzips through System.IO.Compression.
using System.IO.Compression;

namespace LightBuzz.Archiver {
    public static class Archiver {
        /// <summary>Extracts the archive into the folder, creating it if needed.</summary>
        public static void Decompress(string source, string destination, bool overwrite) =>
            ZipFile.ExtractToDirectory(source, destination, overwrite);
    }
}
