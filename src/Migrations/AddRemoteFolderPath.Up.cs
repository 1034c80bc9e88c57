/*
 * Up builds the base logbook on SQLite. It first creates the tables with no foreign keys:
 * accessories, settings, cameras, eyepieces, filters, sites and telescopes. Then come Projects,
 * which points at cameras, sites and telescopes, the tables that hang off a project, and last
 * ExposureSets, which hangs off a mosaic panel. Each table must be created after every table its
 * foreign keys name, so the order of the CreateTable calls matters. Deleting a project cascades to
 * its completed image and that image's submissions, to its mosaic panels and their exposure sets,
 * and to its observation logs. The links to cameras, sites, telescopes and filters do not cascade.
 * Indexes on the foreign-key columns close Up.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JALVOTRO.AstroPM.Migrations
{
    /// <summary>
    /// The first schema: creates the 13 tables that <c>Down</c> drops, ExposureSets.RemoteFolderPath
    /// among them.
    /// </summary>
    public partial class AddRemoteFolderPath
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every Id here uses SQLite AUTOINCREMENT, so the id of a deleted row is never reused.
            // Accessories has no foreign keys, and all of its text columns are required.
            migrationBuilder.CreateTable(
                name: "Accessories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Brand = table.Column<string>(type: "TEXT", nullable: false),
                    Model = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Accessories", x => x.Id);
                });

            // These are key-value settings with no Id column. App's startup reads one row by key
            // and treats the quick setup as done only when its Value is exactly "true"; a missing
            // row counts as not done.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The text Key is the primary key, matching HasKey in LogbookDbContext. Each
                    // setting therefore exists at most once, so changing one means updating its
                    // row, not inserting another.
                    table.PrimaryKey("PK_AppSettings", x => x.Key);
                });

            // Columns use SQLite types: bools are INTEGER 0 or 1, doubles are REAL, and DateTime
            // is TEXT because SQLite has no date type. Only SensorName and DefaultReadoutMode may
            // be null. The three binning flags are separate booleans from the DefaultBinning text,
            // and GainModesJson and ReadoutModesJson are required text.
            migrationBuilder.CreateTable(
                name: "Cameras",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Brand = table.Column<string>(type: "TEXT", nullable: false),
                    Model = table.Column<string>(type: "TEXT", nullable: false),
                    SensorWidthPx = table.Column<int>(type: "INTEGER", nullable: false),
                    SensorHeightPx = table.Column<int>(type: "INTEGER", nullable: false),
                    PixelSizeUm = table.Column<double>(type: "REAL", nullable: false),
                    SensorName = table.Column<string>(type: "TEXT", nullable: true),
                    QuantumEfficiency = table.Column<double>(type: "REAL", nullable: false),
                    DarkCurrentEPerSecAt20C = table.Column<double>(type: "REAL", nullable: false),
                    GainEPerADU = table.Column<double>(type: "REAL", nullable: false),
                    IsCooled = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsColor = table.Column<bool>(type: "INTEGER", nullable: false),
                    BitDepth = table.Column<int>(type: "INTEGER", nullable: false),
                    ReadNoiseE = table.Column<double>(type: "REAL", nullable: false),
                    FullWellCapacityE = table.Column<double>(type: "REAL", nullable: false),
                    DefaultGain = table.Column<int>(type: "INTEGER", nullable: false),
                    DefaultOffset = table.Column<int>(type: "INTEGER", nullable: false),
                    DefaultBinning = table.Column<string>(type: "TEXT", nullable: false),
                    DefaultReadoutMode = table.Column<string>(type: "TEXT", nullable: true),
                    Binning1x1 = table.Column<bool>(type: "INTEGER", nullable: false),
                    Binning2x2 = table.Column<bool>(type: "INTEGER", nullable: false),
                    Binning3x3 = table.Column<bool>(type: "INTEGER", nullable: false),
                    GainModesJson = table.Column<string>(type: "TEXT", nullable: false),
                    ReadoutModesJson = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Cameras", x => x.Id);
                });

            // A row holds only an Id and a required Name.
            migrationBuilder.CreateTable(
                name: "Eyepieces",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Eyepieces", x => x.Id);
                });

            // TelescopeId is a nullable integer with no foreign key or index, so the database does
            // not check that it names a telescope. The numeric columns cannot be null, so every
            // filter row stores a number for bandwidth, centre wavelength, thickness and default
            // exposure.
            migrationBuilder.CreateTable(
                name: "Filters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    FullName = table.Column<string>(type: "TEXT", nullable: false),
                    Brand = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    Size = table.Column<string>(type: "TEXT", nullable: true),
                    Shape = table.Column<string>(type: "TEXT", nullable: true),
                    MountType = table.Column<string>(type: "TEXT", nullable: true),
                    BandwidthNm = table.Column<double>(type: "REAL", nullable: false),
                    CenterWavelengthNm = table.Column<double>(type: "REAL", nullable: false),
                    ThicknessMm = table.Column<double>(type: "REAL", nullable: false),
                    ColorHex = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultExposureSec = table.Column<double>(type: "REAL", nullable: false),
                    DefaultOnNewProject = table.Column<bool>(type: "INTEGER", nullable: false),
                    TelescopeId = table.Column<int>(type: "INTEGER", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Filters", x => x.Id);
                });

            // Every text column is nullable, Name included. Latitude, longitude, elevation and
            // BortleClass are required REAL values, so a Bortle class can hold a fraction.
            migrationBuilder.CreateTable(
                name: "ObservingSites",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    LatitudeDeg = table.Column<double>(type: "REAL", nullable: false),
                    LongitudeDeg = table.Column<double>(type: "REAL", nullable: false),
                    ElevationM = table.Column<double>(type: "REAL", nullable: false),
                    PierName = table.Column<string>(type: "TEXT", nullable: true),
                    TimeZoneId = table.Column<string>(type: "TEXT", nullable: true),
                    BortleClass = table.Column<double>(type: "REAL", nullable: false),
                    ObservatoryType = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CustomHorizonHrz = table.Column<string>(type: "TEXT", nullable: true),
                    CustomHorizonFileName = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ObservingSites", x => x.Id);
                });

            // Unlike Cameras, every text column here is nullable, Name included, while all the
            // optical and mechanical measures are required REAL values. App's startup gallery
            // seeds add rows to this table after Migrate.
            migrationBuilder.CreateTable(
                name: "Telescopes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Brand = table.Column<string>(type: "TEXT", nullable: true),
                    Model = table.Column<string>(type: "TEXT", nullable: true),
                    ApertureMm = table.Column<double>(type: "REAL", nullable: false),
                    FocalLengthMm = table.Column<double>(type: "REAL", nullable: false),
                    ObstructionPercent = table.Column<double>(type: "REAL", nullable: false),
                    OpticalDesign = table.Column<string>(type: "TEXT", nullable: true),
                    ReducerFactor = table.Column<double>(type: "REAL", nullable: false),
                    WeightKg = table.Column<double>(type: "REAL", nullable: false),
                    LengthMm = table.Column<double>(type: "REAL", nullable: false),
                    ImageCircleMm = table.Column<double>(type: "REAL", nullable: false),
                    BackfocusMm = table.Column<double>(type: "REAL", nullable: false),
                    SpotSizeAxisUm = table.Column<double>(type: "REAL", nullable: false),
                    SpotSizeEdgeUm = table.Column<double>(type: "REAL", nullable: false),
                    FocuserTravelMm = table.Column<double>(type: "REAL", nullable: false),
                    FocuserMmPerTurn = table.Column<double>(type: "REAL", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Telescopes", x => x.Id);
                });

            // Status holds the ProjectStatus enum as an integer, which is Entity Framework Core's
            // default form for enums. The nullable planning columns, from MinTargetAltitude to
            // TwilightTypeIndex, let a project store no value of its own. ImagingSystemId has no
            // constraint or index in this schema. Images can be kept as byte arrays in BLOB
            // columns and also as file paths.
            migrationBuilder.CreateTable(
                name: "Projects",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    TargetName = table.Column<string>(type: "TEXT", nullable: true),
                    TargetType = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    CatalogNames = table.Column<string>(type: "TEXT", nullable: true),
                    RaHours = table.Column<double>(type: "REAL", nullable: false),
                    DecDegrees = table.Column<double>(type: "REAL", nullable: false),
                    FieldOfViewArcmin = table.Column<double>(type: "REAL", nullable: false),
                    RotationDeg = table.Column<double>(type: "REAL", nullable: false),
                    PanelRows = table.Column<int>(type: "INTEGER", nullable: false),
                    PanelColumns = table.Column<int>(type: "INTEGER", nullable: false),
                    PanelOverlapPercent = table.Column<double>(type: "REAL", nullable: false),
                    MinTargetAltitude = table.Column<double>(type: "REAL", nullable: true),
                    MinTimeOnTargetHrs = table.Column<double>(type: "REAL", nullable: true),
                    MoonAvoidanceEnabled = table.Column<bool>(type: "INTEGER", nullable: true),
                    MoonSeparationDeg = table.Column<double>(type: "REAL", nullable: true),
                    MoonAvoidanceWidthDays = table.Column<double>(type: "REAL", nullable: true),
                    MoonRelaxScale = table.Column<double>(type: "REAL", nullable: true),
                    MoonMinAltitude = table.Column<double>(type: "REAL", nullable: true),
                    MoonMaxAltitude = table.Column<double>(type: "REAL", nullable: true),
                    NightModeEnabled = table.Column<bool>(type: "INTEGER", nullable: true),
                    TwilightTypeIndex = table.Column<int>(type: "INTEGER", nullable: true),
                    TelescopeId = table.Column<int>(type: "INTEGER", nullable: true),
                    CameraId = table.Column<int>(type: "INTEGER", nullable: true),
                    ObservingSiteId = table.Column<int>(type: "INTEGER", nullable: true),
                    ImagingSystemId = table.Column<int>(type: "INTEGER", nullable: true),
                    ThumbnailPng = table.Column<byte[]>(type: "BLOB", nullable: true),
                    FinalImagePng = table.Column<byte[]>(type: "BLOB", nullable: true),
                    ReferenceImagePng = table.Column<byte[]>(type: "BLOB", nullable: true),
                    FinalImagePath = table.Column<string>(type: "TEXT", nullable: true),
                    ReferenceImagePath = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    IsFavorite = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsImported = table.Column<bool>(type: "INTEGER", nullable: false),
                    CompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Projects", x => x.Id);
                    // None of the three equipment links sets onDelete. While SQLite enforces
                    // foreign keys, a camera, site or telescope still named by a project cannot be
                    // deleted, and the project's link is not cleared.
                    table.ForeignKey(
                        name: "FK_Projects_Cameras_CameraId",
                        column: x => x.CameraId,
                        principalTable: "Cameras",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Projects_ObservingSites_ObservingSiteId",
                        column: x => x.ObservingSiteId,
                        principalTable: "ObservingSites",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Projects_Telescopes_TelescopeId",
                        column: x => x.TelescopeId,
                        principalTable: "Telescopes",
                        principalColumn: "Id");
                });

            // ProjectId is required, and the unique index at the end of Up allows one row per
            // project. Together they give the one-to-one relationship that LogbookDbContext
            // declares.
            migrationBuilder.CreateTable(
                name: "CompletedImages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    ImageFilePath = table.Column<string>(type: "TEXT", nullable: true),
                    ThumbnailFilePath = table.Column<string>(type: "TEXT", nullable: true),
                    TotalIntegrationSec = table.Column<double>(type: "REAL", nullable: false),
                    TotalSubFrames = table.Column<int>(type: "INTEGER", nullable: false),
                    ProcessingSoftware = table.Column<string>(type: "TEXT", nullable: false),
                    ProcessingNotes = table.Column<string>(type: "TEXT", nullable: false),
                    CompletedDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompletedImages", x => x.Id);
                    // This link cascades: deleting a project deletes its completed image, and
                    // through the cascade on ImageSubmissions, that image's submissions too.
                    table.ForeignKey(
                        name: "FK_CompletedImages_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row is one mosaic panel of a project, numbered by PanelIndex. It has its own
            // RA, Dec and rotation, next to the project's PanelRows, PanelColumns and centre
            // coordinates.
            migrationBuilder.CreateTable(
                name: "MosaicPanels",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    PanelIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    Label = table.Column<string>(type: "TEXT", nullable: true),
                    RaHours = table.Column<double>(type: "REAL", nullable: false),
                    DecDegrees = table.Column<double>(type: "REAL", nullable: false),
                    RotationDeg = table.Column<double>(type: "REAL", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MosaicPanels", x => x.Id);
                    // This link cascades: deleting a project deletes its panels. Each panel's
                    // exposure sets then follow through the cascade on ExposureSets.MosaicPanelId.
                    table.ForeignKey(
                        name: "FK_MosaicPanels_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row is one observing session of a project. SessionDate is required. StartTime
            // and EndTime are TimeSpan values stored as text and may be null, as may every weather
            // reading.
            migrationBuilder.CreateTable(
                name: "ObservationLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StartTime = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    EndTime = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    SeeingArcSec = table.Column<double>(type: "REAL", nullable: true),
                    TransparencyPercent = table.Column<double>(type: "REAL", nullable: true),
                    SqmReading = table.Column<double>(type: "REAL", nullable: true),
                    TemperatureC = table.Column<double>(type: "REAL", nullable: true),
                    HumidityPercent = table.Column<double>(type: "REAL", nullable: true),
                    WeatherNotes = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ObservationLogs", x => x.Id);
                    // This link cascades: a project's observation logs are deleted with it.
                    table.ForeignKey(
                        name: "FK_ObservationLogs_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A row holds only its key and the CompletedImageId it belongs to, so this table must
            // come after CompletedImages.
            migrationBuilder.CreateTable(
                name: "ImageSubmissions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompletedImageId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImageSubmissions", x => x.Id);
                    // This link cascades: deleting a completed image, directly or through its
                    // project, deletes its submissions.
                    table.ForeignKey(
                        name: "FK_ImageSubmissions_CompletedImages_CompletedImageId",
                        column: x => x.CompletedImageId,
                        principalTable: "CompletedImages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each set belongs to one panel, and FilterId is optional. The planned, acquired,
            // accepted, remote acquired, inspected and unsynced counts are all required integers,
            // as are BinningX and BinningY. SubsFolderPath and RemoteFolderPath are required text.
            // MoonAvoidanceProfileId has no constraint here; AddImagingSystemsAndPlans links it to
            // MoonAvoidanceProfiles.
            migrationBuilder.CreateTable(
                name: "ExposureSets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MosaicPanelId = table.Column<int>(type: "INTEGER", nullable: false),
                    FilterId = table.Column<int>(type: "INTEGER", nullable: true),
                    ExposureLengthSec = table.Column<double>(type: "REAL", nullable: false),
                    PlannedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    AcquiredCount = table.Column<int>(type: "INTEGER", nullable: false),
                    AcceptedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Gain = table.Column<int>(type: "INTEGER", nullable: false),
                    Offset = table.Column<int>(type: "INTEGER", nullable: false),
                    AvoidLunar = table.Column<bool>(type: "INTEGER", nullable: false),
                    MoonAvoidanceProfileId = table.Column<int>(type: "INTEGER", nullable: true),
                    RemoteAcquiredCount = table.Column<int>(type: "INTEGER", nullable: false),
                    RemoteScannedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    InspectedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    UnsyncedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    BinningX = table.Column<int>(type: "INTEGER", nullable: false),
                    BinningY = table.Column<int>(type: "INTEGER", nullable: false),
                    ReadoutMode = table.Column<string>(type: "TEXT", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    SubsFolderPath = table.Column<string>(type: "TEXT", nullable: false),
                    RemoteFolderPath = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExposureSets", x => x.Id);
                    // This link does not cascade: a filter still used by an exposure set cannot be
                    // deleted, and FilterId is not cleared for it.
                    table.ForeignKey(
                        name: "FK_ExposureSets_Filters_FilterId",
                        column: x => x.FilterId,
                        principalTable: "Filters",
                        principalColumn: "Id");
                    // This cascade from the panel is the last step of the chain that starts with a
                    // deleted project.
                    table.ForeignKey(
                        name: "FK_ExposureSets_MosaicPanels_MosaicPanelId",
                        column: x => x.MosaicPanelId,
                        principalTable: "MosaicPanels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // unique: true means a second CompletedImages row with the same ProjectId is refused.
            // For example, if project 7 already has an image, inserting another image for project
            // 7 fails. Replacing the image therefore means updating or deleting the existing row
            // first.
            migrationBuilder.CreateIndex(
                name: "IX_CompletedImages_ProjectId",
                table: "CompletedImages",
                column: "ProjectId",
                unique: true);

            // The remaining indexes are not unique, because a project has many panels and logs and
            // a panel or filter has many sets. Each covers one foreign-key column, so loading
            // children and checking deletes need no full scan.
            migrationBuilder.CreateIndex(
                name: "IX_ExposureSets_FilterId",
                table: "ExposureSets",
                column: "FilterId");

            // The cascade from MosaicPanels uses this index to find a deleted panel's exposure
            // sets.
            migrationBuilder.CreateIndex(
                name: "IX_ExposureSets_MosaicPanelId",
                table: "ExposureSets",
                column: "MosaicPanelId");

            // The cascade from CompletedImages uses this index to reach the submissions of a
            // deleted image.
            migrationBuilder.CreateIndex(
                name: "IX_ImageSubmissions_CompletedImageId",
                table: "ImageSubmissions",
                column: "CompletedImageId");

            migrationBuilder.CreateIndex(
                name: "IX_MosaicPanels_ProjectId",
                table: "MosaicPanels",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_ObservationLogs_ProjectId",
                table: "ObservationLogs",
                column: "ProjectId");

            // The three equipment links of Projects are indexed here. ImagingSystemId gets its
            // index only in AddImagingSystemsAndPlans.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_CameraId",
                table: "Projects",
                column: "CameraId");

            migrationBuilder.CreateIndex(
                name: "IX_Projects_ObservingSiteId",
                table: "Projects",
                column: "ObservingSiteId");

            migrationBuilder.CreateIndex(
                name: "IX_Projects_TelescopeId",
                table: "Projects",
                column: "TelescopeId");
        }
    }
}
