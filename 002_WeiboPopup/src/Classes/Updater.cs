/*
 * Checks for a newer release by downloading an update XML document and copying its fields into a
 * ReleaseData. CheckAsync has three outcomes: null when the document has no top-level Update
 * element, a filled-in ReleaseData, or a ReleaseData that carries only the caught Exception.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using WeiboPopup.Aid;

namespace WeiboPopup.Classes
{
    public class Updater
    {
        public string XmlUrl => "http://updates.example/update.xml";

        /// <summary>
        /// Reassigned on each CheckAsync call and disposed when that call ends, so afterwards it
        /// holds a disposed client.
        /// </summary>
        public WebClient Client;

        public async Task<ReleaseData> CheckAsync()
        {
            using (Client = new WebClient())
            {
                try
                {
                    Stream upadate = await Client.OpenReadTaskAsync(new Uri(XmlUrl, UriKind.RelativeOrAbsolute));
                    var xmldoc = new XmlDocument();
                    // A null XmlResolver stops the parser from fetching external DTDs or entities
                    // that the downloaded document names.
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(upadate);
                    // Selects Update only as a direct child of the document, that is, only as the
                    // root element.
                    var root = xmldoc.SelectSingleNode("Update");
                    if (root == null) { return null; }

                    var newRelease = new ReleaseData();

                    var verNode = root.SelectSingleNode("Version");
                    // Each child element is optional, and an absent one leaves its property null;
                    // malformed Version text makes new Version throw, which lands in the catch.
                    if (verNode != null) newRelease.NetVersion = new Version(verNode.InnerText);
                    var dateNode = root.SelectSingleNode("RealeseDate");
                    if (dateNode != null) newRelease.RealeseDate = dateNode.InnerText;
                    var urlNode = root.SelectSingleNode("Url");
                    if (urlNode != null) newRelease.UpdateUrl = urlNode.InnerText;
                    var noteNode = root.SelectSingleNode("RealeseNotes");
                    if (noteNode != null) newRelease.RealeseNotes = noteNode.InnerText;

                    DebugAid.Log(
                        $"Version={newRelease.NetVersion}  Url={newRelease.UpdateUrl}  Date={newRelease.RealeseDate}  Note={newRelease.RealeseNotes}  Exception={newRelease.Exception}");

                    return newRelease;
                }
                catch (Exception e)
                {
                    // Network, XML and version errors are all returned inside a ReleaseData
                    // instead of propagating to the caller.
                    DebugAid.Log(e);
                    return new ReleaseData
                    {
                        Exception = e
                    };
                }
            }
        }
    }

    public class ReleaseData
    {
        public Version NetVersion { get; set; }
        public string UpdateUrl { get; set; }
        public string RealeseDate { get; set; }
        public string RealeseNotes { get; set; }

        public Exception Exception { get; set; }
    }
}
