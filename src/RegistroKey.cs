/*
 * Registers a .NET class as an in-process COM server by writing ProgID and CLSID keys to the
 * Windows registry. The single static method first tries HKEY_LOCAL_MACHINE, and if anything in
 * that attempt throws, it repeats the same writes under HKEY_CURRENT_USER. Within a hive it writes
 * the ProgID key, then fills the Wow6432Node CLSID branch when that key exists and the plain CLSID
 * branch otherwise. One RegistryKey variable walks down the tree and is reset to the hive root
 * whenever the code must climb back up.
 */
using Microsoft.Win32;
using System;

namespace RegistroWF
{
    public class RegistroKey
    {
        /// <summary>
        /// ServerName serves as the ProgID and as the class name, GUID is written as given (no
        /// braces or format are added), and KeyToken goes into the assembly display name. Example:
        /// ServerName "Lib.Clase" registers ProgID "Lib.Clase" with assembly "Lib" loaded from
        /// Lib.dll.
        /// </summary>
        public static void RegistrarDll(string ServerName, string GUID, string KeyToken)
        {
            Microsoft.Win32.RegistryKey registry = Microsoft.Win32.Registry.LocalMachine;

            // The DLL is expected in a fixed subfolder of the per-user local application data
            // folder, not next to this program.
            var dllFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Ophelia\";

            // Only the text before the first dot is kept, so "Lib.Clase" gives "Lib" and a name
            // without a dot is used whole.
            var nameParts = ServerName.Split('.');

            var dllName = nameParts[0] + ".dll";


            var DLLPath = dllFolder + dllName;

            try
            {
                // The inner try holds the machine-wide attempt; its catch swallows any failure,
                // such as lacking write rights on HKLM, and retries under the current user.
                try
                {
                    string CLSID = "";
                    string ThreadingModel = "Both";


                    // OpenSubKey with writable set to true is needed for the CreateSubKey and
                    // SetValue calls that follow on this key.
                    registry = registry.OpenSubKey(@"Software\Classes\", true);
                    // Se le agrega el nombre de la Clase
                    registry.CreateSubKey(ServerName);
                    // CreateSubKey creates the key or leaves an existing one alone; it is then
                    // reopened writable so values can be set.
                    registry = registry.OpenSubKey(ServerName, true);
                    // An empty value name sets the key's default value, here the ProgID key's own
                    // name.
                    registry.SetValue("", ServerName);
                    // Se agrega la subK de CLSID
                    registry.CreateSubKey("CLSID");
                    registry = registry.OpenSubKey("CLSID", true);
                    // The default value of ProgID\CLSID maps the ProgID to the class GUID.
                    registry.SetValue("", GUID);

                    // Una vez terminado se busca la GUID en el Registro

                    registry = Microsoft.Win32.Registry.LocalMachine;

                    // Wow6432Node exists on 64-bit Windows and holds the 32-bit view; OpenSubKey
                    // returns null when it is missing, which chooses the branch below.
                    registry = registry.OpenSubKey(@"Software\Classes\Wow6432Node\CLSID\", true);

                    if (registry != null)
                    {
                        registry.CreateSubKey(GUID);
                        registry = registry.OpenSubKey(GUID, true);
                        registry.SetValue("", ServerName);
                        registry.CreateSubKey("InprocServer32");
                        registry = registry.OpenSubKey("InprocServer32", true);
                        var AssemblyName = nameParts[0];
                        // An InprocServer32 default of mscoree.dll makes COM load the .NET
                        // runtime, which then reads the Assembly, Class, CodeBase and
                        // RuntimeVersion values to create the managed class.
                        registry.SetValue("", @"mscoree.dll");
                        registry.SetValue("Assembly", AssemblyName + ", Version=1.0.0.0, Culture=neutral, PublicKeyToken=" + KeyToken);
                        registry.SetValue("Class", ServerName);
                        registry.SetValue("CodeBase", "file:///" + DLLPath.Replace(@"\", "/"));
                        registry.SetValue("RuntimeVersion", @"v4.0.30319");
                        registry.SetValue("ThreadingModel", ThreadingModel);
                        // Repeats the assembly values under a subkey named after the same fixed
                        // version.
                        registry.CreateSubKey("1.0.0.0");
                        registry = registry.OpenSubKey("1.0.0.0", true);
                        registry.SetValue("", @"");
                        registry.SetValue("Assembly", AssemblyName + ", Version=1.0.0.0, Culture=neutral, PublicKeyToken=" + KeyToken);
                        registry.SetValue("Class", ServerName);
                        registry.SetValue("CodeBase", "file:///" + DLLPath.Replace(@"\", "/"));
                        registry.SetValue("RuntimeVersion", @"v4.0.30319");
                        // The variable now points at the version subkey, so the CLSID key is
                        // reopened by full path from the hive root to add ProgId beside
                        // InprocServer32.
                        registry = Microsoft.Win32.Registry.LocalMachine;
                        CLSID = @"Software\Classes\Wow6432Node\CLSID\" + GUID;
                        registry = registry.OpenSubKey(CLSID, true);
                        registry.CreateSubKey("ProgId");
                        registry = registry.OpenSubKey("ProgId", true);
                        // The CLSID's ProgId default points back to ServerName, completing the
                        // two-way link with the ProgID key.
                        registry.SetValue("", ServerName);
                    }
                    else
                    {
                        // Same layout as above, written to the native CLSID key when no
                        // Wow6432Node exists.
                        registry = Microsoft.Win32.Registry.LocalMachine;
                        // Software\Classes\CLSID
                        registry = registry.OpenSubKey(@"Software\Classes\CLSID\", true);
                        registry.CreateSubKey(GUID);
                        registry = registry.OpenSubKey(GUID, true);
                        registry.SetValue("", ServerName);
                        registry.CreateSubKey("InprocServer32");
                        registry = registry.OpenSubKey("InprocServer32", true);
                        var AssemblyName = nameParts[0];
                        registry.SetValue("", @"mscoree.dll");
                        registry.SetValue("Assembly", AssemblyName + ", Version=1.0.0.0, Culture=neutral, PublicKeyToken=" + KeyToken);
                        registry.SetValue("Class", ServerName);
                        registry.SetValue("CodeBase", "file:///" + DLLPath.Replace(@"\", "/"));
                        registry.SetValue("RuntimeVersion", @"v4.0.30319");
                        registry.SetValue("ThreadingModel", ThreadingModel);
                        registry.CreateSubKey("1.0.0.0");
                        registry = registry.OpenSubKey("1.0.0.0", true);
                        registry.SetValue("", @"");
                        registry.SetValue("Assembly", AssemblyName + ", Version=1.0.0.0, Culture=neutral, PublicKeyToken=" + KeyToken);
                        registry.SetValue("Class", ServerName);
                        registry.SetValue("CodeBase", "file:///" + DLLPath.Replace(@"\", "/"));
                        registry.SetValue("RuntimeVersion", @"v4.0.30319");
                        registry = Microsoft.Win32.Registry.LocalMachine;
                        CLSID = @"Software\Classes\CLSID\" + GUID;
                        registry = registry.OpenSubKey(CLSID, true);
                        registry.CreateSubKey("ProgId");
                        registry = registry.OpenSubKey("ProgId", true);
                        registry.SetValue("", ServerName);
                    }
                }
                catch
                {
                    // Fallback: the same ProgID and CLSID writes under HKEY_CURRENT_USER, which
                    // COM merges with the machine keys for this user.
                    registry = Microsoft.Win32.Registry.CurrentUser;
                    registry = registry.OpenSubKey(@"Software\Classes\", true);
                    // Se le agrega el nombre de la Clase
                    registry.CreateSubKey(ServerName);
                    registry = registry.OpenSubKey(ServerName, true);
                    registry.SetValue("", ServerName);
                    // Se agrega la subK de CLSID
                    registry.CreateSubKey("CLSID");
                    registry = registry.OpenSubKey("CLSID", true);
                    registry.SetValue("", GUID);

                    // Una vez terminado se busca la GUID en el Registro

                    registry = Microsoft.Win32.Registry.CurrentUser;

                    // As in the machine attempt, a missing Wow6432Node key yields null and selects
                    // the plain CLSID branch.
                    registry = registry.OpenSubKey(@"Software\Classes\Wow6432Node\CLSID\", true);

                    if (registry != null)
                    {
                        registry.CreateSubKey(GUID);
                        registry = registry.OpenSubKey(GUID, true);
                        registry.SetValue("", ServerName);
                        registry.CreateSubKey("InprocServer32");
                        registry = registry.OpenSubKey("InprocServer32", true);
                        var AssemblyName = nameParts[0];
                        registry.SetValue("", @"mscoree.dll");
                        registry.SetValue("Assembly", AssemblyName + ", Version=1.0.0.0, Culture=neutral, PublicKeyToken=" + KeyToken);
                        registry.SetValue("Class", ServerName);
                        registry.SetValue("CodeBase", "file:///" + DLLPath.Replace(@"\", "/"));
                        registry.SetValue("RuntimeVersion", @"v4.0.30319");
                        // Literal "Both", the same value that ThreadingModel holds in the machine
                        // attempt.
                        registry.SetValue("ThreadingModel", "Both");
                        registry.CreateSubKey("1.0.0.0");
                        registry = registry.OpenSubKey("1.0.0.0", true);
                        registry.SetValue("", @"");
                        registry.SetValue("Assembly", AssemblyName + ", Version=1.0.0.0, Culture=neutral, PublicKeyToken=" + KeyToken);
                        registry.SetValue("Class", ServerName);
                        registry.SetValue("CodeBase", "file:///" + DLLPath.Replace(@"\", "/"));
                        registry.SetValue("RuntimeVersion", @"v4.0.30319");
                        registry = Microsoft.Win32.Registry.CurrentUser;
                        registry = registry.OpenSubKey(@"Software\Classes\Wow6432Node\CLSID\" + GUID, true);
                        registry.CreateSubKey("ProgId");
                        registry = registry.OpenSubKey("ProgId", true);
                        registry.SetValue("", ServerName);
                    }
                    else
                    {
                        // Per-user copy of the native CLSID layout.
                        registry = Microsoft.Win32.Registry.CurrentUser;
                        // Software\Classes\CLSID
                        registry = registry.OpenSubKey(@"Software\Classes\CLSID\", true);
                        registry.CreateSubKey(GUID);
                        registry = registry.OpenSubKey(GUID, true);
                        registry.SetValue("", ServerName);
                        registry.CreateSubKey("InprocServer32");
                        registry = registry.OpenSubKey("InprocServer32", true);
                        var AssemblyName = nameParts[0];
                        registry.SetValue("", @"mscoree.dll");
                        registry.SetValue("Assembly", AssemblyName + ", Version=1.0.0.0, Culture=neutral, PublicKeyToken=" + KeyToken);
                        registry.SetValue("Class", ServerName);
                        registry.SetValue("CodeBase", "file:///" + DLLPath.Replace(@"\", "/"));
                        registry.SetValue("RuntimeVersion", @"v4.0.30319");
                        registry.SetValue("ThreadingModel", "Both");
                        registry.CreateSubKey("1.0.0.0");
                        registry = registry.OpenSubKey("1.0.0.0", true);
                        registry.SetValue("", @"");
                        registry.SetValue("Assembly", AssemblyName + ", Version=1.0.0.0, Culture=neutral, PublicKeyToken=" + KeyToken);
                        registry.SetValue("Class", ServerName);
                        registry.SetValue("CodeBase", "file:///" + DLLPath.Replace(@"\", "/"));
                        registry.SetValue("RuntimeVersion", @"v4.0.30319");
                        registry = Microsoft.Win32.Registry.CurrentUser;
                        registry = registry.OpenSubKey(@"Software\Classes\CLSID\" + GUID, true);
                        registry.CreateSubKey("ProgId");
                        registry = registry.OpenSubKey("ProgId", true);
                        registry.SetValue("", ServerName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only a failure of the HKEY_CURRENT_USER attempt reaches here; a machine-wide
                // failure was caught above and fell back to it.
                throw new Exception(@"Se presentó un error al acceder a la clave del registro de Windows: HKEY_CURRENT_USER\Software\Classes\" + ServerName + " - " + ex.Message);
            }
            finally
            {
                // Disposes only the key the variable points to last; the null-conditional covers a
                // null from the last OpenSubKey.
                registry?.Dispose();
            }
        }
    }
}
