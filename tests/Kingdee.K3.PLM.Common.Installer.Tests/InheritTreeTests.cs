/*
 * Exercises the inheritance step on its own. A DataTable shaped like a security table holds the
 * parent rows, and CreateAllFolderItems or CreateAllCategoryItems adds rows down the hierarchy,
 * with a no-op progress callback. The tests read the results back from that same table.
 */
using System;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.K3.PLM.Common.Installer.Security;
using Xunit;
using static Kingdee.K3.PLM.Common.Installer.Tests.Database;

namespace Kingdee.K3.PLM.Common.Installer.Tests
{
    public class InheritTreeTests
    {
        private static DataTable Table(params string[] resourceColumns)
        {
            DataTable dt = new DataTable();
            foreach (string name in new[] { "FID", "FVALUE", "FFORBIDDEN", "FNOINHERIT" })
                dt.Columns.Add(name, typeof(Int64));
            dt.Columns.Add("FAREA", typeof(int));
            dt.Columns.Add("FROLEID", typeof(int));
            foreach (string name in resourceColumns)
                dt.Columns.Add(name, typeof(Int64));
            return dt;
        }

        // FVALUE, FFORBIDDEN and FNOINHERIT of the one row that the filter selects
        private static object[] Bits(DataTable dt, string filter)
        {
            // Takes columns 1 to 3 in Table's column order, skipping FID at column 0.
            return Assert.Single(dt.Select(filter)).ItemArray.Skip(1).Take(3).ToArray();
        }

        [Fact]
        public void FolderChildrenTakeTheParentBitsThatTheyDoNotKeep()
        {
            Context ctx = Create(Folders);
            DataTable dt = Table("FFOLDERID");
            dt.Rows.Add(1L, 0b1100L, 0b0010L, 0b1110L, 0, 11, 1L);
            dt.Rows.Add(2L, 0b0011L, 0b1000L, 0b1001L, 0, 11, 2L);
            long idIndex = 10;

            new AuthorizedDataManager().CreateAllFolderItems(ctx, dt, ref idIndex, (s, p) => { });

            // Folder 2 keeps its own bits under its mask 1001 (value 0001, forbidden 1000) and
            // takes the parent's bits elsewhere (0100 and 0010), giving 0101 and 1010.
            Assert.Equal(new object[] { 0b0101L, 0b1010L, 0b1001L }, Bits(dt, "FFOLDERID=2"));
            // Folders 3 and 4 have no rows of their own, so they copy their parent's result with
            // FNOINHERIT 0. The two new rows raise idIndex from 10 to 12.
            Assert.Equal(new object[] { 0b0101L, 0b1010L, 0L }, Bits(dt, "FFOLDERID=3"));
            Assert.Equal(new object[] { 0b1100L, 0b0010L, 0L }, Bits(dt, "FFOLDERID=4"));
            Assert.Equal(12, idIndex);
        }

        [Fact]
        public void CategoryChildrenInheritPerRoleAndStage()
        {
            Context ctx = Create("INSERT INTO T_PLM_CFG_CATEGORY VALUES(1,1000000000000000000),(2,1)");
            DataTable dt = Table("FCATEGORYID", "FSTAGEID");
            dt.Rows.Add(1L, 0b001L, 0L, 0b001L, 0, 11, 1L, 1L);
            dt.Rows.Add(2L, 0b010L, 0L, 0b010L, 0, 11, 1L, 2L);
            dt.Rows.Add(3L, 0b100L, 0L, 0b100L, 0, 12, 2L, 1L);
            long idIndex = 10;

            new AuthorizedDataManager().CreateAllCategoryItems(ctx, dt, ref idIndex, (s, p) => { });

            Assert.Equal(new object[] { 0b001L, 0L, 0L }, Bits(dt, "FCATEGORYID=2 AND FROLEID=11 AND FSTAGEID=1"));
            Assert.Equal(new object[] { 0b010L, 0L, 0L }, Bits(dt, "FCATEGORYID=2 AND FROLEID=11 AND FSTAGEID=2"));
            // Category 2 takes category 1's bits per role and stage. Role 12's own row stays as it
            // is, and the two new rows bring the count to 5.
            Assert.Equal(new object[] { 0b100L, 0L, 0b100L }, Bits(dt, "FCATEGORYID=2 AND FROLEID=12"));
            Assert.Equal(5, dt.Rows.Count);
        }
    }
}
