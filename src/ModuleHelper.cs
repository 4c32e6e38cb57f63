/*
 * Builds absolute URLs to files in this add-on's module folder and finds the add-on's shell module
 * registration. MyModulePath gives the module root as a site-relative path.
 * ResolveUrlFromModulePath joins that path to the current site's URL, first removing the site's
 * own virtual path so it does not appear twice.
 */
using System;
using System.Reflection;
using System.Web;
using EPiServer;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Modules;

namespace EPiServer.OfficePublish
{
    public class ModuleHelper
    {
        public static string MyModulePath
        {
            get { return Paths.ToResource(typeof(ModuleHelper), string.Empty); }
        }

        public static string ResolveUrlFromModulePath(string relativePath)
        {
            string myModulePath = MyModulePath;
            string path = Web.SiteDefinition.Current.SiteUrl.AbsolutePath;

            // Example: a site under "/sub/" gives a module path like "/sub/modules/X/", which
            // becomes "modules/X/" before it is combined with the site URL. A root site trims to
            // empty and is left unchanged.
            if (!string.IsNullOrEmpty(path.TrimStart(new char[] { '/' })))
            {
                myModulePath = myModulePath.Replace(path, string.Empty);
            }

            return UriSupport.Combine(Web.SiteDefinition.Current.SiteUrl.ToString(), UriSupport.Combine(myModulePath, relativePath));
        }

        public static string ResolveUrlFromModulePath(string format, params object[] args)
        {
            return ResolveUrlFromModulePath(string.Format(format, args));
        }

        public static ShellModule GetShellModule()
        {
            ModuleTable moduleTable = ServiceLocator.Current.GetInstance<ModuleTable>();
            // Yields null when the executing assembly is not registered as a module.
            return moduleTable.GetModuleOrDefault(Assembly.GetExecutingAssembly());
        }

    }
}
