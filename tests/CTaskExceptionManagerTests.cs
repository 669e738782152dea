/*
 * Tests CTaskExceptionManager by seeding rows through DBHost, calling one handler, then counting
 * rows in the mid and his tables with raw SQL and searching the log files. xUnit builds a new
 * class instance per test, so each test gets its own temporary database. Parallel runs are turned
 * off because the managers, configuration, dispatch modes and log files are process-wide
 * singletons that tests would otherwise share.
 */
using Agvs;
using Microsoft.Data.Sqlite;
using Pms.BussinessLibrary;
using Pms.Common.SystemConfig;
using Pms.Common.TaskDBInterface;
using PmsCoreDB;
using PmsCoreDB.Model;
using ProjectManagingSystem;
using System;
using System.IO;
using Xunit;
using EErrorCode = Pms.Common.SystemEnum.EErrorCode;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pms.BussinessLibrary.Tests
{
    public class CTaskExceptionManagerTests
    {
        private static readonly CTaskExceptionManager Manager = CTaskExceptionManager.Instance;
        /// <summary>
        /// Gives each carrier case a new index from 100 upward. Registrations and Debug.log outlive
        /// a test, so a fresh index keeps earlier lines from matching.
        /// </summary>
        private static int m_NextCarrier = 100;

        public CTaskExceptionManagerTests()
        {
            // A new temporary folder per test means rows from other tests never count.
            DBHost.Instance.ConnectionString = "Data Source=" + Path.Combine(Directory.CreateTempSubdirectory().FullName, "PmsCore.db");
            // The setting is static and would otherwise carry over from whichever test last
            // changed it.
            CConfigManager.Instance.SystemConfig.RestartRecoveryOrder = true;
        }

        private static void AddOrder(string strOrderID, EErrorCode code = EErrorCode.None)
        {
            DBHost.Instance.OrderData.Add(new PMS_mid_OrderData { OrderID = strOrderID, OrderCanCancel = true, ErrorCode = (int)code });
        }

        /// <summary>
        /// Adds a book with one step row and returns it as the task engine holds it in memory.
        /// </summary>
        private static CTaskBook AddBook(string strOrderID, string strBookID, string strNextSpecial = "", string strNextDefault = "")
        {
            // IDs are derived from the book ID, so "B1" gets BookGuid "GB1" and TaskID "TB1".
            PMS_mid_TaskBook model = new PMS_mid_TaskBook { BookGuid = "G" + strBookID, BookID = strBookID, TaskID = "T" + strBookID, OrderID = strOrderID,
                NextSpecialBookID = strNextSpecial, NextDefaultBookID = strNextDefault };
            DBHost.Instance.TaskBook.Add(model);
            // DBHost maps no step table, so the step row is written with raw SQL. Each book gets
            // step S1, so S1 counts equal book counts.
            Scalar("INSERT INTO PMS_mid_StepBook (StepID, BookGuid) VALUES ('S1', $v)", model.BookGuid);
            CTaskBook book = new CTaskBook(model) { StepID = "S1" };
            // These values are the ones ReSendTimesOut_LogsCurrentStep expects to find in the task
            // log.
            book.StepBookDic["S1"] = new CStepBook { StationID = "ST1", Vertex = 12, Behavior = 3, AgvBehavior = 4, SendSignalFailTimes = 5 };
            CTaskManagement.Instance.m_TaskBookCDic[book.TaskID] = book;
            return book;
        }

        private static object Scalar(string strSql, string strValue)
        {
            // Opens directly rather than through DBHost.Open, so the schema does not run again; it
            // relies on a DBHost call having created the tables first.
            using (SqliteConnection conn = new SqliteConnection(DBHost.Instance.ConnectionString))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = strSql;
                cmd.Parameters.AddWithValue("$v", strValue);
                return cmd.ExecuteScalar();
            }
        }

        private static long Count(string strTable, string strWhere, string strValue)
        {
            // SQLite returns COUNT(*) as a long, hence the cast.
            return (long)Scalar("SELECT COUNT(*) FROM " + strTable + " WHERE " + strWhere, strValue);
        }

        private static void AssertOrderException(string strOrderID, EErrorCode code)
        {
            // Expects exactly one row with OrderState 1 (Exception), OrderCanCancel false (stored
            // as 0), EndTime set and the given code.
            Assert.Equal(1L, Count("PMS_mid_OrderData", "OrderID = $v AND OrderState = 1 AND OrderCanCancel = 0 AND EndTime IS NOT NULL AND ErrorCode = " + (int)code, strOrderID));
        }

        private static string Log(string strFile)
        {
            // Logs build up across tests and runs, so checks search for values unique to one call.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Log", strFile));
        }

        [Fact]
        public void CarrierAppendOrderChanged_WritesTaskLog()
        {
            string strOld = Guid.NewGuid().ToString();
            Manager.CarrierAppendOrderChanged(7, strOld, "N1");
            Assert.Contains("[Debug] 小车续接任务变更: AGVID = 7,OldOrderID = " + strOld + ",NewOrderID = N1", Log("TaskDebug.log"));
        }

        [Fact]
        public void TaskBookFault_SavesBookMovesChainAndMarksOrder()
        {
            AddOrder("O1");
            // B1 links to B2 as its special successor and to B3 as its default, so all three books
            // form one chain.
            CTaskBook book = AddBook("O1", "B1", "B2", "B3");
            AddBook("O1", "B2");
            AddBook("O1", "B3");
            Manager.ExecuteBook_Error(book);
            Assert.False(CTaskManagement.Instance.m_TaskBookCDic.ContainsKey("TB1"));
            // BookState 2 is Exception and ErrorCode 9 is ExecuteError; EndTime must have been
            // stamped.
            Assert.Equal(1L, Count("PMS_his_TaskBook", "BookID = $v AND BookState = 2 AND EndTime IS NOT NULL AND ErrorCode = " + (int)EErrorCode.ExecuteError, "B1"));
            Assert.Equal(3L, Count("PMS_his_TaskBook", "OrderID = $v", "O1"));
            // One S1 step row per book, so 3 means every book's steps moved too.
            Assert.Equal(3L, Count("PMS_his_StepBook", "StepID = $v", "S1"));
            Assert.Equal(0L, Count("PMS_mid_TaskBook", "OrderID = $v", "O1"));
            Assert.Equal(0L, Count("PMS_mid_StepBook", "StepID = $v", "S1"));
            AssertOrderException("O1", EErrorCode.ExecuteError);
        }

        [Fact]
        public void TaskBookFaultHandlers_MarkTheirOwnCodeOrKeepTheCallers()
        {
            // Each book starts with GetCarrierFailed (2). A handler that sets its own code is
            // expected to store that code. ExecutingOrder_Error and AgvsSystemOrderFault are
            // expected to keep the 2 already set.
            var cases = new (Action<CTaskBook> handler, EErrorCode code)[]
            {
                (Manager.ReStartLoadTaskBookFailed, EErrorCode.ReStartLoadTaskBookFailed),
                (Manager.GetCarrierFailed, EErrorCode.GetCarrierFailed),
                (Manager.LoadTaskBookFailed, EErrorCode.LoadTaskBookFailed),
                (Manager.SystemStepState_Exp, EErrorCode.SystemStepState),
                (Manager.CarrierStepState_Exp, EErrorCode.CarrierStepState),
                (Manager.ReSendTimesOut_Exp, EErrorCode.ReSendTimesOut),
                (b => Manager.NextTaskBookNoExist_Exp(b, true), EErrorCode.NextTaskBookNoExist),
                (Manager.OrderData_NoExist_Exp, EErrorCode.OrderData_NoFind),
                (Manager.ExecuteBook_Error, EErrorCode.ExecuteError),
                (Manager.NextBookIDIsEmpty_Exp, EErrorCode.NextBookIDIsEmpty),
                (Manager.ExecutingOrder_Error, EErrorCode.GetCarrierFailed),
                (b => Manager.AgvsSystemOrderFault(new CCarrier(), b), EErrorCode.GetCarrierFailed)
            };
            for (int i = 0; i < cases.Length; i++)
            {
                // Case i uses order "O" + i and book "B" + i, so all rows stay distinct within the
                // one database.
                AddOrder("O" + i);
                CTaskBook book = AddBook("O" + i, "B" + i);
                book.ErrorCode = EErrorCode.GetCarrierFailed;
                cases[i].handler(book);
                Assert.Equal(1L, Count("PMS_his_TaskBook", "BookID = $v AND BookState = 2 AND ErrorCode = " + (int)cases[i].code, "B" + i));
                AssertOrderException("O" + i, cases[i].code);
            }
        }

        [Fact]
        public void ReSendTimesOut_LogsCurrentStep()
        {
            string strOrderID = Guid.NewGuid().ToString();
            AddOrder(strOrderID);
            Manager.ReSendTimesOut_Exp(AddBook(strOrderID, "B1"));
            Assert.Contains("OrderID = " + strOrderID + ",TaskID = TB1,Station = ST1,Vertex = 12,Behavior = 3,AgvBehavior = 4,FailTimes = 5", Log("TaskDebug.log"));
        }

        [Fact]
        public void CarrierFaults_ResetDispatchModeOnlyWhenRecoveryOnAndModeSet()
        {
            // The last value is the expected LogicVariables[0] after the handler runs.
            // AgvOutSystem should clear it to 0, while the other two leave the initial 5.
            var cases = new (Func<CCarrier, CTaskBook, bool> handler, EErrorCode code, int logic)[]
            {
                ((c, b) => { Manager.AgvOutSystem(c, b); return true; }, EErrorCode.AgvOutSystem, 0),
                ((c, b) => Manager.TaskSwitchingSemiAuto(c, b, 2), EErrorCode.TaskSwitchingSemiAuto, 5),
                ((c, b) => Manager.TaskChanged(c, b, 9), EErrorCode.TaskChanged, 5)
            };
            foreach (var item in cases)
            {
                // Each tuple gives recovery, starting mode and expected mode: the mode is reset to
                // 0 only when recovery is on and the mode is non-zero, so (false, 1, 1) keeps 1.
                foreach ((bool recovery, int mode, int expected) in new[] { (true, 1, 0), (false, 1, 1), (true, 0, 0) })
                {
                    int index = m_NextCarrier++;
                    int status = 0;
                    CCarrier carrier = new CCarrier { Index = index, LogicVariables = new[] { 5 } };
                    CAgvs.Instance.RegisterCarrier(carrier);
                    CAgvsInterface.Instance.SetDispatchMode(index, mode, ref status);
                    CConfigManager.Instance.SystemConfig.RestartRecoveryOrder = recovery;
                    AddOrder("O" + index);
                    Assert.True(item.handler(carrier, AddBook("O" + index, "B" + index)));
                    Assert.Equal(expected, CAgvsInterface.Instance.GetDispatchMode(carrier));
                    Assert.Equal(item.logic, carrier.LogicVariables[0]);
                    // The success line for this index must appear exactly when a reset was due,
                    // e.g. true for (true, 1, 0) and false for (true, 0, 0).
                    Assert.Equal(recovery && mode != 0, Log("Debug.log").Contains("成功:carrerindex = " + index + ","));
                    AssertOrderException("O" + index, item.code);
                }
            }
        }

        [Fact]
        public void OrderErrors_MarkOrderBeforeAnyBook()
        {
            AddOrder("O1");
            // O2 starts with LoadTaskBookFailed stored, which TaskBookCreateError is expected to
            // keep.
            AddOrder("O2", EErrorCode.LoadTaskBookFailed);
            Manager.CheckOrderDataError(new COrderData(DBHost.Instance.OrderData.GetModel("O1")));
            Manager.TaskBookCreateError(new COrderData(DBHost.Instance.OrderData.GetModel("O2")), "m");
            AssertOrderException("O1", EErrorCode.CheckOrderDataError);
            // CheckOrderDataError is also expected to store this display message on the order.
            Assert.Equal("任务创建前 任务信息检测不通过！", DBHost.Instance.OrderData.GetModel("O1").DisplayMessage);
            AssertOrderException("O2", EErrorCode.LoadTaskBookFailed);
        }

        [Fact]
        public void OrderCancel_MovesCancelledOrderToHistory()
        {
            AddOrder("O1");
            AddOrder("O2");
            AddOrder("O3");
            Manager.OrderCancel_Exception("O1");
            Manager.OrderCancel_Exception(new COrderData(DBHost.Instance.OrderData.GetModel("O2")));
            Manager.OrderCancel_Exception(DBHost.Instance.OrderData.GetModel("O3"));
            // An unknown ID must not throw.
            Manager.OrderCancel_Exception("O4");
            Assert.Equal(0L, Count("PMS_mid_OrderData", "OrderID <> $v", ""));
            // Ordercancel is state 2. The filter against "" counts every row, so all three
            // cancelled orders must reach history with OrderCanceled set.
            Assert.Equal(3L, Count("PMS_his_OrderData", "OrderState = 2 AND OrderCanceled = 1 AND EndTime IS NOT NULL AND OrderID <> $v", ""));
        }

        [Fact]
        public void StepBookCreateError_MovesBookAndMarksOrderWithStoredCode()
        {
            AddOrder("O1");
            AddBook("O1", "B1");
            PMS_mid_TaskBook model = DBHost.Instance.TaskBook.GetModel("B1");
            // The code is changed only on the in-memory row, never saved, so the handler must use
            // the value it is given.
            model.ErrorCode = (int)EErrorCode.CarrierStepState;
            Manager.StepBookCreateError(model, "m");
            // BookState 1 is Execute_Error, unlike the 2 the book fault handlers store.
            Assert.Equal(1L, Count("PMS_his_TaskBook", "BookID = $v AND BookState = 1", "B1"));
            AssertOrderException("O1", EErrorCode.CarrierStepState);
        }

        [Fact]
        public void TransformAllTaskBookToHis_FollowsBothLinksAndSkipsMissing()
        {
            // B1's default link names BX, which has no row. B2 continues to B3 through its default
            // link, and B4 is linked from nowhere.
            AddBook("O1", "B1", "B2", "BX");
            AddBook("O1", "B2", "", "B3");
            AddBook("O1", "B3");
            AddBook("O1", "B4");
            Manager.TransformAllTaskBookToHis(DBHost.Instance.TaskBook.GetModel("B1"));
            // B1, B2 and B3 move, so BX is skipped without failing and only linked books are
            // followed.
            Assert.Equal(3L, Count("PMS_his_TaskBook", "BookID <> $v", "B4"));
            Assert.Equal(1L, Count("PMS_mid_TaskBook", "BookID = $v", "B4"));
        }

        [Fact]
        public void SetOrderException_ByID_MarksOnlyAKnownOrder()
        {
            AddOrder("O1");
            Manager.SetOrderException("O1", EErrorCode.TaskChanged);
            // An unknown ID must not create a row, so only O1 remains.
            Manager.SetOrderException("O2", EErrorCode.TaskChanged);
            AssertOrderException("O1", EErrorCode.TaskChanged);
            Assert.Equal(1L, Count("PMS_mid_OrderData", "OrderID <> $v", ""));
        }
    }
}
