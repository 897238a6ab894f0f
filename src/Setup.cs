/*
 * Installs or updates an application shipped as an embedded zip resource, then launches it. Main
 * resolves the target folder, checks for three marker files and reads a version from one of them.
 * A missing install, an unreadable version or one older than Embedded triggers extraction of only
 * the entries under Top, with that prefix stripped. A desktop shortcut is made only on first
 * install, and the program then starts with selected inherited environment variables removed. Any
 * failure ends in an error dialog and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Setup
{
    const string Top = "GarneRia-Companion/";
    /// <summary>
    /// Version this package carries, compared in Main against the version read from the installed
    /// copy.
    /// </summary>
    const string Embedded = "1.5.11.0";

    static string Target()
    {
        // A non-empty FT_SETUP_TARGET overrides the default per-user folder under local
        // application data.
        string value = Environment.GetEnvironmentVariable("FT_SETUP_TARGET");
        if (!string.IsNullOrEmpty(value)) return value;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GarneRia-Companion");
    }

    static bool Installed(string target)
    {
        // All three files must exist, so a partial copy counts as not installed and takes the
        // first-install path.
        return
            File.Exists(Path.Combine(target, "GarneRia.exe")) &&
            File.Exists(Path.Combine(target, "boot.py")) &&
            File.Exists(Path.Combine(target, "app", "updates.py"));
    }

    static Version InstalledVersion(string target)
    {
        try
        {
            string source = File.ReadAllText(Path.Combine(target, "app", "updates.py"));
            Match match = Regex.Match(
                source,
                "^VERSION='([0-9]+[.][0-9]+[.][0-9]+)'",
                RegexOptions.Multiline);
            if (match.Success)
                return new Version(match.Groups[1].Value + ".0");
        }
        catch (Exception)
        {
            // Old or damaged copies remain replaceable by the full installer.
        }
        return null;
    }

    static void Extract(string target)
    {
        string root = Path.GetFullPath(target);
        // rootPrefix ends in exactly one separator and serves both as the base for Path.Combine
        // and as the prefix for the containment check below.
        string rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(rootPrefix);
        using (Stream raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        {
            if (raw == null) throw new InvalidOperationException("Installationspaket fehlt.");
            using (ZipArchive archive = new ZipArchive(raw, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    // Directory entries (trailing slash) and entries outside Top are skipped
                    // silently, not rejected.
                    if (!name.StartsWith(Top, StringComparison.Ordinal) || name.EndsWith("/", StringComparison.Ordinal))
                        continue;
                    string relative = name.Substring(Top.Length);
                    if (relative.Length == 0 || relative.Contains("..") || relative.Contains(":") || relative.StartsWith("/", StringComparison.Ordinal))
                        throw new InvalidOperationException("Ungültiger Dateiname im Installationspaket.");
                    string destination = Path.GetFullPath(Path.Combine(rootPrefix, relative.Replace('/', Path.DirectorySeparatorChar)));
                    // Second guard after normalization: the resolved path must still lie under the
                    // root, whose trailing separator keeps a sibling such as "GarneRia-Companion2"
                    // from matching.
                    if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Ungültiger Zielpfad.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (Stream source = entry.Open())
                    using (FileStream destinationStream = new FileStream(destination, FileMode.Create, FileAccess.Write))
                        source.CopyTo(destinationStream);
                }
        }
    }

    static void Shortcut(string target)
    {
        // Setting FT_SETUP_NO_SHORTCUT to "1" skips the shortcut entirely.
        if (Environment.GetEnvironmentVariable("FT_SETUP_NO_SHORTCUT") == "1") return;
        try
        {
            // Late-bound COM: if the WScript.Shell ProgID is not registered, the method returns
            // without a shortcut.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType);
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GarneRia Companion.lnk");
            dynamic shortcut = shell.CreateShortcut(link);
            shortcut.TargetPath = Path.Combine(target, "GarneRia.exe");
            shortcut.WorkingDirectory = target;
            shortcut.IconLocation = Path.Combine(target, "app", "assets", "icon.ico");
            shortcut.Description = "GarneRia Companion";
            shortcut.Save();
        }
        catch (Exception)
        {
            // The launcher remains available even if a locked-down desktop rejects Shell objects.
        }
    }

    [STAThread]
    static int Main()
    {
        try
        {
            string target = Target();
            bool first = !Installed(target);
            Version installed = first ? null : InstalledVersion(target);
            if (first || installed == null || installed < new Version(Embedded))
            {
                try
                {
                    Extract(target);
                }
                catch (IOException)
                {
                    // During an update, IO and access errors are swallowed so an existing copy can
                    // still launch; on first install they reach the error dialog.
                    if (first) throw;
                }
                catch (UnauthorizedAccessException)
                {
                    if (first) throw;
                }
                // Runs even after a swallowed error, so an update that broke a marker file still
                // fails.
                if (!Installed(target)) throw new InvalidOperationException("Installation unvollständig.");
                if (first) Shortcut(target);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(target, "GarneRia.exe"));
            startInfo.WorkingDirectory = target;
            // EnvironmentVariables only applies to the child when UseShellExecute is false.
            startInfo.UseShellExecute = false;
            // Keys are copied to a list first because removing entries while enumerating the live
            // collection would throw; matching is case-insensitive through the upper-cased name.
            foreach (string name in startInfo.EnvironmentVariables.Keys.Cast<string>().ToList())
            {
                string upper = name.ToUpperInvariant();
                if (upper == "TCL_LIBRARY" || upper == "TK_LIBRARY" || upper == "TIX_LIBRARY" || upper == "_MEIPASS2" || upper.StartsWith("_PYI_", StringComparison.Ordinal))
                    startInfo.EnvironmentVariables.Remove(name);
            }
            // The installer does not wait; exit code 0 only means the process was started.
            Process.Start(startInfo);
            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show(
                "GarneRia Companion konnte nicht installiert werden.\n" +
                error.Message +
                "\n\nAlternative: ZIP von downloads.example/companion.html laden und GarneRia.exe starten.",
                "GarneRia Companion",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }
}
