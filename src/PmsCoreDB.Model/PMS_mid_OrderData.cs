/*
 * Plain row of the order table. CMidTable maps each property to the column of the same name, so
 * renaming a property changes the column it reads and writes.
 */
using System;

namespace PmsCoreDB.Model
{
    /// <summary>
    /// PMS_mid_OrderData 表的一行
    /// </summary>
    public class PMS_mid_OrderData
    {
        public string OrderID { get; set; }
        public int OrderState { get; set; }
        public int ErrorCode { get; set; }
        public string DisplayMessage { get; set; }
        public bool OrderCanCancel { get; set; }
        public bool OrderCanceled { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
