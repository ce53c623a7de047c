using System;
using Microsoft.Win32;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// Opens registry keys as RegKey objects; a key that is missing gives null.
    /// </summary>
    public static class RegistryHelper
    {
        public const RegistryHive HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine;

        /// <summary>
        /// Registry view: eregaccessSystemNative is the native view of the system; WOW64_32KEY (the
        /// 32-bit view) and eRA_Read open the same one view, the only one Mono has.
        /// </summary>
        public enum enumRegistryAccessFlags
        {
            eregaccessSystemNative,
            WOW64_32KEY,
            eRA_Read = eregaccessSystemNative
        }

        /// <summary>
        /// Access rights a key is opened with.
        /// </summary>
        public enum RegSAM
        {
            Read,
            AllAccess,
            KEY_READ = Read
        }

        public static RegKey OpenKey(RegistryHive hive, enumRegistryAccessFlags flags, string path, RegSAM sam)
        {
            RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(path, sam == RegSAM.AllAccess);
            return key == null ? null : new RegKey(key);
        }

        public static RegKey CreateKey(RegistryHive hive, enumRegistryAccessFlags flags, string path, RegSAM sam)
        {
            return new RegKey(RegistryKey.OpenBaseKey(hive, RegistryView.Default).CreateSubKey(path));
        }

        public static RegValue ReadRegValue(RegistryHive hive, enumRegistryAccessFlags flags, string path, string name)
        {
            using (RegKey key = OpenKey(hive, flags, path, RegSAM.Read))
            {
                return new RegValue(key == null ? null : key.GetValue(name));
            }
        }
    }

    /// <summary>
    /// A registry key. Multi-string values read as one string joined by '\0'; a string written as
    /// a multi-string is kept as the text it is.
    /// </summary>
    public class RegKey : IDisposable
    {
        private RegistryKey key;

        public RegKey(RegistryKey key)
        {
            this.key = key;
        }

        public string KeyName
        {
            get { return key.Name; }
        }

        public string[] GetSubKeyNames()
        {
            return key.GetSubKeyNames();
        }

        public RegKey OpenSubKey(string name, RegistryHelper.RegSAM sam)
        {
            RegistryKey subKey = key.OpenSubKey(name, sam == RegistryHelper.RegSAM.AllAccess);
            return subKey == null ? null : new RegKey(subKey);
        }

        public object GetValue(string name)
        {
            return GetValue(name, null);
        }

        public object GetValue(string name, object defaultValue)
        {
            object value = key.GetValue(name, defaultValue);
            string[] lines = value as string[];
            return lines == null ? value : string.Join("\0", lines);
        }

        public void SetValue(string name, object value)
        {
            key.SetValue(name, value);
        }

        public void SetValue(string name, object value, RegistryValueKind kind)
        {
            if (kind == RegistryValueKind.MultiString && value is string)
                kind = RegistryValueKind.String;
            key.SetValue(name, value, kind);
        }

        public void Close()
        {
            key.Close();
        }

        public void Dispose()
        {
            key.Dispose();
        }
    }

    /// <summary>
    /// A value read from the registry; null when the key or the value is missing.
    /// </summary>
    public class RegValue
    {
        private object value;

        public RegValue(object value)
        {
            this.value = value;
        }

        public object GetValue()
        {
            return value;
        }
    }
}
