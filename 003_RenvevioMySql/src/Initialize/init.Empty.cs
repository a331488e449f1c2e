using Microsoft.EntityFrameworkCore.Migrations;

namespace Renvevio.MySql.Initialize
{
    public partial class init : Migration
    {
        
    }
}
