/*
 * Declares two abstract repositories without members, one for each Comprobante type.
 */
namespace DigitalStorageRepository.Comprobante
{
    public abstract class DocumentCFDIRepository : RepositoryBase<DSLCommon.CFDI.Comprobante>
    {
    }

    public abstract class DocumentCFDRepository : RepositoryBase<DSLCommon.CFD.Comprobante>
    {
    }
}
