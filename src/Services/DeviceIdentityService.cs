/*
 * Gives the machine a lasting client id made of a fixed prefix and a GUID, stored in a text file
 * under the shared program data folder and reused on later calls. If any step there throws, the
 * same read-or-create logic runs against a per-user local app data file instead, so the two
 * locations can end up holding different ids. Machine and user names are exposed alongside it.
 */
namespace TorroVio.Services;

public static class DeviceIdentityService
{
    private const string Prefix = "whale_sk5_";

    public static string GetOrCreateClientId()
    {
        var path = GetDeviceIdPath();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // A stored value is reused only if it starts with the prefix (any case) and is at
                // most 128 characters; anything else, including an empty file, is overwritten with
                // a new id.
                if (IsValidClientId(existing))
                {
                    return existing;
                }
            }

            // ToString("N") gives 32 hex digits without dashes, so a new id is 10 + 32 = 42
            // characters long.
            var value = Prefix + Guid.NewGuid().ToString("N");
            File.WriteAllText(path, value);
            return value;
        }
        catch
        {
            // This fallback has no try of its own, so an error here reaches the caller.
            var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorroVio", "sk5_device_id.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(fallback)!);
            if (File.Exists(fallback))
            {
                var existing = File.ReadAllText(fallback).Trim();
                if (IsValidClientId(existing))
                {
                    return existing;
                }
            }

            var value = Prefix + Guid.NewGuid().ToString("N");
            File.WriteAllText(fallback, value);
            return value;
        }
    }

    /// <summary>
    /// Joins machine and user name with a dash, e.g. machine PC01 and user user1 give "PC01-user1".
    /// </summary>
    public static string DeviceName => Environment.MachineName + "-" + Environment.UserName;

    public static string MachineName => Environment.MachineName;

    public static string UserName => Environment.UserName;

    private static string GetDeviceIdPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorroVio", "sk5_device_id.txt");
    }

    private static bool IsValidClientId(string value)
    {
        return value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && value.Length <= 128;
    }
}
