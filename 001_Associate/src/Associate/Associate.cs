/*
 * Registers a command as the handler for .xap files and for the wpyyh URL scheme in the Windows
 * registry. The check methods compare the stored command exactly with the wanted one, and
 * AssociateThread writes the keys only when they differ. Registry errors are caught and dropped,
 * so no failure reaches the caller.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

using System.Resources;
using WP7PCClient;

namespace Associate
{
    class Associate
    {
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);


        private void AssociateThread()
        {
            //关联文件类型
            string strTarget = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            // Quotes both the executable path and the opened item, so paths with spaces survive:
            // C:\App\a.exe gives "C:\App\a.exe" "%1".
            string strParam = "\"" + strTarget + "\" \"%1\"";
            if (!this.CheckAssociate(UrlDefine.SOFT_NAME, UrlDefine.SOFT_NAME, ".xap", strParam, null))
                this.AssociateExt(UrlDefine.SOFT_NAME, UrlDefine.SOFT_NAME, ".xap", strParam, null);

            //关联协议类型
            if (!CheckProtocol("wpyyh", strParam))
                RegisterProtocol("wpyyh", strParam);
        }

        public void RegisterProtocol(string strName, string strParam)
        {
            try
            {
                RegistryKey cu = Registry.CurrentUser.OpenSubKey("Software\\Classes", true);

                try
                {
                    // Removes any earlier registration so stale subkeys don't remain; the catch
                    // covers the case where the key does not exist yet.
                    cu.DeleteSubKeyTree(strName);
                }
                catch (System.Exception){ }

                cu = cu.CreateSubKey(strName);
                // An empty URL Protocol value is what marks the key as a URL scheme rather than a
                // plain file type.
                cu.SetValue("URL Protocol", "");
                cu = cu.CreateSubKey("Shell");
                cu = cu.CreateSubKey("Open");
                cu = cu.CreateSubKey("command");

                cu.SetValue("", strParam);
            }
            catch (System.Exception) { }
        }

        private bool CheckProtocol(string strName, string strParam)
        {
            bool flag = false;
            RegistryKey cu;
            try
            {
                // If any key on this path is missing, cu is null and the next line throws, which
                // the catch turns into false.
                cu = Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + strName + "\\Shell\\Open\\command");
                string cmd = (string)(cu.GetValue(""));
                if (cmd == strParam)
                    flag = true;
            }
            catch (System.Exception) { }

            return flag;
        }

        private bool CheckAssociate(string strName, string strKeyName, string strExt,
            string strParam, string icon)
        {
            RegistryKey cr;

            try
            {
                cr = Registry.ClassesRoot.OpenSubKey(strExt);
                // Three levels must match exactly: the extension's ProgID, the ProgID's display
                // name, and the open command. Any missing key throws and yields false.
                string res = (string)(cr.GetValue(""));
                if (res != strKeyName)
                    return false;

                cr = Registry.ClassesRoot.OpenSubKey(strKeyName);
                res = (string)(cr.GetValue(""));
                if (res != strName)
                    return false;

                cr = cr.OpenSubKey("shell");
                cr = cr.OpenSubKey("open");
                cr = cr.OpenSubKey("command");
                res = (string)(cr.GetValue(""));
                if (res != strParam)
                    return false;
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        public void AssociateExt(string strName, string strKeyName, string strExt, string strParam, string icon)
        {
            RegistryKey cr, cu, cm;

            try
            {
                cu = Registry.ClassesRoot.CreateSubKey(strExt);
                cu.SetValue("", strKeyName);
                cr = Registry.ClassesRoot.CreateSubKey(strKeyName);
                cr.SetValue("", strName);
                // DefaultIcon is always created, but its value is written only when an icon path
                // is given.
                cm = cr.CreateSubKey("DefaultIcon");
                if (icon != null)
                    cm.SetValue("", icon);
                cr = cr.CreateSubKey("shell");
                cr = cr.CreateSubKey("open");
                cr = cr.CreateSubKey("command");
                cr.SetValue("", strParam);
                // 0x08000000 is SHCNE_ASSOCCHANGED, which tells the shell that associations
                // changed so it refreshes icons and handlers.
                SHChangeNotify(0x08000000, 3, IntPtr.Zero, IntPtr.Zero);

            }
            catch (System.Exception)
            {

            }
        }
    }
}
