namespace Renvevio.Localization
{
    /// <summary>
    /// 提示信息编码
    /// </summary>  
    public enum MessageId
    {
        /// <summary>
        /// 部门/项目组织
        /// </summary>
        Department = 10,

        /// <summary>
        /// 报表
        /// </summary>
        Report = 19,

        /// <summary>
        /// 角色
        /// </summary>
        Role = 20,

        /// <summary>
        /// 用户
        /// </summary>
        User = 31,

        /// <summary>
        /// 项目管理
        /// </summary>
        Project = 71,

        /// <summary>
        /// 登录方式
        /// </summary>
        LoginProvider = 101,

        /// <summary>
        /// 登录方式用户身份
        /// </summary>
        LoginProviderIdentity = 102,

        /// <summary>
        /// 服务器处理错误
        /// </summary>
        AddServerError = 1000,

        /// <summary>
        /// 修改对象发生异常
        /// </summary>
        UpdateServerError = 1001,

        /// <summary>
        /// 移除对应对象出现错误
        /// </summary>
        DeleteServerError = 1002,

        /// <summary>
        /// 导入数据失败
        /// </summary>
        ImportServerError = 1003,

        /// <summary>
        /// 解析数据发生错误
        /// </summary>
        RegisterServerError = 1004,

        /// <summary>
        /// 拷贝一个对象出错
        /// </summary>
        CopyServerError = 1005,

        /// <summary>
        /// 解锁对象失败
        /// </summary>
        UnLockError = 1006,

        /// <summary>
        /// 对象回退失败
        /// </summary>
        BackServerError = 1007,

        /// <summary>
        /// 保存对象失败
        /// </summary>
        SaveServerError = 1008,

        /// <summary>
        /// 参数错误
        /// </summary>
        ParameterError = 1009,

        /// <summary>
        /// 导入时数据定义错误
        /// </summary>
        UpdateTemplateDefineError = 1010,

        /// <summary>
        /// 服务器内容环境变化
        /// </summary>
        InternalDataError = 1011,

        /// <summary>
        /// 无效操作
        /// </summary>
        InvalidOperation = 1012,

        /// <summary>
        /// 合并解析到excel
        /// </summary>
        ParseToExcelFailure = 1101,

        /// <summary>
        /// 解析执行空白工作簿
        /// </summary>
        WorkbookEmpty = 1102,

        /// <summary>
        /// 解析工作表头错误
        /// </summary>
        WorksheetHeaderMismatch = 1103,

        /// <summary>
        /// 解析工作簿主表数据缺失
        /// </summary> 
        WorksheetMainMissing = 1104,

        /// <summary>
        /// 解析合并格
        /// </summary>
        ParseCellMerged = 1105,

        /// <summary>
        /// 解析单元格字符串太长
        /// </summary>
        ParseCellStringTooLong = 1106,

        /// <summary>
        /// 解析单元格值失败
        /// </summary>
        ParseCellValueFailure = 1107,

        /// <summary>
        /// 解析用户对象失败
        /// </summary>
        ParseCellIdentifierFailure = 1108,

        /// <summary>
        /// 重复的用户对象
        /// </summary>
        ParseCellIdentifierConflict = 1109,

        /// <summary>
        /// 名称冲突
        /// </summary>
        NameConflict = 2000,

        /// <summary>
        /// 名称已存在
        /// </summary>
        NameExist = 2001,

        /// <summary>
        /// 不存在
        /// </summary>
        NotExist = 2002,

        /// <summary>
        /// 可能为空的不允许为空
        /// </summary>
        EmptyConflict = 2003,

        /// <summary>
        /// 账户已禁用
        /// </summary>
        AccountDisabled = 2064,

        /// <summary>
        /// 未绑定该方式的登录身份
        /// </summary>
        LoginBindingMissing = 2107,

        /// <summary>
        /// 对象为系统锁定
        /// </summary>
        ReportLockedBySystem = 2042,

        /// <summary>
        /// 授权访问的ip受限
        /// </summary>
        ForbiddenRequestIp = 2164,

        /// <summary>
        /// 数据填报输出器已被关闭
        /// </summary>
        FillOutputTargetDisable = 2165,

        /// <summary>
        /// 回写的数据表不存在
        /// </summary>
        FillTargetSheetMissing = 2166,

        /// <summary>
        /// 当前数据已被审核
        /// </summary>
        AuditByPermissionConflict = 2167,

        /// <summary>
        /// 当前数据已被反审核
        /// </summary>
        AntiAuditByPermissionConflict = 2168,

        /// <summary>
        /// 当前数据已被跳过
        /// </summary>
        InvalidateByPermissionConflict = 2169,

        /// <summary>
        /// 当前数据禁止编辑
        /// </summary>
        EditByStatusConflict = 2170,

        /// <summary>
        /// 删除失败
        /// </summary>
        DeleteByStatusConflict = 2171,

        /// <summary>
        /// 对象不是待审核状态
        /// </summary>
        AuditForReportStatusError = 2172,

        /// <summary>
        /// 对象不是已审核状态
        /// </summary>
        AntiAuditForReportStatusError = 2173,

        /// <summary>
        /// 对象不是已失效状态
        /// </summary>
        InvalidateForReportStatusError = 2174,

        /// <summary>
        /// 激活成功！请关闭当前页面，重新登录
        /// </summary>
        ControlSuccessMessage = 2175,

        /// <summary>
        /// 当前项目尚未启用
        /// </summary>
        ProjectNotActive = 2176,

        /// <summary>
        /// 找不到方式或方式不可用
        /// </summary>
        LoginSchemeNotFoundOrUnavaliable = 2177,

        /// <summary>
        /// 无法初始质询重定向地址
        /// </summary>
        LoginSchemeChallengeError = 2178,

        /// <summary>
        /// 授权登录验证失败
        /// </summary>
        LoginSchemeChallengeFailed = 2179,

        /// <summary>
        /// 找不到登录回调标识
        /// </summary>
        LoginProviderStateNotFound = 2180,

        /// <summary>
        /// 找不到绑定的用户
        /// </summary>
        LoginProviderUserClaimNotFound = 2181,

        /// <summary>
        /// 该方式不支持注册
        /// </summary>
        LoginProviderRegistrationDisable = 2182,

        /// <summary>
        /// 回写代码不能包含回写的字段
        /// </summary>
        WriteFormulaSourceContainsTarget = 2183,

        /// <summary>
        /// 登录方式的数量超过限制
        /// </summary>
        LoginProviderTypeCountLimited = 2184,

        /// <summary>
        /// 不允许用该方式登入
        /// </summary>
        LoginProviderLoginDisable = 2185,

        /// <summary>
        /// 长度有冲突
        /// </summary>
        LengthConflict = 2186,

        /// <summary>
        /// 不能删除正在调用中的纠错规则
        /// </summary>
        NotDeleteApiCall = 2187,

        /// <summary>
        /// 解析响应数据失败
        /// </summary>
        ApiResponseParseFailed = 2189,

        /// <summary>
        /// Api调用请求没有成功
        /// </summary>
        ApiCallNotSucceed = 2190,

        /// <summary>
        /// 定时任务执行成功
        /// </summary>
        ExecuteJobSuccess = 3000,

        /// <summary>
        /// 定时任务执行失败
        /// </summary>
        ExecuteJobError = 3001,

        /// <summary>
        /// 开始执行
        /// </summary>
        ExecuteJobStart = 3002,

        /// <summary>
        /// 结束执行
        /// </summary>
        ExecuteAllJobEnd = 3003
    }
}
