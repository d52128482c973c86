using System;

namespace Nucleus.Gaming
{
    public static class InstallPaths
    {
        /// <summary>Folder of the running executable.</summary>
        public static string Root => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
    }
}
