/*
 * Turns task-book and order failures into a persisted exception state through one lazily created
 * shared instance. Most task-book handlers stamp an error code on the cached book and call
 * TaskStatus_Expection. That method marks the book Exception and saves it, removes it from the
 * CTaskManagement cache, moves it and its reachable follow-on books to history, and flags the
 * owning order with the same error code. Order-level failures skip the task book and go straight
 * to SetOrderException, while cancellation marks the order cancelled and moves it to history. Some
 * handlers also return the carrier's dispatch mode to 0 when RestartRecoveryOrder is configured,
 * and most write a debug line.
 */
using PluginInterface;
using Pms.Common;
using Pms.Common.SystemConfig;
using Pms.Common.TaskDBInterface;
using ProjectManagingSystem;
using System;

namespace Pms.BussinessLibrary
{
    /// <summary>
    /// 1.统一处理系统中存在的异常情况
    /// </summary>
    public sealed class CTaskExceptionManager
    {
        /// <summary>
        /// Backing field for Instance; stays null until Instance is first read.
        /// </summary>
        private static CTaskExceptionManager m_instance = null;

        public static CTaskExceptionManager Instance
        {
            get
            {
                // The instance is built on the first read and the same object is returned on every
                // later read.
                if (m_instance == null)
                {
                    m_instance = new CTaskExceptionManager();
                }
                return m_instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to obtain the manager.
        /// </summary>
        private CTaskExceptionManager()
        {

        }
        /// <summary>
        /// 小车续接任务变更
        /// </summary>
        public void CarrierAppendOrderChanged(int Carrier, string strOldOrder, string NewOrder)
        {
            // Only logs the change; no task book or order state is touched.
            string strErr = string.Format("AGVID = {0},OldOrderID = {1},NewOrderID = {2}", Carrier, strOldOrder, NewOrder);
            CAgvsInterface.AppendTaskDebug("小车续接任务变更", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        public void ReStartLoadTaskBookFailed(CTaskBook taskBook)
        {
            // The error code must be set before TaskStatus_Expection, because that method copies
            // the book's ErrorCode onto the order record.
            taskBook.ErrorCode = SystemEnum.EErrorCode.ReStartLoadTaskBookFailed;
            TaskStatus_Expection(taskBook);
            string strErr = string.Format("OrderID = {0},TaskID = {1},BookID = {2}！", taskBook.OrderID, taskBook.TaskID, taskBook.BookID);
            CAgvsInterface.AppendTaskDebug("重启加载任务失败", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        public void GetCarrierFailed(CTaskBook taskBook)
        {
            taskBook.ErrorCode = SystemEnum.EErrorCode.GetCarrierFailed;
            TaskStatus_Expection(taskBook);
            string strErr = string.Format("OrderID = {0},TaskID = {1},BookID = {2}！", taskBook.OrderID, taskBook.TaskID, taskBook.BookID);
            CAgvsInterface.AppendTaskDebug("获取小车信息失败", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        public void LoadTaskBookFailed(CTaskBook taskBook)
        {
            taskBook.ErrorCode = SystemEnum.EErrorCode.LoadTaskBookFailed;
            TaskStatus_Expection(taskBook);
            string strErr = string.Format("OrderID = {0},TaskID = {1},BookID = {2}！", taskBook.OrderID, taskBook.TaskID, taskBook.BookID);
            CAgvsInterface.AppendTaskDebug("加载任务失败", strErr, CAgvsInterface.EDebugLevel.Debug);
        }

        /// <summary>
        /// PMS系统异步异常
        /// </summary>
        public void SystemStepState_Exp(CTaskBook sTaskBook)
        {
            sTaskBook.ErrorCode = SystemEnum.EErrorCode.SystemStepState;
            TaskStatus_Expection(sTaskBook);
        }
        /// <summary>
        /// AGV移动异常
        /// </summary>
        public void CarrierStepState_Exp(CTaskBook sTaskBook)
        {
            sTaskBook.ErrorCode = SystemEnum.EErrorCode.CarrierStepState;
            TaskStatus_Expection(sTaskBook);
        }
        /// <summary>
        /// 指令发送次数超限异常
        /// </summary>
        public void ReSendTimesOut_Exp(CTaskBook sTaskBook)
        {
            sTaskBook.ErrorCode = SystemEnum.EErrorCode.ReSendTimesOut;
            // The message describes the current step, looked up in StepBookDic by StepID,
            // including how many times sending failed; it is built before the book is finalized
            // and logged after.
            string strErr = string.Format("OrderID = {0},TaskID = {1},Station = {2},Vertex = {3},Behavior = {4},AgvBehavior = {5},FailTimes = {6}",
                sTaskBook.OrderID, sTaskBook.TaskID, sTaskBook.StepBookDic[sTaskBook.StepID].StationID,
                sTaskBook.StepBookDic[sTaskBook.StepID].Vertex, sTaskBook.StepBookDic[sTaskBook.StepID].Behavior,
                sTaskBook.StepBookDic[sTaskBook.StepID].AgvBehavior, sTaskBook.StepBookDic[sTaskBook.StepID].SendSignalFailTimes);
            TaskStatus_Expection(sTaskBook);
            CAgvsInterface.AppendTaskDebug("下发AGVS任务次数超限,任务异常", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        /// <summary>
        /// 没有下一步任务簿
        /// </summary>
        public void NextTaskBookNoExist_Exp(CTaskBook sTaskBook, bool NeedNewCarrier)
        {
            sTaskBook.ErrorCode = SystemEnum.EErrorCode.NextTaskBookNoExist;
            TaskStatus_Expection(sTaskBook);
            string strErr = string.Format("TaskID = {0},BookID = {1},NextBookID={2},NeedNewCarrier = {3}！", sTaskBook.TaskID, sTaskBook.BookID,sTaskBook.NextBookID, NeedNewCarrier);
            CAgvsInterface.AppendTaskDebug("Fail_获取下一任务簿", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        /// <summary>
        /// 订单数据中丢失数据
        /// </summary>
        public void OrderData_NoExist_Exp(CTaskBook sTaskBook)
        {
            // Unlike the other handlers, this one logs before changing any state, so the message
            // shows the book as it was on entry.
            string strErr = string.Format("OrderID = {0},TaskID = {1},BookID = {2},AGV = {3}",
                sTaskBook.OrderID, sTaskBook.TaskID, sTaskBook.BookID, sTaskBook.Carrier);
            CAgvsInterface.AppendTaskDebug("数据库位未找到订单任务数据", strErr, CAgvsInterface.EDebugLevel.Debug);
            sTaskBook.ErrorCode = SystemEnum.EErrorCode.OrderData_NoFind;
            TaskStatus_Expection(sTaskBook);
        }
        public void ExecutingOrder_Error(CTaskBook sTaskBook)
        {
            // No error code is assigned here, so whatever ErrorCode the book already carries is
            // what the order receives.
            TaskStatus_Expection(sTaskBook);
            string strErr = string.Format("TaskID = {0},BookID = {1},NextBookID = {2}！", sTaskBook.TaskID, sTaskBook.BookID, sTaskBook.NextBookID);
            CAgvsInterface.AppendTaskDebug("订单执行异常", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        public void ExecuteBook_Error(CTaskBook sTaskBook)
        {
            sTaskBook.ErrorCode = SystemEnum.EErrorCode.ExecuteError;
            TaskStatus_Expection(sTaskBook);
            string strErr = string.Format("TaskID = {0},BookID = {1},NextBookID = {2}！", 
                sTaskBook.TaskID, sTaskBook.BookID,sTaskBook.NextBookID);
            CAgvsInterface.AppendTaskDebug("任务簿执行错误", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        public void NextBookIDIsEmpty_Exp(CTaskBook sTaskBook)
        {
            sTaskBook.ErrorCode = SystemEnum.EErrorCode.NextBookIDIsEmpty;
            TaskStatus_Expection(sTaskBook);
            string strErr = string.Format("TaskID = {0},BookID = {1},NextBookID = {2}！", sTaskBook.TaskID, sTaskBook.BookID, sTaskBook.NextBookID);
            CAgvsInterface.AppendTaskDebug("任务簿切换下一步错误", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        public void AgvOutSystem(ICarrier Carrier, CTaskBook sTaskBook)
        {
            sTaskBook.ErrorCode = SystemEnum.EErrorCode.AgvOutSystem;
            // Clears the first logic variable on the carrier object before the book is finalized.
            Carrier.LogicVariables[0] = 0;
            int status = 0;
            // The dispatch mode is reset only when RestartRecoveryOrder is enabled and the
            // carrier's current mode is not already 0. A failed SetDispatchMode is only logged as
            // failed and does not stop the exception handling that follows.
            if (CConfigManager.Instance.SystemConfig.RestartRecoveryOrder)
            {
                if (CAgvsInterface.Instance.GetDispatchMode(Carrier) != 0)
                {
                    bool check = CAgvsInterface.Instance.SetDispatchMode(Carrier.Index, 0, ref status);
                    string debug = String.Format("小车下线，恢复小车调度模式-{0}:carrerindex = {1},DispatchMode = 0", check ? "成功" : "失败", Carrier.Index);
                    CAgvsInterface.AppendDebug("Carrier", debug, CAgvsInterface.EDebugLevel.Debug);
                }
            }
            TaskStatus_Expection(sTaskBook);
            
            string strErr = string.Format("OrderID = {0},BookID = {1},AGVID = {2},Token = {3}",
                sTaskBook.OrderID, sTaskBook.BookID, sTaskBook.Carrier.ToString(), sTaskBook.Token);
            CAgvsInterface.AppendTaskDebug("AGV下线", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        /// <summary>
        /// Follows the same steps as AgvOutSystem without touching LogicVariables; the new
        /// connection type is only logged, and the method returns true in every case.
        /// </summary>
        public bool TaskSwitchingSemiAuto(ICarrier Carrier, CTaskBook sTaskBook, int NewConnectionType)
        {
            sTaskBook.ErrorCode = SystemEnum.EErrorCode.TaskSwitchingSemiAuto;
            int status = 0;
            if (CConfigManager.Instance.SystemConfig.RestartRecoveryOrder)
            {
                if (CAgvsInterface.Instance.GetDispatchMode(Carrier) != 0)
                {
                    bool check = CAgvsInterface.Instance.SetDispatchMode(Carrier.Index, 0, ref status);
                    string debug = String.Format("小车切换半自动模式，恢复小车调度模式-{0}:carrerindex = {1},DispatchMode = 0", check ? "成功" : "失败", Carrier.Index);
                    CAgvsInterface.AppendDebug("Carrier", debug, CAgvsInterface.EDebugLevel.Debug);
                }
            }
            TaskStatus_Expection(sTaskBook);
            string strErr = string.Format("OrderID = {0},BookID = {1},ConnectionType = {2},NewConnectionType = {3}！",
                sTaskBook.OrderID, sTaskBook.BookID,sTaskBook.CarrierConnectionType,NewConnectionType.ToString());
            CAgvsInterface.AppendTaskDebug("小车切换半自动模式", strErr, CAgvsInterface.EDebugLevel.Debug);
            return true;
        }
        public bool TaskChanged(ICarrier Carrier, CTaskBook sTaskBook, int NewTaskToken)
        {
            // Same dispatch-mode recovery as the other carrier handlers; the new token is only
            // written to the log and the method always returns true.
            sTaskBook.ErrorCode = SystemEnum.EErrorCode.TaskChanged;
            int status = 0;
            if (CConfigManager.Instance.SystemConfig.RestartRecoveryOrder)
            {
                if (CAgvsInterface.Instance.GetDispatchMode(Carrier) != 0)
                {
                    bool check = CAgvsInterface.Instance.SetDispatchMode(Carrier.Index, 0, ref status);
                    string debug = String.Format("小车任务变更，恢复小车调度模式-{0}:carrerindex = {1},DispatchMode = 0", check ? "成功" : "失败", Carrier.Index);
                    CAgvsInterface.AppendDebug("Carrier", debug, CAgvsInterface.EDebugLevel.Debug);
                }
            }
            TaskStatus_Expection(sTaskBook);
            string strErr = string.Format("OrderID = {0},BookID = {1},Token = {2},NewToken = {3}！",
                sTaskBook.OrderID, sTaskBook.BookID, sTaskBook.Token, NewTaskToken.ToString());
            CAgvsInterface.AppendTaskDebug("任务更换", strErr, CAgvsInterface.EDebugLevel.Debug);
            return true;
        }
        public void AgvsSystemOrderFault(ICarrier Carrier, CTaskBook sTaskBook)
        {
            // Keeps the ErrorCode already on the book; TaskStatus_Expection does not change it, so
            // the logged code is the one passed on to the order.
            TaskStatus_Expection(sTaskBook);
            string strErr = string.Format("OrderID = {0},BookID = {1},AGVID = {2},ErrorCode = {3}！",
                sTaskBook.OrderID, sTaskBook.BookID, sTaskBook.Carrier, sTaskBook.ErrorCode.ToString());
            CAgvsInterface.AppendTaskDebug("AGVS系统规划任务失败", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        public void CheckOrderDataError(COrderData sOrderData)
        {
            // Used before any task book exists, so only the order is marked;
            // SetOrderException(COrderData) converts it to its database model before saving.
            sOrderData.ErrorCode = SystemEnum.EErrorCode.CheckOrderDataError;
            sOrderData.DisplayMessage = "任务创建前 任务信息检测不通过！";
            SetOrderException(sOrderData);
            string strErr = string.Format("Check OrderData error, error Message:TaskTypeError!");
            CAgvsInterface.AppendDebug("Error", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        public void TaskBookCreateError(COrderData sOrderData, string strMsg)
        {
            // No error code is assigned, so the order keeps whatever ErrorCode it already holds.
            SetOrderException(sOrderData);
            string strErr = "create taskbook error, error Message:" + strMsg;
            CAgvsInterface.AppendDebug("Error", strErr, CAgvsInterface.EDebugLevel.Debug);
        }
        public  void OrderCancel_Exception(string OrderID)
        {
            // An order ID with no matching record makes this call do nothing.
            PmsCoreDB.Model.PMS_mid_OrderData orderData = PmsCoreDB.DBHost.Instance.OrderData.GetModel(OrderID);
            if (orderData != null)
            {
                OrderCancel_Exception(orderData);
            }
        }
        public void OrderCancel_Exception(COrderData sOrderData)
        {
            OrderCancel_Exception(sOrderData.GetDBModel());
        }
        public void OrderCancel_Exception(PmsCoreDB.Model.PMS_mid_OrderData sOrderData)
        {
            // Marks the order cancelled with an end time, saves it, and then moves the order to
            // history by its OrderID.
            sOrderData.OrderCanceled = true;
            sOrderData.OrderState = Convert.ToInt32(Common.SystemEnum.EOrderState.Ordercancel);
            sOrderData.EndTime = System.DateTime.Now;
            PmsCoreDB.DBHost.Instance.OrderData.Update(sOrderData);
            PmsCoreDB.DBHost.Instance.TransformOrderDataToHis(sOrderData.OrderID);
        }

        public void StepBookCreateError(PmsCoreDB.Model.PMS_mid_TaskBook sTaskBook, string strMsg)
        {
            // Works on the database model directly rather than a cached CTaskBook, so nothing is
            // removed from the in-memory cache. The book's stored ErrorCode is cast back to the
            // enum for the order.
            sTaskBook.BookState = Convert.ToInt32(SystemEnum.ETaskBookState.Execute_Error);
            PmsCoreDB.DBHost.Instance.TaskBook.Update(sTaskBook);
            TransformAllTaskBookToHis(sTaskBook);
            SetOrderException(sTaskBook.OrderID, (SystemEnum.EErrorCode)sTaskBook.ErrorCode);
            string strErr = "create StepBook error, error Message:" + strMsg;
            CAgvsInterface.AppendDebug("Error", strErr, CAgvsInterface.EDebugLevel.Debug);
        }

        private void SendExpextionToAGVS()
        {

        }
        /// <summary>
        /// Shared finalisation order: state and end time, save, cache removal, history transfer of
        /// the book chain, then the order update. Any handler that needs a specific code on the
        /// order must set ErrorCode before calling this.
        /// </summary>
        private void TaskStatus_Expection(CTaskBook sTaskBook)
        {
            sTaskBook.BookState = SystemEnum.ETaskBookState.Exception;
            sTaskBook.EndTime = System.DateTime.Now;
            sTaskBook.UpdateToDB();
            // The cache is keyed by TaskID, not BookID, so this removes whatever book is cached
            // under the task.
            RemoveMemoryTaskBook(sTaskBook.TaskID);
            TransformAllTaskBookToHis(sTaskBook.GetDBModel());
            SetOrderException(sTaskBook.OrderID, sTaskBook.ErrorCode);
        }

    
        //---------------------------------转历史记录--------------------------//
       
        /// <summary>
        /// 结构下的任务簿同时到历史记录中
        /// </summary>
        public void TransformAllTaskBookToHis(PmsCoreDB.Model.PMS_mid_TaskBook sTaskBookModel)
        {
            // Step books are moved before their parent book, both looked up by BookGuid. Each
            // non-empty next link is then followed recursively. Example: A has special link B and
            // default link C, and C has default link D; the order is A's steps, A, B's steps, B,
            // C's steps, C, D's steps, D.
            PmsCoreDB.DBHost.Instance.TransformStepBookToHis(sTaskBookModel.BookGuid);
            PmsCoreDB.DBHost.Instance.TransformTaskBookToHis(sTaskBookModel.BookGuid);
            // An empty string means no special follow-on book; a link whose record cannot be found
            // is skipped.
            if (sTaskBookModel.NextSpecialBookID != "")
            {
                PmsCoreDB.Model.PMS_mid_TaskBook sNextTaskBook = PmsCoreDB.DBHost.Instance.TaskBook.GetModel(sTaskBookModel.NextSpecialBookID);
                if (sNextTaskBook != null)
                {
                    TransformAllTaskBookToHis(sNextTaskBook);
                }
            }
            // Checked after the special branch, so the whole special chain is moved before the
            // default chain.
            if (sTaskBookModel.NextDefaultBookID != "")
            {
                PmsCoreDB.Model.PMS_mid_TaskBook sNextTaskBook = PmsCoreDB.DBHost.Instance.TaskBook.GetModel(sTaskBookModel.NextDefaultBookID);
                if (sNextTaskBook != null)
                {
                    TransformAllTaskBookToHis(sNextTaskBook);
                }
            }
        }
    
        /// <summary>
        /// 移除内存中缓存的任务簿对象
        /// </summary>
        private void RemoveMemoryTaskBook(string TaskID)
        {
            CTaskBook value;
            // If no book is cached under TaskID, TryRemove simply returns false and the cache is
            // left unchanged.
            CTaskManagement.Instance.m_TaskBookCDic.TryRemove(TaskID, out value);
        }
        /// <summary>
        /// 移动报错，订单结束
        /// </summary>
        public void SetOrderException(COrderData sOrderData)
        {
            // Converts to the database model and applies the same state change as the model
            // overload.
            SetOrderException(sOrderData.GetDBModel());
        }
        /// <summary>
        /// 移动报错，订单结束
        /// </summary>
        public void SetOrderException(string strOrderID, SystemEnum.EErrorCode errorCode)
        {
            // An unknown order ID leaves everything unchanged; otherwise the given code overwrites
            // the order's ErrorCode before the state change.
            PmsCoreDB.Model.PMS_mid_OrderData sOrderData = PmsCoreDB.DBHost.Instance.OrderData.GetModel(strOrderID);
            if (sOrderData != null)
            {
                sOrderData.ErrorCode = (int)errorCode;
                SetOrderException(sOrderData);
            }
        }
        /// <summary>
        /// 移动报错，订单结束
        /// </summary>
        public void SetOrderException(PmsCoreDB.Model.PMS_mid_OrderData sOrderData)
        {
            // Clears OrderCanCancel and sets Exception state with an end time. Unlike
            // OrderCancel_Exception, the order is only updated and is not moved to history here.
            sOrderData.OrderCanCancel = false;
            sOrderData.OrderState = Convert.ToInt32(Common.SystemEnum.EOrderState.Exception);
            sOrderData.EndTime = System.DateTime.Now;
            PmsCoreDB.DBHost.Instance.OrderData.Update(sOrderData);
        }
    }
}
