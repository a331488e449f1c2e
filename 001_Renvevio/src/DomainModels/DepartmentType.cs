namespace Renvevio.DomainModels
{
    /// <summary>
    /// Department scope of an activity's role users (WorkFlowActivityEntity.OrgType, column
    /// department_type). Codes are single digits, since the mapping splits a stored code into its
    /// digits.
    /// </summary>
    public enum DepartmentType
    {
        AllDepartment = 1,
        AllSubDepartment = 2
    }
}
