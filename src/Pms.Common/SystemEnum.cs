/*
 * These enumerations are stored as integers in the database. Values count up from 0, so
 * ExecuteError is 9, CheckOrderDataError is 14, and a book in Exception state is stored as 2.
 */
namespace Pms.Common
{
    public static class SystemEnum
    {
        /// <summary>
        /// Stored codes are member positions, so inserting a member renumbers every stored code
        /// after it.
        /// </summary>
        public enum EErrorCode
        {
            None = 0,
            ReStartLoadTaskBookFailed,
            GetCarrierFailed,
            LoadTaskBookFailed,
            SystemStepState,
            CarrierStepState,
            ReSendTimesOut,
            NextTaskBookNoExist,
            OrderData_NoFind,
            ExecuteError,
            NextBookIDIsEmpty,
            AgvOutSystem,
            TaskSwitchingSemiAuto,
            TaskChanged,
            CheckOrderDataError
        }

        public enum ETaskBookState
        {
            None = 0,
            Execute_Error,
            Exception
        }

        public enum EOrderState
        {
            None = 0,
            Exception,
            Ordercancel
        }
    }
}
