/*
 * Reverts the schema by dropping thirteen tables in a fixed sequence through Entity Framework
 * Core's migration builder, deleting their data with them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace JALVOTRO.AstroPM.Migrations;

/// <inheritdoc />
public partial class AddRemoteFolderPath : Migration
{
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run in the listed order, so any table another still references by foreign key
            // must stay below the table that references it.
            migrationBuilder.DropTable(
                name: "Accessories");

            migrationBuilder.DropTable(
                name: "AppSettings");

            migrationBuilder.DropTable(
                name: "ExposureSets");

            migrationBuilder.DropTable(
                name: "Eyepieces");

            migrationBuilder.DropTable(
                name: "ImageSubmissions");

            migrationBuilder.DropTable(
                name: "ObservationLogs");

            migrationBuilder.DropTable(
                name: "Filters");

            migrationBuilder.DropTable(
                name: "MosaicPanels");

            migrationBuilder.DropTable(
                name: "CompletedImages");

            // Projects, Cameras, ObservingSites and Telescopes come last, after every table
            // dropped above them.
            migrationBuilder.DropTable(
                name: "Projects");

            migrationBuilder.DropTable(
                name: "Cameras");

            migrationBuilder.DropTable(
                name: "ObservingSites");

            // Telescopes is the final drop, and Down recreates nothing.
            migrationBuilder.DropTable(
                name: "Telescopes");
        }
    }
