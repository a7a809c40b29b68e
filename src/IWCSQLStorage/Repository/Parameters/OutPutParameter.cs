/*
 * A named column value from a query row; Value holds the raw cell object.
 */
namespace IWCSQLStorage.Repository.Parameters
{
    public class OutPutParameter
    {
        public string Field { get; set; }
        public object Value { get; set; }
    }
}
