// Stand-in for SharePoint, the host that loads the web part: only the members that TalveVo calls.
// The site collection is an XML file of nested <web> elements, the root web first, whose path is the
// appSetting "TalveVoContent"; the URLs come from the current request.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        private SPSite _Site;
        private SPWeb _Web;
        private SPFormContext _FormContext = new SPFormContext();

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                SPContext context = (SPContext)http.Items[typeof(SPContext)];
                if (context == null)
                {
                    context = new SPContext();
                    context._Site = new SPSite(http.Request.Url.AbsoluteUri);
                    context._Web = context._Site.WebAt(http.Request.Path, false);
                    context._FormContext.FormMode = http.Request.QueryString["ControlMode"] == "Edit" ? SPControlMode.Edit : SPControlMode.Display;
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }

        public SPSite Site { get { return _Site; } }
        public SPWeb Web { get { return _Web; } }
        public SPFormContext FormContext { get { return _FormContext; } }
    }

    public class SPFormContext
    {
        public SPControlMode FormMode { get; set; }
    }

    public class SPSite : IDisposable
    {
        private XmlDocument content = new XmlDocument();
        private string contentFile;
        private string url;
        private string path;

        /// <summary>
        /// An absolute URL; a relative one throws, as in SharePoint
        /// </summary>
        public SPSite(string requestUrl)
        {
            // The host comes from the current request and the one in requestUrl is ignored,
            // whereas SharePoint resolves the site collection from the URL it is given.
            url = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
            path = new Uri(requestUrl).AbsolutePath;
            contentFile = HttpContext.Current.Server.MapPath(ConfigurationManager.AppSettings["TalveVoContent"]);
            content.Load(contentFile);
        }

        public string Url { get { return url; } }
        public SPWeb RootWeb { get { return new SPWeb(this, content.DocumentElement, ""); } }

        public SPWeb OpenWeb()
        {
            return WebAt(path, true);
        }

        public SPWeb OpenWeb(string strUrl)
        {
            return WebAt(strUrl, true);
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            SPWeb web = FindWeb(RootWeb, gWebId);
            if (web == null)
                throw new FileNotFoundException("There is no Web with the ID " + gWebId + ".");
            return web;
        }

        private SPWeb FindWeb(SPWeb web, Guid id)
        {
            if (web.ID == id)
                return web;
            foreach (SPWeb subweb in web.GetSubwebsForCurrentUser())
            {
                SPWeb found = FindWeb(subweb, id);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The web at the path, or with exact false the deepest web whose path begins it
        /// </summary>
        internal SPWeb WebAt(string webPath, bool exact)
        {
            SPWeb web = RootWeb;
            foreach (string name in webPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                SPWeb subweb = web.GetSubwebsForCurrentUser().Find(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
                if (subweb == null)
                {
                    if (exact)
                        throw new FileNotFoundException("There is no Web named \"" + webPath + "\".");
                    break;
                }
                web = subweb;
            }
            return web;
        }

        internal void Save()
        {
            content.Save(contentFile);
        }

        /// <summary>
        /// This is empty here; SharePoint's SPSite.Dispose frees the site's unmanaged resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        private SPSite site;
        private XmlElement element;
        private string path;
        private Hashtable _AllProperties = new Hashtable();

        internal SPWeb(SPSite site, XmlElement element, string path)
        {
            this.site = site;
            this.element = element;
            this.path = path;
            foreach (XmlElement property in element.SelectNodes("property"))
                _AllProperties[property.GetAttribute("key")] = property.GetAttribute("value");
        }

        public string Name { get { return element.GetAttribute("name"); } }
        public string Title { get { return element.GetAttribute("title"); } }
        public string Description { get { return element.GetAttribute("description"); } }
        public string Url { get { return site.Url + path; } }
        public string ServerRelativeUrl { get { return path == "" ? "/" : path; } }
        public int WebTemplateId { get { return int.Parse(element.GetAttribute("template")); } }
        public string SiteLogoUrl { get { return element.GetAttribute("logo"); } }
        public Guid ID { get { return new Guid(element.GetAttribute("id")); } }
        public Hashtable AllProperties { get { return _AllProperties; } }
        public bool UserIsWebAdmin { get { return element.GetAttribute("admin") == "true"; } }

        public SPWebCollection GetSubwebsForCurrentUser()
        {
            // Every child web element is returned, while SharePoint returns only the subwebs the
            // current user has permission to see.
            SPWebCollection webs = new SPWebCollection();
            foreach (XmlElement subweb in element.SelectNodes("web"))
                webs.Add(new SPWeb(site, subweb, path + "/" + subweb.GetAttribute("name")));
            return webs;
        }

        /// <summary>
        /// Writes the property bag back to the content file
        /// </summary>
        public void Update()
        {
            XmlNode old;
            while ((old = element.SelectSingleNode("property")) != null)
                element.RemoveChild(old);
            foreach (DictionaryEntry entry in _AllProperties)
            {
                XmlElement property = element.OwnerDocument.CreateElement("property");
                property.SetAttribute("key", entry.Key.ToString());
                property.SetAttribute("value", Convert.ToString(entry.Value));
                element.InsertBefore(property, element.SelectSingleNode("web"));
            }
            site.Save();
        }

        public void Dispose() { }
    }

    public class SPWebCollection : List<SPWeb> { }

    public static class SPSecurity
    {
        /// <summary>
        /// This only holds the value here; in SharePoint it decides whether an access-denied error
        /// sends the user to the access denied page.
        /// </summary>
        public static bool CatchAccessDeniedException { get; set; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local { get { return new SPFarm(); } }
        /// <summary>
        /// This is fixed at 16.0 in this stub; SharePoint reports the farm's installed build.
        /// </summary>
        public Version BuildVersion { get { return new Version(16, 0); } }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string s)
        {
            return HttpUtility.HtmlEncode(s);
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode
    {
        Invalid = 0,
        Display = 1,
        Edit = 2,
        New = 3
    }

    public class CssRegistration
    {
        /// <summary>
        /// Links the stylesheet in the current page's head
        /// </summary>
        public static void Register(string name)
        {
            HtmlLink link = new HtmlLink();
            link.Href = name;
            link.Attributes["rel"] = "stylesheet";
            ((Page)HttpContext.Current.Handler).Header.Controls.Add(link);
        }
    }
}
