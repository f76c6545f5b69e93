/*
 * Checks how ProcessLog stores and reads the system exceptions, user exceptions and batch manager
 * task logs of a process, keyed by a process key and a process type. Each test seeds through the
 * database or ProcessLog.Save, then reads back through ProcessLog's count, load, page and delete
 * calls and checks that only rows of the asked process and type come back.
 */
using System;
using System.Data;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class ProcessLogTests
    {
        [Fact]
        public void SavedSystemExceptionsAreCountedPagedLoadedAndDeletedPerProcessType()
        {
            var user = TestDatabase.Start();
            // The key of a new bill type serves as the process key.
            int process = Db.Key("INSERT INTO Billing.BillType (BillType) VALUES ('PL') RETURNING BillTypeKey");
            var penalties = UserExceptionProcessType.Penalties;
            var failure = new Result(4711, ResultSeverity.Error, "Rate missing");

            // Four exceptions are saved for the penalties type, one each with a text, a Result, a
            // component and a Uri as the message or object; the fifth is saved under Billing and
            // must not count below.
            ProcessLog.Save(1001, new string('x', 2500), "BillingFinance", process, user, penalties, 7);
            ProcessLog.Save(1002, failure, "BillingSupply", process, user, penalties, 7);
            ProcessLog.Save(1003, failure, ServerApplication.NewComponent<IAccountService>(user), process, user, penalties, 7);
            ProcessLog.Save(1004, "Meter not read", new Uri("http://meter/4"), process, user, penalties, 7);
            ProcessLog.Save(1005, "Other run", "BillingFinance", process, user, UserExceptionProcessType.Billing, 7);

            // Only the four penalties exceptions of this process are counted.
            Assert.Equal(4, ProcessLog.GetSystemExceptionsCount(process, penalties, user));
            var rows = (IComponentCollection)ProcessLog.LoadSystemExceptions(process, penalties, user);
            var first = (Component)rows[0];
            // The full 2500-character message is kept, while its search copy holds only the first
            // 2000 characters.
            Assert.Equal(2500, ((string)first["ErrorMessage"]).Length);
            Assert.Equal(2000, ((string)first["ErrorMessage_Search"]).Length);
            Assert.Contains("Rate missing", (string)((Component)rows[1])["ErrorMessage"]);
            // A component is logged under its name, and a Uri under its text.
            Assert.Equal("AccountService", ((Component)rows[2])["ObjectName"]);
            Assert.Equal("http://meter/4", ((Component)rows[3])["ObjectName"]);
            // The log row records the database user that added it, within the last minute.
            Assert.Equal("True", Db.Value("SELECT ADDBY = current_user AND ADDDTTM > localtimestamp - interval '1 minute' FROM Core_BatchProcessing.BatchProcessingLog WHERE BatchProcessingLogKey = @p0", first["BatchProcessingLogKey"]));

            DataTable page;
            // This asks for page 2 with 3 rows per page; of the four exceptions only the fourth,
            // 1004, is on it.
            ProcessLog.GetSystemExceptions(process, penalties).GetPage(2, 3, out page).Assert();
            Assert.Equal(1004, Convert.ToInt32(((DataRow)Assert.Single(page.Rows))["EntityKey"]));

            // Deleting the penalties exceptions leaves the Billing one in place.
            Assert.True(ProcessLog.Delete(process, penalties, user).IsSuccess);
            Assert.Equal(0, ProcessLog.GetSystemExceptionsCount(process, penalties, user));
            Assert.Equal(1, ProcessLog.GetSystemExceptionsCount(process, UserExceptionProcessType.Billing, user));
        }

        [Fact]
        public void UserExceptionsListTheAccountNumbersAndCodesOfTheProcess()
        {
            var user = TestDatabase.Start();
            int process = Db.Key("INSERT INTO Billing.BillType (BillType) VALUES ('UE') RETURNING BillTypeKey");
            int code = Db.Key("INSERT INTO Core_BatchProcessing.UserExceptionCode (Code, Description) VALUES ('HOLD', 'Account on hold') RETURNING UserExceptionCodeKey");
            // The exception is seeded with ProcessType 2, which the counts below find under
            // Penalties and not under Billing.
            int exception = Db.Key("INSERT INTO Core_BatchProcessing.BatchProcessException (Process, ProcessType, UserExceptionCodeKey, SeverityLevel) VALUES (@p0, 2, @p1, 'High') RETURNING BatchProcessExceptionKey", process, code);
            // The second exception's account is gone: it is listed without a number, and the rest still are.
            foreach (var number in new[] { "UE-1", "UE-GONE", "UE-2" })
                TestDatabase.Scalar("WITH a AS (INSERT INTO Billing.Account (AccountNumber) VALUES (@p0) RETURNING AccountKey) INSERT INTO Core_BatchProcessing.UserException (AccountKey, BatchProcessExceptionKey) SELECT AccountKey, @p1 FROM a", number, exception);
            TestDatabase.Scalar("DELETE FROM Billing.Account WHERE AccountNumber = 'UE-GONE'");

            var rows = ProcessLog.LoadUserExceptions(process, UserExceptionProcessType.Penalties, user).Rows;

            // The rows come back in insertion order; the deleted account's number comes back as an
            // empty string.
            Assert.Equal(new object[] { "UE-1", "", "UE-2" }, new[] { rows[0]["gcAccountNumber"], rows[1]["gcAccountNumber"], rows[2]["gcAccountNumber"] });
            // Every row carries the process, the code, its description and the severity, under
            // gc-prefixed column names.
            Assert.Equal(process, rows[1]["gcProcess"]);
            Assert.Equal("HOLD", rows[1]["gcUserExceptionCode"]);
            Assert.Equal("Account on hold", rows[1]["gcUserExceptionDescription"]);
            Assert.Equal("High", rows[1]["gcSeverityLevel"]);
            Assert.Equal(3, ProcessLog.GetUserExceptionsCount(process, UserExceptionProcessType.Penalties, user));
            Assert.Equal(0, ProcessLog.GetUserExceptionsCount(process, UserExceptionProcessType.Billing, user));
        }

        [Fact]
        public void BatchManagerLogHoldsTheTaskLogsOfTheSchedule()
        {
            var user = TestDatabase.Start();
            int schedule = Db.Key("INSERT INTO Core_BatchProcessing.Schedule DEFAULT VALUES RETURNING ScheduleKey");
            int other = Db.Key("INSERT INTO Core_BatchProcessing.Schedule DEFAULT VALUES RETURNING ScheduleKey");
            // Two logs go to the schedule under test and one to another schedule, which must stay
            // out.
            TestDatabase.Scalar("INSERT INTO Core_BatchProcessing.TaskLog (ScheduleKey, Message) VALUES (@p0, 'Started'), (@p0, 'Finished'), (@p1, 'Started')", schedule, other);

            var log = (IComponentCollection)ProcessLog.LoadBatchManagerLog(schedule, user);

            Assert.Equal(2, log.Count);
            // The logs come back in the order they were added.
            Assert.Equal("Finished", ((Component)log[1])["Message"]);
        }
    }
}
