/*
 * Plain row of the task book table. Its two next-book links default to empty strings rather than
 * null, so a new row saves the no-successor marker instead of a database NULL.
 */
using System;

namespace PmsCoreDB.Model
{
    /// <summary>
    /// PMS_mid_TaskBook 表的一行；后继任务簿ID为空字符串表示没有后继
    /// </summary>
    public class PMS_mid_TaskBook
    {
        public string BookGuid { get; set; }
        public string BookID { get; set; }
        public string TaskID { get; set; }
        public string OrderID { get; set; }
        public string NextSpecialBookID { get; set; } = "";
        public string NextDefaultBookID { get; set; } = "";
        public int BookState { get; set; }
        public int ErrorCode { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
