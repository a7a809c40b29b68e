/*
 * A static constructor builds one DataContext, shared by every caller of this static class, once
 * before its first member is used.
 */
using System.Data.SqlClient;
using SQLStorage.Repository.SQLQM;

namespace SQLStorage.Repository.Database
{
   public static class ScriptApplier
    {
       private static DataContext _dataContext;

       static ScriptApplier()
       {
           _dataContext = new DataContext();
       }

       public static void CreateDBDirectory(string serverName, string userName, string Password)
       {
           
       }
   }
}
