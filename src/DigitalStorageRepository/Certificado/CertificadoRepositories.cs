/*
 * Declares four abstract repositories. Each fixes RepositoryBase to one DSLCommon entity type and
 * adds no members of its own.
 */
namespace DigitalStorageRepository.Certificado
{
    public abstract class CertificadoRepository : RepositoryBase<DSLCommon.Certificado>
    {
    }

    public abstract class CertificadoInfoRepository : RepositoryBase<DSLCommon.CertificateInfo>
    {
    }

    public abstract class CertificadoPublicoRepository : RepositoryBase<DSLCommon.CertificadoPublico>
    {
    }

    public abstract class HeaderPublicCertRepository : RepositoryBase<DSLCommon.HeaderPublicCert>
    {
    }
}
