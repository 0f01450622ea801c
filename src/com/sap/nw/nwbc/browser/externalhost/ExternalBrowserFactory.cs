/*
 * Turns a browser class description into a new IWebBrowserCtrl instance. A description of the form
 * type|assembly is loaded directly. Otherwise the factory scans a fixed list of assemblies for
 * types implementing the interface and takes the first whose lowercase name contains the requested
 * name. When nothing can be built, it retries once with the IeBrowserCtrl class name.
 */
using System.Reflection;
using System;
using System.Collections.Generic;

using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.browser.externalhost
{
    class ExternalBrowserFactory
    {
        /// <summary>
        /// Maps each lowercase simple type name to its type; rebuilt on every name search.
        /// </summary>
        Dictionary<string, Type> _browsers;
        private static ExternalBrowserFactory _instance = null;
        private const string IE_CTRL_CLASSNAME = "IeBrowserCtrl";
        private static readonly string[] BrowserAssemblyNames = new string[] { "NwbcBrowserIE", "NwbcBrowserEdge" };

        public static ExternalBrowserFactory Instance
        {
            get
            {
                // Created on first use.
                return _instance ?? (_instance = new ExternalBrowserFactory());
            }
        }

        private ExternalBrowserFactory()
        {
        }

        /// <summary>
        /// For example, "Ns.MyCtrl|MyAssembly" loads MyAssembly and asks it for Ns.MyCtrl by full
        /// name. A one-part description, or a failed load, goes to the name search with the first
        /// part lowercased. Activator needs a public parameterless constructor, and a type that is
        /// not an IWebBrowserCtrl yields null through the as cast.
        /// </summary>
        public IWebBrowserCtrl CreateBrowser(string classDesc)
        {
            IWebBrowserCtrl instance = null;
            Type typeToCreate = null;

            string[] classDescArray = classDesc?.Split('|');
            if (classDescArray != null && classDescArray.Length == 2)
            {
                try
                {
                    // load browser type from assembly
                    typeToCreate = Assembly.Load(classDescArray[1])?.GetType(classDescArray[0]);
                }
                catch { }
            }

            try
            {
                // A null classDesc throws here. The exception is caught without logging because
                // typeToCreate is still null, and the call falls through to the IE fallback.
                if (typeToCreate == null) // fallback to basic search
                    typeToCreate = GetTypeToCreate(classDescArray[0].ToLowerInvariant());

                if (typeToCreate != null)
                {
                    instance = Activator.CreateInstance(typeToCreate) as IWebBrowserCtrl;
                }
            }
            catch (Exception e)
            {
                // A failure to find a type stays silent; only a failure to instantiate a type that
                // was found is logged.
                if (typeToCreate != null)
                {
                    Log<Ambits.Browser>.Warn(e.Message + "\nNot able to create an instance of the browser class: " + classDesc);
                }
            }
            if (instance == null)
            {
                // The retry's description contains IeBrowserCtrl, so if the fallback fails as
                // well, it returns null instead of recursing again.
                if ((classDesc ?? "").Contains(IE_CTRL_CLASSNAME) == false)
                {
                    Log<Ambits.Browser>.Warn($"Falling back to browser control class '{IE_CTRL_CLASSNAME}'.");
                    instance = CreateBrowser(IE_CTRL_CLASSNAME);
                }
            }

            return instance;
        }

        private Type GetTypeToCreate(string browserName)
        {
            LoadAssembliesAndGetTypes();

            // Returns the first match in dictionary enumeration order; the test is a substring
            // match, so "ctrl" would match any type whose name contains it.
            foreach (var browser in _browsers)
            {
                if (browser.Key.Contains(browserName))
                {
                    return browser.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Assemblies that fail to load are skipped without logging.
        /// </summary>
        private void LoadAssembliesAndGetTypes()
        {
            _browsers = new Dictionary<string, Type>();
            foreach (string assemblyName in BrowserAssemblyNames)
            {
                try
                {
                    var assembly = Assembly.Load(assemblyName);
                    AddTypesFromAssembly(assembly);
                }
                catch (Exception) { }
            }
        }

        private void AddTypesFromAssembly(Assembly assembly)
        {
            if (assembly != null)
            {
                // If GetTypes throws, or two types share a lowercase name so that Add throws, the
                // exception ends the scan of this assembly and the caller swallows it, keeping
                // only the types added before that point.
                var types = assembly.GetTypes();
                foreach (Type t in types)
                {
                    if (t.GetInterface(typeof(IWebBrowserCtrl).ToString()) != null)
                    {
                        _browsers.Add(t.Name.ToLowerInvariant(), t);
                    }
                }
            }
        }
    }
}
