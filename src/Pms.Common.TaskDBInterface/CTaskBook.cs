/*
 * Wraps a task book row. BookState, ErrorCode and EndTime are copied out at construction and
 * written back by GetDBModel, while the IDs read straight through to the row. UpdateToDB saves the
 * current values through DBHost, which matches the row by BookGuid. NextBookID, the carrier and
 * the step data exist only in memory and never reach the row.
 */
using PmsCoreDB;
using PmsCoreDB.Model;
using System;
using System.Collections.Generic;

namespace Pms.Common.TaskDBInterface
{
    /// <summary>
    /// 内存中的任务簿，保留其数据库行；其余为任务引擎运行时设置的值
    /// </summary>
    public class CTaskBook
    {
        private PMS_mid_TaskBook m_Model;

        public CTaskBook(PMS_mid_TaskBook model)
        {
            m_Model = model;
            ErrorCode = (SystemEnum.EErrorCode)model.ErrorCode;
            BookState = (SystemEnum.ETaskBookState)model.BookState;
            EndTime = model.EndTime;
        }

        public string OrderID
        {
            get { return m_Model.OrderID; }
        }
        public string TaskID
        {
            get { return m_Model.TaskID; }
        }
        public string BookID
        {
            get { return m_Model.BookID; }
        }
        public SystemEnum.EErrorCode ErrorCode { get; set; }
        public SystemEnum.ETaskBookState BookState { get; set; }
        public DateTime? EndTime { get; set; }
        public string NextBookID { get; set; }
        public int Carrier { get; set; }
        public int Token { get; set; }
        public int CarrierConnectionType { get; set; }
        public string StepID { get; set; }
        /// <summary>
        /// Keyed by step ID; in the tests StepID names the current entry of this dictionary.
        /// </summary>
        public Dictionary<string, CStepBook> StepBookDic { get; set; } = new Dictionary<string, CStepBook>();

        /// <summary>
        /// Any change to the three settable fields stays off the row until this or UpdateToDB runs.
        /// </summary>
        public PMS_mid_TaskBook GetDBModel()
        {
            m_Model.BookState = (int)BookState;
            m_Model.ErrorCode = (int)ErrorCode;
            m_Model.EndTime = EndTime;
            return m_Model;
        }

        public void UpdateToDB()
        {
            DBHost.Instance.TaskBook.Update(GetDBModel());
        }
    }
}
