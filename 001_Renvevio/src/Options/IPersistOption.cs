/*
 * Declares one asynchronous persist operation whose task result is an Exception.
 */
using System;
using System.Threading.Tasks;

namespace Renvevio.Options
{
    public interface IPersistOption
    {
        Task<Exception> PersistAsync();
    }
}
