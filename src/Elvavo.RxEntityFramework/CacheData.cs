/*
 * Declares an internal class with no members or behaviour.
 */
namespace Elvavo.RxEntityFramework
{
    internal class  CacheData
    {
    }
}
