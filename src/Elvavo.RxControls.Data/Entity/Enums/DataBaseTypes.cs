namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// 대상 데이터베이스 종류
    /// </summary>
    public enum DataBaseTypes
    {
        /// <summary>
        /// Chooses identifier quoting in table names: MySql uses backticks, MsSql uses square
        /// brackets.
        /// </summary>
        MsSql,
        MySql
    }
}
