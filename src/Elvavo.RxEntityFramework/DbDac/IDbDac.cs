namespace Elvavo.RxEntityFramework.DbDac
{
    /// <summary>
    /// Data access object (BaseDac)
    /// </summary>
    public interface IDbDac
    {
    }
}
