// Stand-in for Microsoft.Win32.RegistryKey on non-Windows builds: a key of the registry stand-in, whose keys and
// values live in the file RegistryStore keeps. Each call reads the file anew; errors follow the Windows registry's
// (null for a missing subkey, ArgumentException for a missing value to delete, UnauthorizedAccessException for a
// write through a read-only key, IOException for a key deleted meanwhile).
using Microsoft.Win32.SafeHandles;

namespace Microsoft.Win32;

public sealed class RegistryKey : IDisposable
{
    private static long _nextHandle;

    private readonly string _hive;
    private readonly string[] _path;
    private readonly RegistryView _view;
    private readonly bool _writable;
    private readonly bool _isRoot;
    private SafeRegistryHandle? _handle;
    private bool _disposed;

    private RegistryKey(string hive, string[] path, RegistryView view, bool writable)
    {
        _hive = hive;
        _path = path;
        _view = view;
        _writable = writable;
        _isRoot = path.Length == 0;
    }

    public string Name => _isRoot ? _hive : _hive + "\\" + string.Join("\\", _path);

    public SafeRegistryHandle Handle
    {
        get
        {
            EnsureNotDisposed();
            return _handle ??= new SafeRegistryHandle(new IntPtr(Interlocked.Increment(ref _nextHandle)), true);
        }
    }

    public int SubKeyCount => Query(node => node.Keys.Count);

    public int ValueCount => Query(node => node.Values.Count);

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
    {
        string hive = hKey switch
        {
            RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
            RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
            RegistryHive.Users => "HKEY_USERS",
            _ => throw new ArgumentException("Registry HKEY was out of the legal range.", nameof(hKey)),
        };
        return new RegistryKey(hive, [], view, true);
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        ArgumentNullException.ThrowIfNull(name);
        EnsureNotDisposed();
        string[] path = Combine(name);
        return RegistryStore.Read(hives => Find(hives, path)) != null ? new RegistryKey(_hive, path, _view, writable) : null;
    }

    public RegistryKey CreateSubKey(string subkey) => CreateSubKey(subkey, true);

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        ArgumentNullException.ThrowIfNull(subkey);
        EnsureWritable();
        string[] path = Combine(subkey);
        RegistryStore.Write(hives =>
        {
            Existing(hives);
            RegistryNode node = hives[_hive];
            foreach (string part in Redirect(path))
            {
                if (!node.Keys.TryGetValue(part, out RegistryNode? child))
                {
                    node.Keys[part] = child = new RegistryNode();
                }

                node = child;
            }

            return true;
        });
        return new RegistryKey(_hive, path, _view, writable);
    }

    public object? GetValue(string? name)
    {
        EnsureNotDisposed();
        return RegistryStore.Read(hives => Find(hives, _path) is RegistryNode node && node.Values.TryGetValue(name ?? string.Empty, out var v) ? v.Data : null);
    }

    public string[] GetSubKeyNames() => Query(node => node.Keys.Keys.ToArray());

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        EnsureWritable();
        object data;
        try
        {
            data = valueKind switch
            {
                RegistryValueKind.DWord => value is uint u ? unchecked((int)u) : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture),
                RegistryValueKind.String => value.ToString()!,
                _ => throw new ArgumentException("The specified RegistryValueKind is an invalid value.", nameof(valueKind)),
            };
        }
        catch (Exception ex) when (ex is OverflowException or InvalidCastException or FormatException)
        {
            throw new ArgumentException("The type of the value object did not match the specified RegistryValueKind or the object could not be properly converted.", ex);
        }

        RegistryStore.Write(hives => Existing(hives).Values[name ?? string.Empty] = (valueKind, data));
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        EnsureWritable();
        bool removed = RegistryStore.Write(hives => Find(hives, _path)?.Values.Remove(name ?? string.Empty) == true);
        if (!removed && throwOnMissingValue)
        {
            throw new ArgumentException("No value exists with that name.", nameof(name));
        }
    }

    public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
    {
        ArgumentNullException.ThrowIfNull(subkey);
        EnsureWritable();
        string[] path = Combine(subkey);
        if (path.Length == _path.Length)
        {
            throw new ArgumentException("Cannot delete a registry hive's subtree.", nameof(subkey));
        }

        bool deleted = RegistryStore.Write(hives =>
        {
            RegistryNode? parent = Find(hives, path[..^1]);
            if (parent == null || !parent.Keys.TryGetValue(path[^1], out RegistryNode? child))
            {
                return false;
            }

            return child.Keys.Count == 0
                ? parent.Keys.Remove(path[^1])
                : throw new InvalidOperationException("Registry key has subkeys and recursive removes are not supported by this method.");
        });
        if (!deleted && throwOnMissingSubKey)
        {
            throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.", nameof(subkey));
        }
    }

    public void Dispose()
    {
        // Like the predefined keys on Windows, a root key stays usable after Dispose.
        if (!_isRoot)
        {
            _disposed = true;
            _handle?.Dispose();
        }
    }

    private T Query<T>(Func<RegistryNode, T> query)
    {
        EnsureNotDisposed();
        return RegistryStore.Read(hives => query(Existing(hives)));
    }

    // The node of this key; a key deleted since it was opened fails as on Windows.
    private RegistryNode Existing(Dictionary<string, RegistryNode> hives) =>
        Find(hives, _path) ?? throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");

    private RegistryNode? Find(Dictionary<string, RegistryNode> hives, string[] path)
    {
        if (!hives.TryGetValue(_hive, out RegistryNode? node))
        {
            hives[_hive] = node = new RegistryNode();
        }

        foreach (string part in Redirect(path))
        {
            if (!node.Keys.TryGetValue(part, out node))
            {
                return null;
            }
        }

        return node;
    }

    // The 32-bit view of HKEY_LOCAL_MACHINE\SOFTWARE lies under SOFTWARE\WOW6432Node, as on 64-bit Windows.
    private IEnumerable<string> Redirect(string[] path)
    {
        if (_view == RegistryView.Registry32 && _hive == "HKEY_LOCAL_MACHINE" && path.Length > 0
            && path[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase)
            && !(path.Length > 1 && path[1].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)))
        {
            return path.Take(1).Append("WOW6432Node").Concat(path.Skip(1));
        }

        return path;
    }

    private string[] Combine(string name) =>
        _path.Concat(name.Split('\\', StringSplitOptions.RemoveEmptyEntries)).ToArray();

    private void EnsureNotDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    private void EnsureWritable()
    {
        EnsureNotDisposed();
        if (!_writable)
        {
            throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }
    }
}
