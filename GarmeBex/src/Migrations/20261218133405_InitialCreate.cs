/*
 * Builds the SQLite schema for the upload store. UploadTasks holds the tasks, and FileEvents, Jobs
 * and Links each point to a task through UploadTaskId and are deleted with it. JobErrors rows
 * point to Jobs through a nullable JobId with no cascade. Up creates each parent table before the
 * tables that reference it and indexes every foreign-key column. Down drops the referencing tables
 * first.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GarmeBex.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // TaskId is an SQLite AUTOINCREMENT key, so ids of deleted rows are never handed out
            // again. Booleans such as NeedToCopy and SaveLink are stored as INTEGER, and DateTime
            // values as TEXT. NewTimeStamp is required, while the Ready, Started, Completed and
            // Error timestamps are nullable.
            migrationBuilder.CreateTable(
                name: "UploadTasks",
                columns: table => new
                {
                    TaskId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalFileName = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalFilePath = table.Column<string>(type: "TEXT", nullable: true),
                    TempFilePath = table.Column<string>(type: "TEXT", nullable: true),
                    crc32 = table.Column<string>(type: "TEXT", nullable: true),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: false),
                    NeedToCopy = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeleteAfterUpload = table.Column<bool>(type: "INTEGER", nullable: false),
                    AuthToken = table.Column<string>(type: "TEXT", nullable: true),
                    UserData = table.Column<string>(type: "TEXT", nullable: true),
                    SourceApplication = table.Column<string>(type: "TEXT", nullable: true),
                    JsonMetaData = table.Column<string>(type: "TEXT", nullable: true),
                    Tag = table.Column<string>(type: "TEXT", nullable: true),
                    UploadType = table.Column<int>(type: "INTEGER", nullable: false),
                    EstimationData = table.Column<string>(type: "TEXT", nullable: true),
                    SaveOptions = table.Column<int>(type: "INTEGER", nullable: false),
                    SaveFilePath = table.Column<string>(type: "TEXT", nullable: true),
                    SaveFileName = table.Column<string>(type: "TEXT", nullable: true),
                    SaveUrl = table.Column<string>(type: "TEXT", nullable: true),
                    SaveFileDelaySec = table.Column<int>(type: "INTEGER", nullable: false),
                    SaveLink = table.Column<bool>(type: "INTEGER", nullable: false),
                    NewTimeStamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReadyTimeStamp = table.Column<DateTime>(type: "TEXT", nullable: true),
                    StartedTimeStamp = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CompletedTimeStamp = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ErrorTimeStamp = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Error = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorMsg = table.Column<string>(type: "TEXT", nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The three child tables' foreign keys reference this TaskId key.
                    table.PrimaryKey("PK_UploadTasks", x => x.TaskId);
                });

            // HttpCode is required here, so every event row stores a number even when it has no
            // HTTP reply. PreStatus and PostStatus are stored as integers.
            migrationBuilder.CreateTable(
                name: "FileEvents",
                columns: table => new
                {
                    EventId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UploadTaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    TimeStamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PreStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    PostStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Error = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorMsg = table.Column<string>(type: "TEXT", nullable: true),
                    HttpCode = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // EventId autoincrements like TaskId.
                    table.PrimaryKey("PK_FileEvents", x => x.EventId);
                    // Cascade means deleting an UploadTasks row makes the database delete all of
                    // that task's file events too.
                    table.ForeignKey(
                        name: "FK_FileEvents_UploadTasks_UploadTaskId",
                        column: x => x.UploadTaskId,
                        principalTable: "UploadTasks",
                        principalColumn: "TaskId",
                        onDelete: ReferentialAction.Cascade);
                });

            // JobId is TEXT without autoincrement, so the caller supplies each key, and inserting
            // an id that already exists fails on the primary key. RequestAfter stores a TimeSpan
            // as TEXT. HttpCode is required, while HttpErrorMsg and HttpErrorTimeStamp may be
            // null.
            migrationBuilder.CreateTable(
                name: "Jobs",
                columns: table => new
                {
                    JobId = table.Column<string>(type: "TEXT", nullable: false),
                    UploadTaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    TimeStamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastTimeStamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RequestAfter = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    HttpCode = table.Column<int>(type: "INTEGER", nullable: false),
                    HttpErrorMsg = table.Column<string>(type: "TEXT", nullable: true),
                    HttpErrorTimeStamp = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // JobErrors references this key through its JobId column.
                    table.PrimaryKey("PK_Jobs", x => x.JobId);
                    // Deleting a task cascades to its jobs.
                    table.ForeignKey(
                        name: "FK_Jobs_UploadTasks_UploadTaskId",
                        column: x => x.UploadTaskId,
                        principalTable: "UploadTasks",
                        principalColumn: "TaskId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Name, Href and Title are all nullable, so a link row may hold any subset of them.
            // Only TimeStamp and the task reference are required.
            migrationBuilder.CreateTable(
                name: "Links",
                columns: table => new
                {
                    LinkId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UploadTaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    TimeStamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Href = table.Column<string>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Links", x => x.LinkId);
                    // Deleting a task cascades to its links.
                    table.ForeignKey(
                        name: "FK_Links_UploadTasks_UploadTaskId",
                        column: x => x.UploadTaskId,
                        principalTable: "UploadTasks",
                        principalColumn: "TaskId",
                        onDelete: ReferentialAction.Cascade);
                });

            // JobId is nullable here, so an error row can be stored without any job.
            migrationBuilder.CreateTable(
                name: "JobErrors",
                columns: table => new
                {
                    JobErrorId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    JobId = table.Column<string>(type: "TEXT", nullable: true),
                    TimeStamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JobErrors", x => x.JobErrorId);
                    // No onDelete is given, so this key uses the migration default of no action
                    // rather than cascade. Error rows are therefore not removed along with their
                    // job.
                    table.ForeignKey(
                        name: "FK_JobErrors_Jobs_JobId",
                        column: x => x.JobId,
                        principalTable: "Jobs",
                        principalColumn: "JobId");
                });

            // Each foreign-key column gets an index, so finding a task's rows and running cascade
            // deletes need not scan the whole child table.
            migrationBuilder.CreateIndex(
                name: "IX_FileEvents_UploadTaskId",
                table: "FileEvents",
                column: "UploadTaskId");

            // This index finds the errors of one job.
            migrationBuilder.CreateIndex(
                name: "IX_JobErrors_JobId",
                table: "JobErrors",
                column: "JobId");

            // This index finds the jobs of one task.
            migrationBuilder.CreateIndex(
                name: "IX_Jobs_UploadTaskId",
                table: "Jobs",
                column: "UploadTaskId");

            // This index finds the links of one task.
            migrationBuilder.CreateIndex(
                name: "IX_Links_UploadTaskId",
                table: "Links",
                column: "UploadTaskId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up's dependency order. FileEvents, JobErrors and Links go first
            // because they reference Jobs or UploadTasks.
            migrationBuilder.DropTable(
                name: "FileEvents");

            // JobErrors must be dropped before Jobs, whose key it references.
            migrationBuilder.DropTable(
                name: "JobErrors");

            migrationBuilder.DropTable(
                name: "Links");

            // Jobs goes only after JobErrors has been dropped.
            migrationBuilder.DropTable(
                name: "Jobs");

            // UploadTasks is dropped last, once no remaining table references it.
            migrationBuilder.DropTable(
                name: "UploadTasks");
        }
    }
}
