/*
 * Builds the initial MySQL schema for AppDbContext: each table in utf8mb4, with the foreign keys
 * and indexes the model defines, plus the seeded permissions, roles, role grants and first user.
 * Up creates each referenced table before any table that points at it. It inserts the seed rows
 * once all tables exist and adds the non-key indexes last. Down drops the tables in an order where
 * no dropped table is still referenced. Column types follow the model: decimal(18,4) for amounts,
 * longtext for unbounded strings, char(36) for Guid, tinyint(1) for bool and int for enums.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace TallyInsightPro.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Sets the database default character set to utf8mb4, so text can hold any Unicode
            // character, including four-byte ones. Each table and string column repeats the
            // annotation, so the choice holds even where the database default differs.
            migrationBuilder.AlterDatabase()
                .Annotation("MySql:CharSet", "utf8mb4");

            // AuditLogs stands alone. UserId is a nullable int with no foreign key, so audit rows
            // outlive a deleted user and may name no user at all. Action holds AuditAction as an
            // int.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    AuditLogId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    UserId = table.Column<int>(type: "int", nullable: true),
                    Action = table.Column<int>(type: "int", nullable: false),
                    EntityName = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EntityId = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ChangesJson = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // Single-column primary key; the IdentityColumn annotation makes it
                    // AUTO_INCREMENT, so inserts leave AuditLogId to MySQL. The same pattern
                    // repeats for every table with a single id.
                    table.PrimaryKey("PK_AuditLogs", x => x.AuditLogId);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Companies is the root of the mirrored data: ten tables below point at CompanyId with
            // cascading deletes. TallyGuid is char(36) under ascii_general_ci, a case-insensitive
            // collation, so GUID strings that differ only in letter case compare equal.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    CompanyId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    TallyGuid = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    FinancialYearFrom = table.Column<DateOnly>(type: "date", nullable: false),
                    FinancialYearTo = table.Column<DateOnly>(type: "date", nullable: false),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    // Companies has no foreign keys of its own. IsActive has no column default, so
                    // each insert must supply it, and the entity starts it as true.
                    table.PrimaryKey("PK_Companies", x => x.CompanyId);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Dashboards.OwnerUserId has no foreign key, so the database does not check it against
            // Users. LayoutJson has no column default; the entity starts it as "{}".
            migrationBuilder.CreateTable(
                name: "Dashboards",
                columns: table => new
                {
                    DashboardId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    OwnerUserId = table.Column<int>(type: "int", nullable: false),
                    LayoutJson = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Dashboards", x => x.DashboardId);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Code is varchar(100) rather than longtext because the unique index
            // IX_Permissions_Code, created near the end, needs a bounded column in MySQL.
            migrationBuilder.CreateTable(
                name: "Permissions",
                columns: table => new
                {
                    PermissionId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Code = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // PermissionId is AUTO_INCREMENT, yet the seed below writes ids 1 to 9
                    // directly.
                    table.PrimaryKey("PK_Permissions", x => x.PermissionId);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Reports has no foreign keys. ReportTemplateId and GeneratedByUserId are plain ints,
            // so a template or user can be deleted while report rows still name it. GeneratedAt
            // stays null until the row is marked generated.
            migrationBuilder.CreateTable(
                name: "Reports",
                columns: table => new
                {
                    ReportId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    ReportTemplateId = table.Column<int>(type: "int", nullable: false),
                    GeneratedByUserId = table.Column<int>(type: "int", nullable: false),
                    ParametersJson = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    GeneratedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reports", x => x.ReportId);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // ReportTemplates keeps the whole definition as longtext JSON. CreatedByUserId is not
            // tied to an existing user either.
            migrationBuilder.CreateTable(
                name: "ReportTemplates",
                columns: table => new
                {
                    ReportTemplateId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: false),
                    DefinitionJson = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportTemplates", x => x.ReportTemplateId);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Roles must exist before Users and RolePermissions, which both reference RoleId.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    RoleId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.RoleId);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // CostCentres is the first company-owned table here, so Companies must already exist.
            // CostCategoryId is a nullable int with no foreign key.
            migrationBuilder.CreateTable(
                name: "CostCentres",
                columns: table => new
                {
                    CostCentreId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CompanyId = table.Column<int>(type: "int", nullable: false),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CostCategoryId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CostCentres", x => x.CostCentreId);
                    // Cascade: deleting a company deletes its cost centres. The same cascading
                    // link to Companies repeats for each company-owned table below.
                    table.ForeignKey(
                        name: "FK_CostCentres_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "CompanyId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Godowns carries the same company link. VoucherEntries later references GodownId with
            // no delete action.
            migrationBuilder.CreateTable(
                name: "Godowns",
                columns: table => new
                {
                    GodownId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CompanyId = table.Column<int>(type: "int", nullable: false),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Godowns", x => x.GodownId);
                    table.ForeignKey(
                        name: "FK_Godowns_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "CompanyId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // ParentGroupId is a nullable int with no foreign key, so the database does not check
            // the group hierarchy. Nature holds AccountNature as a nullable int. AlterId is bigint
            // to match the long property.
            migrationBuilder.CreateTable(
                name: "Groups",
                columns: table => new
                {
                    GroupId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CompanyId = table.Column<int>(type: "int", nullable: false),
                    TallyGuid = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ParentGroupId = table.Column<int>(type: "int", nullable: true),
                    Nature = table.Column<int>(type: "int", nullable: true),
                    AlterId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Groups", x => x.GroupId);
                    table.ForeignKey(
                        name: "FK_Groups_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "CompanyId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // StockGroups stores TallyGuid as a typed char(36) Guid like Companies, unlike the
            // longtext TallyGuid of Groups, Ledgers, StockItems and Vouchers. ParentStockGroupId
            // has no foreign key.
            migrationBuilder.CreateTable(
                name: "StockGroups",
                columns: table => new
                {
                    StockGroupId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CompanyId = table.Column<int>(type: "int", nullable: false),
                    TallyGuid = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ParentStockGroupId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockGroups", x => x.StockGroupId);
                    table.ForeignKey(
                        name: "FK_StockGroups_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "CompanyId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // SyncHistories holds SyncType as an int, and CompletedAt is nullable.
            migrationBuilder.CreateTable(
                name: "SyncHistories",
                columns: table => new
                {
                    SyncHistoryId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CompanyId = table.Column<int>(type: "int", nullable: false),
                    SyncType = table.Column<int>(type: "int", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CompletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    RecordsSynced = table.Column<int>(type: "int", nullable: false),
                    ErrorMessage = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // The sync log is company-owned, so deleting a company also deletes its sync
                    // history.
                    table.PrimaryKey("PK_SyncHistories", x => x.SyncHistoryId);
                    table.ForeignKey(
                        name: "FK_SyncHistories_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "CompanyId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Units needs both Symbol and Name. StockItems later points BaseUnitId here.
            migrationBuilder.CreateTable(
                name: "Units",
                columns: table => new
                {
                    UnitId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CompanyId = table.Column<int>(type: "int", nullable: false),
                    Symbol = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Units", x => x.UnitId);
                    table.ForeignKey(
                        name: "FK_Units_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "CompanyId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // VoucherTypes must exist before Vouchers, whose VoucherTypeId cascades from here.
            // Deleting a voucher type therefore deletes its vouchers, and through them their
            // entries and GST details.
            migrationBuilder.CreateTable(
                name: "VoucherTypes",
                columns: table => new
                {
                    VoucherTypeId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CompanyId = table.Column<int>(type: "int", nullable: false),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AffectsStock = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VoucherTypes", x => x.VoucherTypeId);
                    table.ForeignKey(
                        name: "FK_VoucherTypes_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "CompanyId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Widgets depends only on Dashboards. WidgetType holds the enum as an int (Metric 0,
            // Table 1), and Position is a plain int.
            migrationBuilder.CreateTable(
                name: "Widgets",
                columns: table => new
                {
                    WidgetId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    DashboardId = table.Column<int>(type: "int", nullable: false),
                    WidgetType = table.Column<int>(type: "int", nullable: false),
                    Title = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ConfigJson = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Position = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Widgets", x => x.WidgetId);
                    // Cascade: deleting a dashboard deletes its widgets.
                    table.ForeignKey(
                        name: "FK_Widgets_Dashboards_DashboardId",
                        column: x => x.DashboardId,
                        principalTable: "Dashboards",
                        principalColumn: "DashboardId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // RolePermissions has no identity column: the pair (RoleId, PermissionId) is the
            // primary key, so granting the same permission to a role twice fails on insert.
            migrationBuilder.CreateTable(
                name: "RolePermissions",
                columns: table => new
                {
                    RoleId = table.Column<int>(type: "int", nullable: false),
                    PermissionId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RolePermissions", x => new { x.RoleId, x.PermissionId });
                    table.ForeignKey(
                        name: "FK_RolePermissions_Permissions_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "Permissions",
                        principalColumn: "PermissionId",
                        onDelete: ReferentialAction.Cascade);
                    // Both keys cascade, so deleting either the role or the permission removes the
                    // grant.
                    table.ForeignKey(
                        name: "FK_RolePermissions_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "RoleId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Username is varchar(100) so that the unique index IX_Users_Username can cover it,
            // which makes a duplicate name fail the insert. PasswordHash, PasswordSalt and
            // TotpSecret are longtext.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    UserId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Username = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PasswordHash = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PasswordSalt = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RoleId = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    FailedLoginAttempts = table.Column<int>(type: "int", nullable: false),
                    LockedOutUntil = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    TwoFactorEnabled = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    TotpSecret = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    MustChangePassword = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.UserId);
                    // Cascade from Roles: deleting a role deletes every user holding it, and in
                    // turn those users' permission overrides.
                    table.ForeignKey(
                        name: "FK_Users_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "RoleId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Ledgers follows Groups because of FK_Ledgers_Groups_GroupId. A ledger is reachable
            // from Companies two ways, directly and through its group, and both links cascade on
            // delete.
            migrationBuilder.CreateTable(
                name: "Ledgers",
                columns: table => new
                {
                    LedgerId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CompanyId = table.Column<int>(type: "int", nullable: false),
                    TallyGuid = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    GroupId = table.Column<int>(type: "int", nullable: false),
                    OpeningBalance = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    GstNumber = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AlterId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Ledgers", x => x.LedgerId);
                    table.ForeignKey(
                        name: "FK_Ledgers_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "CompanyId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Ledgers_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "GroupId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // StockItems follows StockGroups and Units. StockGroupId and BaseUnitId are nullable,
            // so an item can have neither.
            migrationBuilder.CreateTable(
                name: "StockItems",
                columns: table => new
                {
                    StockItemId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CompanyId = table.Column<int>(type: "int", nullable: false),
                    TallyGuid = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    StockGroupId = table.Column<int>(type: "int", nullable: true),
                    BaseUnitId = table.Column<int>(type: "int", nullable: true),
                    HsnCode = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    GstRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    ReorderLevel = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    AlterId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockItems", x => x.StockItemId);
                    table.ForeignKey(
                        name: "FK_StockItems_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "CompanyId",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given for this key or the next. The database therefore
                    // refuses to delete a stock group or unit that items still reference, rather
                    // than clearing the link.
                    table.ForeignKey(
                        name: "FK_StockItems_StockGroups_StockGroupId",
                        column: x => x.StockGroupId,
                        principalTable: "StockGroups",
                        principalColumn: "StockGroupId");
                    table.ForeignKey(
                        name: "FK_StockItems_Units_BaseUnitId",
                        column: x => x.BaseUnitId,
                        principalTable: "Units",
                        principalColumn: "UnitId");
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Vouchers.IsSynced is non-null with no column default, so each insert must supply it;
            // the entity supplies true until MarkSynced changes it. TotalAmount is decimal(18,4)
            // by the model convention.
            migrationBuilder.CreateTable(
                name: "Vouchers",
                columns: table => new
                {
                    VoucherId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    CompanyId = table.Column<int>(type: "int", nullable: false),
                    TallyGuid = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    VoucherTypeId = table.Column<int>(type: "int", nullable: false),
                    VoucherNumber = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    VoucherDate = table.Column<DateOnly>(type: "date", nullable: false),
                    ReferenceNumber = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    NarrationText = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AlterId = table.Column<long>(type: "bigint", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    IsSynced = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Vouchers", x => x.VoucherId);
                    table.ForeignKey(
                        name: "FK_Vouchers_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "CompanyId",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade from VoucherTypes, in addition to the cascade from Companies.
                    table.ForeignKey(
                        name: "FK_Vouchers_VoucherTypes_VoucherTypeId",
                        column: x => x.VoucherTypeId,
                        principalTable: "VoucherTypes",
                        principalColumn: "VoucherTypeId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // The composite key (UserId, PermissionId) allows one override per user and
            // permission, and IsGranted picks grant or deny.
            migrationBuilder.CreateTable(
                name: "UserPermissionOverrides",
                columns: table => new
                {
                    UserId = table.Column<int>(type: "int", nullable: false),
                    PermissionId = table.Column<int>(type: "int", nullable: false),
                    IsGranted = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserPermissionOverrides", x => new { x.UserId, x.PermissionId });
                    table.ForeignKey(
                        name: "FK_UserPermissionOverrides_Permissions_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "Permissions",
                        principalColumn: "PermissionId",
                        onDelete: ReferentialAction.Cascade);
                    // Both keys cascade, so removing either the user or the permission removes the
                    // override.
                    table.ForeignKey(
                        name: "FK_UserPermissionOverrides_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "UserId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // GstDetails cascades from Vouchers. All five amounts are non-null decimal(18,4), so
            // each row must carry a value for every tax amount.
            migrationBuilder.CreateTable(
                name: "GstDetails",
                columns: table => new
                {
                    GstDetailId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    VoucherId = table.Column<int>(type: "int", nullable: false),
                    HsnCode = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TaxableAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    CessAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GstDetails", x => x.GstDetailId);
                    table.ForeignKey(
                        name: "FK_GstDetails_Vouchers_VoucherId",
                        column: x => x.VoucherId,
                        principalTable: "Vouchers",
                        principalColumn: "VoucherId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // VoucherEntries comes last because it references five tables: CostCentres, Godowns,
            // Ledgers, StockItems and Vouchers. Only VoucherId is required; Quantity and Rate are
            // nullable, and Amount is not.
            migrationBuilder.CreateTable(
                name: "VoucherEntries",
                columns: table => new
                {
                    VoucherEntryId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    VoucherId = table.Column<int>(type: "int", nullable: false),
                    LedgerId = table.Column<int>(type: "int", nullable: true),
                    StockItemId = table.Column<int>(type: "int", nullable: true),
                    GodownId = table.Column<int>(type: "int", nullable: true),
                    CostCentreId = table.Column<int>(type: "int", nullable: true),
                    Quantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Rate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    IsDebit = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VoucherEntries", x => x.VoucherEntryId);
                    // The four master keys have no delete action: a cost centre, godown, ledger or
                    // stock item still used by an entry cannot be deleted while that entry exists.
                    table.ForeignKey(
                        name: "FK_VoucherEntries_CostCentres_CostCentreId",
                        column: x => x.CostCentreId,
                        principalTable: "CostCentres",
                        principalColumn: "CostCentreId");
                    table.ForeignKey(
                        name: "FK_VoucherEntries_Godowns_GodownId",
                        column: x => x.GodownId,
                        principalTable: "Godowns",
                        principalColumn: "GodownId");
                    table.ForeignKey(
                        name: "FK_VoucherEntries_Ledgers_LedgerId",
                        column: x => x.LedgerId,
                        principalTable: "Ledgers",
                        principalColumn: "LedgerId");
                    table.ForeignKey(
                        name: "FK_VoucherEntries_StockItems_StockItemId",
                        column: x => x.StockItemId,
                        principalTable: "StockItems",
                        principalColumn: "StockItemId");
                    // Only the voucher link cascades, so deleting a voucher deletes its entries.
                    table.ForeignKey(
                        name: "FK_VoucherEntries_Vouchers_VoucherId",
                        column: x => x.VoucherId,
                        principalTable: "Vouchers",
                        principalColumn: "VoucherId",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Seed rows write explicit ids into the AUTO_INCREMENT column. MySQL accepts them and
            // moves its counter past the highest, so the next permission inserted without an id
            // gets 10. Each id is the code's position in PermissionCodes plus one.
            migrationBuilder.InsertData(
                table: "Permissions",
                columns: new[] { "PermissionId", "Code" },
                values: new object[,]
                {
                    { 1, "Companies.View" },
                    { 2, "Companies.Sync" },
                    { 3, "Ledgers.View" },
                    { 4, "StockItems.View" },
                    { 5, "Vouchers.View" },
                    { 6, "ReportBuilder.View" },
                    { 7, "DashboardBuilder.View" },
                    { 8, "Users.Manage" },
                    { 9, "Settings.Manage" }
                });

            // Only roles 1 and 5 are seeded. Ids 2 to 4 are left unseeded, and the next role
            // inserted without an id gets 6.
            migrationBuilder.InsertData(
                table: "Roles",
                columns: new[] { "RoleId", "Name" },
                values: new object[,]
                {
                    { 1, "Administrator" },
                    { 5, "Viewer" }
                });

            // Columns are listed as PermissionId then RoleId, so each pair reads permission first.
            // {2, 1} gives permission 2 (Companies.Sync) to Administrator, and {1, 5} through {7,
            // 5} give Viewer permissions 1, 3, 4, 5, 6 and 7, the .View codes.
            migrationBuilder.InsertData(
                table: "RolePermissions",
                columns: new[] { "PermissionId", "RoleId" },
                values: new object[,]
                {
                    { 1, 1 },
                    { 2, 1 },
                    { 3, 1 },
                    { 4, 1 },
                    { 5, 1 },
                    { 6, 1 },
                    { 7, 1 },
                    { 8, 1 },
                    { 9, 1 },
                    { 1, 5 },
                    { 3, 5 },
                    { 4, 5 },
                    { 5, 5 },
                    { 6, 5 },
                    { 7, 5 }
                });

            // Columns are in alphabetical order, and the values follow that order. Hash and salt
            // are the same strings as in the AppDbContext seed, and MustChangePassword is true.
            // LastLoginAt, LockedOutUntil and TotpSecret are null, and FailedLoginAttempts is 0.
            migrationBuilder.InsertData(
                table: "Users",
                columns: new[] { "UserId", "CreatedAt", "FailedLoginAttempts", "IsActive", "LastLoginAt", "LockedOutUntil", "MustChangePassword", "PasswordHash", "PasswordSalt", "RoleId", "TotpSecret", "TwoFactorEnabled", "Username" },
                values: new object[] { 1, new DateTime(2026, 9, 11, 0, 0, 0, 0, DateTimeKind.Utc), 0, true, null, null, true, "Q77TtykP/c8AEnWCOVhW7Zjad6c3/WcwAd9Mi5x9ZcM=", "LVNi5Q0M4Sm+pvtn81Rf7w==", 1, null, false, "admin" });

            // Indexes come after the seed inserts. Each foreign-key column gets a non-unique index
            // named IX_<table>_<column>.
            migrationBuilder.CreateIndex(
                name: "IX_CostCentres_CompanyId",
                table: "CostCentres",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_Godowns_CompanyId",
                table: "Godowns",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_Groups_CompanyId",
                table: "Groups",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_GstDetails_VoucherId",
                table: "GstDetails",
                column: "VoucherId");

            migrationBuilder.CreateIndex(
                name: "IX_Ledgers_CompanyId",
                table: "Ledgers",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_Ledgers_GroupId",
                table: "Ledgers",
                column: "GroupId");

            // Unique: inserting a second permission with the same Code fails.
            migrationBuilder.CreateIndex(
                name: "IX_Permissions_Code",
                table: "Permissions",
                column: "Code",
                unique: true);

            // The composite primary key starts with RoleId, so lookups by PermissionId alone need
            // this separate index. IX_UserPermissionOverrides_PermissionId serves overrides the
            // same way.
            migrationBuilder.CreateIndex(
                name: "IX_RolePermissions_PermissionId",
                table: "RolePermissions",
                column: "PermissionId");

            migrationBuilder.CreateIndex(
                name: "IX_StockGroups_CompanyId",
                table: "StockGroups",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_StockItems_BaseUnitId",
                table: "StockItems",
                column: "BaseUnitId");

            migrationBuilder.CreateIndex(
                name: "IX_StockItems_CompanyId",
                table: "StockItems",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_StockItems_StockGroupId",
                table: "StockItems",
                column: "StockGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_SyncHistories_CompanyId",
                table: "SyncHistories",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_Units_CompanyId",
                table: "Units",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_UserPermissionOverrides_PermissionId",
                table: "UserPermissionOverrides",
                column: "PermissionId");

            // Covers lookups of a role's users and the cascade delete from Roles.
            migrationBuilder.CreateIndex(
                name: "IX_Users_RoleId",
                table: "Users",
                column: "RoleId");

            // Unique across all users. Under MySQL's default utf8mb4 collations, which ignore
            // case, names that differ only in letter case also collide.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_VoucherEntries_CostCentreId",
                table: "VoucherEntries",
                column: "CostCentreId");

            migrationBuilder.CreateIndex(
                name: "IX_VoucherEntries_GodownId",
                table: "VoucherEntries",
                column: "GodownId");

            migrationBuilder.CreateIndex(
                name: "IX_VoucherEntries_LedgerId",
                table: "VoucherEntries",
                column: "LedgerId");

            migrationBuilder.CreateIndex(
                name: "IX_VoucherEntries_StockItemId",
                table: "VoucherEntries",
                column: "StockItemId");

            // Serves lookups of a voucher's entries and the cascade delete from Vouchers.
            migrationBuilder.CreateIndex(
                name: "IX_VoucherEntries_VoucherId",
                table: "VoucherEntries",
                column: "VoucherId");

            migrationBuilder.CreateIndex(
                name: "IX_Vouchers_CompanyId",
                table: "Vouchers",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_Vouchers_VoucherTypeId",
                table: "Vouchers",
                column: "VoucherTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_VoucherTypes_CompanyId",
                table: "VoucherTypes",
                column: "CompanyId");

            // Last index: Widgets.DashboardId, for loading a dashboard's widgets.
            migrationBuilder.CreateIndex(
                name: "IX_Widgets_DashboardId",
                table: "Widgets",
                column: "DashboardId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up: tables nothing points at go first (audit, GST, reports, grants,
            // sync history, overrides, entries, widgets), so no table is dropped while another
            // still references it. Dropping a table also drops its indexes, so no DropIndex calls
            // are needed.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "GstDetails");

            migrationBuilder.DropTable(
                name: "Reports");

            migrationBuilder.DropTable(
                name: "ReportTemplates");

            migrationBuilder.DropTable(
                name: "RolePermissions");

            migrationBuilder.DropTable(
                name: "SyncHistories");

            migrationBuilder.DropTable(
                name: "UserPermissionOverrides");

            migrationBuilder.DropTable(
                name: "VoucherEntries");

            migrationBuilder.DropTable(
                name: "Widgets");

            // Permissions can go only now, after RolePermissions and UserPermissionOverrides are
            // gone.
            migrationBuilder.DropTable(
                name: "Permissions");

            // Users goes after UserPermissionOverrides and before Roles, which it references.
            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "CostCentres");

            migrationBuilder.DropTable(
                name: "Godowns");

            // Ledgers and StockItems follow VoucherEntries, which referenced them.
            migrationBuilder.DropTable(
                name: "Ledgers");

            migrationBuilder.DropTable(
                name: "StockItems");

            // Vouchers goes after GstDetails and VoucherEntries, which both referenced it.
            migrationBuilder.DropTable(
                name: "Vouchers");

            migrationBuilder.DropTable(
                name: "Dashboards");

            // Roles goes after Users and RolePermissions.
            migrationBuilder.DropTable(
                name: "Roles");

            // Groups, StockGroups, Units and VoucherTypes go only after the ledgers, stock items
            // and vouchers that pointed at them.
            migrationBuilder.DropTable(
                name: "Groups");

            migrationBuilder.DropTable(
                name: "StockGroups");

            migrationBuilder.DropTable(
                name: "Units");

            migrationBuilder.DropTable(
                name: "VoucherTypes");

            // Companies is dropped last, since every company-owned table referenced it.
            migrationBuilder.DropTable(
                name: "Companies");
        }
    }
}
