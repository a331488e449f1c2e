/*
 * Wraps the Oracle managed client's factory and turns on BindByName for each OracleCommand it
 * creates. Parameters are then matched by name instead of by their order in the command.
 */
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;
using Renvevio.Infrastructure;

namespace Renvevio.Oracle.Infrastructure
{
    internal class OracleProviderFactory : DatabaseProviderFactory
    {
        public OracleProviderFactory() : base(OracleClientFactory.Instance)
        {
        }

        public override DbCommand CreateCommand()
        {
            if (ProviderFactory.CreateCommand() is OracleCommand command)
            {
                command.BindByName = true;

                return command;
            }

            // This is reached only if the factory's command is not an OracleCommand. A second
            // command is then created and returned unchanged.
            return ProviderFactory.CreateCommand();
        }
    }
}
