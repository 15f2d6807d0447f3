/*
 * Declares an empty class whose constructor does nothing.
 */
using SQLBackupRestore.Classes;
using SQLBackupRestore; 

namespace SqlBackup 
{
    class MysqlHelper
    {
        public MysqlHelper()
        {
            
        }
    }
}
