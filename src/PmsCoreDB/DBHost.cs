/*
 * Holds the SQLite connection string and the two mapped mid tables. Every Open runs the embedded
 * PmsCore.sql script before returning the connection, so the tables exist whichever file the
 * string names; callers dispose the connection. The TransformXToHis methods move rows from a
 * PMS_mid_ table to the matching PMS_his_ table.
 */
using Microsoft.Data.Sqlite;
using PmsCoreDB.Model;
using System;
using System.IO;

namespace PmsCoreDB
{
    /// <summary>
    /// PMS数据库（SQLite）；每次打开时建好 PmsCore.sql 中的表
    /// </summary>
    public sealed class DBHost
    {
        private static DBHost m_instance = null;

        public static DBHost Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new DBHost();
                }
                return m_instance;
            }
        }

        /// <summary>
        /// Read once, when the type initializes, from the assembly resource named PmsCore.sql.
        /// </summary>
        private static readonly string m_Schema = new StreamReader(typeof(DBHost).Assembly.GetManifestResourceStream("PmsCore.sql")).ReadToEnd();

        /// <summary>
        /// The relative path resolves against the working folder. Every later Open reads the
        /// current value, which lets tests switch each test to its own file.
        /// </summary>
        public string ConnectionString { get; set; } = "Data Source=PmsCore.db";
        public CMidTable<PMS_mid_OrderData> OrderData { get; } = new CMidTable<PMS_mid_OrderData>("OrderID", "OrderID");
        /// <summary>
        /// 按BookID查找（后继链接存的是BookID），按BookGuid更新
        /// </summary>
        public CMidTable<PMS_mid_TaskBook> TaskBook { get; } = new CMidTable<PMS_mid_TaskBook>("BookID", "BookGuid");

        private DBHost()
        {

        }

        internal SqliteConnection Open()
        {
            SqliteConnection conn = new SqliteConnection(ConnectionString);
            conn.Open();
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = m_Schema;
            // The script runs on every connection, so running it again on an existing file must
            // not fail.
            cmd.ExecuteNonQuery();
            return conn;
        }

        internal static void AddParameter(SqliteCommand cmd, string strName, object value)
        {
            cmd.Parameters.AddWithValue(strName, value ?? DBNull.Value);
        }

        public void TransformOrderDataToHis(string OrderID)
        {
            TransformToHis("OrderData", "OrderID", OrderID);
        }

        public void TransformTaskBookToHis(string BookGuid)
        {
            TransformToHis("TaskBook", "BookGuid", BookGuid);
        }

        public void TransformStepBookToHis(string BookGuid)
        {
            // Moves all step rows of one book, matched by BookGuid.
            TransformToHis("StepBook", "BookGuid", BookGuid);
        }

        /// <summary>
        /// 在一个事务中把行从 PMS_mid_ 表复制到 PMS_his_ 表，并从 mid 表删除
        /// </summary>
        private void TransformToHis(string strTable, string strKey, string strValue)
        {
            using (SqliteConnection conn = Open())
            using (SqliteTransaction tran = conn.BeginTransaction())
            {
                SqliteCommand cmd = conn.CreateCommand();
                cmd.Transaction = tran;
                // For TaskBook this copies then deletes the rows with BookGuid = $key. The copy
                // relies on each his table having the same columns in the same order as its mid
                // table. When no row matches, both statements do nothing.
                cmd.CommandText = string.Format("INSERT INTO PMS_his_{0} SELECT * FROM PMS_mid_{0} WHERE {1} = $key; DELETE FROM PMS_mid_{0} WHERE {1} = $key;", strTable, strKey);
                AddParameter(cmd, "$key", strValue);
                cmd.ExecuteNonQuery();
                // If the command throws, the transaction is disposed uncommitted and rolled back,
                // so a row is never copied without being deleted.
                tran.Commit();
            }
        }
    }
}
