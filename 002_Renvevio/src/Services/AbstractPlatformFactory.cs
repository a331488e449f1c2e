/*
 * Chooses a platform object from the operating system the process is running on. Only Windows
 * produces an instance; macOS, FreeBSD, Linux and any unmatched system return null, so every
 * caller of Create must handle a null result.
 */
using System.Runtime.InteropServices;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class AbstractPlatformFactory:IAbstractPlatformFactory
    {
        public IAbstractPlatform Create()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return null;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            {
                return null;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return null;
            }

            // Windows is checked last, after the three systems that return null.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var platform = new Win32Platfrom();
                return platform;
            }

            return null;
        }
    }
}
