/*
 * Checks the registry keys the client writes when its entry point runs with a target path and
 * flags, and when AssociateExt is called directly. Each test first deletes the .xap extension key,
 * the ProgID key and the per-user wpyyh protocol key, so leftovers from earlier tests cannot
 * satisfy its assertions, then runs the code and reads the keys back.
 */
using Microsoft.Win32;
using WP7PCClient;
using Xunit;

namespace Tests
{
    public class AssociateTests
    {
        private const string Target = "/opt/app/client.exe";
        private const string Command = Target + " \"%1\"";

        private static void RunAssociate(params string[] args)
        {
            // Calls the program's entry point by reflection, passing the array as its one argument
            // as a command line would.
            typeof(UrlDefine).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private static void RemoveKeys()
        {
            // Passing false makes a missing key a no-op instead of an exception, so cleanup also
            // works when no earlier run left keys.
            Registry.ClassesRoot.DeleteSubKeyTree(".xap", false);
            Registry.ClassesRoot.DeleteSubKeyTree(UrlDefine.SOFT_NAME, false);
            Registry.CurrentUser.CreateSubKey("Software\\Classes").DeleteSubKeyTree("wpyyh", false);
        }

        [Fact]
        public void FileTypeOpensTarget()
        {
            RemoveKeys();

            RunAssociate(Target, "-f");

            Assert.Equal(UrlDefine.SOFT_NAME, Registry.ClassesRoot.OpenSubKey(".xap").GetValue(""));
            RegistryKey progId = Registry.ClassesRoot.OpenSubKey(UrlDefine.SOFT_NAME);
            Assert.Equal(UrlDefine.SOFT_NAME, progId.GetValue(""));
            Assert.EndsWith("ass.ico", (string)progId.OpenSubKey("DefaultIcon").GetValue(""));
            Assert.Equal(Command, progId.OpenSubKey("shell\\open\\command").GetValue(""));
            Assert.Null(Registry.CurrentUser.OpenSubKey("Software\\Classes\\wpyyh"));
        }

        [Fact]
        public void FileTypeWithoutIconStillOpensTarget()
        {
            RemoveKeys();

            new Associate.Associate().AssociateExt(UrlDefine.SOFT_NAME, UrlDefine.SOFT_NAME, ".xap", Command, null);

            RegistryKey progId = Registry.ClassesRoot.OpenSubKey(UrlDefine.SOFT_NAME);
            Assert.Equal(Command, progId.OpenSubKey("shell\\open\\command").GetValue(""));
            Assert.Null(progId.OpenSubKey("DefaultIcon").GetValue(""));
        }

        [Fact]
        public void ProtocolOpensTargetAndDropsStaleSubkeys()
        {
            RemoveKeys();
            // A stale Print verb is planted first so the test can show that registering the
            // protocol removes old shell subkeys.
            Registry.CurrentUser.CreateSubKey("Software\\Classes\\wpyyh\\Shell\\Print");

            RunAssociate(Target, "-p", "-x");

            RegistryKey protocol = Registry.CurrentUser.OpenSubKey("Software\\Classes\\wpyyh");
            Assert.Equal("", protocol.GetValue("URL Protocol"));
            Assert.Equal(Command, protocol.OpenSubKey("Shell\\Open\\command").GetValue(""));
            Assert.Null(protocol.OpenSubKey("Shell\\Print"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(".xap"));
        }
    }
}
