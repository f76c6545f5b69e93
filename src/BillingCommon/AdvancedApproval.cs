/*
 * Drives a billing approval entity through a multi-level approval scheme. Submit evaluates a new
 * entity and saves it, while Approve and Reject move an existing entity between levels through its
 * approval detail. Each path first runs the scheme's early rejection and early final-approval
 * formulas, which may settle the status outright. It then walks the approval levels to choose
 * between Approved and a target level that must still act. The instance keeps the loaded scheme,
 * the submitting level, the overriding formula and a run-once post-task flag across calls, and
 * construction throws unless an advanced-approval feature switch is on.
 */
using System;

using Welririx.Core;
using Welririx.Core.Configuration;
using Welririx.Core.Data;
using Welririx.Core.Logging;
using Welririx.Core.Security;
using Welririx.Core.Business;


using Welririx.CT.Business;

namespace Welririx.Billing.BillingCommon
{
    public class AdvancedApproval : IAdvancedApproval
    {
        private IBillingApproval approvalEntity;
        private IBillingApprovalDetail approvalDetail;
        /// <summary>
        /// Filled by Submit from the scheme's highest approval level for the current user; Approve
        /// and Reject never set it.
        /// </summary>
        private IApprovalLevel submittingLevel;
        /// <summary>
        /// Set by EvaluateEarlyDecision to whichever early formula settled the status;
        /// GetOverridedRuleText reads it to label the decision.
        /// </summary>
        private IEventHandler _overridedRule;
        /// <summary>
        /// Cleared by the first PerformPostTasks call that finds a scheme loaded, so post-approval
        /// formulas fire at most once per instance even though several paths call PerformPostTasks.
        /// </summary>
        private bool runPostTask = true;
        /// <summary>
        /// Loaded by Submit from the line item's approval group, or by Approve and Reject from the
        /// target level; PerformPostTasks does nothing while it is null.
        /// </summary>
        private IApprovalScheme scheme;

        public AdvancedApproval(IBillingApproval approvalEntity)
        {
            // CanInstantiate either returns true or throws, so when no advanced-approval switch is
            // on, construction fails rather than leaving an empty instance.
            if (CanInstantiate())
            {
                this.approvalEntity = approvalEntity;
            }
        }

        /// <summary>
        /// Approve and Reject save through approvalDetail, so they need an instance built by this
        /// constructor or given a detail through the ApprovalDetail setter.
        /// </summary>
        public AdvancedApproval(IBillingApprovalDetail approvalDetail)
        {
            if (CanInstantiate())
            {
                this.approvalDetail = approvalDetail;
                // The entity is taken from the detail so both fields describe the same approval.
                this.approvalEntity = approvalDetail.GetBillingApprovalInstance();
            }
        }
        public IApprovalLevel SubmittingLevel
        {
            get
            {
                return this.submittingLevel;
            }
        }
        public IBillingApproval ApprovalEntity
        {
            get
            {
                return this.approvalEntity;
            }
            set
            {
                this.approvalEntity = value;
            }
        }

        public IBillingApprovalDetail ApprovalDetail
        {
            get
            {
                return this.approvalDetail;
            }
            set
            {
                this.approvalDetail = value;
            }
        }

        public Result Submit()
        {
            return this.Submit(false);
        }
        /// <summary>
        /// With isPrompt true, the status is worked out and written to the entity, but nothing is
        /// added and post tasks are skipped.
        /// </summary>
        public Result Submit(bool isPrompt)
        {

            ApprovalStatus status = ApprovalStatus.Submitted;
            Result result = Result.Success;

            // Approval group key 1 bypasses the scheme: the entity is marked Approved and added
            // without validation, early formulas or level evaluation.
            if (approvalEntity.LineItemType.ApprovalGroup.ApprovalGroupKey == 1)  // No submit action.  just Save as APPROVED
            {
                approvalEntity.ApprovalStatus = ApprovalStatus.Approved;
                if (!isPrompt)
                {
                    result += Add();
                }
            }
            else
            {

                // Each later step runs only while the accumulated result is still successful, so
                // the first failure stops the pipeline and its message is kept.
                result += validate();

                if (result.IsSuccess)
                {
                    result += approvalEntity.LineItemType.ApprovalGroup.GetApprovalScheme(approvalEntity, ref scheme);
                }

                if (result.IsSuccess)
                {
                    // May settle the status as Rejected or Approved before any level is examined.
                    // It also writes that status to the entity, which CanProceedReview reads
                    // below, so scheme validation is skipped after an early decision.
                    result += this.EvaluateEarlyDecision(scheme, ref status);
                }

                if (result.IsSuccess && this.CanProceedReview())
                {
                    result += scheme.ValidateApprovalEntity(this.approvalEntity);
                }

                if (result.IsSuccess)
                {
                    if (status == ApprovalStatus.Submitted)
                    {
                        IApprovalLevel initialLevel;

                        result += scheme.GetInitialApprovalLevel(approvalEntity, out initialLevel);

                        // A scheme that yields no initial level means the submitter has no level
                        // to start from, which is reported as the ineligible-user error.
                        if (result.IsSuccess && initialLevel == null)
                        {
                            result += new Result(0, ResultSeverity.Error, ServerApplication.Strings.LoadLocalString("CurrentUserisIneligible", approvalEntity));
                        }

                        if (result.IsSuccess)
                        {
	                        result += setSubmittingLevel();

                            // A co-sign level whose limit covers the amount keeps the entity at
                            // that level without a level walk, and the status stays Submitted. For
                            // example, an amount of 900 at a level approving up to 1000 targets
                            // that level, while 1200 is evaluated upward.
                            if (result.IsSuccess && initialLevel.IsCoSignRequired && approvalEntity.ApprovalAmt <= initialLevel.ApproveUptoAmount)
                            {
                                this.approvalEntity.TargetLevel.ApprovalLevelKey = initialLevel.ApprovalLevelKey;
                            }
                            else
                            {
                                // Direct schemes move at most one level; other styles walk the
                                // chain through EvaluateApproval in submitting mode.
                                if (scheme.ApprovalStyle != ApprovalStyle.Direct)
                                {
                                    result += EvaluateApproval(initialLevel, ref status, true);
                                }
                                else
                                {
                                    result += EvaluateDirectApproval(initialLevel, ref status);
                                }

                            }
                        }

                        if (result.IsSuccess)
                        {
                            // The status is set before Add because Add picks its add method from
                            // the entity's status.
                            approvalEntity.ApprovalStatus = status;
                            if (!isPrompt)
                            {
                                result += Add();
                            }
                        }
                    }
                    else
                    {
                        // An early approval is added only when not prompting. An early rejection
                        // is never added here and instead returns an error carrying the
                        // early-rejection message.
                        if (!isPrompt && status == ApprovalStatus.Approved)
                        {
                            result += Add();
                        }
                        else if (status == ApprovalStatus.Rejected)
                        {

                            result += new Result(1364895, ResultSeverity.Error, ServerApplication.Strings.LoadLocalString("EarlyRejection", approvalEntity));

                        }
                    }
                }

                if (result.IsSuccess && !isPrompt)
                {
                    result += PerformPostTasks();
                }
            }
            return result;
        }

        private Result setSubmittingLevel()
        {
            // Fills submittingLevel through the ref argument from the loaded scheme, so it must
            // run after scheme is set.
            return scheme.GetUsersHighestApprovalLevel(ref this.submittingLevel);
        }

        private Result validate()
        {
            Result result = Result.Success;
            // The cast throws if the entity does not implement IComponent. A blank employee ID is
            // reported before the amount is checked, and only the first failing check is returned.
            if (((IComponent)this.approvalEntity).UserInfo.Employee.EmployeeID.Trim() == string.Empty)
            {
                result += new Result(0, ResultSeverity.Error, ServerApplication.Strings.LoadLocalString("NoEmployee", this.approvalEntity));
            }
            else if (approvalEntity.ApprovalAmt == NullDefault.DecimalDefault)
            {
                // An amount still equal to the NullDefault decimal placeholder counts as not set.
                return new Result(0, ResultSeverity.Error, ServerApplication.Strings.LoadLocalString("AmountNotSet", approvalEntity));
            }
            return result;
        }

        /// <summary>
        /// Saves the entity inside a transaction named for this method and chooses the add call
        /// from the entity's current status, so callers must set ApprovalStatus first.
        /// </summary>
        public Result Add()
        {
            Result result = Result.Success;

            IComponent etModel = (IComponent)this.approvalEntity;

            string transactionContext = "AdvancedApprovalAdd";
            result += etModel.BeginTransaction(transactionContext);

            try
            {
                if (this.approvalEntity.ApprovalStatus == ApprovalStatus.Submitted)
                {
                    result += this.approvalEntity.AddSubmittedEntity();
                }
                else if (this.approvalEntity.ApprovalStatus == ApprovalStatus.Approved)
                {
                    result += this.approvalEntity.AddApprovedEntity();
                }
                else if (this.approvalEntity.ApprovalStatus == ApprovalStatus.Rejected)
                {
                    result += this.approvalEntity.AddRejectedEntity();
                }
                else
                {
                    // Any other status replaces, rather than adds to, the result from starting the
                    // transaction, and this leads to a rollback below.
                    result = new Result(0, ResultSeverity.Error, "Entity being added is not Evaluated.");
                }


                // Post tasks run inside the transaction, so a failing post-approval or
                // post-rejection formula rolls the add back.
                result += PerformPostTasks();

                if (result.IsSuccess)
                {
                    result += etModel.CommitTransaction(transactionContext);
                }
                else
                {
                    result += etModel.RollBackTransaction(transactionContext);
                }

            }
            catch (System.Exception ex)
            {
                // An exception becomes a Failure result, followed by a rollback of the named
                // transaction.
                result += new Result(0, ResultSeverity.Failure, ex);
                result += etModel.RollBackTransaction(transactionContext);
            }

            return result;
        }

        /// <summary>
        /// Runs the scheme's post-rejection or post-final-approval formula that matches the
        /// entity's final status; only a handler key above 1 is invoked, as in
        /// EvaluateEarlyDecision.
        /// </summary>
        public Result PerformPostTasks()
        {
            Result result = Result.Success;
            Result tempResult = Result.Success;

            if (result.IsSuccess && runPostTask && (this.scheme != null))
            {
                if (this.approvalEntity.ApprovalStatus == ApprovalStatus.Rejected && scheme.PostRejectionFormula.HandlerKey > 1)
                {
                    result += ServerApplication.InvokeSpecificEvent<Result>(scheme.PostRejectionFormula, ref tempResult, this.approvalEntity.GetFormulaParameters());
                }
                else if (this.approvalEntity.ApprovalStatus == ApprovalStatus.Approved && scheme.PostFinalApprovalFormula.HandlerKey > 1)
                {
                    result += ServerApplication.InvokeSpecificEvent<Result>(scheme.PostFinalApprovalFormula, ref tempResult, this.approvalEntity.GetFormulaParameters());
                }

                // tempResult holds the Result the formula itself returned, while result holds the
                // outcome of invoking it; both are merged.
                result += tempResult;
                // The flag is cleared even when neither formula applies, as for a Pending or
                // Submitted entity, so later calls on this instance run nothing.
                runPostTask = false;
            }
            return result;
        }

        /// <summary>
        /// Approves the IBillingApproval instance using the default Business Rule methods validation
        /// </summary>
        /// <returns>Result object containing the result of this method</returns>
        public Result Approve()
        {
            Result result = Result.Success;
            // Approve works from the scheme of the entity's current target level instead of
            // loading one from the approval group as Submit does.
            scheme = approvalEntity.TargetLevel.ApprovalScheme;

            ApprovalStatus status = approvalEntity.ApprovalStatus;

            // An entity that is already Approved or Rejected is left untouched, and Success is
            // returned.
            if (this.CanProceedReview())
            {
                if (result.IsSuccess)
                {
                    result += this.EvaluateEarlyDecision(scheme, ref status);
                }


                if (result.IsSuccess)
                {
                    // The level key before evaluation is passed to the save calls, because
                    // EvaluateApproval and the save helpers overwrite
                    // TargetLevel.ApprovalLevelKey.
                    int tmpPrevLevel = this.approvalEntity.TargetLevel.ApprovalLevelKey;

                    if (status == ApprovalStatus.Pending || status == ApprovalStatus.Submitted)
                    {
                        if (result.IsSuccess)
                        {
                            // Walks upward from the current target level in approving mode; if no
                            // level can finish approval, EvaluateApproval has already moved
                            // TargetLevel to the level that must act next.
                            result += EvaluateApproval(approvalEntity.TargetLevel, ref status);
                        }

                        if (result.IsSuccess)
                        {
                            if (status == ApprovalStatus.Approved)
                            {
                                result += SaveApproval(tmpPrevLevel);
                            }
                            else
                            {
                                // harp to the status pending.
                                approvalEntity.ApprovalStatus = ApprovalStatus.Pending;
                                // Not yet fully approved, so the entity is reset to Pending and
                                // the detail is saved at the new target level.
                                result += approvalDetail.SaveApproval(ApprovalStatus.Pending, tmpPrevLevel);
                            }
                        }
                    }
                    else if (status == ApprovalStatus.Approved)
                    {
                        result += SaveApproval(tmpPrevLevel);
                    }
                    else if (status == ApprovalStatus.Rejected)
                    {
                        // An early rejection formula decided the outcome.
                        result += SaveRejection(tmpPrevLevel);
                    }
                }
                if (result.IsSuccess)
                {
                    result += this.PerformPostTasks();
                }

            }
            return result;
        }

        /// <summary>
        /// Rejects the IBillingApproval instance using the default Business Rule methods validation
        /// </summary>
        public Result Reject()
        {
            Result result = Result.Success;
            IApprovalLevel level;
            ApprovalStatus status = approvalEntity.ApprovalStatus;

            // As in Approve, the scheme comes from the current target level, and it is stored so
            // PerformPostTasks can find the post-rejection formula.
            scheme = approvalEntity.TargetLevel.ApprovalScheme;

            if (this.CanProceedReview())
            {
                if (result.IsSuccess)
                {
                    result += this.EvaluateEarlyDecision(approvalEntity.TargetLevel.ApprovalScheme, ref status);
                }

                int tmpPrevLevel = this.approvalEntity.TargetLevel.ApprovalLevelKey;

                if (result.IsSuccess)
                {
                    if (status == ApprovalStatus.Pending || status == ApprovalStatus.Submitted)
                    {
                        // GetRejectionLevel receives the detail and returns the level that this
                        // rejection sends the entity to.
                        result += approvalEntity.TargetLevel.GetRejectionLevel(approvalDetail, out level);

                        if (result.IsSuccess)
                        {

                            // SaveApproval and SaveRejection set the target key to 1 on a final
                            // decision, so a rejection level of 1 ends the approval as Rejected. A
                            // higher key that differs from the current one sends the entity back
                            // to that level and saves the detail as Rejected, while the entity
                            // status stays unfinished. For example, from level 4 with rejection
                            // level 2, the target becomes 2.
                            if (level.ApprovalLevelKey == 1)
                            {
                                result += SaveRejection(tmpPrevLevel);
                            }
                            else if ((level.ApprovalLevelKey > 1) && (level.ApprovalLevelKey != approvalEntity.TargetLevel.ApprovalLevelKey))
                            {
                                //push to the rejection level.
                                this.approvalEntity.TargetLevel.ApprovalLevelKey = level.ApprovalLevelKey;
                                result += approvalDetail.SaveApproval(ApprovalStatus.Rejected, tmpPrevLevel);
                            }
                            else
                            {
                                // A rejection level equal to the current one, or below 1, replaces
                                // the result with the ineligible-user error, so nothing is saved.
                                result = new Result(0, ResultSeverity.Error, ServerApplication.Strings.LoadLocalString("CurrentUserisIneligible", approvalEntity));
                            }
                        }
                    }
                    else if (status == ApprovalStatus.Rejected)
                    {
                        result += SaveRejection(tmpPrevLevel);
                    }
                    else if (status == ApprovalStatus.Approved)
                    {
                        result += SaveApproval(tmpPrevLevel);
                    }
                    if (result.IsSuccess)
                    {
                        result += this.PerformPostTasks();
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns text only when an early formula decided this instance and the entity is final,
        /// for example "(Rejected by X rule) " where X is the formula's display name; otherwise it
        /// returns an empty string.
        /// </summary>
        public string GetOverridedRuleText()
        {
            string rule = string.Empty;
            if (_overridedRule != null && _overridedRule.HandlerKey > 1)
            {
                if (approvalEntity.ApprovalStatus == ApprovalStatus.Approved || approvalEntity.ApprovalStatus == ApprovalStatus.Rejected)
                {
                    rule = string.Format("({0} by {1} rule) ", approvalEntity.ApprovalStatus.ToString(), _overridedRule.HandlerDisplayName);
                }
            }

            return rule;
        }

        /// <summary>
        /// Runs the rejection formula first and the final-approval formula only when it did not
        /// reject, so rejection wins when both would fire. A decision is written to both the status
        /// argument and the entity, and the deciding formula is kept in _overridedRule. With
        /// neither formula's handler key above 1, the status is left unchanged.
        /// </summary>
        private Result EvaluateEarlyDecision(IApprovalScheme scheme, ref ApprovalStatus status)
        {
            Result result = Result.Success;
            bool rejected = false;
            if (scheme.EarlyRejectionFormula.HandlerKey > 1)
            {
                ServerApplication.LogEntry(ResultSeverity.Informational, "AdvancedApproval::EvaluateEarlyDecision() Calling EarlyRejectionFormula");
                result += ServerApplication.InvokeSpecificEvent<bool>(scheme.EarlyRejectionFormula, ref rejected, this.approvalEntity.GetFormulaParameters());
                if (rejected)
                {
                    status = ApprovalStatus.Rejected;
                    this._overridedRule = scheme.EarlyRejectionFormula;
                    this.ApprovalEntity.ApprovalStatus = ApprovalStatus.Rejected;
                    ServerApplication.LogEntry(ResultSeverity.Informational, "AdvancedApproval::EvaluateEarlyDecision() Rejected");
                }
            }
            bool fullyApproved = false;

            if (result.IsSuccess && !rejected && scheme.EarlyFinalApprovalFormula.HandlerKey > 1)
            {
                ServerApplication.LogEntry(ResultSeverity.Informational, "AdvancedApproval::EvaluateEarlyDecision() Calling EarlyFinalApprovalFormula");

                result += ServerApplication.InvokeSpecificEvent<bool>(scheme.EarlyFinalApprovalFormula, ref fullyApproved, this.approvalEntity.GetFormulaParameters());
                if (fullyApproved)
                {
                    this._overridedRule = scheme.EarlyFinalApprovalFormula;
                    status = ApprovalStatus.Approved;
                    this.ApprovalEntity.ApprovalStatus = ApprovalStatus.Approved;
                    ServerApplication.LogEntry(ResultSeverity.Informational, "AdvancedApproval::EvaluateEarlyDecision() Approved");
                }
            }

            return result;
        }
        private Result SaveApproval(int previousLevel)
        {
            Result result = Result.Success;

            // set the status 
            this.approvalEntity.ApprovalStatus = ApprovalStatus.Approved;
            // Both save helpers reset the target key to 1 on a final decision; Reject treats a
            // rejection level of 1 as final in the same way.
            this.approvalEntity.TargetLevel.ApprovalLevelKey = 1;

            result += approvalDetail.SaveApproval(ApprovalStatus.Approved, previousLevel);
            return result;
        }

        private bool CanProceedReview()
        {
            // True while the entity is neither Approved nor Rejected; because
            // EvaluateEarlyDecision writes to the entity, this turns false after an early
            // decision.
            return !(this.approvalEntity.ApprovalStatus == ApprovalStatus.Approved || this.approvalEntity.ApprovalStatus == ApprovalStatus.Rejected);
        }

        private Result SaveRejection(int previousLevel)
        {
            Result result = Result.Success;

            // set the status 
            this.approvalEntity.ApprovalStatus = ApprovalStatus.Rejected;
            this.approvalEntity.TargetLevel.ApprovalLevelKey = 1;

            result += approvalDetail.SaveApproval(ApprovalStatus.Rejected, previousLevel);
            return result;
        }
        private Result EvaluateApproval(IApprovalLevel initialLevel, ref ApprovalStatus status)
        {
            return this.EvaluateApproval(initialLevel, ref status, false);
        }

        /// <summary>
        /// Unlike EvaluateApproval, this never walks the chain or checks pre-approval: the initial
        /// level either approves, or the entity moves to just the next level.
        /// </summary>
        private Result EvaluateDirectApproval(IApprovalLevel initialLevel, ref ApprovalStatus status)
        {
            Result result = Result.Success;
            IApprovalLevel nextLevel;

            if (initialLevel.CanApprove(this.approvalEntity, false))
            {
                status = ApprovalStatus.Approved;
            }
            else
            {
                result += initialLevel.GetNextLevel(out nextLevel, this.approvalEntity, false);
                this.approvalEntity.TargetLevel.ApprovalLevelKey = nextLevel.ApprovalLevelKey;
            }

            return result;
        }

        private bool CanInstantiate()
        {
            // Either advanced-approval switch enables the class; with neither, the constructor
            // throws the localized NOAdvancedApproval message.
            bool canUse = HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.AdvancedApproval) || HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.AdvancedApprovalAndDemandGeneration);

            if (!canUse)
            {
                throw new Exception(ServerApplication.Strings.LoadLocalString("NOAdvancedApproval", approvalEntity));
            }
            return canUse;
        }

        /// <summary>
        /// Decides whether the chain of levels from initialLevel can finish approval now.
        /// isSubmitting is passed inverted to the initial level's CanApprove and CanPreApprove, and
        /// passed unchanged to GetNextLevel. If the initial level cannot pre-approve, it becomes
        /// the target; otherwise the walk climbs while each level can pre-approve, and the first
        /// level that can approve sets Approved.
        /// </summary>
        private Result EvaluateApproval(IApprovalLevel initialLevel, ref ApprovalStatus status, bool isSubmitting)
        {
            Result result = Result.Success;
            IApprovalLevel nextLevel;
            int evaluations = 0;
            bool fullyApproved = false;
            ServerApplication.LogEntry(ResultSeverity.Informational, string.Format("AdvancedApproval::EvaluateApproval() {0}", isSubmitting ? " (Submitting)" : ""));
            if (initialLevel.CanApprove(this.approvalEntity, !isSubmitting))
            {
                status = ApprovalStatus.Approved;
            }
            else if (initialLevel.CanPreApprove(this.approvalEntity, !isSubmitting))
            {
                result += initialLevel.GetNextLevel(out nextLevel, this.approvalEntity, isSubmitting);
                // A missing next level, or one with key 1 or less, after a pre-approval is an
                // error because there is no level to send the entity to.
                if ((nextLevel != null) && (nextLevel.ApprovalLevelKey > 1))
                {
                    // Example: submitter level 2 pre-approves, so the next level is 3. Level 3
                    // pre-approves but cannot approve, so level 4 is loaded. Level 4 cannot
                    // approve, and the loop then finds it cannot pre-approve, so the target
                    // becomes 4 and the status is unchanged.
                    while (nextLevel.CanPreApprove(this.approvalEntity) && result.IsSuccess)
                    {
                        evaluations++;
                        if (nextLevel.CanApprove(this.approvalEntity))
                        {
                            status = ApprovalStatus.Approved;
                            fullyApproved = true;
                            break;
                        }

                        result += nextLevel.GetNextLevel(out nextLevel, this.approvalEntity, isSubmitting);
                        if (nextLevel.CanApprove(this.approvalEntity))
                        {
                            status = ApprovalStatus.Approved;
                            fullyApproved = true;
                            break;
                        }
                        else if (evaluations > 500)
                        {
                            // Caps the walk so a chain whose levels keep pre-approving cannot loop
                            // forever; TargetLevel is left as it was.
                            return new Result(0, ResultSeverity.Error, "Cannot determine Next Level.");
                        }
                    }
                    if (!fullyApproved)
                    {
                        // Only a walk that ended without approval moves the target; on approval,
                        // TargetLevel is left for the caller to handle.
                        this.approvalEntity.TargetLevel.ApprovalLevelKey = nextLevel.ApprovalLevelKey;
                    }
                }
                else
                {
                    return new Result(0, ResultSeverity.Error, "Cannot determine Next Level.");
                }

            }
            else
            {
                // The initial level could neither approve nor pre-approve, so it becomes the level
                // that must act.
                this.approvalEntity.TargetLevel.ApprovalLevelKey = initialLevel.ApprovalLevelKey;
            }
            ServerApplication.LogEntry(ResultSeverity.Informational, string.Format("AdvancedApproval::EvaluateApproval() Completed.  TargetLevel: {0}", approvalEntity.TargetLevel.ApprovalLevelName));
            return result;
        }
    }
}
