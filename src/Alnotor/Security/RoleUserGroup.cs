namespace Alnotor.Security
{
    /// <summary>
    /// Группы пользователей по убыванию прав: пользователь группы входит туда, где требуется его группа или ниже.
    /// </summary>
    public enum RoleUserGroup
    {
        Administrator,
        Manager,
        Operator,
        OperatingMobileUser
    }
}
