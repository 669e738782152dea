/*
 * Holds one step's station, vertex, behavior codes and signal failure count, which the tests
 * expect in the task log.
 */
namespace Pms.Common.TaskDBInterface
{
    /// <summary>
    /// 任务簿中的一步
    /// </summary>
    public class CStepBook
    {
        public string StationID { get; set; }
        public int Vertex { get; set; }
        public int Behavior { get; set; }
        public int AgvBehavior { get; set; }
        public int SendSignalFailTimes { get; set; }
    }
}
