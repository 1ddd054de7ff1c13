// Stand-in for System.Web's WebPart and WebPartManager, which SharePoint's pages host: Mono lacks
// WebPartManager and leaves WebPart's Direction and SetPersonalizationDirty unimplemented. Compiled into
// TalveVo.dll, so the compiler takes these over System.Web's (CS0436).
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPart : Panel
    {
        private string _Title = "";

        [Personalizable]
        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }

        public virtual EditorPartCollection CreateEditorParts()
        {
            return EditorPartCollection.Empty;
        }

        /// <summary>
        /// Saves the part's personalizable properties
        /// </summary>
        protected void SetPersonalizationDirty()
        {
            // The part's personalizable properties are written to the file at once, whereas
            // System.Web only marks the state dirty and saves it later through its personalization
            // provider.
            WebPartManager.GetCurrentWebPartManager(Page).Save(this);
        }
    }

    /// <summary>
    /// Keeps the [Personalizable] properties of the page's parts in App_Data, one "PartID.Property=value" a line
    /// </summary>
    public class WebPartManager : Control
    {
        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return (WebPartManager)page.Items[typeof(WebPartManager)];
        }

        private string FileName
        {
            get { return Page.Server.MapPath("~/App_Data/personalization.txt"); }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
            Page.InitComplete += new EventHandler(Page_InitComplete);
        }

        private void Page_InitComplete(object sender, EventArgs e)
        {
            if (!File.Exists(FileName))
                return;
            foreach (string line in File.ReadAllLines(FileName))
            {
                int p = line.IndexOf('=');
                string key = line.Substring(0, p);
                int dot = key.LastIndexOf('.');
                WebPart part = Page.FindControl(key.Substring(0, dot)) as WebPart;
                if (part == null)
                    continue;
                PropertyInfo property = part.GetType().GetProperty(key.Substring(dot + 1));
                property.SetValue(part, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(line.Substring(p + 1)), null);
            }
        }

        internal void Save(WebPart part)
        {
            List<string> lines = new List<string>();
            if (File.Exists(FileName))
                lines.AddRange(File.ReadAllLines(FileName));
            lines.RemoveAll(l => l.StartsWith(part.UniqueID + "."));
            foreach (PropertyInfo property in part.GetType().GetProperties())
            {
                if (property.IsDefined(typeof(PersonalizableAttribute), true))
                    lines.Add(part.UniqueID + "." + property.Name + "=" + TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(part, null)));
            }
            File.WriteAllLines(FileName, lines.ToArray());
        }
    }
}
