/*
 * Keeps the user's display settings and the Weibo token, and stores them as key elements in the
 * per-user Setting.xml. The display values are dependency properties so WPF can bind to them. Load
 * reads each key through GetData, falling back to the registered default. Save writes each key
 * through WriteData. GetData and WriteData reopen and reparse the file on every call, using the
 * private XML helpers, so one Save rewrites the file once per key. TryLoad wraps Load and, on
 * failure, writes the current values back to the file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Xml;
using WeiboPopup.Aid;

namespace WeiboPopup.Classes
{
    public class Settings : DependencyObject
    {
        /// <summary>
        /// A plain field, not a dependency property, so bindings get no change notification for the
        /// token.
        /// </summary>
        string _weiboToken;
        public string WeiboAccessToken { get => _weiboToken; set => _weiboToken = value; }

        /// <summary>
        /// TextFontSize is not among the keys Save writes or Load reads, so it stays at 16 unless
        /// it is changed while the app runs.
        /// </summary>
        public static readonly DependencyProperty TextFontSizeProperty = DependencyProperty.Register("TextFontSize", typeof(double), typeof(Settings), new PropertyMetadata(16d));
        public double TextFontSize
        {
            get { return (double)GetValue(TextFontSizeProperty); }
            set { SetValue(TextFontSizeProperty, value); }
        }

        /// <summary>
        /// The registered default 340 is also Load's fallback: it is passed to GetData as the
        /// string "340" and parsed back with double.Parse.
        /// </summary>
        public static readonly DependencyProperty PopupWindowWidthProperty = DependencyProperty.Register("PopupWindowWidth", typeof(double), typeof(Settings), new PropertyMetadata(340d));
        public double PopupWindowWidth
        {
            get { return (double)GetValue(PopupWindowWidthProperty); }
            set { SetValue(PopupWindowWidthProperty, value); }
        }

        public static readonly DependencyProperty PopupWindowOpacityProperty = DependencyProperty.Register("PopupWindowOpacity", typeof(double), typeof(Settings), new PropertyMetadata(0.7));
        public double PopupWindowOpacity
        {
            get { return (double)GetValue(PopupWindowOpacityProperty); }
            set { SetValue(PopupWindowOpacityProperty, value); }
        }

        public static readonly DependencyProperty ContentOpacityProperty = DependencyProperty.Register("ContentOpacity", typeof(double), typeof(Settings), new PropertyMetadata(1d));
        public double ContentOpacity
        {
            get { return (double)GetValue(ContentOpacityProperty); }
            set { SetValue(ContentOpacityProperty, value); }
        }

        public static readonly DependencyProperty PopupWindowMarginProperty = DependencyProperty.Register("PopupWindowMargin", typeof(Thickness), typeof(Settings), new PropertyMetadata(new Thickness(10, 10, 10, 50)));
        public Thickness PopupWindowMargin
        {
            get { return (Thickness)GetValue(PopupWindowMarginProperty); }
            set { SetValue(PopupWindowMarginProperty, value); }
        }

        public static readonly DependencyProperty PopupFlowTimeProperty = DependencyProperty.Register("PopupFlowTime", typeof(double), typeof(Settings), new PropertyMetadata(10d));
        public double PopupFlowTime
        {
            get { return (double)GetValue(PopupFlowTimeProperty); }
            set { SetValue(PopupFlowTimeProperty, value); }
        }

        /// <summary>
        /// Member names are stored as text by Save and parsed back by EnumConverter in Load, so
        /// renaming a member makes stored values fail to parse.
        /// </summary>
        public enum PopupWindowPositionEnum { LeftBottom, LeftTop, RightTop, RightBottom }
        /// <summary>
        /// Starts as LeftBottom, the enum's first member, until Load assigns the stored value or
        /// the RightBottom default.
        /// </summary>
        PopupWindowPositionEnum _popupWindowPosition;
        public PopupWindowPositionEnum PopupWindowPosition
        {
            get { return _popupWindowPosition; }
            set
            {
                _popupWindowPosition = value;
                // Setting the property also realigns the popup at once, but only after
                // App.PopupWindow exists.
                UpdatePopupWindowPosition(value);
            }
        }

        /// <summary>
        /// Puts the popup's main grid in one corner of the popup window by setting its horizontal
        /// and vertical alignment; a value outside the four members leaves the grid as it is.
        /// </summary>
        public static void UpdatePopupWindowPosition(PopupWindowPositionEnum position)
        {
            if (App.PopupWindow == null) return;

            var grid = App.PopupWindow.PopupMainGrid;
            switch (position)
            {
                case PopupWindowPositionEnum.LeftBottom:
                    grid.HorizontalAlignment = HorizontalAlignment.Left;
                    grid.VerticalAlignment = VerticalAlignment.Bottom;
                    break;
                case PopupWindowPositionEnum.LeftTop:
                    grid.HorizontalAlignment = HorizontalAlignment.Left;
                    grid.VerticalAlignment = VerticalAlignment.Top;
                    break;
                case PopupWindowPositionEnum.RightTop:
                    grid.HorizontalAlignment = HorizontalAlignment.Right;
                    grid.VerticalAlignment = VerticalAlignment.Top;
                    break;
                case PopupWindowPositionEnum.RightBottom:
                    grid.HorizontalAlignment = HorizontalAlignment.Right;
                    grid.VerticalAlignment = VerticalAlignment.Bottom;
                    break;
            }
        }

        /// <summary>
        /// Like the token, a plain field; Save does not write it and Load does not read it.
        /// </summary>
        bool _isShareAfterLogon;
        public bool IsShareAfterLogon { get => _isShareAfterLogon; set => _isShareAfterLogon = value; }

        public void Save()
        {
            // Each call reopens and rewrites the file; its bool result is not checked, so later
            // keys are still tried after an earlier write returns false.
            WriteData("WeiboAccessToken", WeiboAccessToken);
            WriteData("PopupWindowWidth", PopupWindowWidth);
            WriteData("PopupWindowOpacity", PopupWindowOpacity);
            WriteData("ContentOpacity", ContentOpacity);
            WriteData("PopupWindowMargin", PopupWindowMargin);
            WriteData("PopupWindowPosition", PopupWindowPosition);
            WriteData("PopupFlowTime", PopupFlowTime);
        }

        public void TryLoad()
        {
            try
            {
                Load();
            }
            catch (Exception e)
            {
                // The user sees the exception, then Save overwrites the file with the current
                // values. Keys loaded before the failure keep their loaded values and the rest
                // keep their defaults. Under a debugger the exception is rethrown after that.
                MessageBox.Show("设置读取失败\r\n" + e);
                Save();
                if (System.Diagnostics.Debugger.IsAttached) throw;
            }
        }

        public void Load()
        {
            // The token falls back to an empty string when the key is absent.
            WeiboAccessToken = GetData("WeiboAccessToken", "");
            // The default's ToString and double.Parse both use the current culture, so the
            // fallback round-trips: an absent width gives "340", which parses back to 340.
            PopupWindowWidth = double.Parse(GetData("PopupWindowWidth", PopupWindowWidthProperty.DefaultMetadata.DefaultValue.ToString()));
            PopupWindowOpacity = double.Parse(GetData("PopupWindowOpacity", PopupWindowOpacityProperty.DefaultMetadata.DefaultValue.ToString()));
            ContentOpacity = double.Parse(GetData("ContentOpacity", ContentOpacityProperty.DefaultMetadata.DefaultValue.ToString()));
            // The fallback is the default Thickness in string form, which ThicknessConverter
            // parses back into left, top, right and bottom.
            PopupWindowMargin = (Thickness)new ThicknessConverter().ConvertFromString(GetData("PopupWindowMargin", PopupWindowMarginProperty.DefaultMetadata.DefaultValue.ToString()));
            // The stored enum name, or "RightBottom" when the key is absent, is parsed by
            // EnumConverter; assigning through the setter also calls UpdatePopupWindowPosition.
            PopupWindowPosition = (PopupWindowPositionEnum)new EnumConverter(typeof(PopupWindowPositionEnum)).ConvertFromString(GetData("PopupWindowPosition", "RightBottom"));
            PopupFlowTime = double.Parse(GetData("PopupFlowTime", PopupFlowTimeProperty.DefaultMetadata.DefaultValue.ToString()));
        }

        #region XML操作方法

        /// <summary>
        /// 创建一个新的XML文件。
        /// </summary>
        /// <param name="szFileName">创建XML的文件名</param>
        /// <param name="szRootName">创建XML的根节点名</param>
        /// <returns>成功时返回true，失败时返回false</returns>
        private static bool CreateXmlFile(string szFileName, string szRootName)
        {
            // A null or whitespace file name or root name returns false without touching the disk;
            // an exception from Save also becomes false.
            if (szFileName == null || szFileName.Trim() == "") return false;
            if (szRootName == null || szRootName.Trim() == "") return false;
            var myXmlDoc = new XmlDocument();
            myXmlDoc.AppendChild(myXmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));
            myXmlDoc.AppendChild(myXmlDoc.CreateNode(XmlNodeType.Element, szRootName, ""));
            try
            {
                myXmlDoc.Save(szFileName);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 获得一个XmlDocument对象，这个文档不支持名称空间。
        /// </summary>
        /// <param name="szXmlFile">Xml文件名</param>
        /// <returns>成功时返回一个XmlDocument对象，失败时返回null值</returns>
        private static XmlDocument GetXmlDocument(string szXmlFile)
        {
            // Returns null for a blank path, a missing file or content that fails to parse, so
            // callers can fall back without catching anything.
            if (string.IsNullOrWhiteSpace(szXmlFile)) return null;
            if (!File.Exists(szXmlFile)) return null;
            var myXmlDoc = new XmlDocument();
            try
            {
                myXmlDoc.Load(szXmlFile);
            }
            catch (Exception)
            {
                return null;
            }
            return myXmlDoc;
        }
        /// <summary>
        /// 保存XmlDocument对象到文件，保存前删除原文件。
        /// </summary>
        /// <param name="clsXmlDoc"></param>
        /// <param name="szXmlFile"><para>xml文件路径</para></param>
        /// <returns>成功时返回true，失败时返回false</returns>
        private static bool SaveXmlDocument(XmlDocument clsXmlDoc, string szXmlFile)
        {
            if (clsXmlDoc == null) return false;
            if (string.IsNullOrWhiteSpace(szXmlFile)) return false;
            try
            {
                // Deletion comes first; if it throws, nothing is written and false is returned.
                if (File.Exists(szXmlFile))
                    File.Delete(szXmlFile);
            }
            catch (Exception)
            {
                return false;
            }
            try
            {
                clsXmlDoc.Save(szXmlFile);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 搜寻指定的节点
        /// </summary>
        /// <param name="clsRootNode">根节点</param>
        /// <param name="szXPath">该节点相对于根节点的XPath值，如果查找根节点本身时，请使用null或空字符串</param>
        /// <returns>成功时返回该节点，失败时返回null</returns>
        private static XmlNode SelectXmlNode(XmlNode clsRootNode, string szXPath)
        {
            // Returns null for a null root or a blank XPath, and also for an invalid XPath
            // expression, because SelectSingleNode's exception is caught.
            if (clsRootNode == null || string.IsNullOrWhiteSpace(szXPath)) return null;
            XmlNode myXmlNode;
            try
            {
                myXmlNode = clsRootNode.SelectSingleNode(szXPath);
            }
            catch (Exception)
            {
                return null;
            }
            return myXmlNode;
        }
        /// <summary>
        /// 在指定的父结点下创建子结点。
        /// </summary>
        /// <param name="clsParentNode">父结点对象，创建XmlDocument的子结点可以使用该文档的根结点。</param>
        /// <param name="szNodeName">子结点名称。</param>
        /// <returns>成功时返回一个XmlNode对象，失败时返回null值</returns>
        private static XmlNode CreateXmlNode(XmlNode clsParentNode, string szNodeName)
        {
            try
            {
                XmlDocument myXmlDoc;
                // When the parent is a document, the new element goes under LastChild, which in
                // files built here is the Settings root after the declaration; appending straight
                // to the document would add a second root. Any exception, including one from a
                // null parent, returns null.
                if (clsParentNode.GetType() != typeof(XmlDocument))
                    myXmlDoc = clsParentNode.OwnerDocument;
                else
                    myXmlDoc = clsParentNode as XmlDocument;
                if (myXmlDoc == null) return null;
                XmlNode myXmlNode = myXmlDoc.CreateNode(XmlNodeType.Element, szNodeName, string.Empty);
                if (clsParentNode.GetType() == typeof(XmlDocument))
                {
                    myXmlDoc.LastChild.AppendChild(myXmlNode);
                }
                else
                {
                    clsParentNode.AppendChild(myXmlNode);
                }
                return myXmlNode;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// 设置指定XML结点的属性值，如果属性不存在的话，将直接创建它。
        /// </summary>
        /// <param name="clsXmlNode">XmlNode节点对象。</param>
        /// <param name="szAttrName">属性名称。</param>
        /// <param name="szAttrValue">属性值。</param>
        /// <returns>成功时返回true，失败时返回false。</returns>
        private static bool SetXmlAttr(XmlNode clsXmlNode, string szAttrName, string szAttrValue)
        {
            if (clsXmlNode == null) return false;
            if (string.IsNullOrWhiteSpace(szAttrName)) return false;
            if (string.IsNullOrWhiteSpace(szAttrValue)) szAttrValue = string.Empty;
            // Nodes with no attribute collection, such as non-element nodes, are left unchanged
            // and still report true.
            if (clsXmlNode.Attributes != null)
            {
                var myXmlAttr = clsXmlNode.Attributes.GetNamedItem(szAttrName) as XmlAttribute;
                // A missing attribute is created through the owner document and appended before
                // its value is set.
                if (myXmlAttr == null)
                {
                    var myXmlDoc = clsXmlNode.OwnerDocument;
                    if (myXmlDoc == null) return false;
                    myXmlAttr = myXmlDoc.CreateAttribute(szAttrName);
                    clsXmlNode.Attributes.Append(myXmlAttr);
                }
                myXmlAttr.Value = szAttrValue;
            }
            return true;
        }
        #endregion
        /// <summary>
        /// (尝试)从应用程序的设置文件中读取数据。
        /// </summary>
        /// <param name="szKeyName">要读取内容的节点名。</param>
        /// <returns></returns>
        public static string GetData(string szKeyName, string defaultValue)
        {
            // Reading this property creates the folder and an empty settings file when they are
            // missing, so the existence check below normally passes.
            var szFilePath = Paths.ThisAppSettingFile;
            if (!File.Exists(szFilePath))
            {
                return defaultValue;
            }
            var myXmlDoc = GetXmlDocument(szFilePath);
            if (myXmlDoc == null) return defaultValue;

            // Matches the first key element anywhere in the document whose name attribute equals
            // the key; for example <key name="PopupWindowWidth" value="340"/> yields "340". The
            // name is inserted as it is, so a name containing a single quote makes the XPath
            // invalid and the default is returned.
            var szXpath = $".//key[@name='{szKeyName}']";
            var myXmlNode = SelectXmlNode(myXmlDoc, szXpath);
            if (myXmlNode == null) {
                return defaultValue;
            }

            var myXmlAttrs = myXmlNode.Attributes;
            // Each missing step (file, parse, node, attributes, value attribute) returns
            // defaultValue instead of throwing.
            if (myXmlAttrs == null) return defaultValue;
            var myXmlAttr = myXmlAttrs.GetNamedItem("value");
            return myXmlAttr == null ? defaultValue : myXmlAttr.Value;
        }
        /// <summary>
        /// 写自身设置文件，会自动创建XML文件合并DATA
        /// </summary>
        /// <param name="szKeyName"></param>
        /// <param name="szValue"></param>
        /// <returns></returns>
        public static bool WriteData(string szKeyName, object szValue)
        {
            var szFilePath = Paths.ThisAppSettingFile;
            if (!File.Exists(szFilePath))
            {
                if (!CreateXmlFile(szFilePath, "Settings")) return false;
            }
            // If the file cannot be parsed, myXmlDoc is null. SelectXmlNode then returns null,
            // CreateXmlNode catches the exception and returns null, and SetXmlAttr returns false,
            // so WriteData returns false without rewriting the file.
            var myXmlDoc = GetXmlDocument(szFilePath);

            var szXpath = $".//key[@name='{szKeyName}']";
            // An existing key is updated in place; otherwise a new key element is appended under
            // the root.
            var myXmlNode = SelectXmlNode(myXmlDoc, szXpath) ?? CreateXmlNode(myXmlDoc, "key");
            if (!SetXmlAttr(myXmlNode, "name", szKeyName)) return false;
            // Because && short-circuits, the document is saved only after the value attribute is
            // set; the value is stored as its ToString text.
            return SetXmlAttr(myXmlNode, "value", szValue.ToString()) && SaveXmlDocument(myXmlDoc, szFilePath);
        }
    }
}
