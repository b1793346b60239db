using Microsoft.Win32;
using System;
using System.Reflection;

namespace LansaTia
{
    /// <summary>
    /// Registers a class as a local server of this exe for the current user, the way regasm
    /// would with /codebase but with LocalServer32 in place of InprocServer32.
    /// </summary>
    public static class COM
    {
        private const string ClassesKey = @"Software\Classes\CLSID\";

        public static void RegasmRegisterLocalServer(Type t)
        {
            using (RegistryKey classKey = Registry.CurrentUser.CreateSubKey(ClassesKey + t.GUID.ToString("B").ToUpper()))
            {
                classKey.SetValue("", t.FullName);
                classKey.DeleteSubKeyTree("InprocServer32", false);
                using (RegistryKey serverKey = classKey.CreateSubKey("LocalServer32"))
                {
                    serverKey.SetValue("", Assembly.GetExecutingAssembly().Location);
                }
            }
        }

        public static void RegasmUnregisterLocalServer(Type t)
        {
            Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + t.GUID.ToString("B").ToUpper(), false);
        }
    }
}
