/*
 * Builds the SQLite schema the program starts from. Up first creates the tables that hold only an
 * autoincrementing integer key. It then creates each remaining table with explicit SQLite types:
 * counts, flags and status codes as INTEGER, and strings and dates as TEXT. It declares primary
 * keys only, with no foreign keys or indexes. Down drops every table that Up created, so a table
 * added to Up must also be added to Down's list.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <summary>
    /// The tables as they stood before the first dated migration of this assembly; the later
    /// migrations change them from here. A table whose model has not come into the program yet is
    /// created with its key, and its feature adds its columns here.
    /// </summary>
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20260930000000_InitialSchema")]
    public partial class InitialSchema : Migration
    {
        /// <summary>
        /// Tables created with nothing but an autoincrementing integer Id. Each key is named PK_
        /// followed by the table name, so DownloadResults gets PK_DownloadResults. Down
        /// concatenates this array with its own list, so a name added here is also dropped on
        /// rollback.
        /// </summary>
        private static readonly string[] KeyedTables =
        [
            "AcquisitionLeads", "ComparisonPlans",
            "ResourceProcessingJobs", "DownloadResults",
            "DownloadResultProcessing"
        ];

        /// <summary>
        /// Creates the key-only tables first, then the full tables. No table here references
        /// another through a constraint, so the order of the CreateTable calls does not change the
        /// result.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Runs once per name, and each call makes a one-column table.
            foreach (var table in KeyedTables)
            {
                // The Sqlite:Autoincrement annotation makes the provider declare the key
                // AUTOINCREMENT, so SQLite never reuses the id of a deleted row.
                migrationBuilder.CreateTable(
                    name: table,
                    columns: t => new
                    {
                        Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true)
                    },
                    constraints: t => t.PrimaryKey($"PK_{table}", x => x.Id));
            }

            // Stores each resource by a required Path with an optional ParentId. The parent is a
            // bare nullable integer, so nothing in this schema checks that it names an existing
            // row. Dates are TEXT because the SQLite provider stores DateTime values as text;
            // PlayedAt and LastPlayedItem stay null until they are set.
            migrationBuilder.CreateTable(
                name: "Resources",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Path = t.Column<string>(type: "TEXT", nullable: false),
                    ParentId = t.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    PlayedAt = t.Column<DateTime>(type: "TEXT", nullable: true),
                    LastPlayedItem = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: t => t.PrimaryKey("PK_Resources", x => x.Id));

            // Profiles keep their search, enhancer, playable-file and property settings in
            // separate nullable text columns, so any one of them can be absent without affecting
            // the others. Name is required and ScopeId is a bare nullable integer.
            migrationBuilder.CreateTable(
                name: "ResourceProfiles",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Name = t.Column<string>(type: "TEXT", nullable: false),
                    Description = t.Column<string>(type: "TEXT", nullable: true),
                    SearchJson = t.Column<string>(type: "TEXT", nullable: true),
                    ScopeId = t.Column<int>(type: "INTEGER", nullable: true),
                    EnhancerSettingsJson = t.Column<string>(type: "TEXT", nullable: true),
                    PlayableFileSettingsJson = t.Column<string>(type: "TEXT", nullable: true),
                    PropertySettingsJson = t.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = t.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_ResourceProfiles", x => x.Id));

            // LeadValue and TargetDirectory carry maxLength values, but SQLite does not enforce
            // lengths on TEXT columns, so those limits exist only in the model. ResourceId and
            // RecipeDefinitionId are required integers. CollectionId, AcquisitionLeadId,
            // WorkflowRunId, WaitReason and CompletedAt may be null. LeadKind and Status are
            // integer codes, and the purchase record and prepared context are nullable text.
            migrationBuilder.CreateTable(
                name: "AcquisitionTasks",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    ResourceId = t.Column<int>(type: "INTEGER", nullable: false),
                    CollectionId = t.Column<int>(type: "INTEGER", nullable: true),
                    LeadKind = t.Column<int>(type: "INTEGER", nullable: false),
                    LeadValue = t.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    AcquisitionLeadId = t.Column<int>(type: "INTEGER", nullable: true),
                    RecipeDefinitionId = t.Column<int>(type: "INTEGER", nullable: false),
                    WorkflowRunId = t.Column<int>(type: "INTEGER", nullable: true),
                    PreparedContextJson = t.Column<string>(type: "TEXT", nullable: true),
                    Status = t.Column<int>(type: "INTEGER", nullable: false),
                    WaitReason = t.Column<int>(type: "INTEGER", nullable: true),
                    TargetDirectory = t.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    PurchaseRecordJson = t.Column<string>(type: "TEXT", nullable: true),
                    Error = t.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedAt = t.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: t => t.PrimaryKey("PK_AcquisitionTasks", x => x.Id));

            // Keyed by a TEXT Id with no autoincrement, so each row's id comes from the inserting
            // code. The source module, kind, id and revision are all required text, alongside the
            // producing run and an output directory; only AcquisitionTaskId may be null.
            migrationBuilder.CreateTable(
                name: "AcquisitionHandoffs",
                columns: t => new
                {
                    Id = t.Column<string>(type: "TEXT", nullable: false),
                    SourceModule = t.Column<string>(type: "TEXT", nullable: false),
                    SourceKind = t.Column<string>(type: "TEXT", nullable: false),
                    SourceId = t.Column<string>(type: "TEXT", nullable: false),
                    SourceRevision = t.Column<string>(type: "TEXT", nullable: false),
                    ProducerRunId = t.Column<int>(type: "INTEGER", nullable: false),
                    Status = t.Column<string>(type: "TEXT", nullable: false),
                    Code = t.Column<string>(type: "TEXT", nullable: false),
                    AcquisitionTaskId = t.Column<int>(type: "INTEGER", nullable: true),
                    OutputDirectory = t.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = t.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_AcquisitionHandoffs", x => x.Id));

            // Name and Key are required text and Status is an integer code; DownloadPath and
            // Message may be null.
            migrationBuilder.CreateTable(
                name: "DownloadTasks",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Name = t.Column<string>(type: "TEXT", nullable: false),
                    Key = t.Column<string>(type: "TEXT", nullable: false),
                    Status = t.Column<int>(type: "INTEGER", nullable: false),
                    DownloadPath = t.Column<string>(type: "TEXT", nullable: true),
                    Message = t.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = t.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_DownloadTasks", x => x.Id));

            // PlanSnapshotJson comes with AddAcquisitionPlansAndWorkflowSnapshots.
            migrationBuilder.CreateTable(
                name: "WorkflowRuns",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    WorkflowDefinitionId = t.Column<int>(type: "INTEGER", nullable: false),
                    Status = t.Column<int>(type: "INTEGER", nullable: false),
                    TriggerSource = t.Column<string>(type: "TEXT", nullable: true),
                    BusinessKeyId = t.Column<int>(type: "INTEGER", nullable: false),
                    PayloadJson = t.Column<string>(type: "TEXT", nullable: true),
                    CurrentStepIndex = t.Column<int>(type: "INTEGER", nullable: true),
                    CurrentItemJson = t.Column<string>(type: "TEXT", nullable: true),
                    WaitPromptJson = t.Column<string>(type: "TEXT", nullable: true),
                    StepStatsJson = t.Column<string>(type: "TEXT", nullable: true),
                    ErrorMessage = t.Column<string>(type: "TEXT", nullable: true),
                    ErrorCode = t.Column<string>(type: "TEXT", nullable: true),
                    ErrorCategory = t.Column<string>(type: "TEXT", nullable: true),
                    AttemptCount = t.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    StartedAt = t.Column<DateTime>(type: "TEXT", nullable: true),
                    CompletedAt = t.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: t => t.PrimaryKey("PK_WorkflowRuns", x => x.Id));

            // Each row ties a run, through WorkflowRunId, to one source entity given by module,
            // kind, id and revision, plus a result key. This is the child side of the
            // run-to-sources relation configured in the DbContext, held here in a plain integer
            // column. The maxLength values are not enforced by SQLite.
            migrationBuilder.CreateTable(
                name: "WorkflowRunSources",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    WorkflowRunId = t.Column<int>(type: "INTEGER", nullable: false),
                    Module = t.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    EntityKind = t.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    EntityId = t.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Revision = t.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ResultKey = t.Column<string>(type: "TEXT", maxLength: 500, nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_WorkflowRunSources", x => x.Id));

            // ParametersJson comes with AddWorkflowInvocationParameters.
            migrationBuilder.CreateTable(
                name: "WorkflowDefinitions",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Name = t.Column<string>(type: "TEXT", nullable: false),
                    Description = t.Column<string>(type: "TEXT", nullable: true),
                    TriggerKind = t.Column<string>(type: "TEXT", nullable: false),
                    TriggerFilterJson = t.Column<string>(type: "TEXT", nullable: true),
                    Enabled = t.Column<bool>(type: "INTEGER", nullable: false),
                    State = t.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = t.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_WorkflowDefinitions", x => x.Id));

            // ParameterBindingsJson comes with AddWorkflowInvocationParameters.
            migrationBuilder.CreateTable(
                name: "WorkflowActivities",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    WorkflowDefinitionId = t.Column<int>(type: "INTEGER", nullable: false),
                    Order = t.Column<int>(type: "INTEGER", nullable: false),
                    NodeId = t.Column<string>(type: "TEXT", nullable: true),
                    Kind = t.Column<string>(type: "TEXT", nullable: false),
                    Notes = t.Column<string>(type: "TEXT", nullable: true),
                    ConfigJson = t.Column<string>(type: "TEXT", nullable: false),
                    OnItemError = t.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_WorkflowActivities", x => x.Id));

            // InputsJson and InputsTruncated come with WorkflowNodeInputMetadata.
            migrationBuilder.CreateTable(
                name: "WorkflowNodeExecutions",
                columns: t => new
                {
                    Id = t.Column<long>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    WorkflowRunId = t.Column<int>(type: "INTEGER", nullable: false),
                    NodeId = t.Column<string>(type: "TEXT", nullable: false),
                    StepIndex = t.Column<int>(type: "INTEGER", nullable: false),
                    Kind = t.Column<string>(type: "TEXT", nullable: false),
                    Attempt = t.Column<int>(type: "INTEGER", nullable: false),
                    Status = t.Column<string>(type: "TEXT", nullable: false),
                    StartedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedAt = t.Column<DateTime>(type: "TEXT", nullable: true),
                    OutputsJson = t.Column<string>(type: "TEXT", nullable: true),
                    OutputsTruncated = t.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_WorkflowNodeExecutions", x => x.Id));

            // Text keys, so ids come from the inserting code. The lease owner, token and expiry
            // are all nullable, as are OutputArtifactId and Error. Restartable is a boolean stored
            // as 0 or 1, and State is an integer code. The DbContext adds a non-unique index on
            // IntentKey.
            migrationBuilder.CreateTable(
                name: "ArtifactOperations",
                columns: t => new
                {
                    Id = t.Column<string>(type: "TEXT", nullable: false),
                    IntentKey = t.Column<string>(type: "TEXT", nullable: false),
                    Kind = t.Column<string>(type: "TEXT", nullable: false),
                    InputFingerprint = t.Column<string>(type: "TEXT", nullable: false),
                    Restartable = t.Column<bool>(type: "INTEGER", nullable: false),
                    LeaseOwner = t.Column<string>(type: "TEXT", nullable: true),
                    LeaseToken = t.Column<string>(type: "TEXT", nullable: true),
                    LeaseUntil = t.Column<DateTime>(type: "TEXT", nullable: true),
                    OutputArtifactId = t.Column<string>(type: "TEXT", nullable: true),
                    Error = t.Column<string>(type: "TEXT", nullable: true),
                    Attempt = t.Column<int>(type: "INTEGER", nullable: false),
                    State = t.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = t.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_ArtifactOperations", x => x.Id));

            // Each artifact names the operation that produced it and a required root path.
            // ManifestJson and Fingerprint are required, while MetadataJson and
            // QuarantineSourceRootPath may be null. RootIsAppData, QuarantineSourceRootIsAppData
            // and Managed are required booleans stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "Artifacts",
                columns: t => new
                {
                    Id = t.Column<string>(type: "TEXT", nullable: false),
                    OperationId = t.Column<string>(type: "TEXT", nullable: false),
                    Kind = t.Column<string>(type: "TEXT", nullable: false),
                    RootPath = t.Column<string>(type: "TEXT", nullable: false),
                    RootIsAppData = t.Column<bool>(type: "INTEGER", nullable: false),
                    QuarantineSourceRootPath = t.Column<string>(type: "TEXT", nullable: true),
                    QuarantineSourceRootIsAppData = t.Column<bool>(type: "INTEGER", nullable: false),
                    ManifestJson = t.Column<string>(type: "TEXT", nullable: false),
                    Fingerprint = t.Column<string>(type: "TEXT", nullable: false),
                    State = t.Column<int>(type: "INTEGER", nullable: false),
                    Managed = t.Column<bool>(type: "INTEGER", nullable: false),
                    MetadataJson = t.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = t.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_Artifacts", x => x.Id));

            // Binds an owner, given by kind, id and slot, to an operation id; all five columns are
            // required text. The DbContext indexes OperationId for lookups starting from the
            // operation.
            migrationBuilder.CreateTable(
                name: "ArtifactOperationBindings",
                columns: t => new
                {
                    Id = t.Column<string>(type: "TEXT", nullable: false),
                    OwnerKind = t.Column<string>(type: "TEXT", nullable: false),
                    OwnerId = t.Column<string>(type: "TEXT", nullable: false),
                    Slot = t.Column<string>(type: "TEXT", nullable: false),
                    OperationId = t.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_ArtifactOperationBindings", x => x.Id));

            // One row per parent and child pair of artifact ids; nothing here stops the same pair
            // from being stored twice under different ids.
            migrationBuilder.CreateTable(
                name: "ArtifactLineage",
                columns: t => new
                {
                    Id = t.Column<string>(type: "TEXT", nullable: false),
                    ParentArtifactId = t.Column<string>(type: "TEXT", nullable: false),
                    ChildArtifactId = t.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_ArtifactLineage", x => x.Id));

            // LeaseUntil is required. ReleasedAt and the owner kind and id may be null, and
            // OperationId and ConsumerKey are required text.
            migrationBuilder.CreateTable(
                name: "ArtifactConsumers",
                columns: t => new
                {
                    Id = t.Column<string>(type: "TEXT", nullable: false),
                    OperationId = t.Column<string>(type: "TEXT", nullable: false),
                    ConsumerKey = t.Column<string>(type: "TEXT", nullable: false),
                    OwnerKind = t.Column<string>(type: "TEXT", nullable: true),
                    OwnerId = t.Column<string>(type: "TEXT", nullable: true),
                    LeaseUntil = t.Column<DateTime>(type: "TEXT", nullable: false),
                    ReleasedAt = t.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: t => t.PrimaryKey("PK_ArtifactConsumers", x => x.Id));

            // A group holds only its key and a ResourceId; its members and pairs point back to it
            // through their GroupId columns.
            migrationBuilder.CreateTable(
                name: "ComparisonResultGroups",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    ResourceId = t.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_ComparisonResultGroups", x => x.Id));

            // PreferenceScore and SizeBytes come with AddComparisonPreferenceScoring.
            migrationBuilder.CreateTable(
                name: "ComparisonResultGroupMembers",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    GroupId = t.Column<int>(type: "INTEGER", nullable: false),
                    ResourceId = t.Column<int>(type: "INTEGER", nullable: false),
                    IsSuggestedPrimary = t.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_ComparisonResultGroupMembers", x => x.Id));

            // Each pair names two resources within a group. The schema does not order Resource1Id
            // and Resource2Id, so the same pair could be stored either way round.
            migrationBuilder.CreateTable(
                name: "ComparisonResultPairs",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    GroupId = t.Column<int>(type: "INTEGER", nullable: false),
                    Resource1Id = t.Column<int>(type: "INTEGER", nullable: false),
                    Resource2Id = t.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_ComparisonResultPairs", x => x.Id));

            // The background parser reads rows whose ParsingState is pending, lowest Id first. It
            // writes back complete, partial or failed together with Title, Results,
            // AvailabilityJson, Error and ParsedAt, and increments Revision on every save. Source
            // holds the source value as an integer. IsDeleted is the soft-delete flag that
            // RemoveByLinks sets and that both the parser and the facts query exclude; NOT
            // t.IsDeleted works in that SQL because booleans are stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "PostParserTasks",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    Source = t.Column<int>(type: "INTEGER", nullable: false),
                    Link = t.Column<string>(type: "TEXT", nullable: false),
                    Title = t.Column<string>(type: "TEXT", nullable: true),
                    ParsingState = t.Column<string>(type: "TEXT", nullable: false),
                    Revision = t.Column<int>(type: "INTEGER", nullable: false),
                    WorkflowRunId = t.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = t.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
                    ParsedAt = t.Column<DateTime>(type: "TEXT", nullable: true),
                    Error = t.Column<string>(type: "TEXT", nullable: true),
                    Results = t.Column<string>(type: "TEXT", nullable: true),
                    AvailabilityJson = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: t => t.PrimaryKey("PK_PostParserTasks", x => x.Id));

            // A memo has a required Name and an optional CollectionId. GlobalStartAt is nullable
            // text rather than a date column, so it holds whatever string the model writes.
            migrationBuilder.CreateTable(
                name: "CollectionMemos",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    CollectionId = t.Column<int>(type: "INTEGER", nullable: true),
                    Name = t.Column<string>(type: "TEXT", nullable: false),
                    GlobalStartAt = t.Column<string>(type: "TEXT", nullable: true),
                    UpdatedAt = t.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_CollectionMemos", x => x.Id));

            // Each range belongs to a memo through MemoId; Start is required and End may be null,
            // and both are stored as text.
            migrationBuilder.CreateTable(
                name: "CollectionMemoRanges",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    MemoId = t.Column<int>(type: "INTEGER", nullable: false),
                    Start = t.Column<string>(type: "TEXT", nullable: false),
                    End = t.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: t => t.PrimaryKey("PK_CollectionMemoRanges", x => x.Id));
        }

        /// <summary>
        /// Reverts the whole schema. No constraints link the tables, so the drop order in the list
        /// does not matter.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key-only tables come first, then the 21 tables that Up creates by hand, 26 in
            // all. A table left out of this list would survive a rollback.
            foreach (var table in KeyedTables.Concat(["Resources", "ResourceProfiles", "AcquisitionTasks", "AcquisitionHandoffs",
                         "WorkflowRuns", "WorkflowRunSources", "WorkflowDefinitions", "WorkflowActivities", "WorkflowNodeExecutions",
                         "ArtifactOperations", "Artifacts",
                         "DownloadTasks", "ArtifactOperationBindings", "ArtifactLineage", "ArtifactConsumers", "ComparisonResultGroups",
                         "ComparisonResultGroupMembers", "ComparisonResultPairs", "PostParserTasks", "CollectionMemos", "CollectionMemoRanges"]))
            {
                migrationBuilder.DropTable(name: table);
            }
        }
    }
}
