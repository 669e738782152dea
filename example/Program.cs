// The library's start: does the PMS task engine's part against PmsCore.db in the working folder.
using Agvs;
using Pms.BussinessLibrary;
using Pms.Common;
using Pms.Common.TaskDBInterface;
using PmsCoreDB;
using PmsCoreDB.Model;
using ProjectManagingSystem;
using System;
using System.IO;

// Deletes PmsCore.db so the run starts with no rows left from an earlier run. File.Delete does
// nothing when the file is absent. DBHost's default connection string points at this file in the
// working folder.
File.Delete("PmsCore.db");
DBHost db = DBHost.Instance;
CTaskExceptionManager manager = CTaskExceptionManager.Instance;

// Inserts a book row with a fresh Guid and TaskID "T" plus the book ID, so AddBook("O1", "B1",
// "B2") gives TaskID "TB1" with default successor B2. It also registers the wrapping CTaskBook in
// CTaskManagement under that TaskID and returns that same object.
CTaskBook AddBook(string strOrderID, string strBookID, string strNextDefault)
{
    PMS_mid_TaskBook model = new PMS_mid_TaskBook { BookGuid = Guid.NewGuid().ToString(), BookID = strBookID, TaskID = "T" + strBookID, OrderID = strOrderID, NextDefaultBookID = strNextDefault };
    db.TaskBook.Add(model);
    return CTaskManagement.Instance.m_TaskBookCDic[model.TaskID] = new CTaskBook(model);
}
void PrintOrder(string strOrderID)
{
    // GetModel returns null once the order has left PMS_mid_OrderData, so this needs the order row
    // to still be there.
    PMS_mid_OrderData order = db.OrderData.GetModel(strOrderID);
    // Casts the stored integers back to their enums so names print, e.g. OrderState 1 prints
    // Exception and ErrorCode 9 prints ExecuteError.
    Console.WriteLine("{0}: state {1}, error code {2}", strOrderID, (SystemEnum.EOrderState)order.OrderState, (SystemEnum.EErrorCode)order.ErrorCode);
}

// 1. A book chain fails
db.OrderData.Add(new PMS_mid_OrderData { OrderID = "O1", OrderCanCancel = true });
CTaskBook book = AddBook("O1", "B1", "B2");
// An empty NextDefaultBookID ends the chain, so B1 leads to B2 and B2 leads nowhere.
AddBook("O1", "B2", "");
manager.ExecuteBook_Error(book);
foreach (string strBookID in new[] { "B1", "B2" })
{
    Console.WriteLine("{0} in PMS_mid_TaskBook: {1}", strBookID, db.TaskBook.GetModel(strBookID) != null);
}
PrintOrder("O1");

// 2. An AGV goes offline
CCarrier carrier = new CCarrier { Index = 1, LogicVariables = new[] { 1 } };
// Registration must come first, because CAgvs refuses SetDispatchMode for an unknown index with
// status -1.
CAgvs.Instance.RegisterCarrier(carrier);
int status = 0;
// Without SystemConfig.xml, RestartRecoveryOrder is false, and the tests expect the mode to stay
// at 1 in that case.
CAgvsInterface.Instance.SetDispatchMode(carrier.Index, 1, ref status);
db.OrderData.Add(new PMS_mid_OrderData { OrderID = "O2", OrderCanCancel = true });
manager.AgvOutSystem(carrier, AddBook("O2", "B3", ""));
Console.WriteLine("Carrier {0}: dispatch mode {1}, LogicVariables[0] {2}", carrier.Index, CAgvsInterface.Instance.GetDispatchMode(carrier), carrier.LogicVariables[0]);
PrintOrder("O2");

// 3. An order is cancelled
db.OrderData.Add(new PMS_mid_OrderData { OrderID = "O3", OrderCanCancel = true });
manager.OrderCancel_Exception("O3");
Console.WriteLine("O3 in PMS_mid_OrderData: {0}", db.OrderData.GetModel("O3") != null);

// 4. The logs
foreach (string strFile in new[] { "TaskDebug.log", "Debug.log" })
{
    Console.WriteLine(Path.Combine(AppContext.BaseDirectory, "Log", strFile));
}
