/*
 * Tests the DalvoTro cleanup program by running it in the same process against a throwaway
 * registry and working folder. Each test gets Telvovio registry keys seeded by the constructor and
 * creates its own files. It then invokes the program's entry point and checks that the Telvovio
 * keys and files are gone while unrelated ones remain. A second test makes one target undeletable
 * and checks that the run still finishes its other work and reports failure through the exit code.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace DalvoTro.Tests
{
    public class ProgramTests
    {
        private const string Clsid = "{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}";

        /// <summary>
        /// Every key here is created before each test and must be missing after any run of the
        /// program.
        /// </summary>
        private static readonly (RegistryKey Root, string Path)[] TelvovioKeys =
        {
            (Registry.ClassesRoot, "Telvovio.ActiveX.Security"),
            (Registry.LocalMachine, "SOFTWARE\\Classes\\CLSID\\" + Clsid),
            (Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Ext\\Stats\\" + Clsid),
            (Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Code Store Database\\Distribution Units\\" + Clsid),
            (Registry.ClassesRoot, "Installer\\UpgradeCodes\\708DBA8B428CC9A4CA49F764A84A375D"),
            (Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UpgradeCodes\\708DBA8B428CC9A4CA49F764A84A375D"),
            (Registry.ClassesRoot, "Installer\\Products\\3BF807D8A81470A4E968D2EFA8334237"),
            (Registry.LocalMachine, "SOFTWARE\\Classes\\Installer\\Features\\3BF807D8A81470A4E968D2EFA8334237"),
            (Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{8D708FB3-418A-4A07-9E86-2DFE8A332473}"),
            (Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products\\3BF807D8A81470A4E968D2EFA8334237"),
            (Registry.ClassesRoot, "Installer\\Features\\4750C55D1B1560748AFB264A1080685B"),
            (Registry.LocalMachine, "SOFTWARE\\Classes\\Installer\\Products\\4750C55D1B1560748AFB264A1080685B"),
            (Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{D55C0574-51B1-4706-A8BF-62A4010886B5}"),
            (Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components\\93472AE4452C39C4992F9705D851296C\\4750C55D1B1560748AFB264A1080685B"),
            (Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\ModuleUsage\\C:/Windows/Downloaded Program Files/Ionic.Zip.dll"),
            (Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\ModuleUsage\\C:/Windows/Downloaded Program Files/Telvovio.ActiveX.Security.dll"),
        };

        /// <summary>
        /// This product key and the file below are not Telvovio's, so the program must leave them
        /// in place.
        /// </summary>
        private const string OtherProductKey = "Installer\\Products\\0123456789ABCDEF0123456789ABCDEF";
        private const string OtherFile = "c:\\Windows\\Downloaded Program Files\\Other.dll";

        static ProgramTests()
        {
            // The static constructor runs once for the class, so on Mono all tests share one fresh
            // registry store under a random temp folder instead of the user's real one.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        /// <summary>
        /// xUnit builds a new instance per test, so each test starts with its own empty current
        /// folder and a freshly seeded set of keys.
        /// </summary>
        public ProgramTests()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Under Unix path rules, backslashes are not separators, so the "c:\\..." names the
            // tests use resolve as single files inside this folder.
            Directory.SetCurrentDirectory(folder);
            foreach (var key in TelvovioKeys)
            {
                key.Root.CreateSubKey(key.Path).SetValue("Seeded", "1");
            }
        }

        private static void RunProgram()
        {
            // The empty argument list is wrapped in an object array so it is passed as Main's
            // single string[] parameter; running in-process lets the test read
            // Environment.ExitCode afterwards.
            Assembly.Load("DalvoTro").EntryPoint.Invoke(null, new object[] { new string[0] });
        }

        private static void AssertTelvovioKeysGone()
        {
            foreach (var key in TelvovioKeys)
            {
                // OpenSubKey returns null for a missing key; the path is the failure message, so
                // it names the key that survived.
                Assert.True(key.Root.OpenSubKey(key.Path) == null, key.Path);
            }
        }

        [Fact]
        public void RemovesTelvovioAndLeavesTheRest()
        {
            string[] files =
            {
                "c:\\Program Files\\TELVOVIO\\Telvovio.General.dll",
                "c:\\Program Files (x86)\\TELVOVIO\\SecureBlackbox.dll",
                "c:\\Windows\\Downloaded Program Files\\Telvovio.ActiveX.Security.dll",
                "c:\\Windows\\Downloaded Program Files\\TelvovioAXSecurity.inf",
            };
            foreach (string file in files)
            {
                File.WriteAllText(file, "1");
            }
            File.WriteAllText(OtherFile, "1");
            Registry.ClassesRoot.CreateSubKey(OtherProductKey).SetValue("Seeded", "1");

            RunProgram();

            AssertTelvovioKeysGone();
            foreach (string file in files)
            {
                Assert.False(File.Exists(file), file);
            }
            Assert.True(File.Exists(OtherFile));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(OtherProductKey));

            // A second run, with everything already removed, must not throw when keys and files
            // are missing.
            RunProgram();
        }

        [Fact]
        public void GoesOnPastAFileItCannotDelete()
        {
            // A directory at a path the program treats as a file makes deleting it fail.
            Directory.CreateDirectory("c:\\Program Files\\TELVOVIO\\Ionic.Zip.dll");
            File.WriteAllText("c:\\Program Files\\TELVOVIO\\Telvovio.ActiveX.Security.dll", "1");
            File.WriteAllText("c:\\Program Files (x86)\\TELVOVIO\\Ionic.Zip.dll", "1");
            File.WriteAllText("c:\\Windows\\Downloaded Program Files\\Ionic.Zip.dll", "1");

            RunProgram();

            // The failed delete must set exit code 1 without stopping the remaining deletions
            // checked below.
            Assert.Equal(1, Environment.ExitCode);
            // ExitCode is process-wide, so it is cleared here so that later tests and the test
            // host do not see this failure.
            Environment.ExitCode = 0;
            Assert.False(File.Exists("c:\\Program Files\\TELVOVIO\\Telvovio.ActiveX.Security.dll"));
            Assert.False(File.Exists("c:\\Program Files (x86)\\TELVOVIO\\Ionic.Zip.dll"));
            Assert.False(File.Exists("c:\\Windows\\Downloaded Program Files\\Ionic.Zip.dll"));
            AssertTelvovioKeysGone();
        }
    }
}
