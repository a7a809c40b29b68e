/*
 * Constructing it empties the shared company-database cache, so later lookups reload.
 */
using IWCSQLStorage.Repository;

namespace IWCSQLStorage
{
    public class Storage
    {
        public Storage()
        {
            new ConnectionRepository().initConnStrSpecial();
        }
    }
}
