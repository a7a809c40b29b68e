/*
 * Declares an abstract repository whose single and list results are plain strings.
 */
namespace DigitalStorageRepository.Metadata
{
    public abstract class MetadaRepository : RepositoryBase<string>
    {
    }
}
