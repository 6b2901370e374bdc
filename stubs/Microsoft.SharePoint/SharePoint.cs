// Stand-in for SharePoint 2010's site objects (Microsoft.SharePoint), not SharePoint itself. On the
// administration side a site collection lives in farm.xml (see Administration.cs); on the web side
// SPContext gives the current request's site and web, whose pages keep their web parts in
// App_Data/WebParts.xml (see WebPartPages.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        readonly Guid _id;

        /// <summary>Opens the site collection of the farm whose URL is given.</summary>
        public SPSite(string requestUrl)
        {
            // Only a site whose url attribute equals the given URL, ignoring case and trailing
            // slashes, is found, unlike SharePoint, which opens the site collection containing any
            // URL under it.
            XElement site = FarmFile.Load().Root.Descendants("site")
                .FirstOrDefault(s => string.Equals(((string)s.Attribute("url")).TrimEnd('/'), requestUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (site == null)
                throw new System.IO.FileNotFoundException("The Web application at " + requestUrl + " could not be found.");
            _id = (Guid)site.Attribute("id");
            Url = (string)site.Attribute("url");
        }

        internal SPSite(Guid id)
        {
            _id = id;
        }

        public Guid ID { get { return _id; } }
        public string Url { get; private set; }
        public bool AllowUnsafeUpdates { get; set; }

        public SPWebApplication WebApplication
        {
            get { return new SPWebApplication(FarmFile.Site(FarmFile.Load(), _id).Parent); }
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(_id); }
        }

        /// <summary>
        /// Does nothing in this stub, unlike SharePoint, where disposing an SPSite releases its
        /// resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPFeature
    {
        public Guid DefinitionId { get; internal set; }
    }

    /// <summary>The features activated on a site collection of the farm file.</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        readonly Guid _siteId;

        internal SPFeatureCollection(Guid siteId)
        {
            _siteId = siteId;
        }

        public SPFeature Add(Guid featureId, bool force)
        {
            var farm = FarmFile.Load();
            XElement site = FarmFile.Site(farm, _siteId);
            if (!site.Elements("feature").Any(f => (Guid)f.Attribute("id") == featureId))
                site.Add(new XElement("feature", new XAttribute("id", featureId)));
            else if (!force)
                throw new InvalidOperationException("Feature " + featureId + " is already activated.");
            FarmFile.Save(farm);
            return new SPFeature { DefinitionId = featureId };
        }

        public void Remove(Guid featureId)
        {
            var farm = FarmFile.Load();
            FarmFile.Site(farm, _siteId).Elements("feature").Where(f => (Guid)f.Attribute("id") == featureId).Remove();
            FarmFile.Save(farm);
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            return FarmFile.Site(FarmFile.Load(), _siteId).Elements("feature")
                .Select(f => new SPFeature { DefinitionId = (Guid)f.Attribute("id") }).ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The site and web of the current request; their IDs follow from the application's path.</summary>
    public class SPContext
    {
        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : new SPContext(); }
        }

        static Guid IdOf(string name)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
        }

        public SPSite Site
        {
            get { return new SPSite(IdOf("site:" + HttpRuntime.AppDomainAppVirtualPath)); }
        }

        public SPWeb Web
        {
            get { return new SPWeb(IdOf("web:" + HttpRuntime.AppDomainAppVirtualPath)); }
        }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(Guid id)
        {
            ID = id;
        }

        public Guid ID { get; private set; }
        public bool AllowUnsafeUpdates { get; set; }

        public SPFile GetFile(string strUrl)
        {
            return new SPFile(strUrl, ID);
        }

        /// <summary>
        /// Empty in this stub, unlike SharePoint, where disposing an SPWeb frees its resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPFile
    {
        readonly string _url;
        readonly Guid _webId;

        internal SPFile(string url, Guid webId)
        {
            _url = url;
            _webId = webId;
        }

        /// <summary>The page's web part manager, with a web object of its own.</summary>
        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            // The scope argument is ignored here, unlike SharePoint, where it chooses shared or
            // per-user personalization.
            return new SPLimitedWebPartManager(_url, new SPWeb(_webId));
        }
    }
}
