/*
 * Checks AuthorizedDataManager.Converting on small hand-made databases. Each test seeds the schema
 * with the shared Roles, Items and Folders rows plus its own, then converts once through
 * Converted. It then reads the resulting T_PLM_SEC_* tables back with Rows and Bits and compares
 * the bits with the Position1 and Position2 masks.
 */
using System.Linq;
using Kingdee.BOS;
using Kingdee.K3.PLM.Common.Installer.Security;
using Xunit;
using static Kingdee.K3.PLM.Common.Installer.Tests.Database;

namespace Kingdee.K3.PLM.Common.Installer.Tests
{
    public class ConversionRuleTests
    {
        private static Context Converted(params string[] inserts)
        {
            Context ctx = Create(inserts);
            new AuthorizedDataManager().Converting(ctx);
            return ctx;
        }

        [Fact]
        public void OperationSequenceGivesEachCodeItsAreaAndBit()
        {
            // These are 61 more codes of group '2'. With R and E from Items, type 1 has 63 codes
            // besides its reserved bit 0, which is more than one area's positions 1 to 62 can
            // hold.
            string type1 = string.Join(",", Enumerable.Range(1, 61).Select(i => "('F" + i + "','PLM_F" + i + "','2',0,0)"));
            Context ctx = Converted(Roles, Items, Folders,
                "INSERT INTO T_PLM_CFG_PERM_ITEM VALUES" + type1 + ",('D','PLM_Doc_Edit','1',2,0),('M','PLM_Prj_Output_MSProject','1',0,0)," +
                "('L','PLM_Prj_Launch','1',3,0),('K','PLM_Tsk_Edit','1',0,0),('A','PLM_Tsk_AuthEdit','1',4,0),('S','PLM_Release_Send','1',2,0)",
                "INSERT INTO T_PLM_CFG_AUTH_INFOR SELECT 100+ROWID,'O1','0',1,FID,'A11',NULL FROM T_PLM_CFG_PERM_ITEM WHERE FGROUP IN('2','3')",
                "INSERT INTO T_PLM_CFG_AUTH_INFOR VALUES(1,'O1','0',-1,'R','A12',NULL)");

            var seq = Rows(ctx, "SELECT FTYPE,FSEQ,FCODE FROM T_PLM_SEC_PERM_SEQ").ToDictionary(r => r["FTYPE"] + "." + r["FSEQ"], r => r["FCODE"]);
            string[] fixedCodes = { "PLM_READ_FOLDER", "PLM_VIEW", "PLM_PRJ_OUTPUTEDIT", "PLM_TSK_OUTPUTEDIT", "PLM_RELEASE_VIEW" };
            for (int type = 1; type <= 5; type++)
            {
                Assert.Equal("RESERVEDBIT_" + type + "_0", seq[type + ".0"]);
                Assert.Equal(fixedCodes[type - 1], seq[type + ".1"]);
            }
            // The second area's reserved bit takes position 63, so type 1 has 65 entries: 63 codes
            // and two reserved bits.
            Assert.Equal("RESERVEDBIT_1_1", seq["1.63"]);
            Assert.Equal(65, seq.Keys.Count(k => k.StartsWith("1.")));
            // Codes are stored upper-cased. The count below leaves three entries for each of types
            // 2 to 5: a reserved bit, the fixed code and one more. That leaves no entry for
            // PLM_Prj_Launch or PLM_Tsk_AuthEdit.
            Assert.Equal(new object[] { "PLM_DOC_EDIT", "PLM_PRJ_OUTPUT_MSPROJECT", "PLM_TSK_EDIT", "PLM_RELEASE_SEND" }, new[] { seq["2.2"], seq["3.2"], seq["4.2"], seq["5.2"] });
            Assert.Equal(65 + 4 * 3, seq.Count);

            // Position p of an area is bit 62-p, so Position1 is 1L<<61. Area 0 with positions 1
            // to 62 all granted therefore reads (1L<<62)-1, and sequence position 64 is position 1
            // of area 1.
            Assert.Equal(new[] { (1L << 62) - 1, 0L, (1L << 62) - 1 }, Bits(ctx, "T_PLM_SEC_FOLDER", "FROLEID=11 AND FFOLDERID=1 AND FAREA=0"));
            Assert.Equal(new[] { Position1, 0L, Position1 }, Bits(ctx, "T_PLM_SEC_FOLDER", "FROLEID=11 AND FFOLDERID=1 AND FAREA=1"));
            // Status -1 on R for A12 gives role 12 a forbidden bit, marks that bit not inherited,
            // and grants nothing.
            Assert.Equal(new[] { 0L, Position1, Position1 }, Bits(ctx, "T_PLM_SEC_FOLDER", "FROLEID=12 AND FFOLDERID=1"));
        }

        [Fact]
        public void RecordsWithoutRoleInheritedOrOfStatusZeroAreLeftOut()
        {
            // Only record 1 counts: record 2 is marked inherited, record 3 has status 0, and AX is
            // not a role authorizer.
            Context ctx = Converted(Roles, Items, Folders,
                "INSERT INTO T_PLM_CFG_AUTH_INFOR VALUES(1,'O1','0',1,'R','A11',NULL),(2,'O1','1',1,'E','A11',NULL),(3,'O1','0',0,'E','A12',NULL),(4,'O1','0',1,'E','AX',NULL)");

            Assert.Equal(new[] { Position1, 0L, Position1 }, Bits(ctx, "T_PLM_SEC_FOLDER", "FROLEID=11 AND FFOLDERID=1"));
            Assert.Empty(Rows(ctx, "SELECT FID FROM T_PLM_SEC_FOLDER WHERE FROLEID<>11"));
        }

        [Fact]
        public void ProjectRoleFoldersMoveToTheirProject()
        {
            Context ctx = Converted(Roles, Items, Folders, "INSERT INTO T_PLM_STD_PRJ_FOLDERCFG VALUES(2,500)",
                "INSERT INTO T_PLM_CFG_AUTH_INFOR VALUES(1,'O1','0',1,'R','A15',NULL),(2,'O1','0',1,'R','A11',NULL)");

            // The role-15 grant on folder 1 appears only as the object row of folder 2, which is
            // project 500's folder. The row is inherited, so FNOINHERIT is 0.
            Assert.Equal(new[] { Position1, 0L, 0L }, Bits(ctx, "T_PLM_SEC_OBJ_FOLDER", "FROLEID=15 AND FFOLDERID=2 AND FOBJECTID=500"));
            Assert.Equal(new object[] { 11L }, Rows(ctx, "SELECT DISTINCT FROLEID FROM T_PLM_SEC_FOLDER").Select(r => r["FROLEID"]));
        }

        [Fact]
        public void ProjectsTasksCategoriesAndTemplatesGoToTheirTables()
        {
            Context ctx = Converted(Roles, Items,
                "INSERT INTO T_PLM_STD_PRJ_AUTHPERM VALUES(1,500,1080000000000000001,7),(2,500,1090000000000000001,7)",
                "INSERT INTO T_PLM_STD_PRJ_AUTHINFO VALUES(1,1,1,'P','A11'),(2,2,1,'T','A11')",
                "INSERT INTO T_PLM_CFG_CATEGORY_PERM VALUES(1010000000000000001,3,'C1'),(1080000000000000001,0,'C8'),(1090000000000000001,0,'C9')",
                "INSERT INTO T_PLM_CFG_AUTH_INFOR VALUES(1,'C1','0',1,'V','A11',NULL),(2,'C8','0',1,'P','A11',NULL),(3,'C9','0',1,'T','A11',NULL)");

            // Each record's code is the fixed code at position 1 of its type (V, P, T). So each
            // destination row expects Position1 both granted and not inherited.
            long[] allowed = { Position1, 0L, Position1 };
            Assert.Equal(allowed, Bits(ctx, "T_PLM_SEC_PROJECT", "FROLEID=11 AND FPROJECTID=500 AND FCATEGORYID=1080000000000000001 AND FSTAGEID=7"));
            Assert.Equal(allowed, Bits(ctx, "T_PLM_SEC_TASK", "FROLEID=11 AND FPROJECTID=500 AND FCATEGORYID=1090000000000000001 AND FSTAGEID=7"));
            Assert.Equal(allowed, Bits(ctx, "T_PLM_SEC_CATEGORY", "FROLEID=11 AND FCATEGORYID=1010000000000000001 AND FSTAGEID=3"));
            Assert.Equal(allowed, Bits(ctx, "T_PLM_SEC_PROJ_TEMPLATE", "FROLEID=11 AND FCATEGORYID=1080000000000000001 AND FSTAGEID=0"));
            Assert.Equal(allowed, Bits(ctx, "T_PLM_SEC_TASK_TEMPLATE", "FROLEID=11 AND FCATEGORYID=1090000000000000001 AND FSTAGEID=0"));
        }
    }
}
