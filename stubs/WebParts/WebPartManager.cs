// Stand-in for ASP.NET's WebPartManager, compiled into TelvoTor.dll off Windows, where Mono's
// System.Web has none. Like SharePoint's personalization store, it keeps the [Personalizable]
// properties that a part changed before marking itself dirty (in App_Data/Personalization_ID.xml)
// and applies them again on the next request, after the page's own settings.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager : Control
    {
        readonly Dictionary<WebPart, Dictionary<string, string>> applied = new Dictionary<WebPart, Dictionary<string, string>>();

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return (WebPartManager)page.Items[typeof(WebPartManager)];
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
            Page.InitComplete += delegate
            {
                foreach (WebPart part in Parts(Page))
                {
                    foreach (KeyValuePair<string, string> stored in Stored(part))
                    {
                        PropertyInfo property = part.GetType().GetProperty(stored.Key);
                        property.SetValue(part, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(stored.Value), null);
                    }
                    applied[part] = Values(part);
                }
            };
        }

        /// <summary>
        /// Saves at once to the part's file the values changed since the request began, merged over
        /// those stored before; ASP.NET's manager only marks the state dirty and saves it later
        /// through its personalization provider.
        /// </summary>
        internal void SetPersonalizationDirty(WebPart part)
        {
            Dictionary<string, string> stored = Stored(part);
            foreach (KeyValuePair<string, string> value in Values(part))
            {
                if (value.Value != applied[part][value.Key])
                    stored[value.Key] = value.Value;
            }
            new XElement("Part", stored.Select(s => new XAttribute(s.Key, s.Value))).Save(FileOf(part));
        }

        static IEnumerable<WebPart> Parts(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is WebPart)
                    yield return (WebPart)control;
                foreach (WebPart part in Parts(control))
                    yield return part;
            }
        }

        static Dictionary<string, string> Values(WebPart part)
        {
            return part.GetType().GetProperties()
                .Where(p => p.IsDefined(typeof(PersonalizableAttribute), true))
                .ToDictionary(p => p.Name, p => TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(p.GetValue(part, null)));
        }

        static Dictionary<string, string> Stored(WebPart part)
        {
            string file = FileOf(part);
            return File.Exists(file)
                ? XElement.Load(file).Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)
                : new Dictionary<string, string>();
        }

        static string FileOf(WebPart part)
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "Personalization_" + part.ID + ".xml");
        }
    }
}
