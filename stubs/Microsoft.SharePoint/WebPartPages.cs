// Stand-in for SharePoint 2010's web part store of a page (Microsoft.SharePoint.WebPartPages), not
// SharePoint itself: each page's web parts, their types and personalizable properties are entries of
// App_Data/WebParts.xml in the site.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

namespace Microsoft.SharePoint.WebPartPages
{
    public class SPLimitedWebPartManager : IDisposable
    {
        readonly string _page;

        internal SPLimitedWebPartManager(string url, SPWeb web)
        {
            Web = web;
            Uri absolute;
            _page = (Uri.TryCreate(url, UriKind.Absolute, out absolute) ? absolute.AbsolutePath : url).ToLowerInvariant();
        }

        public SPWeb Web { get; private set; }

        public void Dispose()
        {
        }

        static string StorePath
        {
            get { return HttpContext.Current.Server.MapPath("~/App_Data/WebParts.xml"); }
        }

        internal IEnumerable<XElement> Entries(XDocument store)
        {
            return store.Root.Elements("webPart").Where(w => ((string)w.Attribute("page")).ToLowerInvariant() == _page);
        }

        public SPLimitedWebPartCollection WebParts
        {
            get { return new SPLimitedWebPartCollection(Entries(XDocument.Load(StorePath)).Select(Load).ToList()); }
        }

        static WebPart Load(XElement entry)
        {
            Type type = Type.GetType((string)entry.Attribute("type"), true);
            WebPart webPart = (WebPart)Activator.CreateInstance(type);
            webPart.ID = (string)entry.Attribute("id");
            foreach (XElement property in entry.Elements("property"))
            {
                PropertyInfo info = type.GetProperty((string)property.Attribute("name"));
                info.SetValue(webPart, TypeDescriptor.GetConverter(info.PropertyType).ConvertFromInvariantString(property.Value), null);
            }
            return webPart;
        }

        /// <summary>Stores the web part's personalizable properties; its other stored properties stay.</summary>
        public void SaveChanges(WebPart webPart)
        {
            XDocument store = XDocument.Load(StorePath);
            XElement entry = Entries(store).First(w => (string)w.Attribute("id") == webPart.ID);
            foreach (PropertyInfo info in webPart.GetType().GetProperties().Where(p => Attribute.IsDefined(p, typeof(PersonalizableAttribute))))
            {
                entry.Elements("property").Where(p => (string)p.Attribute("name") == info.Name).Remove();
                object value = info.GetValue(webPart, null);
                if (value != null)
                {
                    entry.Add(new XElement("property", new XAttribute("name", info.Name),
                        TypeDescriptor.GetConverter(info.PropertyType).ConvertToInvariantString(value)));
                }
            }
            store.Save(StorePath);
        }
    }

    public class SPLimitedWebPartCollection : IEnumerable<WebPart>
    {
        readonly List<WebPart> _webParts;

        internal SPLimitedWebPartCollection(List<WebPart> webParts)
        {
            _webParts = webParts;
        }

        public WebPart this[string storageKey]
        {
            get { return _webParts.FirstOrDefault(w => w.ID == storageKey); }
        }

        public IEnumerator<WebPart> GetEnumerator()
        {
            return _webParts.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
