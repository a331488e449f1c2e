/*
 * Holds fixed Microsoft.Extensions.Logging EventId values, one per application outcome, which
 * ILogger logging calls accept as their event id so entries can be filtered or grouped by number.
 * Ids fall in two ranges: 2000–2163 for business-rule conflicts, validation failures and workflow
 * or account outcomes, and 1000–1012 for server-side failures declared at the end of the class.
 * Each field is a static readonly EventId built once during type initialization with only a
 * numeric id, so its Name stays null and the number alone identifies the event. No two fields
 * share a number.
 */
using Microsoft.Extensions.Logging;

namespace Renvevio.Logging
{
    /// <summary>
    ///     系统异常与事件日志的事件编号.
    /// </summary>
    public class LoggingEvents
    {
        /// <summary>
        /// 1.名称重复,修改时出错.
        /// </summary>
        public static readonly EventId NameConflict = new EventId(2000);

        /// <summary>
        /// 2.名称重复,保存时出错.
        /// </summary>
        public static readonly EventId NameExist = new EventId(2001);

        /// <summary>
        /// 3.记录在查询表中不存在.
        /// </summary>
        public static readonly EventId NotExist = new EventId(2002);

        /// <summary>
        /// 4.唯一性列重复,保存时出错.
        /// </summary>
        public static readonly EventId EmptyConflict = new EventId(2003);

        /// <summary>
        /// 5.删除记录与其他记录关联出错.
        /// </summary>
        public static readonly EventId DeleteConflict = new EventId(2004);

        /// <summary>
        /// 6.记录禁止查看查询.
        /// </summary>
        public static readonly EventId ViewByPermissionConflict = new EventId(2005);

        /// <summary>
        /// 7.记录禁止创建保存.
        /// </summary>
        public static readonly EventId CreateByPermissionConflict = new EventId(2006);

        /// <summary>
        /// 8.记录禁止编辑修改.
        /// </summary>
        public static readonly EventId EditByPermissionConflict = new EventId(2007);

        /// <summary>
        /// 9.记录禁止删除.
        /// </summary>
        public static readonly EventId DeleteByPermissionConflict = new EventId(2008);

        /// <summary>
        /// 10.记录禁止处理.
        /// </summary>
        public static readonly EventId HandleByPermissionConflict = new EventId(2009);

        /// <summary>
        /// 11.记录禁止锁定.
        /// </summary>
        public static readonly EventId LockByPermissionConflict = new EventId(2010);

        /// <summary>
        /// 12.记录禁止解锁.
        /// </summary>
        public static readonly EventId UnLockByPermissionConflict = new EventId(2011);

        /// <summary>
        /// 13.记录禁止导出, 
        /// </summary>
        public static readonly EventId ExportByPermissionConflict = new EventId(2012);

        /// <summary>
        ///14. 删除时,记录已被他人操作修改
        /// </summary>
        public static readonly EventId DeleteWithCredentialConflict = new EventId(2013);

        /// <summary>
        /// 15.记录凭证与参数不一致,
        /// </summary>
        public static readonly EventId NoCredential = new EventId(2014);

        /// <summary>
        /// 16.记录对象和凭证匹配无结果
        /// </summary>
        public static readonly EventId NoCredentialWithTarget = new EventId(2015);

        /// <summary>
        /// 17.记录原始记录不存在,
        /// </summary>
        public static readonly EventId FromNotExist = new EventId(2016);

        /// <summary>
        /// 18.保存记录时被他人锁定,
        /// </summary>
        public static readonly EventId LockConflict = new EventId(2017);

        /// <summary>
        /// 19.在处理中的的任务不能再转出撤回,
        /// </summary>
        public static readonly EventId TaskWithManyReport = new EventId(2018);

        /// <summary>
        /// 20.保存任务异常,
        /// </summary>
        public static readonly EventId TaskSaveError = new EventId(2019);

        /// <summary>
        /// 21.任务不在待处理中,
        /// </summary>
        public static readonly EventId TaskNotInPending = new EventId(2020);

        /// <summary>
        /// 22.没有设置自己为任务的处理人,
        /// </summary>
        public static readonly EventId TaskNotInHandle = new EventId(2021);

        /// <summary>
        /// 23.没有转出任务可供退回,
        /// </summary>
        public static readonly EventId TaskNotBackForProcessing = new EventId(2022);

        /// <summary>
        /// 24.待处理任务不能退回,
        /// </summary>
        public static readonly EventId TaskNotBackForHead = new EventId(2023);

        /// <summary>
        /// 25.存在被他人开始读取的任务,
        /// </summary>
        public static readonly EventId TaskNotBack = new EventId(2024);

        /// <summary>
        /// 26.您(N) 不是B(T) 的处理人。
        /// </summary>
        public static readonly EventId TaskNoPermissionForBack = new EventId(2025);

        /// <summary>
        /// 27.您(N) 不是B(T) 的处理人。
        /// </summary>
        public static readonly EventId TaskNoPermission = new EventId(2026);

        /// <summary>
        /// 28.B(T) 已被他人处理。
        /// </summary>
        public static readonly EventId TaskIsHandleByOthers = new EventId(2027);

        /// <summary>
        /// 29.B(T) 已经结案。
        /// </summary>
        public static readonly EventId TaskHaveCompleted = new EventId(2028);

        /// <summary>
        /// 30.转入文件不能变更为转出子集。
        /// </summary>
        public static readonly EventId NotChangeCategoryToSubset = new EventId(2029);

        /// <summary>
        /// 31.文件表单信息有变更,请刷新页面后重试。
        /// </summary>
        public static readonly EventId FieldDataSpecHaveChanged = new EventId(2030);

        /// <summary>
        /// 32.编辑模板锁的变更.
        /// </summary>
        public static readonly EventId TemplateNotEditWithoutLock = new EventId(2031);

        /// <summary>
        /// 33.模板字段编码冲突.
        /// </summary>
        public static readonly EventId FieldNameConflict = new EventId(2032);

        /// <summary>
        /// 34.当前版本不存在.
        /// </summary>
        public static readonly EventId DefaultNotExist = new EventId(2033);

        /// <summary>
        /// 35.顶级组织不能改动
        /// </summary>
        public static readonly EventId NotBeTopDept = new EventId(2034);

        /// <summary>
        /// 36.没有上传文件
        /// </summary>
        public static readonly EventId NoUploadFile = new EventId(2035);

        /// <summary>
        /// 37.文件不能为空
        /// </summary>
        public static readonly EventId EmptyFile = new EventId(2036);

        /// <summary>
        /// 38.文件格式有问题
        /// </summary>
        public static readonly EventId DimensionNotSatisfied = new EventId(2037);

        /// <summary>
        /// 39.验证数据冲突
        /// </summary>
        public static readonly EventId ValidateConflict = new EventId(2038);

        /// <summary>
        /// 40.主键重复,保存时出错.
        /// </summary>
        public static readonly EventId PrimaryKeyConflict = new EventId(2039);

        /// <summary>
        /// 41.Excel表变更，没有对应表单
        /// </summary>
        public static readonly EventId SheetMissError = new EventId(2040);

        /// <summary>
        /// 42.凭证已过期
        /// </summary>
        public static readonly EventId CredentialOverdue = new EventId(2041);

        /// <summary>
        /// 44.公式执行错误
        /// </summary>
        public static readonly EventId FormulaRunError = new EventId(2043);

        /// <summary>
        /// 45.文件没有配置流程
        /// </summary>
        public static readonly EventId TemplateWithoutWorkFlow = new EventId(2044);

        /// <summary>
        /// 46.已注册的对象(页面或者接口)不能删除
        /// </summary>
        public static readonly EventId NotDeleteRegisteredObject = new EventId(2045);

        /// <summary>
        /// 47.已注册的对象(页面或者接口)重复
        /// </summary>
        public static readonly EventId SameRegisteredObject = new EventId(2046);

        /// <summary>
        /// 48.不能删除系统角色的权限记录
        /// </summary>
        public static readonly EventId NotDeleteSysRolePermission = new EventId(2047);

        /// <summary>
        /// 49.不能更新的系统角色的记录
        /// </summary>
        public static readonly EventId NotUpdateDefaultRole = new EventId(2048);

        /// <summary>
        /// 50.不能删除的系统角色的记录
        /// </summary>
        public static readonly EventId NotDeleteDefaultRole = new EventId(2049);

        /// <summary>
        /// 51.上传文件太大
        /// </summary>
        public static readonly EventId UploadFileSize = new EventId(2050);

        /// <summary>
        /// 52.模板Json文件错误
        /// </summary>
        public static readonly EventId TemplateJsonError = new EventId(2051);

        /// <summary>
        /// 53.文件拷贝的时候没有权限
        /// </summary>
        public static readonly EventId CopyWithoutPermission = new EventId(2052);

        /// <summary>
        /// 54.正在处理的任务不能删除
        /// </summary>
        public static readonly EventId NotDeleteProcessingTask = new EventId(2053);

        /// <summary>
        /// 55.保存回报出现异常
        /// </summary>
        public static readonly EventId TaskSaveReportError = new EventId(2054);

        /// <summary>
        /// 56.未定义模板母版
        /// </summary>
        public static readonly EventId TemplateMasterUndefined = new EventId(2055);

        /// <summary>
        /// 57.类目有子类目,不能删除
        /// </summary>
        public static readonly EventId CategoryWithSubset = new EventId(2056);

        /// <summary>
        /// 58.流水重复
        /// </summary>
        public static readonly EventId CredentialConflict = new EventId(2057);

        /// <summary>
        /// 59.密码重复
        /// </summary>
        public static readonly EventId CodeConflict = new EventId(2058);

        /// <summary>
        /// 60.授权代码找不到
        /// </summary>
        public static readonly EventId LicenseNotFound = new EventId(2059);

        /// <summary>
        /// Fields from here on drop the numbered summaries used above, where the ordinal maps to
        /// the id as 1999 + N (ordinal 60 gives 2059); this one simply continues at 2060. No field
        /// in the class holds 2042, since the summaries go from ordinal 42 straight to 44.
        /// </summary>
        public static readonly EventId EmptyData = new EventId(2060); // 数据为空

        /// <summary>
        /// EventId equality looks only at Id, so a new event must take a number no other field
        /// uses; copying 2061 into another field would make the two compare equal and merge in
        /// logs.
        /// </summary>
        public static readonly EventId OldPasswordNotMatchUser = new EventId(2061); // 旧密码不匹配用户
        /// <summary>
        /// Kept apart from TemplateStrategyReferenced (2097) and CheckFieldReference (2102), the
        /// other reference-related ids, so each kind of reference can be told apart by number.
        /// </summary>
        public static readonly EventId DataSpecReferenced = new EventId(2062); // 标准引用
        /// <summary>
        /// 2063 to 2065 are consecutive account failures; a separate id for each lets a log filter
        /// count wrong-password entries apart from disabled-account ones.
        /// </summary>
        public static readonly EventId AccountPasswordError = new EventId(2063); // 账号密码错误
        public static readonly EventId AccountDisabled = new EventId(2064); // 账号被禁用
        public static readonly EventId AccountProfileError = new EventId(2065); // 账号扩展错误

        /// <summary>
        /// Ids 2066 to 2073 run in step with the Workflow-prefixed names; the Task-prefixed 2074
        /// and 2075 then sit between them and the paused-task id 2076.
        /// </summary>
        public static readonly EventId WorkflowNextNodeNotExist = new EventId(2066); // 下一节点不存在
        public static readonly EventId WorkflowDirectonNotExist = new EventId(2067); // 转出节点不存在
        public static readonly EventId WorkflowHandlerNotExist = new EventId(2068); // 转入节点不存在
        public static readonly EventId WorkflowNextTaskNotCreate = new EventId(2069); // 下一任务没有创建
        public static readonly EventId WorkflowTaskSubmit = new EventId(2070); // 转办任务到下一任务
        /// <summary>
        /// Separate from WorkFlowTaskAlreadyFinished (2132) further down; the numbers differ, so
        /// EventId comparison treats them as different events.
        /// </summary>
        public static readonly EventId WorkflowTaskFinished = new EventId(2071); // 工作流任务已经结束
        public static readonly EventId WorkflowCountersignWaiting = new EventId(2072); // 会签任务等待中
        /// <summary>
        /// Marks an outcome rather than a failure; the class mixes both kinds, so the id alone does
        /// not say whether a log entry is an error.
        /// </summary>
        public static readonly EventId WorkflowFinished = new EventId(2073); //如果不创建下一步，auto结束工作流
        /// <summary>
        /// Has no note; it takes the next number after 2073 so ids stay in declaration order.
        /// </summary>
        public static readonly EventId TaskNotBackForConcurrent = new EventId(2074);

        /// <summary>
        /// Another refused-return case beside TaskNotBackForProcessing (2022), TaskNotBackForHead
        /// (2023) and 2074 above; each refusal reason has its own number.
        /// </summary>
        public static readonly EventId TaskNotBackForCountersign = new EventId(2075); // 会签不支持退回

        public static readonly EventId WorkflowTaskPaused = new EventId(2076); // 工作流任务暂停处理

        /// <summary>
        /// 2077 and 2078 pair up for form deletion, one for the count and one for a deletion that
        /// covered only part of the forms.
        /// </summary>
        public static readonly EventId FormDeleteWithNum = new EventId(2077); // 删除表单计数
        public static readonly EventId FormDeleteSome = new EventId(2078);    // 只删除了部分表单

        /// <summary>
        /// Each of the three binding groups declares failure, success and removal in that order on
        /// consecutive ids, so the groups are 2079–2081, 2082–2084 and 2085–2087; a fourth group
        /// would start at the next free id, not at 2088, which is already taken.
        /// </summary>
        public static readonly EventId WeixinBindingFailed = new EventId(2079);// 用户绑定微信失败
        public static readonly EventId WeixinBindingSucces = new EventId(2080);// 用户绑定微信成功
        /// <summary>
        /// Removal closes each group and is logged under its own id rather than reusing the success
        /// id of the same group.
        /// </summary>
        public static readonly EventId WeixinBindingRemove = new EventId(2081);// 用户解绑微信

        public static readonly EventId WorkWeixinBindingFailed = new EventId(2082); // 用户绑定企业微信失败
        public static readonly EventId WorkWeixinBindingSucces = new EventId(2083); // 用户绑定企业微信成功
        public static readonly EventId WorkWeixinBindingRemove = new EventId(2084); // 用户解绑企业微信

        public static readonly EventId DingtalkBindingFailed = new EventId(2085); // 用户绑定钉钉失败
        public static readonly EventId DingtalkBindingSucces = new EventId(2086); // 用户绑定钉钉成功
        public static readonly EventId DingtalkBindingRemove = new EventId(2087); // 用户解绑钉钉

        /// <summary>
        /// 2088 to 2090 cover identifier and expression handling; parse (2089) and check (2090) get
        /// distinct ids so a log shows which stage failed.
        /// </summary>
        public static readonly EventId UnknownIdentifier = new EventId(2088); // 未知的标志码
        public static readonly EventId ParseExpressionFailed = new EventId(2089);
        public static readonly EventId CheckExpressionFailed = new EventId(2090);

        /// <summary>
        /// Category checks are split: 2091–2093 here and
        /// CategoryHasStrategyNode/CategoryHasRoleNode at 2144–2145, so a search for all
        /// category-node cases must cover both ranges.
        /// </summary>
        public static readonly EventId CategoryHasChildrenNode = new EventId(2091);   // hasChildrenNode
        public static readonly EventId CategoryHasTemplateNode = new EventId(2092);   // hasTemplateNode
        public static readonly EventId CategoryHasWorkFlowNode = new EventId(2093);   // hasWorkFlowNode

        /// <summary>
        /// Department checks 2094–2096 follow directly after the category ones, one id per kind of
        /// dependency named in the trailing notes.
        /// </summary>
        public static readonly EventId DepartmentHasChildNode = new EventId(2094);   // HasChildNode
        public static readonly EventId DepartmentAssociatedUser = new EventId(2095);   // Associated User
        public static readonly EventId DepartmentAssociatedPermission = new EventId(2096);   // Associated Permission
        public static readonly EventId TemplateStrategyReferenced = new EventId(2097);   // 模板表单引用
        /// <summary>
        /// 2098 to 2101 relate to data-spec field handling; the two Missing ids share the same
        /// trailing note but differ in number, so only the id separates target from source in a
        /// log.
        /// </summary>
        public static readonly EventId FieldDataSpecNotSupportAst = new EventId(2098); // 字段数据字典不支持抽象语法树查询
        public static readonly EventId FillOutputTypeInvalId      = new EventId(2099); // 字段与数据标准不匹配
        public static readonly EventId FillOutputTargetMissing   = new EventId(2100); // 数据标准无法执行此条回填规则
        public static readonly EventId FillOutputSourceMissing   = new EventId(2101); // 数据标准无法执行此条回填规则
        /// <summary>
        /// Read 2102 and 2103 together; their notes give opposite directions of reference, and the
        /// ids keep them apart.
        /// </summary>
        public static readonly EventId CheckFieldReference       = new EventId(2102); // 字段数据字典被其他表单进行引用
        public static readonly EventId TemplateCheckFieldReference = new EventId(2103); // 表单字段被数据字典引用不能修改或删除
        public static readonly EventId AccountNotDesigner = new EventId(2104); // 账号不是设计者
        public static readonly EventId FailedToGetOpenId = new EventId(2105); // 获取微信openId失败
        public static readonly EventId UnknowEndPointType = new EventId(2106);
        public static readonly EventId LoginBindingMissing = new EventId(2107);
        /// <summary>
        /// 2108 is the only id here for the concurrent-login limit; the limit value is not part of
        /// the EventId, so any count has to go into the message text.
        /// </summary>
        public static readonly EventId AccountConcurrentReachedLimit = new EventId(2108); // 账号并发登录数到达上限
        /// <summary>
        /// Formula events use three numbers: FormulaRunError 2043 above, then 2109 and 2110 here; a
        /// filter for formula problems needs all three.
        /// </summary>
        public static readonly EventId FormulaInvokeDisable = new EventId(2109); // 公式调用被禁用
        public static readonly EventId FormulaInvokeFailed = new EventId(2110);
        public static readonly EventId NotKickoutSelfForDesigner = new EventId(2111); // 当前账号的启用了设计模式,不允许剔除自己的设计
        public static readonly EventId LoginDisableByLicense = new EventId(2112); // 账号不是System账号,只有System账号才可以登录
        /// <summary>
        /// EventId carries no severity, so the log level chosen at the call site decides whether
        /// 2113 appears as a warning or an error.
        /// </summary>
        public static readonly EventId InvokeWarningError = new EventId(2113); // 劝告:一般认为提示性的,但可能导致失败的错误
        /// <summary>
        /// The WorkFlowMsgAlert ids run 2114–2118 and resume at WorkFlowMsgAlertForPrompt (2131),
        /// so code matching on these messages has to include that later id too.
        /// </summary>
        public static readonly EventId WorkFlowMsgAlertForHead = new EventId(2114); // 已到最顶部流程节点,提交转出后,系统将无法进行退回操作。您确认是否继续？
        /// <summary>
        /// Paired with 2114 above it; the AtEnd suffix also appears on 2118, each the neighbour of
        /// its base id.
        /// </summary>
        public static readonly EventId WorkFlowMsgAlertForHeadAtEnd = new EventId(2115);
        public static readonly EventId WorkFlowMsgAlertForNext = new EventId(2116); // 已经提交转出,无法重复转出
        public static readonly EventId WorkFlowMsgAlertForPrev = new EventId(2117); // 不是直接转出,也不允许撤回转出
        public static readonly EventId WorkFlowMsgAlertForPrevAtEnd = new EventId(2118);// 在被撤回之后, 再次进行转入任务退回转出
        /// <summary>
        /// Shares the TaskNot prefix with 2020–2024 and 2074–2075 but is numbered far from them, so
        /// a numeric range filter over those would not catch it.
        /// </summary>
        public static readonly EventId TaskNotIsCarbonCopy = new EventId(2119); // 抄送任务不允许变更状态
        /// <summary>
        /// 2120 and 2121 both belong to batch task handling, one for a failure tied to task state
        /// and one for the overall result.
        /// </summary>
        public static readonly EventId TaskBatchFailedWithState = new EventId(2120);
        public static readonly EventId TaskBatchResult = new EventId(2121);
        /// <summary>
        /// Backward (2122) and withdraw (2123) are two ids of their own, apart from the TaskNotBack
        /// family at 2022–2024 and 2074–2075.
        /// </summary>
        public static readonly EventId WorkflowTaskBackward = new EventId(2122);
        public static readonly EventId WorkflowTaskWithdraw = new EventId(2123);
        public static readonly EventId InvokeActionError = new EventId(2124); // 调用表单动作事件操作失败
        /// <summary>
        /// 2125 to 2127 cover mail sending checks; configuration, code and recipient problems each
        /// get their own number, so logs separate a bad server setup from a bad recipient.
        /// </summary>
        public static readonly EventId SystemMailInvaliad = new EventId(2125); // 系统 SMTP 配置无效
        public static readonly EventId SecurityCodeInvaliad = new EventId(2126); // 验证码验证无效
        public static readonly EventId MailToInvaliad = new EventId(2127); // 收件人邮件地址无效
        /// <summary>
        /// File handling is spread over several numbers: 2035–2037 and 2050 earlier, then 2128 and
        /// 2129 here.
        /// </summary>
        public static readonly EventId UnSupportedFileType = new EventId(2128); // 不受支持的文件类型
        public static readonly EventId ExtractDataFailed = new EventId(2129);  // 抽取数据失败
        public static readonly EventId WarningNotReceiver = new EventId(2130); // 消息接收者未提供
        public static readonly EventId WorkFlowMsgAlertForPrompt = new EventId(2131); // 转出
        public static readonly EventId WorkFlowTaskAlreadyFinished = new EventId(2132);
        public static readonly EventId GetAccessTokenFailed = new EventId(2133); // 获取访问 Token 失败
        /// <summary>
        /// 2134 to 2141 give one id per password rule, in the order length, non-alphanumeric,
        /// digit, lowercase, uppercase, unique characters, maximum period, repetition; a new rule
        /// would need the next free number, 2164, not a slot in this run.
        /// </summary>
        public static readonly EventId InvalidPasswordLength= new EventId(2134); // 密码长度无效
        public static readonly EventId InvalidPasswordNonAlphanumeric = new EventId(2135);// 密码验证中包含非法字符
        public static readonly EventId InvalidPasswordDigit = new EventId(2136);// 密码验证中包含无效数字
        public static readonly EventId InvalidPasswordLowercase = new EventId(2137);// 密码验证中包含无效的小写字母
        public static readonly EventId InvalidPasswordUppercase = new EventId(2138);// 密码验证中包含无效的大写字母
        public static readonly EventId InvalidPasswordUniqueChars = new EventId(2139);// 密码验证中包含重复字符
        public static readonly EventId InvalidPasswordMaxPeriod = new EventId(2140);// 密码过期时间无效
        public static readonly EventId InvalidPasswordRepeation = new EventId(2141);// 新旧密码是否重复无效
        public static readonly EventId UnSupportedFunction = new EventId(2142); // 不受支持的功能
        public static readonly EventId CatchaCodeError = new EventId(2143); // 获取验证码失败
        public static readonly EventId CategoryHasStrategyNode = new EventId(2144);   // hasStrategyNode
        public static readonly EventId CategoryHasRoleNode = new EventId(2145);   // hasRoleNode
        /// <summary>
        /// 2146 sits beside PrimaryKeyConflict (2039) and NameExist (2001); each duplicate kind has
        /// its own number so log queries can tell a composite-key clash from a plain primary-key
        /// clash.
        /// </summary>
        public static readonly EventId UniqueKeyConflict = new EventId(2146);   // 联合主键或者联合候选键重复
        /// <summary>
        /// Backup and restore ids alternate: errors at 2147 and 2148, successes at 2149 and 2150,
        /// so the backup pair is 2147/2149 and the restore pair 2148/2150.
        /// </summary>
        public static readonly EventId BackupError = new EventId(2147);
        public static readonly EventId RestoreError = new EventId(2148);
        public static readonly EventId BackupSuccess = new EventId(2149);
        public static readonly EventId RestoreSuccess = new EventId(2150);
        /// <summary>
        /// 2151 to 2153 separate bad characters, a bad path and a bad file name, in that declared
        /// order.
        /// </summary>
        public static readonly EventId InvalidPathChars = new EventId(2151);
        public static readonly EventId InvalidFilePath = new EventId(2152);
        public static readonly EventId InvalidFileName = new EventId(2153);
        public static readonly EventId DataStructureNotMatch = new EventId(2154);
        public static readonly EventId DatabaseNotAuthorization = new EventId(2155);
        /// <summary>
        /// Project operations take 2156, 2157 and 2159–2161, with FailedToGetDatabases (2158)
        /// between update and upgrade, so the project ids are not one unbroken run.
        /// </summary>
        public static readonly EventId InvalidToDeleteProject = new EventId(2156);
        public static readonly EventId InvalidToUpdateProject = new EventId(2157);
        public static readonly EventId FailedToGetDatabases = new EventId(2158);
        public static readonly EventId InvalidToUpgradeProject = new EventId(2159);
        public static readonly EventId InvalidToStartProject = new EventId(2160);
        public static readonly EventId InvalidToStopProject = new EventId(2161);
        public static readonly EventId ResetYourPassword = new EventId(2162);
        /// <summary>
        /// Last id of the 2000 range, leaving 2164 as the next free number; the 1000-range server
        /// errors declared after it do not depend on declaration order, since each value comes only
        /// from its constructor argument.
        /// </summary>
        public static readonly EventId NotEditWithExecutingConflict = new EventId(2163);

        /// <summary>
        /// HttpCode: 500
        ///
        /// 1000.添加服务端异常
        /// </summary>
        public static readonly EventId AddServerError = new EventId(1000);

        /// <summary>
        /// HttpCode: 500
        ///
        /// 1001.修改服务端异常
        /// </summary>
        public static readonly EventId UpdateServerError = new EventId(1001);

        /// <summary>
        /// HttpCode: 500
        ///
        /// 1002.删除服务端异常
        /// </summary>
        public static readonly EventId DeleteServerError = new EventId(1002);

        /// <summary>
        /// HttpCode: 500
        /// 
        /// 1003.导入服务端异常.
        /// </summary>
        public static readonly EventId ImportServerError = new EventId(1003);

        /// <summary>
        /// HttpCode: 500
        /// 
        /// 1004. 登记服务端异常. 
        /// </summary>
        public static readonly EventId RegisterServerError = new EventId(1004);

        /// <summary>
        /// HttpCode: 500
        /// 
        /// 1005. 拷贝服务端异常. 
        /// </summary>
        public static readonly EventId CopyServerError = new EventId(1005);

        /// <summary>
        /// HttpCode: 500
        /// 
        /// 1006. 解锁服务端异常. 
        /// </summary>
        public static readonly EventId UnLockError = new EventId(1006);

        /// <summary>
        /// HttpCode: 500
        /// 
        /// 1007. 退回服务端异常. 
        /// </summary>
        public static readonly EventId BackServerError = new EventId(1007);

        /// <summary>
        /// HttpCode: 500
        /// 
        /// 1008. 保存服务端异常. 
        /// </summary>
        public static readonly EventId SaveServerError = new EventId(1008);
        
        /// <summary>
        /// HttpCode: 500
        /// 
        /// 1009. 参数错误. 
        /// </summary>
        public static readonly EventId ParameterError = new EventId(1009);

        /// <summary>
        /// HttpCode: 500
        /// 
        /// 1010. 模板表定义修改. 服务端异常. 
        /// </summary>
        public static readonly EventId UpdateTemplateDefineError = new EventId(1010); 

        /// <summary>
        /// HttpCode: 500
        /// 
        /// 1011. 内部服务端异常. 
        /// </summary>
        public static readonly EventId InternalDataError = new EventId(1011);
        
        /// <summary>
        /// HttpCode: 400
        ///
        /// 1012. 不可能发生的异常. 具体提示是内部信息.
        /// </summary>
        public static readonly EventId InvalidOperation = new EventId(1012);
    }
}
