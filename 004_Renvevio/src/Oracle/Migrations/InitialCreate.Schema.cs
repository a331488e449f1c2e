/*
 * Builds an Oracle schema from nothing: Up creates two sequences and then twenty-eight tables, and
 * each table's primary key is declared inside its own creation call. The calls run top to bottom
 * on one MigrationBuilder, and that order is the only dependency in the method.
 * TB_SYS_QRTZ_JOB_DETAILS must exist before QRTZ_TRIGGERS references it, and QRTZ_TRIGGERS must
 * exist before the four trigger-detail tables that reference it. No other table here declares a
 * foreign key, so this schema does not enforce shared values such as ENGINE_CD or SCR_NO across
 * tables. String columns use varchar2 with CHAR length semantics, so each limit counts characters
 * rather than bytes.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Oracle.EntityFrameworkCore.Metadata;

namespace Renvevio.Oracle.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Up only records operations on migrationBuilder, and the Oracle provider turns them into
        /// DDL when the migration is applied. Oracle commits each DDL statement on its own. If a
        /// statement fails partway through, the tables created before it stay in place, and running
        /// Up again stops at the first name that already exists.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Created with the EF Core defaults, start 1 and increment 1. The sequence is a
            // standalone object: no column in this method takes a default from it, so it yields
            // values only when code asks it for the next one.
            migrationBuilder.CreateSequence(
                name: "STS_SERVICE_SEQ");

            // TB_CMU_TEMPLATE_LIB.TMPL_ID is a plain INTEGER with no default. A number from this
            // sequence therefore reaches that table only if the inserting code fetches it and
            // writes it into the row.
            migrationBuilder.CreateSequence(
                name: "TB_CMU_TEMPLATE_LIB_SEQ");

            // A single wide table of mostly optional varchar2(4000 CHAR) text. Under standard
            // string size, varchar2 is still capped at 4000 bytes, so multibyte text can be
            // rejected before it reaches 4000 characters. The number(5, 2) columns traceUse and
            // confidence hold -999.99 to 999.99: Oracle rounds 12.345 to 12.35 and rejects 1000.
            // The columns official and outputResponse are string in the model but INTEGER in the
            // database, so only text Oracle can convert to a number, such as "1", can be stored.
            // The provider quotes these mixed-case names, so raw SQL must use the same
            // double-quoted spelling.
            migrationBuilder.CreateTable(
                name: "CR_COMMTRIX_LIB",
                columns: table => new
                {
                    onResultClause = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    isSearched = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    onPhaseClause = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    displayOrder = table.Column<int>(type: "INTEGER", nullable: true),
                    objectName = table.Column<string>(type: "varchar2(1000) CHAR", nullable: false),
                    phaseCurrentKey = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    phaseProviderKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    resultClauseDesc = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    professionKey = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    phaseReceive = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    phaseClauseDesc = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    functionCode = table.Column<string>(type: "varchar2(1000) CHAR", nullable: false),
                    phaseReceiveKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    phaseTryAnotherKey = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    funcAgreementLibKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    phaseCurrent = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    isInput = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    onEntityLogClause = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    formatType = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    key = table.Column<string>(type: "varchar2(100) CHAR", nullable: false),
                    agreementDivision = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    professionText = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    resultReceiveKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    phaseProvider = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    serviceMethod = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    resultTryAnotherValue = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    functionName = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    isOutput = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    entityDisplayLog = table.Column<string>(type: "varchar2(1) CHAR", nullable: false),
                    valueReceiveKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    serviceClass = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    onFuncClauseResponse = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    onPhaseClauseResponse = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    exceptionName = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    restURL = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    funcClauseProviderKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    serviceSchema = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    entityName = table.Column<string>(type: "varchar2(1000) CHAR", nullable: false),
                    functionCommit = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    functionDesc = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    value = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    restMethod = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    docName = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    professionProviderKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    resultTryAnother = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    official = table.Column<string>(type: "INTEGER", nullable: false),
                    resultTryAnotherKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    resultSubject = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    onFuncClause = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    functionVersion = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    phaseSubject = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    resultSubjectKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    funcClauseDesc = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    isMandatory = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    traceUse = table.Column<decimal>(type: "number(5, 2)", nullable: false),
                    serviceType = table.Column<string>(type: "varchar2(4000) CHAR", nullable: false),
                    identifierKey = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    detailCode = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    restAPIKey = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    serviceCode = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    serviceVersion = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    phaseYields = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    serviceName = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    valueConvertKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    valueReceive = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    description = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    phaseYieldKeys = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    displayLog = table.Column<string>(type: "varchar2(1) CHAR", nullable: false),
                    restOperationKey = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    serviceDisplayLog = table.Column<string>(type: "varchar2(1) CHAR", nullable: false),
                    resultTrueValue = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    confidence = table.Column<decimal>(type: "number(5, 2)", nullable: false),
                    outputResponse = table.Column<string>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key covers the key column alone, so objectName and functionCode may
                    // repeat across rows. The Oracle:Include annotation names those two columns on
                    // the key definition for the provider to act on; the key stays single-column.
                    table.PrimaryKey("PK_CR_COMMTRIX_LIB", x => x.key)
                        .Annotation("Oracle:Include", new[] { "objectName", "functionCode" });
                });

            // The counter and cycle columns are nullable INTEGER, so code that reads them has to
            // handle null as well as zero. REG_DT, MODIFY_DT and CHKDATE are stored as text of at
            // most 20, 20 and 8 characters, and the database applies no date check or ordering to
            // them.
            migrationBuilder.CreateTable(
                name: "MSG_FAIL_NOTIFY",
                columns: table => new
                {
                    SERVICE_NAME = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    SERVICE_VERSION = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    RULE_SEQ = table.Column<int>(type: "INTEGER", nullable: false),
                    CHANNEL_EMAIL_YN = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    FAIL_RULE_DETAIL = table.Column<string>(type: "varchar2(3000) CHAR", nullable: true),
                    MONITOR_USE_YN = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    CHANNEL_NEWORK_YN = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    MSG_TOTAL_FLAG_COUNT = table.Column<int>(type: "INTEGER", nullable: true),
                    CHKDATE = table.Column<string>(type: "varchar2(8) CHAR", nullable: true),
                    MSG_FAIL_ALARM_CYCLE_MINUTE = table.Column<int>(type: "INTEGER", nullable: true),
                    FAIL_RULE_TYPE = table.Column<string>(type: "varchar2(4) CHAR", nullable: true),
                    NOTIFY_1_API = table.Column<string>(type: "varchar2(100) CHAR", nullable: true),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    EMAIL_CONTENT = table.Column<string>(type: "varchar2(2000) CHAR", nullable: true),
                    NOTIFY_CHANNEL_NAME = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    FAIL_RULE_NAME = table.Column<string>(type: "varchar2(200) CHAR", nullable: true),
                    ALRIM_NAME = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    MSG_FAIL_ALARM_CYCLE_COUNT = table.Column<int>(type: "INTEGER", nullable: true),
                    RULE_TYPE_NAME = table.Column<string>(type: "varchar2(200) CHAR", nullable: true),
                    ALRIM_FAIL_YN = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    NOTIFY_TYPE = table.Column<string>(type: "varchar2(4) CHAR", nullable: true),
                    EMAIL_ADDR = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    MSG_FAIL_ALARM_FLAG_COUNT = table.Column<int>(type: "INTEGER", nullable: true),
                    SMS_CONTENT = table.Column<string>(type: "varchar2(500) CHAR", nullable: true),
                    USE_YN = table.Column<string>(type: "varchar2(1) CHAR", nullable: false, defaultValueSql: "'Y'"),
                    NOTIFY_DETAIL = table.Column<string>(type: "varchar2(2000) CHAR", nullable: true),
                    MONITOR_ALARM_SEQ = table.Column<long>(type: "INTEGER", nullable: false),
                    RULE_TYPE = table.Column<string>(type: "varchar2(4) CHAR", nullable: false),
                    CHK_EVERYTIME = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    CHANNEL_SMS_YN = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    FAIL_RULE_TYPE_NAME = table.Column<string>(type: "varchar2(200) CHAR", nullable: true),
                    SMS_MOBILE = table.Column<string>(type: "varchar2(500) CHAR", nullable: true),
                    MONITOR_CHANNEL_SEQ = table.Column<int>(type: "INTEGER", nullable: false),
                    MSG_FAIL_ALARM_CYCLE_YN = table.Column<string>(type: "varchar2(1) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // A six-part key, so one rule number may repeat under different parents.
                    // SERVICE_NAME "A", SERVICE_VERSION "1" and RULE_SEQ 1 can appear twice if
                    // MONITOR_CHANNEL_SEQ is 1 in one row and 2 in the other. Only the same value
                    // in all six columns is rejected as a duplicate.
                    table.PrimaryKey("PK_MSG_FAIL_NOTIFY", x => new { x.MONITOR_CHANNEL_SEQ, x.MONITOR_ALARM_SEQ, x.RULE_TYPE, x.SERVICE_NAME, x.SERVICE_VERSION, x.RULE_SEQ });
                });

            // Every column except the two key columns is optional. SLA_TARGET_TIME is text of at
            // most 4 characters, so any numeric comparison on it happens in reading code, not in
            // the database.
            migrationBuilder.CreateTable(
                name: "MSG_FAIL_NOTIFY_RULE",
                columns: table => new
                {
                    RG_MNG_NUM = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    ERR_YN = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    SLA_TARGET_TIME = table.Column<string>(type: "varchar2(4) CHAR", nullable: true),
                    RTN_MSG_NM = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    RTN_MSG_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    ORG_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: true),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // RG_MNG_NUM plus RTN_MSG_CD identifies a row. The same RTN_MSG_CD may appear
                    // under many RG_MNG_NUM values, but only once under each.
                    table.PrimaryKey("PK_MSG_FAIL_NOTIFY_RULE", x => new { x.RG_MNG_NUM, x.RTN_MSG_CD });
                });

            // CALENDAR is a required blob whose content the database does not interpret. It must
            // be non-null on every insert.
            migrationBuilder.CreateTable(
                name: "QRTZ_CALENDAR",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(type: "varchar2(120) CHAR", nullable: false),
                    CALENDAR_NAME = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    CALENDAR = table.Column<byte[]>(type: "blob", nullable: false)
                },
                constraints: table =>
                {
                    // The key is scheduler name plus calendar name, so the same CALENDAR_NAME can
                    // exist separately under two SCHED_NAME values without conflict.
                    table.PrimaryKey("PK_QRTZ_CALENDAR", x => new { x.SCHED_NAME, x.CALENDAR_NAME });
                });

            // Holds only key columns. A row's presence is the whole record, and removing the row
            // is the only way to clear it.
            migrationBuilder.CreateTable(
                name: "QRTZ_PAUSED_TRIGGER_GRPS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(type: "varchar2(120) CHAR", nullable: false),
                    TRIGGER_GROUP = table.Column<string>(type: "varchar2(190) CHAR", nullable: false)
                },
                constraints: table =>
                {
                    // Inserting the same SCHED_NAME and TRIGGER_GROUP pair twice violates this
                    // key, so writers must check for the row or tolerate the duplicate-key error.
                    table.PrimaryKey("PK_QRTZ_PAUSED_TRIGGER_GRPS", x => new { x.SCHED_NAME, x.TRIGGER_GROUP });
                });

            // LAST_CHECKIN_TIME and CHECKIN_INTERVAL map long onto Oracle INTEGER. INTEGER is
            // NUMBER(38), which is wide enough for any 64-bit value.
            migrationBuilder.CreateTable(
                name: "QRTZ_SCHEDULER_STATE",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(type: "varchar2(120) CHAR", nullable: false),
                    INSTANCE_NAME = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    LAST_CHECKIN_TIME = table.Column<long>(type: "INTEGER", nullable: false),
                    CHECKIN_INTERVAL = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Each INSTANCE_NAME gets one row per SCHED_NAME, so an instance that checks
                    // in again must update its row rather than insert a new one.
                    table.PrimaryKey("PK_QRTZ_SCHEDULER_STATE", x => new { x.SCHED_NAME, x.INSTANCE_NAME });
                });

            // The flag columns IS_DUR, IS_NONCONCURRENT, IS_UPDATE_DATA and REQUESTS_RECOVERY map
            // byte onto INTEGER. Model code can only read back values from 0 to 255, even though
            // the column itself allows wider numbers. JOB_DATA is an optional blob.
            migrationBuilder.CreateTable(
                name: "TB_SYS_QRTZ_JOB_DETAILS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(type: "varchar2(120) CHAR", nullable: false),
                    JOB_NAME = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    JOB_GROUP = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    DESCRIPTION = table.Column<string>(type: "varchar2(250) CHAR", nullable: true),
                    CLS_NM = table.Column<string>(type: "varchar2(250) CHAR", nullable: false),
                    IS_DUR = table.Column<byte>(type: "INTEGER", nullable: false),
                    IS_NONCONCURRENT = table.Column<byte>(type: "INTEGER", nullable: false),
                    IS_UPDATE_DATA = table.Column<byte>(type: "INTEGER", nullable: false),
                    REQUESTS_RECOVERY = table.Column<byte>(type: "INTEGER", nullable: false),
                    JOB_DATA = table.Column<byte[]>(type: "blob", nullable: true)
                },
                constraints: table =>
                {
                    // This three-part key is the principal that QRTZ_TRIGGERS points to, which is
                    // why this table is created before that one.
                    table.PrimaryKey("PK_TB_SYS_QRTZ_JOB_DETAILS", x => new { x.SCHED_NAME, x.JOB_NAME, x.JOB_GROUP });
                });

            // NEXT_FIRE_TIME, PREV_FIRE_TIME and END_TIME are nullable longs, while START_TIME is
            // required. CALENDAR_NAME is free text here: no foreign key ties it to QRTZ_CALENDAR,
            // so a name with no matching calendar row is accepted.
            migrationBuilder.CreateTable(
                name: "QRTZ_TRIGGERS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(type: "varchar2(120) CHAR", nullable: false),
                    TRIGGER_NAME = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    TRIGGER_GROUP = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    JOB_NAME = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    JOB_GROUP = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    DESCRIPTION = table.Column<string>(type: "varchar2(250) CHAR", nullable: true),
                    NEXT_FIRE_TIME = table.Column<long>(type: "INTEGER", nullable: true),
                    PREV_FIRE_TIME = table.Column<long>(type: "INTEGER", nullable: true),
                    PRIORITY = table.Column<int>(type: "INTEGER", nullable: true),
                    TRIGGER_STATE = table.Column<string>(type: "varchar2(16) CHAR", nullable: false),
                    TRIGGER_TYPE = table.Column<string>(type: "varchar2(8) CHAR", nullable: false),
                    START_TIME = table.Column<long>(type: "INTEGER", nullable: false),
                    END_TIME = table.Column<long>(type: "INTEGER", nullable: true),
                    CALENDAR_NAME = table.Column<string>(type: "varchar2(190) CHAR", nullable: true),
                    MISFIRE_INSTR = table.Column<int>(type: "INTEGER", nullable: true),
                    JOB_DATA = table.Column<byte[]>(type: "blob", nullable: true)
                },
                constraints: table =>
                {
                    // This same three-part key is the principal for all four trigger-detail tables
                    // created at the end of Up.
                    table.PrimaryKey("PK_QRTZ_TRIGGERS", x => new { x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP });
                    // A trigger row can be inserted only after its job row exists. With Restrict,
                    // deleting a job that still has triggers fails, so those trigger rows must be
                    // removed first. The constraint name differs from the principal table name, so
                    // DDL that drops it must use the name written here.
                    table.ForeignKey(
                        name: "FK_QRTZ_TRIGGERS_QRTZ_JOB_DETAILS",
                        columns: x => new { x.SCHED_NAME, x.JOB_NAME, x.JOB_GROUP },
                        principalTable: "TB_SYS_QRTZ_JOB_DETAILS",
                        principalColumns: new[] { "SCHED_NAME", "JOB_NAME", "JOB_GROUP" },
                        onDelete: ReferentialAction.Restrict);
                });

            // SCR_BIZ_KEY_NM and ALIAS_NM are required but are not part of the key. The same name
            // can therefore appear under several BIZ_KEY_SEQ values on one screen number.
            migrationBuilder.CreateTable(
                name: "TB_CMU_BIZ_KEY_SETTING",
                columns: table => new
                {
                    SCR_BIZ_KEY_NM = table.Column<string>(type: "varchar2(255) CHAR", nullable: false),
                    SCR_NO = table.Column<string>(type: "varchar2(20) CHAR", nullable: false),
                    BIZ_KEY_SEQ = table.Column<int>(type: "INTEGER", nullable: false),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    ITEM_CDLG_NO = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    ALIAS_NM = table.Column<string>(type: "varchar2(255) CHAR", nullable: false),
                    SVC_ID = table.Column<long>(type: "INTEGER", nullable: false),
                    SERVER_ACCESS_YN = table.Column<string>(type: "varchar2(1) CHAR", nullable: false)
                },
                constraints: table =>
                {
                    // BIZ_KEY_SEQ is an INTEGER with no default or sequence, so the writer must
                    // choose a number that is unused for the given SCR_NO.
                    table.PrimaryKey("PK_TB_CMU_BIZ_KEY_SETTING", x => new { x.SCR_NO, x.BIZ_KEY_SEQ });
                });

            // Here ADMIN_USEYN is 30 characters wide, while the related CORECODE tables below
            // allow 1. A value copied from this table into those tables must fit in one character.
            migrationBuilder.CreateTable(
                name: "TB_CMU_CORECODE",
                columns: table => new
                {
                    MALSEQ = table.Column<int>(type: "INTEGER", nullable: false),
                    MALL_NM = table.Column<string>(type: "varchar2(1000) CHAR", nullable: false),
                    UPWARDLINKCODE = table.Column<int>(type: "INTEGER", nullable: false),
                    ADMIN_USEYN = table.Column<string>(type: "varchar2(30) CHAR", nullable: false),
                    CDKEY = table.Column<string>(type: "varchar2(30) CHAR", nullable: false)
                },
                constraints: table =>
                {
                    // The key is CDKEY, limited to 30 characters, so MALSEQ may repeat here even
                    // though it is the key in the COMMONGR and SCREEN tables.
                    table.PrimaryKey("PK_TB_CMU_CORECODE", x => x.CDKEY);
                });

            // CDKEY allows 100 characters here against 30 in TB_CMU_CORECODE. A 31-character key
            // stored here cannot be copied into that table.
            migrationBuilder.CreateTable(
                name: "TB_CMU_CORECODE_COMMONGR",
                columns: table => new
                {
                    CDKEY = table.Column<string>(type: "varchar2(100) CHAR", nullable: false),
                    MALSEQ = table.Column<int>(type: "INTEGER", nullable: false),
                    KEYCODE = table.Column<string>(type: "varchar2(100) CHAR", nullable: false),
                    CHKDATE = table.Column<string>(type: "varchar2(8) CHAR", nullable: true),
                    ADMIN_USEYN = table.Column<string>(type: "varchar2(1) CHAR", nullable: false),
                    ATTRIBUTE = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    MALL_NM = table.Column<string>(type: "varchar2(1000) CHAR", nullable: false),
                    SORTORDER = table.Column<int>(type: "INTEGER", nullable: false),
                    UPWARDLINKCODE = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is MALSEQ alone, so CDKEY and KEYCODE may repeat while each MALSEQ
                    // appears once.
                    table.PrimaryKey("PK_TB_CMU_CORECODE_COMMONGR", x => x.MALSEQ);
                });

            // Same columns as TB_CMU_CORECODE_COMMONGR plus REG_DT, MODIFY_DT and the required
            // SCR_NO. A row moved from this table into COMMONGR loses those three values, and a
            // row moved the other way must be given an SCR_NO.
            migrationBuilder.CreateTable(
                name: "TB_CMU_CORECODE_COMMONGR_TMP",
                columns: table => new
                {
                    CDKEY = table.Column<string>(type: "varchar2(100) CHAR", nullable: false),
                    MALSEQ = table.Column<int>(type: "INTEGER", nullable: false),
                    KEYCODE = table.Column<string>(type: "varchar2(100) CHAR", nullable: false),
                    CHKDATE = table.Column<string>(type: "varchar2(8) CHAR", nullable: true),
                    ADMIN_USEYN = table.Column<string>(type: "varchar2(1) CHAR", nullable: false),
                    ATTRIBUTE = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    MALL_NM = table.Column<string>(type: "varchar2(1000) CHAR", nullable: false),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    SORTORDER = table.Column<int>(type: "INTEGER", nullable: false),
                    SCR_NO = table.Column<string>(type: "varchar2(20) CHAR", nullable: false),
                    UPWARDLINKCODE = table.Column<int>(type: "INTEGER", nullable: false),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // Also keyed by MALSEQ alone, so each MALSEQ can be held for only one SCR_NO
                    // at a time.
                    table.PrimaryKey("PK_TB_CMU_CORECODE_COMMONGR_TMP", x => x.MALSEQ);
                });

            // LANGCODE is exactly bounded at 2 characters, and CHKDATE is required here even
            // though it is optional in most other tables.
            migrationBuilder.CreateTable(
                name: "TB_CMU_CORECODE_LANGUAGE",
                columns: table => new
                {
                    MALSEQ = table.Column<int>(type: "INTEGER", nullable: false),
                    LANGCODE = table.Column<string>(type: "varchar2(2) CHAR", nullable: false),
                    MALLNAME = table.Column<string>(type: "varchar2(1000) CHAR", nullable: false),
                    CDKEY = table.Column<string>(type: "varchar2(30) CHAR", nullable: false),
                    CHKDATE = table.Column<string>(type: "varchar2(8) CHAR", nullable: false)
                },
                constraints: table =>
                {
                    // One MALLNAME per CDKEY per language code. For example, CDKEY "X" may have
                    // one row for each two-letter code but never two rows with the same code.
                    table.PrimaryKey("PK_TB_CMU_CORECODE_LANGUAGE", x => new { x.CDKEY, x.LANGCODE });
                });

            // Every column is required, including CHKDATE and SORTORDER, so an insert has to
            // supply all eight values.
            migrationBuilder.CreateTable(
                name: "TB_CMU_CORECODE_SCREEN",
                columns: table => new
                {
                    MALSEQ = table.Column<int>(type: "INTEGER", nullable: false),
                    MALL_NM = table.Column<string>(type: "varchar2(1000) CHAR", nullable: false),
                    SCR_NO = table.Column<string>(type: "varchar2(20) CHAR", nullable: false),
                    SORTORDER = table.Column<int>(type: "INTEGER", nullable: false),
                    CHKDATE = table.Column<string>(type: "varchar2(8) CHAR", nullable: false),
                    ADMIN_USEYN = table.Column<string>(type: "varchar2(1) CHAR", nullable: false),
                    UPWARDLINKCODE = table.Column<int>(type: "INTEGER", nullable: false),
                    CDKEY = table.Column<string>(type: "varchar2(30) CHAR", nullable: false)
                },
                constraints: table =>
                {
                    // The key is MALSEQ alone, not MALSEQ plus SCR_NO. A given MALSEQ can
                    // therefore belong to only one screen number.
                    table.PrimaryKey("PK_TB_CMU_CORECODE_SCREEN", x => x.MALSEQ);
                });

            // REG_DT is required in this table, unlike most tables in this migration. ENGINE_NM
            // allows 100 characters and ENGINE_HOST_NM allows 200.
            migrationBuilder.CreateTable(
                name: "TB_CMU_ENGINE",
                columns: table => new
                {
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: false),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    ENGINE_HOST_NM = table.Column<string>(type: "varchar2(200) CHAR", nullable: true),
                    ENGINE_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    ENGINE_DSCR = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    ENGINE_NM = table.Column<string>(type: "varchar2(100) CHAR", nullable: false)
                },
                constraints: table =>
                {
                    // ENGINE_CD has the same 32-character width as the ENGINE_CD columns in the
                    // inbound, outbound and template tables, so codes stored here fit in all of
                    // them.
                    table.PrimaryKey("PK_TB_CMU_ENGINE", x => x.ENGINE_CD);
                });

            // ENGINE_USE is a nullable one-character flag, so reading code must decide how to
            // treat a null value.
            migrationBuilder.CreateTable(
                name: "TB_CMU_INBOUND_ENGINE",
                columns: table => new
                {
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    BIG_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    CATEGORY_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    ENGINE_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    ENGINE_USE = table.Column<string>(type: "varchar2(1) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // An engine can be attached once to each BIG_CD and CATEGORY_CD pair. Nothing
                    // here requires ENGINE_CD to exist in TB_CMU_ENGINE.
                    table.PrimaryKey("PK_TB_CMU_INBOUND_ENGINE", x => new { x.BIG_CD, x.CATEGORY_CD, x.ENGINE_CD });
                });

            // ENGINE_CD is declared first, but key order comes from the lambda below, not from
            // column order.
            migrationBuilder.CreateTable(
                name: "TB_CMU_OUTBOUND_ENGINE",
                columns: table => new
                {
                    ENGINE_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    SCR_NO = table.Column<string>(type: "varchar2(20) CHAR", nullable: false),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    ENGINE_USE = table.Column<string>(type: "varchar2(1) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // SCR_NO leads the key, so a lookup filtering on SCR_NO alone can use the
                    // key's index. A lookup filtering on ENGINE_CD alone cannot use it as a
                    // prefix.
                    table.PrimaryKey("PK_TB_CMU_OUTBOUND_ENGINE", x => new { x.SCR_NO, x.ENGINE_CD });
                });

            // Extends the outbound pairing with OVER_CNN_SVC_ID, a long. One screen and engine
            // pair can therefore list many such ids.
            migrationBuilder.CreateTable(
                name: "TB_CMU_OUTBOUND_ENGINE_OVER_CNN",
                columns: table => new
                {
                    SCR_NO = table.Column<string>(type: "varchar2(20) CHAR", nullable: false),
                    ENGINE_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    OVER_CNN_SVC_ID = table.Column<long>(type: "INTEGER", nullable: false),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // All three columns form the key. Repeating the same id for the same SCR_NO
                    // and ENGINE_CD is rejected, but any new id adds a row.
                    table.PrimaryKey("PK_TB_CMU_OUTBOUND_ENGINE_OVER_CNN", x => new { x.SCR_NO, x.ENGINE_CD, x.OVER_CNN_SVC_ID });
                });

            // SERVICE_PARAM_NM is optional while USE_YN is required with no default. Inserts must
            // set USE_YN explicitly, unlike MSG_FAIL_NOTIFY.USE_YN.
            migrationBuilder.CreateTable(
                name: "TB_CMU_PARAM_CORRESP",
                columns: table => new
                {
                    SCR_NO = table.Column<string>(type: "varchar2(20) CHAR", nullable: false),
                    SCR_PARAM_NM = table.Column<string>(type: "varchar2(255) CHAR", nullable: false),
                    SERVICE_PARAM_NM = table.Column<string>(type: "varchar2(255) CHAR", nullable: true),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    ITEM_CDLG_NO = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    USE_YN = table.Column<string>(type: "varchar2(1) CHAR", nullable: false)
                },
                constraints: table =>
                {
                    // Each screen parameter name maps once per SCR_NO. Pointing it at a different
                    // SERVICE_PARAM_NM means updating the existing row.
                    table.PrimaryKey("PK_TB_CMU_PARAM_CORRESP", x => new { x.SCR_NO, x.SCR_PARAM_NM });
                });

            // TMPL_VERS is nullable and not part of the key, so one TMPL_ID cannot hold two
            // versions under the same SVC_ID and ENGINE_CD. ENGINE_PARAM is varchar2(4000 CHAR),
            // so the 4000-byte ceiling also applies to it.
            migrationBuilder.CreateTable(
                name: "TB_CMU_TEMPLATE_LIB",
                columns: table => new
                {
                    ENGINE_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    TMPL_ID = table.Column<long>(type: "INTEGER", nullable: false),
                    TMPL_NM = table.Column<string>(type: "varchar2(250) CHAR", nullable: false),
                    SVC_ID = table.Column<long>(type: "INTEGER", nullable: false),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    TMPL_VERS = table.Column<int>(type: "INTEGER", nullable: true),
                    TMPL_TYPE = table.Column<string>(type: "varchar2(32) CHAR", nullable: true),
                    TMPL_DSCR = table.Column<string>(type: "varchar2(2000) CHAR", nullable: true),
                    ENGINE_PARAM = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    NEXT_HIERARCHY_SVC_ID = table.Column<long>(type: "INTEGER", nullable: true),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // SVC_ID leads the key, so listing all templates for one service uses the
                    // index prefix. NEXT_HIERARCHY_SVC_ID is an ordinary nullable column and is
                    // not part of this key.
                    table.PrimaryKey("PK_TB_CMU_TEMPLATE_LIB", x => new { x.SVC_ID, x.ENGINE_CD, x.TMPL_ID });
                });

            // QRY_TXT holds at most 1000 characters, so longer query text is rejected on insert.
            // The WRTR_ and EDTR_ columns are optional text.
            migrationBuilder.CreateTable(
                name: "TB_CMU_USER_QUERY",
                columns: table => new
                {
                    QRY_ID = table.Column<int>(type: "INTEGER", nullable: false),
                    QRY_NM = table.Column<string>(type: "varchar2(255) CHAR", nullable: true),
                    QRY_TXT = table.Column<string>(type: "varchar2(1000) CHAR", nullable: true),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    EDTR_ID = table.Column<string>(type: "varchar2(32) CHAR", nullable: true),
                    EDTR_PART_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: true),
                    EDTR_PART_NM = table.Column<string>(type: "varchar2(255) CHAR", nullable: true),
                    WRTR_ID = table.Column<string>(type: "varchar2(32) CHAR", nullable: true),
                    WRTR_PART_CD = table.Column<string>(type: "varchar2(32) CHAR", nullable: true),
                    WRTR_PART_NM = table.Column<string>(type: "varchar2(255) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // QRY_ID is an int with no default, so the caller must choose an unused id.
                    table.PrimaryKey("PK_TB_CMU_USER_QUERY", x => x.QRY_ID);
                });

            // SRC_VALUE allows 4000 characters while DST_PARAM_VAL allows 255. A source value over
            // 255 characters will not fit if copied into the destination column.
            migrationBuilder.CreateTable(
                name: "TB_CMU_USER_QUERY_PARAM",
                columns: table => new
                {
                    QRY_ID = table.Column<int>(type: "INTEGER", nullable: false),
                    DST_PARAM_NM = table.Column<string>(type: "varchar2(255) CHAR", nullable: false),
                    SRC_VALUE = table.Column<string>(type: "varchar2(4000) CHAR", nullable: true),
                    DST_PARAM_VAL = table.Column<string>(type: "varchar2(255) CHAR", nullable: true),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    SRC_COL_NM = table.Column<string>(type: "varchar2(255) CHAR", nullable: true),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    SRC_PARAM_NM = table.Column<string>(type: "varchar2(255) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // Rows are keyed by QRY_ID plus DST_PARAM_NM. No foreign key ties QRY_ID to
                    // TB_CMU_USER_QUERY, so deleting a query leaves its parameter rows in place.
                    table.PrimaryKey("PK_TB_CMU_USER_QUERY_PARAM", x => new { x.QRY_ID, x.DST_PARAM_NM });
                });

            // Only a channel id and two timestamps as text, with REG_DT required on insert.
            migrationBuilder.CreateTable(
                name: "TB_ESB_INFO",
                columns: table => new
                {
                    CHNL_ID = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    MODIFY_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: false)
                },
                constraints: table =>
                {
                    // CHNL_ID alone is the key, so each channel id can be registered once.
                    table.PrimaryKey("PK_TB_ESB_INFO", x => x.CHNL_ID);
                });

            // Everything but ID is optional, so a row needs only a unique ID of up to 32
            // characters.
            migrationBuilder.CreateTable(
                name: "TST_COMMON",
                columns: table => new
                {
                    ID = table.Column<string>(type: "varchar2(32) CHAR", nullable: false),
                    NAME = table.Column<string>(type: "varchar2(255) CHAR", nullable: true),
                    TEST = table.Column<string>(type: "varchar2(255) CHAR", nullable: true),
                    REG_DT = table.Column<string>(type: "varchar2(20) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // Inserting an existing ID fails with a key violation rather than replacing
                    // the row.
                    table.PrimaryKey("PK_TST_COMMON", x => x.ID);
                });

            // BLOB_DATA is optional, so a row can exist with only its three key columns.
            migrationBuilder.CreateTable(
                name: "QRTZ_BLOB_TRIGGERS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(type: "varchar2(120) CHAR", nullable: false),
                    TRIGGER_NAME = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    TRIGGER_GROUP = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    BLOB_DATA = table.Column<byte[]>(type: "blob", nullable: true)
                },
                constraints: table =>
                {
                    // Shares the exact key of QRTZ_TRIGGERS, so there is at most one row here per
                    // trigger.
                    table.PrimaryKey("PK_QRTZ_BLOB_TRIGGERS", x => new { x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP });
                    // With Cascade, deleting a trigger row also deletes its row here. Inserting
                    // here before the trigger exists fails.
                    table.ForeignKey(
                        name: "FK_QRTZ_BLOB_TRIGGERS_QRTZ_TRIGGERS",
                        columns: x => new { x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP },
                        principalTable: "QRTZ_TRIGGERS",
                        principalColumns: new[] { "SCHED_NAME", "TRIGGER_NAME", "TRIGGER_GROUP" },
                        onDelete: ReferentialAction.Cascade);
                });

            // CRON_EXPRESSION is required and limited to 120 characters. TIME_ZONE_ID is optional
            // and limited to 80.
            migrationBuilder.CreateTable(
                name: "QRTZ_CRON_TRIGGERS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(type: "varchar2(120) CHAR", nullable: false),
                    TRIGGER_NAME = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    TRIGGER_GROUP = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    CRON_EXPRESSION = table.Column<string>(type: "varchar2(120) CHAR", nullable: false),
                    TIME_ZONE_ID = table.Column<string>(type: "varchar2(80) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // One cron row per trigger, identified by the same three columns as its
                    // parent.
                    table.PrimaryKey("PK_QRTZ_CRON_TRIGGERS", x => new { x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP });
                    // Cascade removes this row together with its trigger. Deleting a job still
                    // goes through the Restrict rule between triggers and job details.
                    table.ForeignKey(
                        name: "FK_QRTZ_CRON_TRIGGERS_QRTZ_TRIGGERS",
                        columns: x => new { x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP },
                        principalTable: "QRTZ_TRIGGERS",
                        principalColumns: new[] { "SCHED_NAME", "TRIGGER_NAME", "TRIGGER_GROUP" },
                        onDelete: ReferentialAction.Cascade);
                });

            // The three counters are required longs stored in Oracle INTEGER, so every insert
            // supplies REPEAT_COUNT, REPEAT_INTERVAL and TIMES_TRIGGERED.
            migrationBuilder.CreateTable(
                name: "QRTZ_SIMPLE_TRIGGERS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(type: "varchar2(120) CHAR", nullable: false),
                    TRIGGER_NAME = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    TRIGGER_GROUP = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    REPEAT_COUNT = table.Column<long>(type: "INTEGER", nullable: false),
                    REPEAT_INTERVAL = table.Column<long>(type: "INTEGER", nullable: false),
                    TIMES_TRIGGERED = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Same three-part key as the parent trigger, so at most one row per trigger.
                    table.PrimaryKey("PK_QRTZ_SIMPLE_TRIGGERS", x => new { x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP });
                    // Deleting the parent trigger deletes this row too, which is why QRTZ_TRIGGERS
                    // must be created before this table.
                    table.ForeignKey(
                        name: "FK_QRTZ_SIMPLE_TRIGGERS_QRTZ_TRIGGERS",
                        columns: x => new { x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP },
                        principalTable: "QRTZ_TRIGGERS",
                        principalColumns: new[] { "SCHED_NAME", "TRIGGER_NAME", "TRIGGER_GROUP" },
                        onDelete: ReferentialAction.Cascade);
                });

            // Generic property slots. number(13, 4) holds up to nine integer digits and four
            // decimals, so 123456789.12345 is stored as 123456789.1235 and a tenth integer digit
            // is rejected. BOOL_PROP columns are one-character text, not numbers.
            migrationBuilder.CreateTable(
                name: "QRTZ_SIMPROP_TRIGGERS",
                columns: table => new
                {
                    SCHED_NAME = table.Column<string>(type: "varchar2(120) CHAR", nullable: false),
                    TRIGGER_NAME = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    TRIGGER_GROUP = table.Column<string>(type: "varchar2(190) CHAR", nullable: false),
                    STR_PROP_1 = table.Column<string>(type: "varchar2(512) CHAR", nullable: true),
                    STR_PROP_2 = table.Column<string>(type: "varchar2(512) CHAR", nullable: true),
                    STR_PROP_3 = table.Column<string>(type: "varchar2(512) CHAR", nullable: true),
                    INT_PROP_1 = table.Column<int>(type: "INTEGER", nullable: true),
                    INT_PROP_2 = table.Column<int>(type: "INTEGER", nullable: true),
                    LONG_PROP_1 = table.Column<long>(type: "INTEGER", nullable: true),
                    LONG_PROP_2 = table.Column<long>(type: "INTEGER", nullable: true),
                    DEC_PROP_1 = table.Column<decimal>(type: "number(13, 4)", nullable: true),
                    DEC_PROP_2 = table.Column<decimal>(type: "number(13, 4)", nullable: true),
                    BOOL_PROP_1 = table.Column<string>(type: "varchar2(1) CHAR", nullable: true),
                    BOOL_PROP_2 = table.Column<string>(type: "varchar2(1) CHAR", nullable: true)
                },
                constraints: table =>
                {
                    // One row per trigger, keyed exactly like its parent in QRTZ_TRIGGERS.
                    table.PrimaryKey("PK_QRTZ_SIMPROP_TRIGGERS", x => new { x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP });
                    // The last of the three Cascade links from the trigger-detail tables: removing
                    // a trigger removes its row here without a separate delete.
                    table.ForeignKey(
                        name: "FK_QRTZ_SIMPROP_TRIGGERS_QRTZ_TRIGGERS",
                        columns: x => new { x.SCHED_NAME, x.TRIGGER_NAME, x.TRIGGER_GROUP },
                        principalTable: "QRTZ_TRIGGERS",
                        principalColumns: new[] { "SCHED_NAME", "TRIGGER_NAME", "TRIGGER_GROUP" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
