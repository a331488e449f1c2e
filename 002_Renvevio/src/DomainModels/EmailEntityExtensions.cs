/*
 * Gives an email entity's sender name, falling back to "noreply".
 */
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Internal;
using System.ComponentModel.DataAnnotations.Schema;
using Renvevio.DomainModels;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels
{
    public static class EmailEntityExtensions
    {
        public static string Name(this EmailEntity entity)
        {
            // Only null or empty names fall back; a whitespace-only name is returned as it is.
            if (!string.IsNullOrEmpty(entity.Name))
            {
                return entity.Name;
            }
            return DefaultName;
        }

        /// <summary>
        /// Shared by every call as the fallback name.
        /// </summary>
        private static string DefaultName = "noreply";
    }
}
