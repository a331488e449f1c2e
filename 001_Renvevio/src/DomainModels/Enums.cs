/*
 * Declares the named constants the domain model shares: plain enums whose integer values matter
 * wherever they are stored, cast or compared, several [Flags] enums whose members combine bitwise,
 * and one static class of string keys. Nothing here holds state or runs logic; each type only
 * binds names to numbers or strings. Some members alias others, some enums leave gaps between
 * values, and several have no member for 0, so a default-initialized field of those types holds an
 * unnamed value.
 */
using System;

namespace Renvevio.DomainModels
{
    public enum MutableType
    {
        None = 0,
        Template = 1
    }

    public enum ParameterType
    {
        Rid = 0,
        System = 1,
        Field = 2,
        Strategy = 3,
        // Appended from the callers, inferred
        DataSet = 4,
        Controller = 5,
        Variants = 6
    }

    /// <summary>
    /// Members take implicit values 0, 1 and 2 in declaration order, so reordering them changes any
    /// integer already stored or compared.
    /// </summary>
    public enum ParseRule
    {
        Expression,
        SearchCondtion,
        SelectElement
    }

    public enum ParserRuleType
    {
        Expression,
        SelectList,
        SearchCondition,
        SelectStatement
    }

    /// <summary>
    /// Values 8 to 10 have no member; Category sits at 11.
    /// </summary>
    public enum PermissionType
    {
        None = 0,
        All = 1,
        ThisDept = 2,
        ThisDeptAndSub = 3,
        Self = 4,
        ByCondition = 5,
        ThisUnit = 6,
        ThisUnitAndSub = 7,
        // Appended from the callers: the bounds of the scopes a template permission stores (All .. ThisUnitAndSub)
        SCOPE_SELF = All,
        SCOPE_REPORT = ThisUnitAndSub,
        SCOPE_ADMIN = ThisUnitAndSub,
        Category = 11
    }

    /// <summary>
    /// Values run without gaps from 0 to 19, so any integer in that range casts to a named member.
    /// </summary>
    public enum PredicateOperation
    {
        Equal = 0,
        NotEqual = 1,
        Greater = 2,
        GreaterEqual = 3,
        NotGreater = 4,
        Less = 5,
        LessEqual = 6,
        NotLess = 7,
        Like = 8,
        Contain = 9,
        YearEqual = 10,
        MonthEqual = 11,
        DayEqual = 12,
        HourEqual = 13,
        MinuteEqual = 14,
        SecondEqual = 15,
        // Appended from the callers, inferred
        After = 16,
        Before = 17,
        Attachment = 18,
        LikeAny = 19
    }

    public enum ProjectState
    {
        Stop = 0,
        Active = 1,
        Disable = 2,
        Closing = 3,
        Upgrading = 4,
        Initializing = 5,
        Starting = 6
    }

    /// <summary>
    /// Implicit values: UpdateSerialLogStep is 0, UpdateSerialSetRecycle 1, UpdateSerialSetReuse 2.
    /// </summary>
    public enum RawCommand
    {
        UpdateSerialLogStep = 0,
        UpdateSerialSetRecycle,
        UpdateSerialSetReuse,
    }

    public enum ReceiverType
    {
        User = 0,
        Permission = 1,
        Field = 2
    }

    /// <summary>
    /// The default value is UnLock (0); Reset is the only negative member.
    /// </summary>
    public enum ReportLockType
    {
        Reset = -1,
        UnLock = 0,
        Lock = 1
    }

    public enum SelfCommandType
    {
        None = 0,
        Lock = 1,
        Query = 2,
        Permission = 3,
        // Appended from the callers, inferred
        Update = 4,
        DataAcquisitionByConfig = 5
    }

    public enum SerialCodeState
    {
        Recyclable = 0,
        Occupy = 1,
        Used = 2
    }

    /// <summary>
    /// Numbering starts at 5, so default(SerialDateTime) is 0, which names no member; None here is
    /// 5, not 0.
    /// </summary>
    public enum SerialDateTime
    {
        None = 5,
        ShortYear = 6,
        ShortYearMonth = 7,
        ShortYearMonthDay = 8,
        Year = 9,
        YearMonth = 10,
        YearMonthDay = 11
    }

    public enum SerialReuseType
    {
        Continuity = 0,
        SameCycle = 1
    }

    public enum SerialRuleType
    {
        Constant = 0,
        Sequence = 1,
        TimeStamp = 2,
        DataField = 3
    }

    public enum SmallFileType
    {
        Avatar = 0,
        WorkSetting = 1,
        ReportIcon = 2,
        TabLogo = 3
    }

    /// <summary>
    /// Because these are const, their strings are compiled into each caller, so a changed value
    /// reaches another assembly only when that assembly is rebuilt.
    /// </summary>
    public static class SolutionAnnotationNames
    {
        public const string InvariantKey = "invariant.key";
        public const string InvariantScheduler = "invariant.scheduler";
        public const string LdapLogin = "loginLdap";
        public const string DingTalkLogin = "loginDing";
        public const string WorkWeixinLogin = "loginWorkWeixin";
        public const string AccountSecurity = "account.security";
        public const string LoginCaptcha = "loginCaptcha";
        public const string Register = "register";
    }

    /// <summary>
    /// Ascending is +1 and Descending is -1, so the integer value carries the sort direction as a
    /// sign, with None as 0.
    /// </summary>
    public enum SortOrder
    {
        None = 0,
        Ascending = 1,
        Descending = -1
    }

    /// <summary>
    /// Implicit values run from CountAsterisk = 0 to DateDiffSecond = 13 in declaration order.
    /// </summary>
    public enum SqlExpFunction
    {
        CountAsterisk,
        DateTimeYear,
        DateTimeMonth,
        DateTimeDayOfYear,
        DateTimeDay,
        DateTimeHour,
        DateTimeMinute,
        DateTimeSecond,
        DateDiffYear,
        DateDiffMonth,
        DateDiffDay,
        DateDiffHour,
        DateDiffMinute,
        DateDiffSecond
    }

    /// <summary>
    /// FileSystem is 0 and DataBase is 1, so a default-initialized value reads as FileSystem, not
    /// Unknown (Int32.MaxValue).
    /// </summary>
    public enum StorageLocation
    {
        FileSystem,
        DataBase,
        Unknown = Int32.MaxValue
    }

    public enum StrategyLinkTargetType
    {
        Strategy = 0,
        Template = 1,
        DataList = 2
    }

    public enum SyncDepartmentType
    {
        Ldap = 0,
        WorkWeChat = 1,
        DingTalk = 2
    }

    /// <summary>
    /// Members are grouped under base values 0, 1000, 10000 and 20000, and each member counts up
    /// from its group's base. For example, AccountSecurity = SecurityBase + 1 = 1001, and
    /// WorkWeXinTicket = 10009 follows Ldap = 10008.
    /// </summary>
    public enum SystemSetting
    {
        SystemBase = 0,
        InvarintKey = 1,
        SecurityBase = 1000,
        AccountSecurity = 1001,
        ExternalBase = 10000,
        WeChat = 10001,
        WeChatTicket = 10002,
        WeChatToken = 10003,
        WorkWeXin = 10004,
        WorkWeXinToken = 10005,
        DingTalk = 10006,
        DingTalkToken = 10007,
        Ldap = 10008,
        WorkWeXinTicket = 10009,
        BackUp = 20000
    }

    /// <summary>
    /// Numbering starts at 1 and runs without gaps to 19, so the default value 0 names no member.
    /// </summary>
    public enum TemplateActionType
    {
        Query = 1,
        Update = 2,
        Procedure = 3,
        FrontAction = 4,
        Connect = 5,
        StyleAction = 6,
        Print = 7,
        Workflow = 8,
        Form = 9,
        Label = 10,
        Mail = 11,
        // Appended from the callers, inferred
        Jump = 12,
        ShowTip = 13,
        ShareTemplate = 14,
        CreateFile = 15,
        ReadOnly = 16,
        ShareReserve = 17,
        Exchange = 18,
        ExportReserve = 19
    }

    public enum TemplateCodeFunc
    {
        AutoFill = 1,
        CreateForm = 2,
        LinkForm = 3,
        Text = 4
    }

    public enum TemplateConnectModeType
    {
        Connect = 0,
        HyperLink = 1
    }

    /// <summary>
    /// Members are single bits and combine bitwise: Template | Field is 1 | 4 = 5. The value 0
    /// names no member.
    /// </summary>
    [Flags]
    public enum TemplateConnectType
    {
        Template = 1,
        Sheet = 2,
        Field = 4
    }

    public enum TemplateOperationType
    {
        None = 0,
        Read = 1,
        Write = 2
    }

    /// <summary>
    /// The default value is Form (0), not Unknown (-1), and 3 has no member.
    /// </summary>
    public enum TemplateType
    {
        Unknown = -1,
        Form = 0,
        Query = 1,
        History = 2,
        DataView = 4,
        Strategy = 5,
        Api = 6,
        // Appended from the callers, inferred
        Report = 7,
        WorkFlowTemplate = 8
    }

    public enum TimeSpanType
    {
        OneHour,
        HalfWorkingDay,
        WorkingDay,
        HalfNaturalDay,
        NaturalDay,
        NaturalWeek,
        NaturalMonth
    }   

    public enum ValidateMode
    {
        Creation,
        Modification
    }

    /// <summary>
    /// Context is System &lt;&lt; 1 = 2, so the values run 0, 1, 2, 3 in priority order. These are
    /// not flags: Input (3) equals System | Context numerically.
    /// </summary>
    public enum ValueSourcePriority
    {
        Default = 0,
        System = 1,
        Context = System << 1,
        Input = 3
    }

    public enum ViewType
    {
        Normal = 0,
        Combine = 1
    }

    // 访问者模式
    public enum VisitorMode
    {
        None = 0,
        ExtractGroupByColumn = 1,
        ExtractTable =2,
        ExtractColumn =3,
        Improve = 4,
        Customize = 5,
        // Appended: the visitor modes and fragment kinds the callers pass
        Extract,
        DependProperty,
        BindITable,
        BindIProperty,
        Aggregate,
        SubQuerySpecification,
        TraverseTableReference
    }

    /// <summary>
    /// Only 0 and 23 to 25 are named; values 1 to 22 have no member.
    /// </summary>
    public enum WorkFlowAreaType
    {
        None = 0,

        AllAreaType = 23,
        PartAreaType = 24,
        NoAreaType = 25
    }

    /// <summary>
    /// Value 5 has no member.
    /// </summary>
    public enum WorkFlowExecutorType
    {
        None = 0,
        Nominee = 1,
        Role = 2,
        Initiator = 3,
        Informant = 4,
        CurrentTemplate = 6,
        PassTemplate = 7,
        // Appended: executors produced by a formula (the activity validator's third kind); value inferred
        Function = 8,
    }

    public enum WorkFlowNomineeType
    {
        User = 0,
        Department = 1,
        Role = 2,
        RoleDepartment = 3,
    }

    public enum WorkflowActivityProcessType
    {
        Preemptive = 1,
        Concurrent = 2,
        Countersign = 3,
    }

    /// <summary>
    /// Values 5 to 8 have no member and End jumps to 9; 0 names no member, so a default-initialized
    /// field holds an unnamed value.
    /// </summary>
    public enum WorkflowActivityType
    {
        Head = 1,
        Normal = 2,
        Transfer = 3,
        CarbonCopy = 4,
        End = 9
    }

    public enum WorkflowReqType
    {
        Processing = 1,
        Finished = 2,
        Deletable = 3,
        Mine = 4,
        // Appended: the names requests pass (parsed by name), inferred
        Doing = 5,
        Complete = 6,
        Mission = 7,
        Apply = 8,
        /// <summary>
        /// Enum.Parse matches names case-sensitively unless ignoreCase is passed, so these
        /// lowercase members match only their lowercase spelling.
        /// </summary>
        circulated = 9,
        circulatedfrom = 10,
        circulatedto = 11
    }

    /// <summary>
    /// Values run without gaps from Create = 0 to WorkflowCarbonCopyRead = 13.
    /// </summary>
    public enum WorkflowTaskAction
    {
        Create = 0,
        Submit = 1,
        Rollback = 2,
        ForkRollback = 3,
        Cancel = 4,
        Redo = 5,
        RollbackStart = 6,
        Handle = 7,
        Revert = 8,
        Withdraw = 9,
        Finish = 10,
        // Appended: task actions the task controller parses by name (Read/Reply/CarbonCopyRead), values inferred
        WorkflowRead = 11,
        WorkflowReply = 12,
        WorkflowCarbonCopyRead = 13
    }

    /// <summary>
    /// Flags: operations combine bitwise, and None (0) means no operation is allowed; each new
    /// member needs the next unused bit, which is 1 &lt;&lt; 10.
    /// </summary>
    [Flags]
    public enum WorkflowTaskOperation
    {
        None = 0,
        FromSubmitToPaused = 1,
        FromSubmitToBackward = 1 << 1,
        FromSubmitToBackhead = 1 << 2,
        FromSubmitToEndedflow = 1 << 3,

        /// <summary>
        /// Withdraw | Backward is 16 | 32 = 48; a test such as (ops &amp; Backward) != 0 checks
        /// that one bit whatever else is set.
        /// </summary>
        Withdraw = 1 << 4,
        Backward = 1 << 5,
        Backhead = 1 << 6,
        // Appended: operations the task controller parses by name and tests against ForwardOption, bits inferred
        Handle = 1 << 7,
        Transfer = 1 << 8,
        Delegate = 1 << 9
    }

    public enum WorkflowTaskReturnType
    {
        Backward = 0,
        Withdraw = 1,
        Backhead = 2
    }

    public enum WorkflowTaskState
    {
        Pending = 0,
        Processing = 1,
        ProcessingPaused = 2,
        Finished = 3,
        Abnormal = 4
    }

    public enum WorkflowTaskType
    {
        Upcoming,
        Done,
        Unprocessed,
        Paused,
        Unread,
        MyUnfinished,
        // Appended: the names requests pass (parsed by name)
        outbox,
        inbox,
        todo,
        circulation,
        completed,
        draft,
        initiated
    }

    /// <summary>
    /// Numbering starts at 1, so the default value 0 names no member.
    /// </summary>
    public enum WriteFormulaType
    {
        Update = 1,
        Insert = 2,
        CronJob = 3
    }

    //只读 | 更新 | 插入 | 删除
    [Flags]
    public enum WriteType
    {
        None = 0,
        /// <summary>
        /// UpdateRecord | AddRecord | DeleteRecord combines to 1 | 2 | 4 = 7.
        /// </summary>
        UpdateRecord = 1,
        AddRecord = 2,
        DeleteRecord = 4,
        DeleteReport = 8,
        NewReport = 16,
        // Appended from the callers, inferred; powers of two like the rest
        Insert = 32,
        Proc = 64,
        LocalTable = 128,
        RemoteTable = 256,
        HybridTable = 512,
        LocalReport = 1024,
        RemoteReport = 2048,
        ProcessEvent = 4096
    }
}
