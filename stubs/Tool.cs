// Stand-in for the maker's tool library (VelraLixTools, VelraLixTools.Tool): program info and registry access.
using System;
using Microsoft.Win32;

namespace VelraLixTools.Tool
{
    public static class RegisterInfo
    {
        public static class SoftwareInfo
        {
            public static string ProgramAppName;
        }
    }

    public enum RegDomain { CURRENT_USER, LOCAL_MACHINE }

    /// <summary>Reads values of one registry key; where no registry exists, the key is absent.</summary>
    public class Register
    {
        private readonly string _subKey;
        private readonly RegDomain _domain;

        public Register(string subKey, RegDomain domain)
        {
            _subKey = subKey;
            _domain = domain;
        }

        private RegistryKey Open()
        {
            RegistryKey root = _domain == RegDomain.LOCAL_MACHINE ? Registry.LocalMachine : Registry.CurrentUser;
            return root.OpenSubKey(_subKey);
        }

        public bool IsSubKeyExist()
        {
            using (RegistryKey key = Open()) { return key != null; }
        }

        public object ReadRegeditKey(string name)
        {
            using (RegistryKey key = Open()) { return key == null ? null : key.GetValue(name); }
        }
    }
}
