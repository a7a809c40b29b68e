/*
 * Declares an abstract repository for DSLCommon.CFDI.Acuse that adds no members.
 */
namespace DigitalStorageRepository.Acuse
{
    public abstract class AcuseCFDIRepository : RepositoryBase<DSLCommon.CFDI.Acuse>
    {
    }
}
