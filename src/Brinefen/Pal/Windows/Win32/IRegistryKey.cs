/*
 * Puts the registry key API behind an interface, so callers work with IRegistryKey instead of a
 * concrete key. Opening, creating and base-key methods all return IRegistryKey again, so every key
 * reached from a root stays behind the interface. Security is passed and returned as
 * IRegistrySecurity instead of the framework type. Because the interface extends IDisposable,
 * every key handed out by these methods is an object the caller disposes or closes.
 */
using System;
using System.Security.AccessControl;
using System.Security.Permissions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Brinefen.Pal.Windows.Security;

namespace Brinefen.Pal.Windows.Win32
{
    /// <summary>
    /// Serves as a wrapper for the RegistryKey class.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        int SubKeyCount { get; }

        int ValueCount { get; }

        string Name { get; }

        string[] GetSubKeyNames();

        string[] GetValueNames();

        /// <summary>
        /// The OpenSubKey overloads differ only in how access is asked for: a writable flag,
        /// explicit RegistryRights, a permission-check mode, or a check mode together with rights.
        /// </summary>
        IRegistryKey OpenSubKey(string name);

        IRegistryKey OpenSubKey(string name, bool writable);

        IRegistryKey OpenSubKey(string name, RegistryRights rights);

        IRegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck);

        IRegistryKey OpenSubKey(
            string name,
            RegistryKeyPermissionCheck permissionCheck,
            RegistryRights rights);

        /// <summary>
        /// The CreateSubKey overloads add, step by step, writability or a permission-check mode,
        /// RegistryOptions, and security to apply to the new key.
        /// </summary>
        IRegistryKey CreateSubKey(string subKey);

        // For .NET SDK compatibility
        IRegistryKey CreateSubKey(string subKey, bool writable);

        IRegistryKey CreateSubKey(string subKey, bool writable, RegistryOptions options);

        IRegistryKey CreateSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck);

        IRegistryKey CreateSubKey(
            string subKey,
            RegistryKeyPermissionCheck permissionCheck,
            RegistryOptions options);

        IRegistryKey CreateSubKey(
            string subKey,
            RegistryKeyPermissionCheck permissionCheck,
            IRegistrySecurity registrySecurity);

        IRegistryKey CreateSubKey(
            string subKey,
            RegistryKeyPermissionCheck permissionCheck,
            RegistryOptions registryOptions,
            IRegistrySecurity registrySecurity);

        void DeleteSubKey(string subKeyName);

        /// <summary>
        /// The flag chooses whether a missing subkey raises an error or is passed over.
        /// </summary>
        void DeleteSubKey(string subKeyName, bool throwOnMissingSubKey);

        void DeleteSubKeyTree(string subKeyName);

        void DeleteSubKeyTree(string subKeyName, bool throwOnMissingSubKey);

        object GetValue(string valueName);

        /// <summary>
        /// The default value is what comes back when no value has the given name.
        /// </summary>
        object GetValue(string valueName, object defaultValue);

        object GetValue(string name, object defaultValue, RegistryValueOptions options);

        void SetValue(string valueName, object value);
        void SetValue(string valueName, object value, RegistryValueKind valueKind);

        void DeleteValue(string valueName);

        void DeleteValue(string name, bool throwOnMissingValue);

        /// <summary>
        /// Reports the stored type of a value, so callers can tell strings, numbers and binary data
        /// apart before using it.
        /// </summary>
        RegistryValueKind GetValueKind(string valueName);

        IRegistrySecurity GetAccessControl();

        IRegistrySecurity GetAccessControl(AccessControlSections includeSections);

        void SetAccessControl(IRegistrySecurity registrySecurity);

        void Close();

        /// <summary>
        /// A key instance is needed to reach a hive root here, because base-key opening sits on
        /// this interface. The view picks the 32-bit or 64-bit registry.
        /// </summary>
        IRegistryKey OpenBaseKey(RegistryHive registryHive, RegistryView registryView);

        IRegistryKey OpenRemoteBaseKey(RegistryHive hKey, string machineName);

        IRegistryKey OpenRemoteBaseKey(RegistryHive hKey, string machineName, RegistryView view);
    }
}
