namespace Renvevio.Repository
{
    using Renvevio.Interfaces;

    /// <summary>
    /// OrganizationRepository class
    /// </summary>
    public partial class OrganizationRepository : RepositoryBase, IOrganizationRepository
    {
#if REPEATED_PIECE // repeat of OrgUnitType in OrganizationRepository.UnitTree.cs
        /// <summary>
        /// Tells department entries from user entries when reading the company directory.
        /// </summary>
        private enum OrgUnitType
        {
            Dept = 0,
            /// <summary>
            /// Takes the value 1, following Dept = 0.
            /// </summary>
            User
        }
#endif
    }
}
