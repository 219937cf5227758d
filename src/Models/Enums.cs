namespace PIVPN.WindowsManager
{
    /// <summary>
    /// Kind of directory object; its names make the "User:" and "Group:" owner prefixes.
    /// </summary>
    public enum AdObjectType
    {
        User,
        Group
    }

    public enum IdentityType
    {
        LocalUser,
        ActiveDirectory
    }

    public enum Role
    {
        Admin,
        User
    }

    public enum ExportIdentityMode
    {
        LocalUser,
        AdUser,
        AdGroup
    }
}
