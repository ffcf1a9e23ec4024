using System;
using System.Collections.Generic;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace Kingdee.K3.PLM.Common.Installer.Tests
{
    /// <summary>
    /// A fresh SQLite database made from the shipped schema, and the records that the tests share.
    /// </summary>
    internal static class Database
    {
        // Roles 11, 12 and the project role 15; authorizers A11, A12 and A15 map to them, AX (not a role authorizer) to none.
        public const string Roles = "INSERT INTO T_SEC_ROLE VALUES(11,1),(12,1),(15,5);" +
            "INSERT INTO T_PLM_CFG_AUTH_OBJECT VALUES('A11',0),('A12',0),('A15',0),('AX',1);" +
            "INSERT INTO T_PLM_CFG_AUTHITEM VALUES('A11',11,0),('A12',12,0),('A15',15,0),('AX',12,0)";

        // The fixed codes, at position 1 of types 1 to 4, and PLM_Folder_Edit, the only other code of type 1 (position 2).
        public const string Items = "INSERT INTO T_PLM_CFG_PERM_ITEM VALUES('R','PLM_Read_Folder','2',0,0),('E','PLM_Folder_Edit','3',0,0)," +
            "('V','PLM_View','1',2,0),('P','PLM_Prj_OutputEdit','1',0,0),('T','PLM_Tsk_OutputEdit','1',0,0)";

        // 1 > 2 > 3 and 1 > 4
        public const string Folders = "INSERT INTO T_PLM_CFG_FOLDER VALUES(1,0,'O1'),(2,1,'O2'),(3,2,'O3'),(4,1,'O4')";

        /// <summary>
        /// Position p of an area is bit 62 - p, so position 0, the reserved one, is bit 62.
        /// </summary>
        public const long Position1 = 1L << 61, Position2 = 1L << 60;

        public static Context Create(params string[] inserts)
        {
            // A new temporary file on each call, so no test sees the rows of another.
            Context ctx = new Context() { ConnectionString = "Data Source=" + Path.GetTempFileName() };
            // Schema and inserts go as one command text, so the schema file must end its last
            // statement with ';' or the first insert runs into it.
            DBUtils.Execute(ctx, File.ReadAllText("PLMAuthorizeSchema.sql") + string.Join(";", inserts));
            return ctx;
        }

        public static List<DynamicObject> Rows(Context ctx, string sql)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql);
        }

        /// <summary>
        /// FVALUE, FFORBIDDEN and FNOINHERIT of the one row of the table that the filter selects.
        /// </summary>
        public static long[] Bits(Context ctx, string table, string filter)
        {
            // Assert.Single fails the test when the filter matches no row or several.
            DynamicObject row = Assert.Single(Rows(ctx, "SELECT FVALUE,FFORBIDDEN,FNOINHERIT FROM " + table + " WHERE " + filter));
            return new[] { Convert.ToInt64(row["FVALUE"]), Convert.ToInt64(row["FFORBIDDEN"]), Convert.ToInt64(row["FNOINHERIT"]) };
        }
    }
}
