/*
 * Manages authentication schemes identified by one or more names, through async lookup, try-add
 * and removal, and derives a scheme name from names or from a scheme.
 */
using Microsoft.AspNetCore.Authentication;
using System.Threading.Tasks;

namespace Renvevio.Interfaces
{
    public interface IExtAuthenticationSchemeProvider
    {
        Task<AuthenticationScheme> GetSchemeAsync(params string[] names);

        bool TryAddScheme(AuthenticationScheme scheme);

        void RemoveScheme(params string[] names);

        string SchemeName(params string[] names);

        string SchemeName(AuthenticationScheme scheme);
    }
}
