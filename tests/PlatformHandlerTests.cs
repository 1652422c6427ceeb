/*
 * Runs the page-fetching ADT handlers with a TaskMessage built by Task, then checks TaskResponse
 * for the stored page and TaskMessage for the follow-up page task. Task deletes any queued tasks
 * of the given type first, so a TaskMessage count afterwards reflects only what the handler
 * queued.
 */
using System;
using IxviTra.Adapter.BizComponent.ADT;
using IxviTra.Adapter.ReceiveToScanModel;
using Xunit;

namespace IxviTra.Adapter.Tests
{
    /// <summary>The data-platform page handlers, against MariaDB and the stand-in's data file.</summary>
    [Collection("adapter")]
    public class PlatformHandlerTests
    {
        /// <summary>
        /// Parameter1 and Parameter2 hold the begin and end dates, and Parameter3 holds the page
        /// number. Reserve3 is "2", and the queued follow-up must carry it unchanged.
        /// </summary>
        private static TaskMessage Task(string type, string begin, string page)
        {
            Db.Exec("DELETE FROM HealthCare.TaskMessage WHERE TaskType=@p0", type);
            return new TaskMessage { TaskID = Guid.NewGuid().ToString(), TaskType = type, Parameter1 = begin, Parameter2 = "2024-12-31", Parameter3 = page, Reserve3 = "2" };
        }

        [Theory]
        [InlineData("ADT^A03")]
        [InlineData("ADT^A08[B01]")]
        [InlineData("ADT^A08[B02]")]
        [InlineData("ADT^A31")]
        [InlineData("ADT^A90")]
        [InlineData("ADT^A91")]
        [InlineData("ADT^A92")]
        public void PageWithRowsIsStoredAndTheNextPageQueued(string type)
        {
            TaskMessage task = Task(type, "2024-11-01", "1");
            ADTHandler.GetHandler(type).Handler(task);
            // The stored content must report "total":2. The next task must keep both dates and
            // Reserve3, have a new TaskID, and advance the page from 1 to 2.
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM HealthCare.TaskResponse WHERE TaskID=@p0 AND TaskType=@p1 AND Content LIKE '%\"total\":2%'", task.TaskID, type));
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM HealthCare.TaskMessage WHERE TaskType=@p0 AND TaskID<>@p1 AND Parameter1='2024-11-01' AND Parameter2='2024-12-31' AND Parameter3='2' AND Reserve3='2'", type, task.TaskID));
        }

        [Fact]
        public void PagePastTheLastStoresAndQueuesNothing()
        {
            // Page 3 lies past the last page here, so the handler must store no response and leave
            // the queue empty.
            TaskMessage task = Task("ADT^A08[B01]", "2024-11-01", "3");
            ADTHandler.GetHandler(task.TaskType).Handler(task);
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM HealthCare.TaskResponse WHERE TaskID=@p0", task.TaskID));
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM HealthCare.TaskMessage WHERE TaskType=@p0", task.TaskType));
        }

        [Fact]
        public void BeginDateThatIsNotADateThrowsTheAckMessage()
        {
            // Month 13 and day 45 make the begin date invalid. The handler must throw with the ack
            // text and store no response.
            TaskMessage task = Task("ADT^A31", "2024-13-45", "1");
            Exception ex = Assert.Throws<Exception>(() => ADTHandler.GetHandler(task.TaskType).Handler(task));
            Assert.Contains("begin_date and end_date must be dates.", ex.Message);
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM HealthCare.TaskResponse WHERE TaskID=@p0", task.TaskID));
        }
    }
}
