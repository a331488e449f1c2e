/*
 * Validates a password for a user and returns a read-only collection of strings from the check.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IPasswordValidator
    {
        Task<IReadOnlyCollection<string>> ValidateAsync(UserEntity entity,string password);
    }
}
