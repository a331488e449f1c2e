/*
 * Gives each kind of object a fixed numeric code, grouped into blocks. Codes 1 to 11 cover core
 * items, and blocks start at 1000, 2000 and so on up to 10000, one per area such as users, data
 * specifications, templates, workflow, charts, views, jobs and reports. Values within a block rise
 * by one, so a new member should take the next free code in its block.
 */
namespace Renvevio.DomainModels
{
    public enum GeneratorIdentity
    {
        /// <summary>
        /// Core codes run in hex from 1 (Sequence) to 11 (LoginProvider).
        /// </summary>
        Sequence = 0x1,
        DataType = 0x2,
        Log = 0x3,
        Token = 0x4,
        SmallFile = 0x5,
        LargeFile = 0x6,
        Identity = 0x7,
        MutableName = 0x8,
        Email = 0x9,
        Command = 0xA,
        LoginProvider = 0xB,
        //用户
        User = 0x03E8,
        /// <summary>
        /// User opens this block at 0x03E8, which is 1000, so Role is 1001 and UserAttribute is
        /// 1006.
        /// </summary>
        Role = 0x03E9,
        Organization = 0x03EA,
        UserOrganization = 0x03EB,
        Permission = 0x03EC,
        UserPermission = 0x03ED,
        UserAttribute = 0x03EE,

        //数据规范
        DataSpecification = 0x7D0,
        /// <summary>
        /// The data specification block starts at 0x7D0, which is 2000; lowercase hex such as 0x7d7
        /// is the same kind of number, here 2007.
        /// </summary>
        DropSpecification = 0x7D1,
        DropSpecificationNode = 0x7D2,
        ListSpecification = 0x7D3,
        ListSpecificationColumn = 0x7D4,
        ListSpecificationSource = 0x7D5,
        ListSpecificationRelation = 0x7D6,
        SerialSpecification = 0x7d7,
        SerialSpecificationNode = 0x7d8,
        SerialSpecificationLog = 0x7d9,
        SwitchSpecification = 0x7DA,
        DateTimeSpecification = 0x7DB,
        CheckSpecification = 0x7DC,
        CheckSpecificationNode = 0x7DD,
        ProgressSpecification = 0x7DE,
        TreeSpecification = 0x7DF,
        TreeSpecificationColumn = 0x7E0,
        TreeSpecificationSource = 0x7E1,
        TreeSpecificationRelation = 0x7E2,

        //模板
        Template = 0x0BB8,
        /// <summary>
        /// The template block starts at 0x0BB8, which is 3000, and its related groups continue
        /// without gaps up to 0x0BE3, which is 3043.
        /// </summary>
        TemplateFile = 0x0BB9,
        TemplatePermission = 0x0BBA,
        TemplateTable = 0x0BBB,
        TemplateField = 0x0BBC,
        TemplateFieldCondition = 0x0BBD,
        TemplateClassification = 0x0BBE,
        TemplateConnect = 0x0BBF,
        TemplateConnectNode = 0x0BC0,
        TemplateChart = 0x0BC1,
        TemplateChartSource = 0x0BC2,

        QueryFormula = 0x0BC3,
        QueryFormulaField = 0x0BC4,
        QueryFormulaSource = 0x0BC5,
        QueryFormulaRelation = 0x0BC6,

        WriteFormula = 0x0BC7,
        WriteFormulaField = 0x0BC8,
        WriteFormulaSource = 0x0BC9,
        WriteFormulaRelation = 0x0BCA,

        StoredProcedure = 0x0BCB,
        StoredProcedureParam = 0x0BCC,

        Control = 0x0BCD,
        ControlSource = 0x0BCE,
        ControlRelation = 0x0BCF,

        Warning = 0x0BD0,
        WarningField = 0x0BD1,
        WarningSource = 0x0BD2,
        WarningRelation = 0x0BD3,

        HyperLink = 0x0BD4,
        HyperLinkNode = 0x0BD5,
        HyperLinkRelation = 0x0BD6,

        TemplateAction = 0x0BD7,
        TemplateActionNode = 0x0BD8,
        TemplateActionNodeParam = 0x0BD9,

        TemplateCode = 0x0BDA,
        TemplateCodeNode = 0x0BDB,
        TemplateCodeBinding = 0x0BDC,

        TemplateStyle = 0x0BDD,

        Information = 0x0BDE,
        TemplateLabel = 0x0BDF,
        TemplateEmail = 0x0BE0,

        TemplateMobileStyle = 0x0BE1,
        TemplateMobileLayout = 0x0BE2,
        TemplateMobileField = 0x0BE3,

        //工作流对象
        Workflow = 0x0FA0,
        /// <summary>
        /// The workflow block starts at 0x0FA0, which is 4000, and ends with WorkflowPermission at
        /// 4007.
        /// </summary>
        WorkflowActivity = 0x0FA1,
        WorkflowDirection = 0x0FA2,
        WorkflowTransmission = 0x0FA3,
        WorkflowInstance = 0x0FA4,
        WorkflowTask = 0x0FA5,
        WorkflowTaskLog = 0x0FA6,
        WorkflowPermission = 0x0FA7,

        //图表
        Chart = 0x1388,
        /// <summary>
        /// The chart block starts at 0x1388, which is 5000.
        /// </summary>
        ChartPermission = 0x1389,
        ChartSource = 0x138A,
        ChartSourceColumn = 0x138B,
        ChartSourceTable = 0x138C,
        ChartSourceRelation = 0x138D,
        ChartConnect = 0x138E,
        ChartConnectNode = 0x138F,

        //动态视图
        NormalView = 0x1770,
        /// <summary>
        /// The view block starts at 0x1770, which is 6000, and also holds LinkServer at 6008.
        /// </summary>
        NormalViewField = 0x1771,
        NormalViewSource = 0x1772,
        NormalViewRelation = 0x1773,
        UnionView = 0x1774,
        UnionViewField = 0x1775,
        UnionViewSource = 0x1776,
        UnionViewColumn = 0x1777,
        LinkServer = 0x1778,

        /// <summary>
        /// Strategy and Category each take the first code of their own block, 7000 and 8000.
        /// </summary>
        Strategy = 0x1B58,
        Category = 0x1F40,


        CronJob = 0x2328,
        /// <summary>
        /// The leading zero in 0x02329 does not change the value: CronJobLog is 9001, next to
        /// CronJob at 9000.
        /// </summary>
        CronJobLog = 0x02329,

        /// <summary>
        /// The report block starts at 0x2710, which is 10000.
        /// </summary>
        FormReport = 0x2710,
        FakeReport = 0x2711,
        Language = 0x2712
    }
}
