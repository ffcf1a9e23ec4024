/*
 * Runs the whole path: OnPostInstall on a seeded database, then Converting twice with a callback
 * that records each message and percentage. The tests check the folder rows, the
 * PermissionConverted marker and the run-once guard.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.K3.PLM.Common.Installer.Security;
using Xunit;
using static Kingdee.K3.PLM.Common.Installer.Tests.Database;

namespace Kingdee.K3.PLM.Common.Installer.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void PostInstallConvertsFoldersAndMarksTheDatabase()
        {
            Context ctx = Create(Roles, Items, Folders, "INSERT INTO T_PLM_CFG_AUTH_INFOR VALUES(1,'O1','0',1,'R','A11',NULL),(2,'O1','0',-1,'E','A11',NULL)");
            PLMAuthroizeInstaller installer = new PLMAuthroizeInstaller() { Context = ctx };

            installer.OnPostInstall(installer, installer);

            // Record 2, with status -1, forbids E (Position2). Folder 1 marks both its bits not
            // inherited, and child folder 3 inherits the value and forbidden bits with FNOINHERIT
            // 0.
            Assert.Equal(new[] { Position1, Position2, Position1 | Position2 }, Bits(ctx, "T_PLM_SEC_FOLDER", "FROLEID=11 AND FFOLDERID=1"));
            Assert.Equal(new[] { Position1, Position2, 0L }, Bits(ctx, "T_PLM_SEC_FOLDER", "FROLEID=11 AND FFOLDERID=3"));
            Assert.Equal("1", Assert.Single(Rows(ctx, "SELECT FVALUE FROM T_PLM_SYS_CONFIG WHERE FID='PermissionConverted'"))["FVALUE"]);
        }

        [Fact]
        public void ConvertingReportsItsProgressAndRunsOnce()
        {
            Context ctx = Create(Roles, Items, Folders, "INSERT INTO T_PLM_CFG_AUTH_INFOR VALUES(1,'O1','0',1,'R','A11',NULL)");
            AuthorizedDataManager manager = new AuthorizedDataManager();
            List<string> reports = new List<string>();

            manager.Converting(ctx, (s, p) => reports.Add(s + "|" + p));

            Assert.Equal("Start Checking And Converting ...|0", reports.First());
            // The folder stage is expected to report 31 percent.
            Assert.Contains("Folder->Converting Folder Authorization Data Finished!|31", reports);
            Assert.Equal("Converting Finished!|100", reports.Last());

            // Overwriting FVALUE makes any rebuild by the second call visible.
            DBUtils.Execute(ctx, "UPDATE T_PLM_SEC_FOLDER SET FVALUE=7");
            reports.Clear();
            manager.Converting(ctx, (s, p) => reports.Add(s + "|" + p));

            Assert.Equal(new[] { "Start Checking And Converting ...|0", "Already Converted!|100" }, reports);
            // All four folder rows of role 11 keep the overwritten 7.
            Assert.Equal(new object[] { 7L, 7L, 7L, 7L }, Rows(ctx, "SELECT FVALUE FROM T_PLM_SEC_FOLDER").Select(r => r["FVALUE"]));
        }
    }
}
