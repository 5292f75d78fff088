namespace RennoVan.Enums
{
    using System;

    /// <summary>
    /// Active Directory Object
    /// </summary>
    public enum ObjectClass
    {
        user,
        group,
        computer
    }

    /// <summary>
    /// Active Directory return type
    /// need to get  guid or dn or something else as
    /// </summary>
    public enum ReturnType
    {
        distinguishedName, objectGUID
    }
}
