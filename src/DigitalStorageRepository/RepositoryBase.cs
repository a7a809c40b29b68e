/*
 * Generic read contract returning one entity or a sequence, from whatever parameter object the
 * implementation accepts.
 */
using System.Collections.Generic;

namespace DigitalStorageRepository
{
    public abstract class RepositoryBase<TEntity>
    {
        public abstract TEntity GetResult<TParameter>(TParameter parametros);

        public abstract IEnumerable<TEntity> GetResults<TParameter>(TParameter parametros);
    }
}
