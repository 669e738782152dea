/*
 * Maps a model class to the table named after it by reflection, with one column per public
 * property. GetModel reads the first row whose lookup column equals a key. Add inserts every
 * property, and Update rewrites every column of the row matched by the update column. Each call
 * opens its own connection through DBHost, so no two calls share a transaction.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace PmsCoreDB
{
    /// <summary>
    /// 一张 PMS_mid_ 表：表名即模型类名，列名即其属性名
    /// </summary>
    public class CMidTable<T> where T : class, new()
    {
        /// <summary>
        /// Cached once per T. Both the column names and the $ parameter names come from this list,
        /// so every public property needs a column of the same name.
        /// </summary>
        private readonly PropertyInfo[] m_Properties = typeof(T).GetProperties();
        private readonly string m_GetKey;
        private readonly string m_UpdateKey;

        /// <param name="strGetKey">GetModel 查找所用的列</param>
        /// <param name="strUpdateKey">Update 定位行所用的列</param>
        public CMidTable(string strGetKey, string strUpdateKey)
        {
            m_GetKey = strGetKey;
            m_UpdateKey = strUpdateKey;
        }

        /// <summary>
        /// 没有该行时返回 null
        /// </summary>
        public T GetModel(string strKeyValue)
        {
            using (SqliteConnection conn = DBHost.Instance.Open())
            {
                SqliteCommand cmd = conn.CreateCommand();
                // For TaskBook this reads "SELECT * FROM PMS_mid_TaskBook WHERE BookID = $key";
                // only the key value is a parameter.
                cmd.CommandText = string.Format("SELECT * FROM {0} WHERE {1} = $key", typeof(T).Name, m_GetKey);
                DBHost.AddParameter(cmd, "$key", strKeyValue);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    // Only the first matching row is used; other rows with the same key are
                    // ignored.
                    if (!reader.Read())
                    {
                        return null;
                    }
                    T model = new T();
                    foreach (PropertyInfo property in m_Properties)
                    {
                        object value = reader[property.Name];
                        // A NULL column leaves the property as constructed, e.g. a NULL EndTime
                        // stays null and a NULL link stays "".
                        if (value != DBNull.Value)
                        {
                            // SQLite hands back integers as long and text as string. ChangeType
                            // turns them into int, bool or DateTime, and for DateTime? it targets
                            // DateTime, because ChangeType cannot produce a nullable type.
                            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                            property.SetValue(model, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                        }
                    }
                    return model;
                }
            }
        }

        public void Add(T model)
        {
            // For OrderData this yields "INSERT INTO PMS_mid_OrderData (OrderID, OrderState, ...)
            // VALUES ($OrderID, $OrderState, ...)".
            Save(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", typeof(T).Name,
                string.Join(", ", m_Properties.Select(p => p.Name)), string.Join(", ", m_Properties.Select(p => "$" + p.Name))), model);
        }

        public void Update(T model)
        {
            // The key column appears in SET too and is rewritten with its own value, reusing the
            // same parameter. When no row matches, nothing changes and no error is raised.
            Save(string.Format("UPDATE {0} SET {1} WHERE {2} = ${2}", typeof(T).Name,
                string.Join(", ", m_Properties.Select(p => p.Name + " = $" + p.Name)), m_UpdateKey), model);
        }

        private void Save(string strSql, T model)
        {
            using (SqliteConnection conn = DBHost.Instance.Open())
            {
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = strSql;
                foreach (PropertyInfo property in m_Properties)
                {
                    // A null property value goes in as SQL NULL through AddParameter.
                    DBHost.AddParameter(cmd, "$" + property.Name, property.GetValue(model));
                }
                cmd.ExecuteNonQuery();
            }
        }
    }
}
