using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace Renvevio.Oracle.Initialize
{
    [DbContext(typeof(OracleInitializeContext))]
    partial class OracleInitializeContextModelSnapshot : ModelSnapshot
    {
    }
}
