/*
 * Holds a package name and version string, both set at construction and read-only afterwards.
 */
namespace TELRAVIK.VLM.LoggingEngine
{
    public class Package
    {
        public Package(string packageName, string version)
        {
            PackageName = packageName;
            Version = version;
        }

        public string PackageName { get; private set; }
        public string Version { get; private set; }
    }
}
