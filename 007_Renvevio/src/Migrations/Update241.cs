namespace Renvevio.Migrations {
    using Microsoft.EntityFrameworkCore.Migrations;

    public partial class Update241 : Migration {
    }
}
