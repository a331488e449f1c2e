using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.Migrations
{
    public partial class Update330 : Migration
    {
        /// <summary>
        /// EF Core instantiates migrations through this parameterless constructor; it needs no
        /// setup.
        /// </summary>
        public Update330()
        {
        }
    }
}
