/*
 * Rebuilds PLM permission data as packed bit masks. Per-operation grant rows, grouped by role and
 * resource (folder, category, template or project), become 64-bit rows split into 63-bit areas.
 * Converting drives the run: it stops if the marker row exists, maps authorizers to roles,
 * reclassifies permission items and numbers them per type, then converts folders, categories,
 * project templates, task templates and projects in turn. Each converter reads joined rows sorted
 * by their grouping keys and flushes each group through ConvertAGroupStatus; folders and
 * categories then copy inherited bits down their trees. UpdateATable replaces each target table,
 * and the marker is written only after every step has finished.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS;

namespace Kingdee.K3.PLM.Common.Installer.Security
{
    /// <summary>
    /// Converts old authorization rows into per-role bit masks. Folder, category, template and
    /// project rows each get their own target table. The protected members let a subclass run or
    /// change single steps.
    /// </summary>
    public class AuthorizedDataManager
    {
        /// <summary>
        /// FID of the row in T_PLM_SYS_CONFIG that IsConverted checks and SetConverted writes. Its
        /// presence makes Converting return without doing any work.
        /// </summary>
        protected const string MARK_KEY = "PermissionConverted";
        /// <summary>
        /// 权限项目位分区大小
        /// </summary>
        protected const int AREA_INDEX_SIZE = 63;

        /// <summary>
        /// ExecuteScalar returns the given default 0 when no row matches, so this is true only when
        /// the marker row exists.
        /// </summary>
        protected bool IsConverted(Context ctx)
        {
            return DBUtils.ExecuteScalar<int>(ctx, string.Format("SELECT 1 FROM T_PLM_SYS_CONFIG WHERE FID='{0}'", MARK_KEY), 0) != 0;
        }

        protected void SetConverted(Context ctx)
        {
            // The IF NOT EXISTS guard keeps a repeated call from inserting a second marker row.
            DBUtils.Execute(ctx, string.Format("IF NOT EXISTS(SELECT 0 FROM T_PLM_SYS_CONFIG WHERE FID='{0}')INSERT INTO T_PLM_SYS_CONFIG(FID,FVALUE) VALUES('{0}',N'1');", MARK_KEY));
        }

        /// <summary>
        /// Scratch table for one group of source rows. The column order matches every
        /// group.Rows.Add call: entry id, operation code, ancestor, status. The converters fill it
        /// and clear it after each flush.
        /// </summary>
        private DataTable GetGroupTable(string tableName)
        {
            DataTable table = new DataTable(tableName);
            table.Columns.Add("FENTRYID", typeof(string));
            table.Columns.Add("FOPERATIONID", typeof(string));
            table.Columns.Add("FANCESTOR", typeof(string));
            table.Columns.Add("FAUTHSTATUS", typeof(string));
            return table;
        }

        protected DataTable GetOperationSequenceTable(Context ctx)
        {
            // Sets FTYPE on permission items before any are read, since FTYPE decides which
            // sequence an item joins. The statements run in order, and later ones override earlier
            // ones. For example, PLM_Prj_DirectCreate first gets FTYPE 3 and then 0, which leaves
            // it out of every sequence. PLM_Prj_Output_MSProject is kept out of FTYPE 3 but gets
            // FMTYPE 3, so the project query still picks it up.
            DBUtils.Execute(ctx, @"UPDATE T_PLM_CFG_PERM_ITEM SET FTYPE=1 WHERE FGROUP='2' OR FGROUP='3';
UPDATE T_PLM_CFG_PERM_ITEM SET FTYPE=3 WHERE FCODE LIKE N'PLM_Prj_%' AND FCODE not in (N'PLM_Prj_CopyExistTemplate', N'PLM_Prj_CreateTemplate', N'PLM_Prj_InstanceByTemplate', N'PLM_Prj_Import_MSProject', N'PLM_Prj_Output_MSProject');
UPDATE T_PLM_CFG_PERM_ITEM SET FTYPE=4 WHERE FCODE LIKE N'PLM_Tsk_%' AND FCODE not in (N'PLM_Tsk_AuthEdit', N'PLM_Tsk_CheckConfigEdit', N'PLM_Tsk_InOutConfigEdit', N'PLM_Tsk_SubCheckConfigEdit', N'PLM_Tsk_SubInOutConfigEdit', N'PLM_Tsk_Launch', N'PLM_Tsk_SubLaunch', N'PLM_Tsk_SubTeamEdit', N'PLM_Tsk_TeamEdit', N'PLM_Tsk_WBSEdit');
UPDATE T_PLM_CFG_PERM_ITEM SET FTYPE=0 WHERE FCODE IN(N'PLM_Prj_DirectCreate',N'PLM_Prj_Launch');
UPDATE T_PLM_CFG_PERM_ITEM SET FMTYPE=3 WHERE FCODE IN(N'PLM_Prj_Output_MSProject');
UPDATE T_PLM_CFG_PERM_ITEM SET FTYPE=5 WHERE FCODE LIKE N'PLM_Release_%';
UPDATE T_PLM_CFG_PERM_ITEM SET FTYPE=0,FMTYPE=0  WHERE FCODE IN(N'PLM_Prj_ProjectChangeView',N'PLM_Prj_ProjectChangeEdit',N'PLM_Tsk_AuthEdit',N'PLM_Tsk_CheckConfigEdit',N'PLM_Tsk_InOutConfigEdit',N'PLM_Tsk_SubCheckConfigEdit',N'PLM_Tsk_SubInOutConfigEdit',N'PLM_Tsk_Launch',N'PLM_Tsk_SubLaunch',N'PLM_Tsk_SubTeamEdit',N'PLM_Tsk_TeamEdit',N'PLM_Tsk_WBSEdit');
");
            // FSEQ is the position within one FTYPE and restarts at 0 for each type. FID keeps
            // counting across all types. This same table is later written to T_PLM_SEC_PERM_SEQ by
            // Converting.
            DataTable dt = new DataTable("T_PLM_SEC_PERM_SEQ");
            dt.Columns.Add("FID", typeof(Int64));
            dt.Columns.Add("FCODE", typeof(string));
            dt.Columns.Add("FSEQ", typeof(int));
            dt.Columns.Add("FTYPE", typeof(int));
            Int64 id = 100001;
            int sec = 0;
            // Positions 0 and 1 of each type are fixed: a reserved placeholder and one fixed code.
            // Every other code starts at position 2.
            dt.Rows.Add(id++, "RESERVEDBIT_1_0", sec++, 1);
            dt.Rows.Add(id++, "PLM_READ_FOLDER", sec++, 1);
            // seq counts code positions from 2. When seq is a multiple of AREA_INDEX_SIZE before
            // it is incremented, a RESERVEDBIT row goes in first. Trace: after 61 further codes
            // the next one sees seq 63. The placeholder RESERVEDBIT_1_1 (64 / 63 = 1) takes sec
            // 63, which is area 1, position 0, and the code takes sec 64.
            int seq = 2;
            foreach (var o in DBUtils.ExecuteDynamicObject(ctx, "SELECT DISTINCT FCODE FROM T_PLM_CFG_PERM_ITEM WHERE FTYPE=1"))
            {
                // Codes are upper-cased and trimmed so they match the upper-case fixed codes here
                // and the upper-cased lookups in GetPermissionSequence and ConvertAGroupStatus.
                string code = o["FCODE"].ToString().ToUpper().Trim();

                // The fixed code already holds position 1, so a second row for it is skipped.
                if (code == "PLM_READ_FOLDER")
                    continue;

                if (seq++ % AREA_INDEX_SIZE == 0)
                {
                    dt.Rows.Add(id++, "RESERVEDBIT_1_" + seq / AREA_INDEX_SIZE, sec++, 1);
                }

                dt.Rows.Add(id++, code, sec++, 1);
            }

            sec = 0;
            seq = 2;
            dt.Rows.Add(id++, "RESERVEDBIT_2_0", sec++, 2);
            dt.Rows.Add(id++, "PLM_VIEW", sec++, 2);
            foreach (var o in DBUtils.ExecuteDynamicObject(ctx, "SELECT DISTINCT FCODE FROM T_PLM_CFG_PERM_ITEM WHERE FTYPE=2"))
            {
                // Of the five loops, only this one skips null or blank codes.
                if (o["FCODE"] == null || string.IsNullOrWhiteSpace(o["FCODE"].ToString()))
                    continue;
                string code = o["FCODE"].ToString().ToUpper().Trim();

                // Release codes get their own type 5 sequence, so they are kept out of type 2 even
                // when their FTYPE is 2. The ordinal ignore-case check matches the upper-cased
                // code.
                if (code == "PLM_VIEW" || code.StartsWith("PLM_Release_", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (seq++ % AREA_INDEX_SIZE == 0)
                {
                    dt.Rows.Add(id++, "RESERVEDBIT_2_" + seq / AREA_INDEX_SIZE, sec++, 2);
                }

                dt.Rows.Add(id++, code, sec++, 2);
            }

            sec = 0;
            seq = 2;
            dt.Rows.Add(id++, "RESERVEDBIT_3_0", sec++, 3);
            dt.Rows.Add(id++, "PLM_PRJ_OUTPUTEDIT", sec++, 3);
            // FMTYPE=3 adds items that the reclassification kept outside FTYPE 3, such as
            // PLM_Prj_Output_MSProject.
            foreach (var o in DBUtils.ExecuteDynamicObject(ctx, "SELECT DISTINCT FCODE FROM T_PLM_CFG_PERM_ITEM WHERE FTYPE=3 OR FMTYPE=3"))
            {
                string code = o["FCODE"].ToString().ToUpper().Trim();

                if (code == "PLM_PRJ_OUTPUTEDIT")
                    continue;

                if (seq++ % AREA_INDEX_SIZE == 0)
                {
                    dt.Rows.Add(id++, "RESERVEDBIT_3_" + seq / AREA_INDEX_SIZE, sec++, 3);
                }

                dt.Rows.Add(id++, code, sec++, 3);
            }

            sec = 0;
            seq = 2;
            dt.Rows.Add(id++, "RESERVEDBIT_4_0", sec++, 4);
            dt.Rows.Add(id++, "PLM_TSK_OUTPUTEDIT", sec++, 4);
            foreach (var o in DBUtils.ExecuteDynamicObject(ctx, "SELECT DISTINCT FCODE FROM T_PLM_CFG_PERM_ITEM WHERE FTYPE=4"))
            {
                string code = o["FCODE"].ToString().ToUpper().Trim();

                if (code == "PLM_TSK_OUTPUTEDIT")
                    continue;

                if (seq++ % AREA_INDEX_SIZE == 0)
                {
                    dt.Rows.Add(id++, "RESERVEDBIT_4_" + seq / AREA_INDEX_SIZE, sec++, 4);
                }

                dt.Rows.Add(id++, code, sec++, 4);
            }

            sec = 0;
            seq = 2;
            dt.Rows.Add(id++, "RESERVEDBIT_5_0", sec++, 5);
            dt.Rows.Add(id++, "PLM_RELEASE_VIEW", sec++, 5);
            foreach (var o in DBUtils.ExecuteDynamicObject(ctx, "SELECT DISTINCT FCODE FROM T_PLM_CFG_PERM_ITEM WHERE FTYPE=5"))
            {
                string code = o["FCODE"].ToString().ToUpper().Trim();

                if (code == "PLM_VIEW")
                    continue;

                // Only codes with the release prefix enter type 5. Any other item with FTYPE 5 is
                // dropped.
                if (!code.StartsWith("PLM_Release_", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (code == "PLM_RELEASE_VIEW")
                    continue;

                if (seq++ % AREA_INDEX_SIZE == 0)
                {
                    dt.Rows.Add(id++, "RESERVEDBIT_5_" + seq / AREA_INDEX_SIZE, sec++, 5);
                }

                dt.Rows.Add(id++, code, sec++, 5);
            }

            return dt;
        }

        /// <summary>
        /// Maps each upper-cased code of one FTYPE to its FSEQ. The orderby does not affect
        /// dictionary lookups. If the same code appears twice within a type, ToDictionary throws.
        /// </summary>
        protected virtual Dictionary<string, int> GetPermissionSequence(DataTable dt, int type)
        {
            return (from m in dt.Rows.Cast<DataRow>() where Convert.ToInt32(m["FTYPE"]) == type orderby Convert.ToInt32(m["FSEQ"]) select m).ToDictionary(m => m["FCODE"].ToString().ToUpper(), m => Convert.ToInt32(m["FSEQ"]));
        }

        /// <summary>
        /// Returns two tables in a fixed order: rows for FROLETYPE 5 roles tied to a project
        /// folder, then all remaining folder rows. Converting writes them by index. Direct grants
        /// are packed first and the inherit tree is filled in after, because the tree step reads
        /// the packed rows from dt.
        /// </summary>
        protected List<DataTable> GetFolderTable(Context ctx, Dictionary<string, int> rolemap, DataTable operations, Action<string, int> progress)
        {
            DataTable dt = new DataTable("T_PLM_SEC_FOLDER");
            dt.Columns.Add("FID", typeof(Int64));
            dt.Columns.Add("FVALUE", typeof(Int64));//授权数据
            dt.Columns.Add("FFORBIDDEN", typeof(Int64));//禁用数据
            dt.Columns.Add("FNOINHERIT", typeof(Int64));//无须继承数据
            dt.Columns.Add("FAREA", typeof(int));//数据分区
            dt.Columns.Add("FROLEID", typeof(int));
            dt.Columns.Add("FFOLDERID", typeof(Int64));
            // Shared by ref with ConvertAGroupStatus and CreateAllFolderItems, so FIDs stay unique
            // within dt.
            Int64 idIndex = 100001;

            progress.Invoke("Loading Orignal Data...", 0);
            DataTable group = GetGroupTable("T_PLM_CFG_FOLDER");//加载分组中的数据
            //取行数
            int count = DBUtils.ExecuteScalar<int>(ctx, "SELECT COUNT(0) FROM T_PLM_CFG_FOLDER A INNER JOIN T_PLM_CFG_AUTH_INFOR B ON(A.FPERMISSIONOBJECTID = B.FRESOURCEID AND B.FISINHERIT!='1' AND B.FAUTHSTATUS!=0) INNER JOIN T_PLM_CFG_PERM_ITEM C ON(B.FOPERATIONID=C.FID)");

            progress.Invoke("Loading Folder Authorization Data("+ count +")...", 1);//开始转换
            // The sort order is needed because group ends are found by comparing each row with the
            // one before it. If the input were unsorted, one authorizer and folder could be
            // flushed several times, giving duplicate rows for the same area.
            string sql = "SELECT B.FENTRYID,A.FID,B.FAUTHORIZERID,B.FAUTHSTATUS,C.FCODE FOPERATIONID,B.FANCESTOR " +
                "FROM T_PLM_CFG_FOLDER A INNER JOIN T_PLM_CFG_AUTH_INFOR B ON(A.FPERMISSIONOBJECTID = B.FRESOURCEID AND B.FISINHERIT!='1' AND B.FAUTHSTATUS!=0) INNER JOIN T_PLM_CFG_PERM_ITEM C ON(B.FOPERATIONID=C.FID) " +
                "ORDER BY B.FAUTHORIZERID,A.FID,B.FAUTHSTATUS";

            progress.Invoke(count + " Folder Authorization Record(s) To Convert...", 1);//开始转换

            // Clamping to 1 keeps the progress division from dividing by zero when there are no
            // rows.
            if (count < 1)
                count = 1;
            Dictionary<string, int> operationsequence = GetPermissionSequence(operations, 1);

            Int64 f1 = 0, f2 = 0;
            string u1 = "", u2 = ""; int transed = 0;

            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                // The first row seeds the group and the previous keys. With no rows the group
                // stays empty, and the final flush returns at once.
                if (reader.Read())
                {
                    f2 = Convert.ToInt64(reader["FID"]);
                    u2 = reader["FAUTHORIZERID"].ToString();
                    group.Rows.Add(reader["FENTRYID"], reader["FOPERATIONID"], reader["FANCESTOR"], reader["FAUTHSTATUS"]);
                }

                while (reader.Read())
                {
                    // transed counts the rows read after the first, so this phase reports at most
                    // 50 before the tree step reports 51 and up.
                    transed++;

                    f1 = Convert.ToInt64(reader["FID"]);
                    u1 = reader["FAUTHORIZERID"].ToString();

                    // The group is flushed with the previous keys before the current row is added,
                    // so every group holds rows of exactly one authorizer and folder.
                    if (u2 != u1 || f2 != f1)
                    {
                        ConvertAGroupStatus(rolemap, group, dt, operationsequence, ref idIndex, u2, f2);
                        group.Clear();
                        progress.Invoke("Converting Folder Authorization Data...", transed * 50 / count);
                    }
                    f2 = f1;
                    u2 = u1;
                    group.Rows.Add(reader["FENTRYID"], reader["FOPERATIONID"], reader["FANCESTOR"], reader["FAUTHSTATUS"]);
                }
            }

            // Flushes the last group, which the loop never reaches because no later row closes it.
            ConvertAGroupStatus(rolemap, group, dt, operationsequence, ref idIndex, u2, f2);

#region 生产继承树
            CreateAllFolderItems(ctx, dt, ref idIndex, progress);
#endregion
            progress.Invoke("Converting Folder Authorization Data Finished!", 100);
            // SplitProjectFolder removes rows of FROLETYPE 5 roles from dt, whether or not their
            // folder maps to a project. Because of this, the two returned tables never share a
            // row.
            return new List<DataTable>() {
                SplitProjectFolder(ctx,dt), 
                dt
            };
        }

        /// <summary>
        /// Copies FROLETYPE 5 role rows whose folder appears in T_PLM_STD_PRJ_FOLDERCFG into a
        /// table that also carries the project id. Those rows are removed from dt.
        /// </summary>
        protected DataTable SplitProjectFolder(Context ctx, DataTable dt)
        {
            DataTable result = new DataTable("T_PLM_SEC_OBJ_FOLDER");
            result.Columns.Add("FID", typeof(Int64));
            result.Columns.Add("FVALUE", typeof(Int64));//授权数据
            result.Columns.Add("FFORBIDDEN", typeof(Int64));//禁用数据
            result.Columns.Add("FNOINHERIT", typeof(Int64));//无须继承数据
            result.Columns.Add("FAREA", typeof(int));//数据分区
            result.Columns.Add("FROLEID", typeof(int));//角色
            result.Columns.Add("FFOLDERID", typeof(Int64));//业务对象权限分区
            result.Columns.Add("FOBJECTID", typeof(Int64));//业务对象
            HashSet<int> proRoleIds = new HashSet<int>();
            foreach (var o in DBUtils.ExecuteDynamicObject(ctx, "SELECT FROLEID FROM T_SEC_ROLE WHERE FROLETYPE=5"))
            {
                proRoleIds.Add(Convert.ToInt32(o["FROLEID"]));
            }
            // When a folder has several project rows, the last one in the returned order wins.
            var dic = DBUtils.ExecuteDynamicObject(ctx, "SELECT FFOLDER,FPROJECT FROM T_PLM_STD_PRJ_FOLDERCFG WHERE FPROJECT IS NOT NULL AND FFOLDER IS NOT NULL")
                .GroupBy(m => Convert.ToInt64(m["FFOLDER"]))
                .ToDictionary(m => m.Key, m => Convert.ToInt64(m.LastOrDefault()["FPROJECT"]));
            // Walks backward, because removing a row while indexing forward would skip the row
            // after it.
            for (int i = dt.Rows.Count - 1; i >= 0; i--)
            {
                DataRow r = dt.Rows[i];
                int rid = Convert.ToInt32(r["FROLEID"]);
                if (proRoleIds.Contains(rid))
                {
                    long fid = Convert.ToInt64(r["FFOLDERID"]);
                    if (dic.ContainsKey(fid))
                    {
                        result.Rows.Add(r["FID"], r["FVALUE"],r["FFORBIDDEN"],r["FNOINHERIT"],
                            r["FAREA"], r["FROLEID"], r["FFOLDERID"], dic[fid]);
                    }
                    dt.Rows.Remove(r);
                }
            }
            return result;
        }

        /// <summary>
        /// Indexes dt by role, then folder, then area; if several rows share a key, the last wins.
        /// Then it walks the folder tree from its roots. For each folder and role, every area the
        /// parent has is merged into the child's row, or copied into a new row if the child has
        /// none. The merge reads the parent row as it stands when the child is reached. Values
        /// therefore pass down fully only when a parent comes before its children in the reader.
        /// </summary>
        public void CreateAllFolderItems(Context ctx, DataTable dt, ref long idIndex, Action<string, int> progress)
        {
            Dictionary<int, Dictionary<long, Dictionary<int, DataRow>>> source = new Dictionary<int, Dictionary<long, Dictionary<int, DataRow>>>();
            List<int> tp = new List<int>();
            int seqcount = 0;
            progress.Invoke("To Create Inherit Tree Data...", 51);

            foreach (var roleg in dt.Rows.Cast<DataRow>().GroupBy(m => Convert.ToInt32(m["FROLEID"])))
            {
                tp.Add(roleg.Key);
                source[roleg.Key] = new Dictionary<long, Dictionary<int, DataRow>>();
                foreach (var fg in roleg.GroupBy(m => Convert.ToInt64(m["FFOLDERID"])))
                {
                    source[roleg.Key][fg.Key] = new Dictionary<int, DataRow>();
                    foreach (var seqg in fg.GroupBy(m => Convert.ToInt32(m["FAREA"])))
                    {
                        DataRow r = seqg.LastOrDefault();
                        if (r != null)
                        {
                            source[roleg.Key][fg.Key][seqg.Key] = r;
                        }
                        // seqcount ends as the highest area number in dt, which sets how many
                        // areas each node is checked for.
                        if (seqcount < seqg.Key)
                            seqcount = seqg.Key;
                    }
                }
            }
#region 生成权限树
            progress.Invoke("Creating Inherit Tree Data...", 52);

            // 取行数
            int folderCount = DBUtils.ExecuteScalar<int>(ctx, @"SELECT COUNT(0) FROM T_PLM_CFG_FOLDER");
            // Returning here also keeps the progress division below from dividing by zero.
            if (folderCount < 1)
                return;

            int folderNum = 0;

            // The recursive query starts at folders whose FPARENTID is 0 and adds children level
            // by level. Only FID and FPARENT are read.
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, @"/*dialect*/WITH TFOLDER(FID,FPARENT,FLEVEL) AS(
SELECT FID,FPARENTID,0 FROM T_PLM_CFG_FOLDER WHERE FID IN(SELECT FID FROM T_PLM_CFG_FOLDER WHERE FPARENTID=0)
UNION ALL
 SELECT CA.FID,CA.FPARENTID,CB.FLEVEL+1 FROM T_PLM_CFG_FOLDER CA INNER JOIN TFOLDER CB ON(CA.FPARENTID=CB.FID)
 ) select CF.*  from TFOLDER CF"))
            {
                while (reader.Read())
                {
                    Int64 nodeId = Convert.ToInt64(reader["FID"]), parentNodeId = Convert.ToInt64(reader["FPARENT"]);

                    // Maps folder n of folderCount onto 52 to 100 percent. For example, 10 of 20
                    // folders gives 52 + 10 * 49 / 20 = 76.
                    progress.Invoke("Creating Folder Authorization Data...", 52 + folderNum++ * 49 / folderCount);

                    foreach (int roleid in tp)
                    {
                        // A missing parent gets an empty entry, so the lookups below cannot throw.
                        // Such a node, including a root with parent 0, inherits nothing for that
                        // role.
                        if (!source[roleid].ContainsKey(parentNodeId))
                            source[roleid][parentNodeId] = new Dictionary<int, DataRow>(); //如果直接最为项目文件的父级 则初始化一个空白集合 用于复制权限集
                        //如果父级有记录则
                        for (int i = 0; i <= seqcount; i++)
                        {
                            // Only areas the parent holds are handled. A child area with no parent
                            // row keeps its own values.
                            if (source[roleid][parentNodeId].ContainsKey(i))
                            {
                                var p = source[roleid][parentNodeId][i];
                                if (source[roleid].ContainsKey(nodeId) && source[roleid][nodeId].ContainsKey(i))
                                {
                                    var n = source[roleid][nodeId][i];
                                    // Bits set in FNOINHERIT keep the child's value, and all other
                                    // bits take the parent's. Example: parent FVALUE 1100, child
                                    // FVALUE 0011, child FNOINHERIT 0001 gives (1100 & ~0001) |
                                    // (0001 & 0011) = 1101.
                                    Int64 m = Convert.ToInt64(n["FNOINHERIT"]);
                                    n["FVALUE"] = (Convert.ToInt64(p["FVALUE"]) & ~m) | (m & (Convert.ToInt64(n["FVALUE"])));
                                    n["FFORBIDDEN"] = (Convert.ToInt64(p["FFORBIDDEN"]) & ~m) | (m & (Convert.ToInt64(n["FFORBIDDEN"])));
                                }
                                else
                                {
                                    if (!source[roleid].ContainsKey(nodeId))
                                        source[roleid][nodeId] = new Dictionary<int, DataRow>();
                                    // A new row copies the parent with FNOINHERIT 0, so it takes
                                    // every bit from the parent. It is also stored in source,
                                    // which lets this folder's own children inherit from it.
                                    DataRow newr = dt.NewRow();
                                    newr["FID"] = idIndex++;
                                    newr["FVALUE"] = p["FVALUE"];
                                    newr["FFORBIDDEN"] = p["FFORBIDDEN"];
                                    newr["FNOINHERIT"] = 0;
                                    newr["FAREA"] = i;
                                    newr["FROLEID"] = roleid;
                                    newr["FFOLDERID"] = nodeId;
                                    source[roleid][nodeId][i] = newr;
                                    dt.Rows.Add(newr);
                                }
                            }
                        }
                    }
                }
            }
#endregion
        }

        protected DataTable GetCategoryTable(Context ctx, Dictionary<string, int> rolemap, DataTable operations, Action<string, int> progress)
        {
            // Uses the type 2 sequence. The empty filter makes the query cover every category
            // permission row, including those in the template ranges.
            Dictionary<string, int> operationsequence = GetPermissionSequence(operations, 2);
            return GetCategoryTable(ctx, rolemap, "T_PLM_SEC_CATEGORY", "", operationsequence, progress);
        }

        protected DataTable GetProjectTemplateTable(Context ctx, Dictionary<string, int> rolemap, DataTable operations, Action<string, int> progress)
        {
            Dictionary<string, int> operationsequence = GetPermissionSequence(operations, 3);
            // The filter limits categories to an id range and is placed before the join condition,
            // so it must end with AND.
            return GetCategoryTable(ctx, rolemap, "T_PLM_SEC_PROJ_TEMPLATE", " A.FCATEGORYID>=1080000000000000000 AND A.FCATEGORYID<1090000000000000000 AND ", operationsequence, progress);
        }

        protected DataTable GetTaskTemplateTable(Context ctx, Dictionary<string, int> rolemap, DataTable operations, Action<string, int> progress)
        {
            Dictionary<string, int> operationsequence = GetPermissionSequence(operations, 4);
            // Uses the type 4 sequence and the id range just above the project template range, in
            // the same AND-terminated form.
            return GetCategoryTable(ctx, rolemap, "T_PLM_SEC_TASK_TEMPLATE", " A.FCATEGORYID>=1090000000000000000 AND A.FCATEGORYID<1100000000000000000 AND ", operationsequence, progress);
        }

        /// <summary>
        /// Works like GetFolderTable, but a group is keyed by authorizer, category and stage.
        /// Category and stage fill columns 6 and 7 in ConvertAGroupStatus, so FCATEGORYID and
        /// FSTAGEID must stay right after FROLEID.
        /// </summary>
        protected DataTable GetCategoryTable(Context ctx, Dictionary<string, int> rolemap, string storeTableName, string filter, Dictionary<string, int> sequence, Action<string, int> progress)
        {
            DataTable dt = new DataTable(storeTableName);
            dt.Columns.Add("FID", typeof(Int64));
            dt.Columns.Add("FVALUE", typeof(Int64));//授权数据
            dt.Columns.Add("FFORBIDDEN", typeof(Int64));//禁用数据
            dt.Columns.Add("FNOINHERIT", typeof(Int64));//无须继承数据
            dt.Columns.Add("FAREA", typeof(int));//数据分区
            dt.Columns.Add("FROLEID", typeof(int));
            dt.Columns.Add("FCATEGORYID", typeof(Int64));
            dt.Columns.Add("FSTAGEID", typeof(Int64));
            Int64 idIndex = 100001;
            DataTable group = GetGroupTable("T_PLM_CFG_CATEGORY_PERM");//加载分组中的数据
            //取行数
            int count = DBUtils.ExecuteScalar<int>(ctx, "SELECT COUNT(0) FROM T_PLM_CFG_CATEGORY_PERM A INNER JOIN T_PLM_CFG_AUTH_INFOR B ON(" + filter + " A.FPERMISSIONOBJECTID = B.FRESOURCEID AND B.FISINHERIT!='1' AND B.FAUTHSTATUS!=0) INNER JOIN T_PLM_CFG_PERM_ITEM C ON(B.FOPERATIONID=C.FID)");


            // The filter is concatenated into the ON clause of both queries, so the count and the
            // rows cover the same range. The sort order matches the three keys compared below.
            string sql = "SELECT B.FENTRYID, A.FCATEGORYID,A.FSTAGE,B.FAUTHORIZERID,B.FAUTHSTATUS,C.FCODE FOPERATIONID,B.FANCESTOR " +
                "FROM T_PLM_CFG_CATEGORY_PERM A INNER JOIN T_PLM_CFG_AUTH_INFOR B ON(" + filter + " A.FPERMISSIONOBJECTID = B.FRESOURCEID AND B.FISINHERIT!='1' AND B.FAUTHSTATUS!=0) INNER JOIN T_PLM_CFG_PERM_ITEM C ON(B.FOPERATIONID=C.FID) " +
                "ORDER BY B.FAUTHORIZERID,A.FCATEGORYID,A.FSTAGE,B.FAUTHSTATUS";
            progress.Invoke("Loading Category Authorization Data("+ count +")...", 0);//开始转换

            if (count < 1)
                count = 1;

            Int64 f1 = 0, f2 = 0, s1 = 0, s2 = 0;
            string u1 = "", u2 = ""; int transed = 0;
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                if (reader.Read())
                {
                    f2 = Convert.ToInt64(reader["FCATEGORYID"]);
                    s2 = Convert.ToInt64(reader["FSTAGE"]);
                    u2 = reader["FAUTHORIZERID"].ToString();
                    group.Rows.Add(reader["FENTRYID"], reader["FOPERATIONID"], reader["FANCESTOR"], reader["FAUTHSTATUS"]);
                }

                while (reader.Read())
                {
                    transed++;

                    f1 = Convert.ToInt64(reader["FCATEGORYID"]);
                    s1 = Convert.ToInt64(reader["FSTAGE"]);
                    u1 = reader["FAUTHORIZERID"].ToString();


                    // A change in any of the three keys ends the group, so stage is as much a
                    // grouping key as category.
                    if (u2 != u1 || f2 != f1 || s2 != s1)
                    {
                        ConvertAGroupStatus(rolemap, group, dt, sequence, ref idIndex, u2, f2, s2);
                        group.Clear();
                        progress.Invoke("Converting Category Authorization Data...", transed * 50 / count);
                    }
                    u2 = u1;
                    f2 = f1;
                    s2 = s1;
                    group.Rows.Add(reader["FENTRYID"], reader["FOPERATIONID"], reader["FANCESTOR"], reader["FAUTHSTATUS"]);
                }
            }

            // Flushes the last group, which no later row closes.
            ConvertAGroupStatus(rolemap, group, dt, sequence, ref idIndex, u2, f2, s2);
            #region 生产继承树
            CreateAllCategoryItems(ctx, dt, ref idIndex, progress);
            #endregion
            progress.Invoke("Converting Category Authorization Finished!", 100);
            return dt;
        }

        /// <summary>
        /// Works like CreateAllFolderItems, but the outer key is role and stage joined by a
        /// carriage return. Inheritance therefore happens separately for each role and stage pair.
        /// For example, role 12 with stage 3 gives the key "12\r3".
        /// </summary>
        public void CreateAllCategoryItems(Context ctx, DataTable dt, ref long idIndex, Action<string, int> progress)
        {
            Dictionary<string, Dictionary<Int64, Dictionary<int, DataRow>>> source = new Dictionary<string, Dictionary<Int64, Dictionary<int, DataRow>>>();
            List<string> tp = new List<string>();
            int seqcount = 0;
            Func<DataRow, string> getKey = m => string.Format("{0}\r{1}", m["FROLEID"], m["FSTAGEID"]);
            progress.Invoke("To Create Inherit Tree Data...", 51);

            foreach (var roleg in dt.Rows.Cast<DataRow>().GroupBy(m => getKey(m)))
            {
                tp.Add(roleg.Key);
                source[roleg.Key] = new Dictionary<Int64, Dictionary<int, DataRow>>();
                foreach (var fg in roleg.GroupBy(m => Convert.ToInt64(m["FCATEGORYID"])))
                {
                    source[roleg.Key][fg.Key] = new Dictionary<int, DataRow>();
                    foreach (var seqg in fg.GroupBy(m => Convert.ToInt32(m["FAREA"])))
                    {
                        DataRow r = seqg.LastOrDefault();
                        if (r != null)
                        {
                            source[roleg.Key][fg.Key][seqg.Key] = r;
                        }
                        if (seqcount < seqg.Key)
                            seqcount = seqg.Key;
                    }
                }
            }
            #region 生成权限树
            progress.Invoke("Creating Inherit Tree Data...", 52);

            // 取行数
            int folderCount = DBUtils.ExecuteScalar<int>(ctx, @"SELECT COUNT(0) FROM T_PLM_CFG_CATEGORY");
            if (folderCount < 1)
                return;

            int folderNum = 0;
            string dm = "@";
            // The parameter prefix is @ on SQL Server and : on other databases. The SqlParam name
            // stays @FID.
            if (ctx.DatabaseType != DatabaseType.MS_SQL_Server)
                dm = ":";
            // The roots are categories whose FPARENTID equals the parameter value. Their parent
            // has no rows, so they keep only their own grants.
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, string.Format(@"/*dialect*/WITH TFOLDER(FID,FPARENT,FLEVEL) AS(
SELECT FID,FPARENTID,0 FROM T_PLM_CFG_CATEGORY WHERE FID IN(SELECT FID FROM T_PLM_CFG_CATEGORY WHERE FPARENTID= {0}FID)
UNION ALL
 SELECT CA.FID,CA.FPARENTID,CB.FLEVEL+1 FROM T_PLM_CFG_CATEGORY CA INNER JOIN TFOLDER CB ON(CA.FPARENTID=CB.FID)
 ) select CF.*  from TFOLDER CF", dm), new SqlParam("@FID", KDDbType.Int64, 1000000000000000000)))
            {
                while (reader.Read())
                {
                    Int64 nodeId = Convert.ToInt64(reader["FID"]), parentNodeId = Convert.ToInt64(reader["FPARENT"]);

                    progress.Invoke("Creating Category ("+ nodeId +") Authorization Data...", 52 + folderNum++ * 49 / folderCount);

                    foreach (string roleid in tp)
                    {
                        // The separator position splits the key back into role and stage when new
                        // rows are built.
                        var ps = roleid.IndexOf('\r');
                        if (!source[roleid].ContainsKey(parentNodeId))
                            source[roleid][parentNodeId] = new Dictionary<int, DataRow>(); //如果直接最为项目文件的父级 则初始化一个空白集合 用于复制权限集
                        //如果父级有记录则
                        for (int i = 0; i <= seqcount; i++)
                        {
                            if (source[roleid][parentNodeId].ContainsKey(i))
                            {
                                var p = source[roleid][parentNodeId][i];
                                if (source[roleid].ContainsKey(nodeId) && source[roleid][nodeId].ContainsKey(i))
                                {
                                    var n = source[roleid][nodeId][i];
                                    Int64 m = Convert.ToInt64(n["FNOINHERIT"]);
                                    n["FVALUE"] = (Convert.ToInt64(p["FVALUE"]) & ~m) | (m & (Convert.ToInt64(n["FVALUE"])));
                                    n["FFORBIDDEN"] = (Convert.ToInt64(p["FFORBIDDEN"]) & ~m) | (m & (Convert.ToInt64(n["FFORBIDDEN"])));
                                }
                                else
                                {
                                    if (!source[roleid].ContainsKey(nodeId))
                                        source[roleid][nodeId] = new Dictionary<int, DataRow>();
                                    DataRow newr = dt.NewRow();
                                    newr["FID"] = idIndex++;
                                    newr["FVALUE"] = p["FVALUE"];
                                    newr["FFORBIDDEN"] = p["FFORBIDDEN"];
                                    newr["FNOINHERIT"] = 0;
                                    newr["FAREA"] = i;
                                    // The role and stage parsed from the key rebuild the columns
                                    // that getKey combined. Example: for "12\r3", ps is 2, so the
                                    // role is 12 and the stage is 3.
                                    newr["FROLEID"] = int.Parse(roleid.Substring(0, ps));
                                    newr["FCATEGORYID"] = nodeId;
                                    newr["FSTAGEID"] = long.Parse(roleid.Substring(ps + 1));
                                    source[roleid][nodeId][i] = newr;
                                    dt.Rows.Add(newr);
                                }
                            }
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Converts project authorization rows into two tables. Rows whose category id is at or
        /// above the task template bound go to T_PLM_SEC_TASK with the type 4 sequence; all others
        /// go to T_PLM_SEC_PROJECT with type 3. No inherit tree is built here.
        /// </summary>
        protected List<DataTable> GetProjectTable(Context ctx, Dictionary<string, int> rolemap, DataTable operations, Action<string, int> progress)
        {
            DataTable target = new DataTable("T_PLM_SEC_PROJECT");
            target.Columns.Add("FID", typeof(Int64));
            target.Columns.Add("FVALUE", typeof(Int64));//授权数据
            target.Columns.Add("FFORBIDDEN", typeof(Int64));//禁用数据
            target.Columns.Add("FNOINHERIT", typeof(Int64));//无须继承数据
            target.Columns.Add("FAREA", typeof(int));//数据分区
            target.Columns.Add("FROLEID", typeof(int));
            target.Columns.Add("FPROJECTID", typeof(Int64));
            target.Columns.Add("FCATEGORYID", typeof(Int64));
            target.Columns.Add("FSTAGEID", typeof(Int64));
            DataTable tasktarget = new DataTable("T_PLM_SEC_TASK");
            tasktarget.Columns.Add("FID", typeof(Int64));
            tasktarget.Columns.Add("FVALUE", typeof(Int64));//授权数据
            tasktarget.Columns.Add("FFORBIDDEN", typeof(Int64));//禁用数据
            tasktarget.Columns.Add("FNOINHERIT", typeof(Int64));//无须继承数据
            tasktarget.Columns.Add("FAREA", typeof(int));//数据分区
            tasktarget.Columns.Add("FROLEID", typeof(int));
            tasktarget.Columns.Add("FPROJECTID", typeof(Int64));
            tasktarget.Columns.Add("FCATEGORYID", typeof(Int64));
            tasktarget.Columns.Add("FSTAGEID", typeof(Int64));

            Int64 idIndex = 100001;
            DataTable group = GetGroupTable("T_PLM_STD_PRJ_AUTHPERM");//加载分组中的数据
            // Both queries keep only FAUTHSTATUS 1. Every row this method writes therefore has
            // FFORBIDDEN 0 and FNOINHERIT equal to FVALUE.
            int count = DBUtils.ExecuteScalar<int>(ctx, "SELECT COUNT(0) FROM T_PLM_STD_PRJ_AUTHINFO A INNER JOIN T_PLM_STD_PRJ_AUTHPERM B ON (A.FRESOURCEID=B.FOBJECTENTRYID AND A.FAUTHSTATUS=1) INNER JOIN T_PLM_CFG_PERM_ITEM C ON(A.FOPERATIONID=C.FID)");

            // The sort order matches the four keys compared in the loop.
            string sql = "SELECT A.FENTRYID,B.FPROJECT,B.FCATEGORYID,B.FSTAGE,A.FAUTHORIZERID,A.FAUTHSTATUS,C.FCODE FOPERATIONID " +
                "FROM T_PLM_STD_PRJ_AUTHINFO A INNER JOIN T_PLM_STD_PRJ_AUTHPERM B ON (A.FRESOURCEID=B.FOBJECTENTRYID AND A.FAUTHSTATUS=1) INNER JOIN T_PLM_CFG_PERM_ITEM C ON(A.FOPERATIONID=C.FID) " +
                "ORDER BY FAUTHORIZERID,B.FPROJECT,B.FCATEGORYID,B.FSTAGE";

            progress.Invoke("Loading Project Authorization Data("+ count +")...", 0);//开始转换
            if (count < 1)
                count = 1;
            Dictionary<string, int> operationsequence = GetPermissionSequence(operations, 3);
            Dictionary<string, int> taskopeartionsequence = GetPermissionSequence(operations, 4);

            Int64 p1 = 0, p2 = 0, c1 = 0, c2 = 0, s1 = 0, s2 = 0;
            string u1 = "", u2 = ""; int transed = 0;
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                if (reader.Read())
                {
                    u2 = reader["FAUTHORIZERID"].ToString();
                    p2 = Convert.ToInt64(reader["FPROJECT"]);
                    c2 = Convert.ToInt64(reader["FCATEGORYID"]);
                    s2 = Convert.ToInt64(reader["FSTAGE"]);
                    // The ancestor column holds a fixed marker, because ConvertAGroupStatus reads
                    // only the status and operation columns.
                    group.Rows.Add(reader["FENTRYID"], reader["FOPERATIONID"], "-NoInherit-", reader["FAUTHSTATUS"]);
                }

                while (reader.Read())
                {
                    transed++;
                    u1 = reader["FAUTHORIZERID"].ToString();
                    p1 = Convert.ToInt64(reader["FPROJECT"]);
                    c1 = Convert.ToInt64(reader["FCATEGORYID"]);
                    s1 = Convert.ToInt64(reader["FSTAGE"]);

                    // A change in authorizer, project, category or stage closes a group. The group
                    // is routed by the category of the rows it holds, which is the previous value
                    // c2.
                    if (u2 != u1 || p2 != p1 || c2 != c1 || s2 != s1)
                    {
                        if(c2 >= 1090000000000000000)
                            ConvertAGroupStatus(rolemap, group, tasktarget, taskopeartionsequence, ref idIndex, u2, p2, c2, s2);
                        else
                            ConvertAGroupStatus(rolemap, group, target, operationsequence, ref idIndex, u2, p2, c2, s2);
                        group.Clear();
                        // There is no tree step in this method, so this progress runs over the
                        // full 0 to 100 range.
                        progress.Invoke("Converting Project Authorization Data...", transed * 100 / count);
                    }
                    u2 = u1;
                    p2 = p1;
                    c2 = c1;
                    s2 = s1;
                    group.Rows.Add(reader["FENTRYID"], reader["FOPERATIONID"], "-NoInherit-", reader["FAUTHSTATUS"]);
                }
            }

            // Routes and flushes the last group by its own category.
            if (c2 >= 1090000000000000000)
                ConvertAGroupStatus(rolemap, group, tasktarget, taskopeartionsequence, ref idIndex, u2, p2, c2, s2);
            else
                ConvertAGroupStatus(rolemap, group, target, operationsequence, ref idIndex, u2, p2, c2, s2);

            progress.Invoke("Convert Project Authorization Data Finished!", 100);

            return new List<DataTable>() { target, tasktarget };
        }

        /// <summary>
        /// Packs one group into one row per area. Empty groups and authorizers without a role in
        /// rolemap are dropped. Codes missing from the sequence are ignored, which includes items
        /// of other types and FTYPE 0. Status 1 bits go to FVALUE and status -1 bits to FFORBIDDEN;
        /// other statuses are collected but written nowhere. FNOINHERIT marks every bit set
        /// directly, so the tree merge does not overwrite it.
        /// </summary>
        private void ConvertAGroupStatus(Dictionary<string, int> rolemap, DataTable group, DataTable dt, Dictionary<string, int> operations, ref long idIndex, string authorizer, params Int64[] resourceId)
        {
            if (group.Rows.Count < 1)
                return;

            if (!rolemap.ContainsKey(authorizer))
                return;

            Dictionary<int, Dictionary<int, Int64>> bitstatus = new Dictionary<int, Dictionary<int, Int64>>();
            foreach (DataRow r in group.Rows)
            {
                int status = int.Parse(r["FAUTHSTATUS"].ToString());
                string code = r["FOPERATIONID"].ToString().ToUpper();
                if (operations.ContainsKey(code))
                {
                    // Example: sequence 65 gives area 65 / 63 = 1 and position 2. The bit is 1 <<
                    // (62 - 2) = 1 << 60. Position 0 maps to bit 62, so the sign bit is never set.
                    int area = operations[code] / AREA_INDEX_SIZE;
                    int pos = operations[code] % AREA_INDEX_SIZE;
                    if (!bitstatus.ContainsKey(area))
                        bitstatus[area] = new Dictionary<int, Int64>();
                    if (!bitstatus[area].ContainsKey(status))
                        bitstatus[area][status] = 0;
                    Int64 posbit = ((Int64)1 << (AREA_INDEX_SIZE - 1 - pos));
                    bitstatus[area][status] = bitstatus[area][status] | posbit;
                }
            }

            // Rows are written in area order, and each row takes the next idIndex.
            foreach (var s in bitstatus.OrderBy(m => m.Key))
            {
                DataRow record = dt.NewRow();
                record["FID"] = idIndex++;
                Int64 allow = s.Value.ContainsKey(1) ? s.Value[1] : 0;
                Int64 forbidden = s.Value.ContainsKey(-1) ? s.Value[-1] : 0;
                record["FVALUE"] = allow;
                record["FFORBIDDEN"] = forbidden;
                record["FNOINHERIT"] = allow|forbidden;
                record["FAREA"] = s.Key;
                record["FROLEID"] = rolemap[authorizer];
                // Resource ids fill columns from index 6 in the order they are passed. Every
                // target table must therefore list them right after FROLEID.
                for (int i = 0; i<resourceId.Length; i++)
                {
                    record[i + 6] = resourceId[i];
                }
                dt.Rows.Add(record);
            }
        }

        /// <summary>
        /// Returns a callback that maps a step's 0 to 100 onto current to current + rate and
        /// prefixes the item name. It skips a call that repeats the last message and percent.
        /// Example: current 32, rate 30, p 50 gives 32 + 15 = 47. A null progress yields a no-op,
        /// so converters call it without checks.
        /// </summary>
        protected Action<string, int> GetProgress(string itemName, int current, int rate, Action<string, int> progress)
        {
            if (progress == null)
                return new Action<string, int>((s, p) => { });
            string oldS = ""; int oldP = 0;
            return new Action<string, int>((s, p) =>
            {
                p = current + (p * rate / 100);
                if (oldS == s && p == oldP)
                    return;
                progress.Invoke(itemName + "->" + s, p);
                oldS = s;
                oldP = p;
            });
        }

        /// <summary>
        /// Maps an authorization object id, as a string, to a role id. Only items with object type
        /// 0 whose auth object has FAUTHORTYPE 0 and whose role exists are used. The keys are
        /// compared with FAUTHORIZERID text; a repeated id keeps the last role.
        /// </summary>
        protected Dictionary<string, int> GetRoleMap(Context ctx)
        {
            Dictionary<string, int> map = new Dictionary<string, int>();
            foreach (var obj in DBUtils.ExecuteDynamicObject(ctx, "SELECT ITEM.FAUTHOBJECTID,ITEM.FOBJECTID FROM T_PLM_CFG_AUTHITEM ITEM INNER JOIN T_SEC_ROLE ROLE ON ITEM.FOBJECTID = ROLE.FROLEID INNER JOIN T_PLM_CFG_AUTH_OBJECT OBJ ON OBJ.FAUTHOBJECTID = ITEM.FAUTHOBJECTID WHERE ITEM.FOBJECTTYPE=0 AND OBJ.FAUTHORTYPE=0"))
            {
                map[obj["FAUTHOBJECTID"].ToString()] = Convert.ToInt32(obj["FOBJECTID"]);
            }
            return map;
        }

        public void Converting(Context ctx, Action<string, int> progress = null)
        {
            if (progress != null)
                progress("Start Checking And Converting ...", 0);
            // The marker is checked first, so a finished conversion never truncates the target
            // tables again.
            if (IsConverted(ctx))
            {
                if (progress != null)
                    progress("Already Converted!", 100);
                return;
            }

            Dictionary<string, int> rolemap = GetRoleMap(ctx);

            if (progress != null)
                progress("Loadint Operation Sequence...", 0);
            // The sequence table has to come first, because every converter takes its bit
            // positions from it. Its UPDATE statements also change FTYPE, which the later queries
            // filter on.
            DataTable operations = GetOperationSequenceTable(ctx);

            if (progress != null)
                progress("Reseting Operation Sequence...", 1);
            // Stores the sequence table itself in T_PLM_SEC_PERM_SEQ, replacing what was there.
            UpdateATable(ctx, operations);

            // Each GetProgress call gives a step its own range of the overall percent. For
            // example, folders map to 1 to 31 and categories to 32 to 62.
            var folders = this.GetFolderTable(ctx, rolemap, operations, GetProgress("Folder", 1, 30, progress));
            if (progress != null)
                progress("Reseting Folder Authorization Data To Table ["+ folders[0].TableName +"]...", 31);
            UpdateATable(ctx, folders[0]);
            if (progress != null)
                progress("Reseting Folder Authorization Data To Table [" + folders[1].TableName + "]...", 31);
            UpdateATable(ctx, folders[1]);
            // Dropping each result before the next step lets a large table be collected before the
            // next one is built.
            folders = null;

            DataTable allfoldertable = GetCategoryTable(ctx, rolemap, operations, GetProgress("Category", 32, 30, progress));
            if (progress != null)
                progress("Reseting Category Authorization Data To Table [" + allfoldertable.TableName + "]...", 62);
            UpdateATable(ctx, allfoldertable);
            allfoldertable = null;

            DataTable templatetable = GetProjectTemplateTable(ctx, rolemap, operations, GetProgress("Project Template", 66, 8, progress));
            if (progress != null)
                progress("Reseting Project Template Authorization Data To Table [" + templatetable.TableName + "]...", 82);
            UpdateATable(ctx, templatetable);
            templatetable = null;

            templatetable = GetTaskTemplateTable(ctx, rolemap, operations, GetProgress("Project Template", 74, 7, progress));
            if (progress != null)
                progress("Reseting Project Template Authorization Data To Table [" + templatetable.TableName + "]...", 82);
            UpdateATable(ctx, templatetable);
            templatetable = null;

            var projecttables = GetProjectTable(ctx, rolemap, operations, GetProgress("Project", 82, 15, progress));
            if (progress != null)
                progress("Reseting Project Authorization Data To Table [" + projecttables[0].TableName + "]...", 97);
            UpdateATable(ctx, projecttables[0]);
            UpdateATable(ctx, projecttables[1]);
            if (progress != null)
                progress("Set Authorization State...", 99);
            projecttables = null;

            // The marker is written last. If any earlier step throws, the next call runs the whole
            // conversion again.
            SetConverted(ctx);
            if (progress != null)
                progress("Converting Finished!", 100);
        }

        /// <summary>
        /// Empties the table named by dt.TableName and bulk-loads dt into it. Each DataTable's name
        /// therefore has to match its target table, and every write replaces all earlier rows.
        /// </summary>
        private void UpdateATable(Context ctx, DataTable dt)
        {
            DBUtils.Execute(ctx, string.Format("TRUNCATE TABLE {0};", dt.TableName));
            DBUtils.BulkCopy(ctx, dt, false);
        }
    }
}
