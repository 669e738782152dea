/*
 * Wraps an order row and copies its error code and display message into settable properties.
 * GetDBModel writes them back into the same row object before returning it, so edits reach the
 * database only when a caller saves that object.
 */
using PmsCoreDB.Model;

namespace Pms.Common.TaskDBInterface
{
    /// <summary>
    /// 内存中的订单，保留其数据库行
    /// </summary>
    public class COrderData
    {
        private PMS_mid_OrderData m_Model;

        public COrderData(PMS_mid_OrderData model)
        {
            m_Model = model;
            ErrorCode = (SystemEnum.EErrorCode)model.ErrorCode;
            DisplayMessage = model.DisplayMessage;
        }

        public string OrderID
        {
            get { return m_Model.OrderID; }
        }
        public SystemEnum.EErrorCode ErrorCode { get; set; }
        public string DisplayMessage { get; set; }

        public PMS_mid_OrderData GetDBModel()
        {
            m_Model.ErrorCode = (int)ErrorCode;
            m_Model.DisplayMessage = DisplayMessage;
            return m_Model;
        }
    }
}
