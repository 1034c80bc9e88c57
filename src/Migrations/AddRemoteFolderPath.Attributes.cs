using Microsoft.EntityFrameworkCore.Metadata;


using Microsoft.EntityFrameworkCore.Infrastructure;
using JALVOTRO.AstroPM.Data;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JALVOTRO.AstroPM.Migrations
{
    [DbContext(typeof(LogbookDbContext))]
    [Migration("20260324134824_AddRemoteFolderPath")]
    public partial class AddRemoteFolderPath : Migration
    {
    }
}
