using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

public static partial class ValnovanUtil
{
    /// <summary>
    /// Stores a bool as DWORD 0 or 1.
    /// </summary>
    /// <param name="key">The key, opened for writing.</param>
    /// <param name="valueName">The value name.</param>
    /// <param name="value">The bool to store.</param>
    /// <param name="overwrite">True to replace a value already there; false to leave an existing value as it is.</param>
    public static void SetBool(RegistryKey key, string valueName, bool value, bool overwrite)
    {
        if (overwrite || key.GetValue(valueName) == null)
        {
            key.SetValue(valueName, value ? 1 : 0, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// Reads a bool stored as DWORD, QWORD or string ("true", "false" or a number), throwing nothing.
    /// </summary>
    /// <param name="key">The key; may be null.</param>
    /// <param name="valueName">The value name.</param>
    /// <param name="found">True if the value exists and is a bool.</param>
    /// <returns>The bool, or false if not found.</returns>
    public static bool SafeReadBoolean(RegistryKey key, string valueName, out bool found)
    {
        found = false;
        try
        {
            var raw = (key == null) ? null : key.GetValue(valueName);
            if (raw != null)
            {
                var value = Serialization.Registry.ToBoolean(raw);
                found = true;
                return (value);
            }
        }
        catch (Exception)
        {
        }
        return (false);
    }

    /// <summary>
    /// Saves a flags enum as one bool per flag, in the subkey <paramref name="name"/> of the key.
    /// </summary>
    /// <typeparam name="T">The [Flags] enum type.</typeparam>
    /// <param name="value">The value to save.</param>
    /// <param name="keyPathname">The key path (see <see cref="Serialization.Registry"/>); created if missing.</param>
    /// <param name="name">Name of the subkey; a value of this name in the key (the single-bool form) is deleted so that it
    /// does not hide the subkey.</param>
    /// <param name="all">The constant with all flags; its name is stored as 1 when the value equals it, else 0.</param>
    /// <param name="none">The constant with no flag; its name is stored as 1 when the value equals it, else 0.</param>
    /// <remarks>Each other constant's name is stored as 1 when all its bits are set in the value, else 0.</remarks>
    public static void SaveFlagsEnumAsSeparateValues<T>(T value, string keyPathname, string name, T all, T none) where T : struct
    {
        var bits = Serialization.Registry.ToFlagBits(value);

        using (var key = Serialization.Registry.OpenKeyPath(keyPathname, true))
        {
            key.DeleteValue(name, false);
            using (var flagsKey = key.CreateSubKey(name))
            {
                ValnovanUtil.SetBool(flagsKey, Enum.GetName(typeof(T), all), value.Equals(all), true);
                ValnovanUtil.SetBool(flagsKey, Enum.GetName(typeof(T), none), value.Equals(none), true);

                foreach (T flag in Enum.GetValues(typeof(T)))
                {
                    if (!flag.Equals(all) && !flag.Equals(none))
                    {
                        var flagBits = Serialization.Registry.ToFlagBits(flag);
                        ValnovanUtil.SetBool(flagsKey, Enum.GetName(typeof(T), flag), (bits & flagBits) == flagBits, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads a flags enum saved by <see cref="SaveFlagsEnumAsSeparateValues{T}"/>, throwing nothing.
    /// </summary>
    /// <typeparam name="T">The [Flags] enum type.</typeparam>
    /// <param name="key">The key holding the subkey; may be null.</param>
    /// <param name="name">Name of the subkey.</param>
    /// <param name="all">The constant with all flags.</param>
    /// <param name="none">The constant with no flag.</param>
    /// <param name="defaultValue">Returned when the subkey is missing or unreadable.</param>
    /// <returns>The value: starting from <paramref name="all"/> if its name is 1, from <paramref name="none"/> if either
    /// name is there otherwise, else from <paramref name="defaultValue"/> (a subkey written by hand with a few flags);
    /// then each flag whose name is there is set (1) or cleared (0).</returns>
    public static T ReadFlagsEnumFromSeparateValues<T>(RegistryKey key, string name, T all, T none, T defaultValue) where T : struct
    {
        try
        {
            using (var flagsKey = (key == null) ? null : key.OpenSubKey(name, false))
            {
                if (flagsKey == null)
                {
                    return (defaultValue);
                }

                bool allFound;
                bool noneFound;
                var isAll = ValnovanUtil.SafeReadBoolean(flagsKey, Enum.GetName(typeof(T), all), out allFound);
                ValnovanUtil.SafeReadBoolean(flagsKey, Enum.GetName(typeof(T), none), out noneFound);
                var bits = Serialization.Registry.ToFlagBits(isAll ? all : ((allFound || noneFound) ? none : defaultValue));

                foreach (T flag in Enum.GetValues(typeof(T)))
                {
                    if (!flag.Equals(all) && !flag.Equals(none))
                    {
                        bool flagFound;
                        var isSet = ValnovanUtil.SafeReadBoolean(flagsKey, Enum.GetName(typeof(T), flag), out flagFound);
                        if (flagFound)
                        {
                            var flagBits = Serialization.Registry.ToFlagBits(flag);
                            bits = isSet ? (bits | flagBits) : (bits & ~flagBits);
                        }
                    }
                }

                return ((T)Enum.ToObject(typeof(T), bits));
            }
        }
        catch (Exception)
        {
            return (defaultValue);
        }
    }

    /// <summary>
    /// Deletes a key and all its subkeys; a missing key is no error.
    /// </summary>
    /// <param name="path">The key path (see <see cref="Serialization.Registry"/>); it must name a key below the hive.</param>
    public static void DeleteRegistryKey(string path)
    {
        string subKeyPathname;
        using (var baseKey = Serialization.Registry.OpenBaseKeyOfPath(path, out subKeyPathname))
        {
            baseKey.DeleteSubKeyTree(subKeyPathname, false);
        }
    }

    /// <summary>
    /// Undoes the protection of a secret stored in the registry: base64 text of the protected UTF-8 bytes.
    /// </summary>
    /// <param name="value">The stored text; null gives null.</param>
    /// <param name="protection">The protection that protected it.</param>
    /// <returns>The secret.</returns>
    /// <exception cref="CryptographicException">The value is not a protected value (any failure is reported as this).</exception>
    public static string UnProtectRegistryValue(string value, Valnovan.IValnovanSecretProtection protection)
    {
        if (value == null)
        {
            return (null);
        }

        if (protection == null)
        {
            throw new ArgumentNullException("protection");
        }

        try
        {
            return (new UTF8Encoding(false, true).GetString(protection.Unprotect(Convert.FromBase64String(value))));
        }
        catch (CryptographicException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new CryptographicException("The registry value is not a protected value.", exception);
        }
    }
}
