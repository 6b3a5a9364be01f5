/*
 * STAND-IN, not the Windows registry: Microsoft.Win32.Registry works only on Windows, so on other
 * systems the Core compiles this instead (see OneMoreSync.Core.csproj). It keeps a tree of keys
 * and typed values in memory for the life of the process, with the members the Core calls.
 */
namespace Microsoft.Win32;

public enum RegistryValueKind { String = 1, DWord = 4, MultiString = 7 }

public enum RegistryHive { CurrentUser, LocalMachine }

public enum RegistryView { Default, Registry64 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new();
    internal static readonly RegistryKey LocalMachine = new();
}

public sealed class RegistryKey : IDisposable
{
    private static readonly Lock Gate = new();
    private readonly Dictionary<string, RegistryKey> _children = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view) =>
        hive == RegistryHive.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;

    public RegistryKey? OpenSubKey(string name, bool writable = false) => Walk(name, create: false);

    public RegistryKey CreateSubKey(string name, bool writable) => Walk(name, create: true)!;

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        var parts = name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        using (Gate.EnterScope())
        {
            var parent = parts.Length == 1 ? this : Walk(string.Join('\\', parts[..^1]), create: false);
            if (parent?._children.Remove(parts[^1]) != true && throwOnMissingSubKey)
                throw new ArgumentException("The key does not exist.", nameof(name));
        }
    }

    public object? GetValue(string? name)
    {
        using (Gate.EnterScope())
        {
            return _values.TryGetValue(name ?? "", out var value) ? value is string[] list ? list.ToArray() : value : null;
        }
    }

    public void SetValue(string? name, object value, RegistryValueKind kind)
    {
        using (Gate.EnterScope())
        {
            _values[name ?? ""] = kind switch
            {
                RegistryValueKind.DWord => Convert.ToInt32(value),
                RegistryValueKind.MultiString => ((string[])value).ToArray(),
                _ => value.ToString()!,
            };
        }
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        using (Gate.EnterScope())
        {
            if (!_values.Remove(name) && throwOnMissingValue)
                throw new ArgumentException("The value does not exist.", nameof(name));
        }
    }

    public void Dispose()
    {
    }

    private RegistryKey? Walk(string path, bool create)
    {
        using (Gate.EnterScope())
        {
            var key = this;
            foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!key._children.TryGetValue(part, out var child))
                {
                    if (!create) return null;
                    key._children[part] = child = new RegistryKey();
                }
                key = child;
            }
            return key;
        }
    }
}
