/*
 * Runs the built program as a child mono process against temporary file-based registry hives, then
 * reads the values.xml files it writes to check what was registered. Each test pre-creates only
 * certain key folders, and that choice decides where registration lands: under Wow6432Node, under
 * the plain CLSID, in the user hive, or nowhere. Run must be called first, because it sets the
 * hive paths that the assertions pass to Value.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace RegistroWF.Tests
{
    public class RegistroKeyTests
    {
        const string Name = "Foo.Bar";
        const string Guid = "{0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0}";
        const string Token = "b77a5c561934e089";
        const string Classes = @"Software\Classes\";

        /// <summary>
        /// Root folders of the two hives, reassigned by every Run call so later assertions read the
        /// hives of that run.
        /// </summary>
        string machine, user;

        // Runs RegistroWF.exe under mono with fresh hives that hold only the given key folders.
        (int code, string error) Run(string[] machineKeys, params string[] userKeys)
        {
            // A random folder per run keeps each test's hives separate from the others.
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            machine = Path.Combine(root, "reg", "LocalMachine");
            user = Path.Combine(root, "home", ".mono", "registry", "CurrentUser");
            // The hive roots are always created, so a test given no key folders still starts with
            // two empty hives.
            foreach (var key in machineKeys.Select(k => Key(machine, k)).Concat(userKeys.Select(k => Key(user, k))).Concat(new[] { machine, user }))
                Directory.CreateDirectory(key);
            var start = new ProcessStartInfo("mono", $"\"{typeof(RegistroKey).Assembly.Location}\" {Name} \"{Guid}\" {Token}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8
            };
            // These two variables place mono's current-user and machine hives at the user and
            // machine paths built above.
            start.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            // A fixed locale, together with UTF-8 stderr decoding, keeps the error text comparable
            // to the exact message asserted in the last test.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var process = Process.Start(start))
            {
                // Stderr is read to the end before waiting, so a full pipe cannot stall the child
                // while the parent waits for it to exit.
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, error);
            }
        }

        /// <summary>
        /// Maps a backslash key path to lowercase nested folders, e.g. Key(machine,
        /// @"Software\Classes\CLSID") gives machine/software/classes/clsid.
        /// </summary>
        static string Key(string hive, string key) =>
            Path.Combine(new[] { hive }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());

        /// <summary>
        /// Returns null when the key has no values.xml; the empty name selects the key's default
        /// value, and SingleOrDefault throws if the name appears twice.
        /// </summary>
        static string Value(string hive, string key, string name = "")
        {
            var file = Path.Combine(Key(hive, key), "values.xml");
            return File.Exists(file)
                ? XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault()
                : null;
        }

        [Fact]
        public void RegistersMachineWideUnderWow6432NodeWhenItExists()
        {
            // Both Wow6432Node\CLSID and the plain CLSID exist, so the test can check that only
            // the Wow6432Node branch is used.
            var (code, error) = Run(new[] { Classes + @"Wow6432Node\CLSID", Classes + "CLSID" });

            Assert.Equal(0, code);
            Assert.Equal(Name, Value(machine, Classes + Name));
            Assert.Equal(Guid, Value(machine, Classes + Name + @"\CLSID"));
            var clsid = Classes + @"Wow6432Node\CLSID\" + Guid;
            Assert.Equal(Name, Value(machine, clsid));
            Assert.Equal("mscoree.dll", Value(machine, clsid + @"\InprocServer32"));
            Assert.Equal("Both", Value(machine, clsid + @"\InprocServer32", "ThreadingModel"));
            foreach (var key in new[] { clsid + @"\InprocServer32", clsid + @"\InprocServer32\1.0.0.0" })
            {
                Assert.Equal("Foo, Version=1.0.0.0, Culture=neutral, PublicKeyToken=" + Token, Value(machine, key, "Assembly"));
                Assert.Equal(Name, Value(machine, key, "Class"));
                Assert.StartsWith("file:///", Value(machine, key, "CodeBase"));
                Assert.EndsWith("/Ophelia/Foo.dll", Value(machine, key, "CodeBase"));
                Assert.Equal("v4.0.30319", Value(machine, key, "RuntimeVersion"));
            }
            Assert.Equal(Name, Value(machine, clsid + @"\ProgId"));
            // The plain CLSID folder and the whole user hive must stay empty.
            Assert.Empty(Directory.GetFileSystemEntries(Key(machine, Classes + "CLSID")));
            Assert.Empty(Directory.GetFileSystemEntries(user));
        }

        [Fact]
        public void RegistersUnderThePlainClsidWithoutWow6432Node()
        {
            var (code, error) = Run(new[] { Classes + "CLSID" });

            Assert.Equal(0, code);
            Assert.Equal(Name, Value(machine, Classes + @"CLSID\" + Guid));
            Assert.Equal(Name, Value(machine, Classes + @"CLSID\" + Guid + @"\ProgId"));
        }

        [Fact]
        public void FallsBackToTheUserHiveWhenTheMachineHiveFails()
        {
            // With no machine folders, only the user hive holds a CLSID key.
            var (code, error) = Run(new string[0], Classes + "CLSID");

            Assert.Equal(0, code);
            Assert.Equal(Guid, Value(user, Classes + Name + @"\CLSID"));
            var clsid = Classes + @"CLSID\" + Guid;
            Assert.Equal(Name, Value(user, clsid));
            Assert.Equal("Both", Value(user, clsid + @"\InprocServer32", "ThreadingModel"));
            Assert.Equal(Name, Value(user, clsid + @"\InprocServer32\1.0.0.0", "Class"));
            Assert.Equal(Name, Value(user, clsid + @"\ProgId"));
        }

        [Fact]
        public void FailsWithItsOwnMessageWhenBothHivesFail()
        {
            // With neither hive prepared, the expected message names the current-user key followed
            // by the runtime's null-reference text.
            var (code, error) = Run(new string[0]);

            Assert.Equal(1, code);
            Assert.Equal(@"Se presentó un error al acceder a la clave del registro de Windows: HKEY_CURRENT_USER\Software\Classes\Foo.Bar - "
                + "Object reference not set to an instance of an object", error.TrimEnd());
        }
    }
}
