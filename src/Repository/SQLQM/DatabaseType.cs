/*
 * Three database kinds, each with a display text in a Description attribute.
 */
using System.ComponentModel;

namespace SQLStorage.Repository.SQLQM
{
    public enum DatabaseType
    {
        [Description("Document")]
        DOCUMENT = 0,
        [Description("Other")]
        OTHER = 1,
        [Description("Undefined")]
        UNDEFINED = 2
    }
}
