namespace SelveFen.Platform.Windows;

/// <summary>
/// Where SelveFen keeps its data and where Windows keeps the hosts file. The hosts path is read
/// from the SystemRoot variable each time, so a run can point it at another folder.
/// </summary>
public static class WindowsPaths
{
    /// <summary>%LOCALAPPDATA%\SelveFen: quarantine, holding, licence, logs and signatures live here.</summary>
    public static string VaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveFen");

    /// <summary>%SystemRoot%\System32\drivers\etc\hosts, with C:\Windows when SystemRoot is unset.</summary>
    public static string HostsFile
    {
        get
        {
            var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
            if (string.IsNullOrEmpty(systemRoot)) systemRoot = @"C:\Windows";
            return Path.Combine(systemRoot, "System32", "drivers", "etc", "hosts");
        }
    }
}
