/*
 * Holds the connection string used to build and run queries.
 */
namespace DigitalStorage.SQL.QM.Config.DataSources
{
    public class ConfigQueryDataSource
    {
        public string DbConnection { get; set; }
    }
}
