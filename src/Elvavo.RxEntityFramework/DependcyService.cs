/*
 * Public class whose Start and Stop methods have empty bodies.
 */
namespace Elvavo.RxEntityFramework
{
    public class DependcyService
    {

        public void Start()
        {
        }
        public void Stop()
        {
        }
    }
}
