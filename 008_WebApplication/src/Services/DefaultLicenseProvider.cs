/*
 * Supplies the license text embedded in the application's resources, with a fixed priority of 0.
 */
using Renvevio.Interfaces;
using WebApplication.Properties;

namespace WebApplication.Services
{
    public class DefaultLicenseProvider : ILicenseProvider
    {
        public string License { get { return Resources.internalLicense; } }
        public int Priority => 0;
    }
}
