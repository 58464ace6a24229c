/*
 * Shared names. SOFT_NAME is both the .xap ProgID key and its display name.
 */
using System.Timers;
using Microsoft.Win32;


using System.Windows;
using System.Windows.Forms;

namespace WP7PCClient
{
    class UrlDefine
    {
        public static string TYPE = "QUASALIX";
        public static string SOFT_NAME = "星河手机助手";
    }
}
