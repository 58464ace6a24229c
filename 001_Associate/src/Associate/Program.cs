/*
 * Registers the command given as the first argument as a .xap or wpyyh handler, chosen by flags.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Timers;
using System.IO;  
using System.Windows;
using System.Windows.Forms;

using System.Resources;
using WP7PCClient;
namespace Associate
{
    class Program
    { 
        static void Main(string[] args)
        {
             
            string basePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            // The '..' step climbs from the executable's file name to its folder, so the icon is
            // expected beside the executable.
            string path = Path.Combine(basePath, @"..\ass.ico");
            Associate associate = new Associate();          
            if (args.Length == 0)
                return;
            string strTarget = args[0];
            // Each -f or -p after the target runs its registration. Unknown flags are ignored, and
            // a target with no flags registers nothing.
            for (int j = 1; j < args.Count(); j++)
            {
                if (args[j] == "-f")
                {
                    associate.AssociateExt(UrlDefine.SOFT_NAME, UrlDefine.SOFT_NAME, ".xap", strTarget + " \"%1\"", path);
                }
                else if (args[j] == "-p")
                {
                    associate.RegisterProtocol("wpyyh", strTarget + " \"%1\"");
                }
            }     
        }
    }
}
