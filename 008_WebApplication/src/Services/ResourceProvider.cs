/*
 * Looks up named strings in the CoreStrings resources embedded in this assembly through one shared
 * static ResourceManager. A name that is not found yields null.
 */
using System.Reflection;
using System.Resources;
using Renvevio.Interfaces;

namespace WebApplication.Services
{
    public class ResourceProvider : IResourceProvider
    {
        private static readonly ResourceManager ResourceManager
            = new ResourceManager("WebApplication.Properties.CoreStrings", typeof(ResourceProvider).GetTypeInfo().Assembly);

        public string GetString(string nanme)
        {
            return ResourceManager?.GetString(nanme);
        }
    }
}
