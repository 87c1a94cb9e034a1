/*
 * Finds the per-user data folder under APPDATA and the settings file inside it, and creates both
 * when they are missing. ThisAppSettingFile goes through ThisAppDataDir, so reading the file path
 * is enough to make sure the folder and a minimal XML file exist.
 */
using System;
using System.IO;
using System.Xml;
using WeiboPopup.Aid;

namespace WeiboPopup.Classes
{
    public class Paths
    {
        /// <summary>
        /// 返回应用程序自身的设置文件路径。为了方便，算上了创建XML文件。
        /// </summary>
        public static string ThisAppSettingFile
        {
            get
            {
                var appSettingFile = Path.Combine(ThisAppDataDir, "Setting.xml");
                // A missing file is created holding only an XML declaration and an empty Settings
                // root, which is the shape Settings.GetData and WriteData work with.
                if (!File.Exists(appSettingFile))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
                    doc.AppendChild(doc.CreateNode(XmlNodeType.Element, "Settings", ""));
                    doc.Save(appSettingFile);
                }

                return appSettingFile;
            }
        }
        /// <summary>
        /// 返回应用程序自身目录。不存在则创建。
        /// </summary>
        public static string ThisAppDataDir
        {
            get
            {
                // If the APPDATA variable is unset, SysAppDataDir is null and Path.Combine throws
                // ArgumentNullException.
                var appPath = Path.Combine(SysAppDataDir, "WeiboPopup");
                if (!Directory.Exists(appPath)) Directory.CreateDirectory(appPath);
                return appPath;
            }
        }

        /// <summary>
        /// 返回系统AppData目录
        /// </summary>
        public static string SysAppDataDir => Environment.GetEnvironmentVariable("APPDATA");
        /// <summary>
        /// 返回当前程序集版本
        /// </summary>
        /// <returns></returns>
        public static Version ApppVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
    }
}
