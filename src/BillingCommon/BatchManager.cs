/*
 * Wraps batch-manager operations for billing: halting a running scheduled task and gathering the
 * configuration a billing batch process needs. HaltThisRun loads a schedule by key, asks the
 * batch-manager proxy to halt it only while it is running, and reports the outcome through its ref
 * arguments. GetBillingBatchManagerConfigInfo fills a table from the billing configuration's
 * batch-manager types for a process, then adds the default server's details for the user given at
 * construction.
 */
using System;
using System.Collections;

using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;
using Welririx.Core.ConfigurationNew.Derived;
using Welririx.Core.ConfigurationNew.Derived.Billing;
using Welririx.Core.ConfigurationNew.Derived.BatchManager;
using Welririx.Core.Logging;


namespace Welririx.Billing.BillingCommon
{
    public class BatchManager
    {
        /// <summary>
        /// Passed to the default-server lookup in GetServerInfo.
        /// </summary>
        private readonly IAccessUser _accessUser;
        public BatchManager(IAccessUser accessUser)
        {
            _accessUser = accessUser;
        }
        
        /// <summary>
        /// Called when trying to Halt this run. It is to stop the batch process at some appropriate point
        /// before exiting all the way. 
        /// Typical usage is 
        ///        if (BatchManager.HaltThisRun(scheduleKey))
        ///        { // Return EOF
        ///        }
        ///
        /// </summary>
        public Result HaltThisRun(int scheduleKey, ref string messageId, ref bool validRun)
        {
            Result result = Result.Success;
            ISchedule schedule = ServerApplication.NewComponent<ISchedule>();
            bool isSuccessful = true;
            if (schedule != null)
            {
                schedule.ScheduleKey = scheduleKey;
                result += schedule.LoadByKey();
                // Only a schedule in the Run state is halted; any other state sets messageId to
                // FAILHalt and validRun to false without touching the schedule.
                if (schedule.TaskStatus == BatchTaskStatus.Run)
                {
                    result += HaltThisRunTask(schedule); //Change status to HALT
                    if (!result.IsSuccess)
                    {
                        isSuccessful = false;
                    }
                }
                else
                {
                    isSuccessful = false;
                    messageId = "FAILHalt";
                }
            }
            validRun = isSuccessful;
            return result;
        }

    
    /// <summary>
    /// Config IDs and values go in first and the four server entries after. Hashtable.Add throws on
    /// a duplicate key, and the catch here, or the one in GetServerInfo for the server keys, turns
    /// that into a Failure result.
    /// </summary>
    public Result GetBillingBatchManagerConfigInfo(string process, out Hashtable billingBatchManagerInfo)
        {
            Result result = Result.Success;
            billingBatchManagerInfo = new Hashtable();
            try
            {
                BillingConfig billcfg = (BillingConfig)ServerApplication.ConfigContext.GetConfig("Billing");
                TypesConfigElement element = billcfg.Config.Batchmanager.GetTypesElement(process);
                foreach (TypeConfigElement item in element.Types)
                {
                    billingBatchManagerInfo.Add(item.ID, item.Value);
                }
                result += this.GetServerInfo(ref billingBatchManagerInfo);

            }
            catch (Exception ex)
            {
                result += new Result(this, 2519999, ResultSeverity.Failure, "System Exception", ex);
            }
            return result;
        }

        public Result GetServerInfo(ref Hashtable scheduledTaskInfo)  
        {
            Result result = Result.Success; 
            try
            {
                // When no default server is found, the table gets no server entries, and a Failure
                // result tells the user to add a server.
                IServer server = BatchManagerConfig.GetDefaultServer(_accessUser);
                
                if (server != null)
                {
                    scheduledTaskInfo.Add("ServerName", server.Name);
                    scheduledTaskInfo.Add("ServerPath", server.Path);
                    scheduledTaskInfo.Add("ServerPort", server.Port);
                    scheduledTaskInfo.Add("ServerKey", server.ServerKey);
                }
                else
                {
                    result += new Result(this, 2519973, ResultSeverity.Failure, "Batch Manager Server not found. Add a new server from the Batch Manager page.");
                }
            }
            catch (Exception ex)
            {
                result += new Result(this, 1234567, ResultSeverity.Failure, "System Exception", ex);
            }
            return result; 
        }

        /// <summary>
        /// A ResultException from the proxy becomes the returned result; any other exception
        /// propagates to the caller.
        /// </summary>
        private Result  HaltThisRunTask(ISchedule schedule)
        {
            Result result = Result.Success; 
            try
            {
                BatchManagerProxy.HaltWelririxBatchTask(schedule);
            }
            catch (ResultException re)
            {
                result = re.Result; 
            }
            return result; 
        }

    }
}
