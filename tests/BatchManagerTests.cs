/*
 * Exercises BatchManager against a freshly started test database: halting a scheduled run, and
 * reading the batch configuration for a process name. Each test seeds rows with direct SQL, calls
 * the manager, then checks the returned Result together with the schedule row or the Hashtable the
 * call fills.
 */
using System;
using System.Collections;
using Welririx.Billing.BillingCommon;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class BatchManagerTests
    {
        [Fact]
        public void HaltThisRunHaltsARunningTaskAndRefusesOneThatIsNotRunning()
        {
            var manager = new BatchManager(TestDatabase.Start());
            // The schedule starts at TaskStatus 1. The first halt must change it to 2, so the
            // second call finds a status other than 1.
            int schedule = Db.Key("INSERT INTO Core_BatchProcessing.Schedule (TaskStatus) VALUES (1) RETURNING ScheduleKey");
            string messageId = null;
            bool validRun = false;

            Assert.True(manager.HaltThisRun(schedule, ref messageId, ref validRun).IsSuccess);
            Assert.True(validRun);
            Assert.Null(messageId);
            Assert.Equal(2, Db.Key("SELECT TaskStatus FROM Core_BatchProcessing.Schedule WHERE ScheduleKey = @p0", schedule));

            // Halting the same schedule again still returns success. The refusal shows only
            // through validRun turning false and FAILHalt being written back to messageId through
            // ref.
            Assert.True(manager.HaltThisRun(schedule, ref messageId, ref validRun).IsSuccess);
            Assert.False(validRun);
            Assert.Equal("FAILHalt", messageId);
        }

        [Fact]
        public void ConfigInfoGivesTheProcessTypesAndTheDefaultServerOrFailsWithoutOne()
        {
            var manager = new BatchManager(TestDatabase.Start());
            // Clearing every DefaultFlag leaves no default server, so the first lookup fails with
            // the expected code until a default server is inserted below.
            TestDatabase.Scalar("UPDATE Core_BatchProcessing.Server SET DefaultFlag = 'N'");
            Hashtable info;

            var missing = manager.GetBillingBatchManagerConfigInfo("Penalties", out info);
            Assert.False(missing.IsSuccess);
            Assert.Equal(2519973, missing.Code);

            int server = Db.Key("INSERT INTO Core_BatchProcessing.Server (Name, Path, Port, DefaultFlag) VALUES ('BATCH1', '/opt/batch', 8085, 'Y') RETURNING ServerKey");
            Assert.True(manager.GetBillingBatchManagerConfigInfo("Penalties", out info).IsSuccess);
            Assert.Equal("Charge Penalties", info["TaskName"]);
            Assert.Equal("2", info["ProcessType"]);
            Assert.Equal("BATCH1", info["ServerName"]);
            Assert.Equal("/opt/batch", info["ServerPath"]);
            Assert.Equal(8085, info["ServerPort"]);
            Assert.Equal(server, info["ServerKey"]);
        }
    }
}
