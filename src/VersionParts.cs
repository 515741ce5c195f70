// VersionParts: a version number such as "10.0.1" in its four parts (missing parts are 0), compared with a minimum.
using System.Globalization;

namespace MeshCentralRouter
{
    internal struct VersionParts
    {
        public int Major, Minor, Patch, Build;

        // Accepts one to four dot-separated non-negative whole numbers.
        public static bool TryParse(string text, out VersionParts version)
        {
            version = new VersionParts();
            string[] parts = (text ?? "").Trim().Split('.');
            if (parts.Length > 4) return false;
            int[] numbers = new int[4];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;
            version = new VersionParts { Major = numbers[0], Minor = numbers[1], Patch = numbers[2], Build = numbers[3] };
            return true;
        }

        public bool AtLeast(int major, int minor, int patch, int build)
        {
            if (Major != major) return Major > major;
            if (Minor != minor) return Minor > minor;
            if (Patch != patch) return Patch > patch;
            return Build >= build;
        }
    }
}
