/*
 * Finds the data directories, each from its own environment variable when that is set and
 * non-empty. Root falls back to the current directory. Raw, Mid, Dist and Working fall back to a
 * named subfolder of Root, so setting only the root variable moves all four.
 */
using System;
using System.IO;

namespace IxvoNo.Cli.Controllers
{
    public class ErDataDir
    {

        /// <summary>
        /// The value is read again on each access, so an environment change shows up on the next
        /// read.
        /// </summary>
        public static string Root => Environment.GetEnvironmentVariable("ErData_dir") is { Length: > 0 } s ? s : Directory.GetCurrentDirectory();

        public static string Raw => Environment.GetEnvironmentVariable("ErData_raw_dir") is { Length: > 0 } s ? s : Path.Combine(Root, "raw");

        public static string Mid => Environment.GetEnvironmentVariable("ErData_mid_dir") is { Length: > 0 } s ? s : Path.Combine(Root, "mid");

        public static string Dist => Environment.GetEnvironmentVariable("ErData_dist_dir") is { Length: > 0 } s ? s : Path.Combine(Root, "dist");

        public static string Working => Environment.GetEnvironmentVariable("ErData_working_dir") is { Length: > 0 } s ? s : Path.Combine(Root, "working");
    }
}
