/*
 * Adds one analysis step to a protocol action and, when that step runs, queues a fixed batch file
 * on the instrument controller. LCMSAction.BuildSteps appends a TriggerStep only for a
 * ControllerZaldalor client and stores that client as the step's Handler. TriggerStep.Execute later
 * casts that Handler back to reach the controller's Enqueue. On an enqueue failure it both logs
 * and raises an error definition to the platform, and it still returns the failed Result.
 */
using System.Runtime.CompilerServices;


using Companion.ZaldaLor.Payloads;

using Harmony.Grounds;
using Harmony.Grounds.FileSystem;
using Harmony.Grounds.Tools;

namespace Companion.MassLynx
{
    

    /// <summary>
    /// This class represents an action on the MassLynx controller
    /// It only contains one step : starting the analysis
    /// </summary>
    [JSONSubtype("type", "lcmsAnalysis")]
    public class LCMSAction : ProtocolAction
    {
        /// <summary>
        /// The duration of the experiment, in seconds
        /// </summary>
        public required int DurationValue { get; set; }

        /// <summary>
        /// Any other client type gets no step and no added time, so the action ends up with no
        /// steps.
        /// </summary>
        public override void BuildSteps(ZaldaLor.Client client)
        {
            // We add a step only if the client is controller one
            if (client is ControllerZaldalor controller)
            {
                // Index is 1-based: with two steps already in Steps, this one gets 3.
                Steps.Add(new TriggerStep() { Type = "startMassLynxAnalysis", EstimatedTime = 30, Index = Steps.Count + 1, Handler = client });
                // A null EstimatedTime counts as 0, so the first call gives 30. Each further call
                // adds another step and another 30.
                EstimatedTime = EstimatedTime.GetValueOrDefault() + 30;
            }
        }

    }

    /// <summary>
    /// This class represents an action step
    /// It contains only the barebones of what is expected from the client to be filled
    /// </summary>
    [JSONSubtype("type", "startMassLynxAnalysis")]
    class TriggerStep : ProtocolStep
    {

        /// <summary>
        /// Execute the action once the step is no longer paused
        /// </summary>
        /// <param name="pausedToken">The references waited on while the step is paused</param>
        /// <param name="token">The cancellation token of the execution</param>
        /// <returns>The result of the execution, wether it's good or bad</returns>
        public override async Task<Result<_>> Execute(References pausedToken, CancellationToken token)
        {
            // This stays the returned result when the pause wait fails or the token is cancelled,
            // in which case nothing is enqueued.
            Result<_> result = Error.AAERROR;

            if (Handler is ControllerZaldalor controller)
            {
                if (pausedToken.TryWaitZero() && !token.IsCancellationRequested)
                {
                    // The fix message below names the same root folder, so change both together.
                    File batchToStart = new File(@"C:\automatizationTest2.spl");//the folder will depend of the installation of MassLynx
                    // The assignment means the enqueue Result, success or failure, becomes the
                    // step's return value.
                    if ((result = ((IController)controller).Enqueue(batchToStart)).Err())
                    {
                        Logger.ERR($"Failure while starting the LC/MS action on MassLynx, the procedure returned the following result: {result}");
                        // Id 801 matches the tail of Code "10A801". Timestamp is local time, not
                        // UTC.
                        controller.ThrowError(new ErrorDefinition()
                        {
                            Id = 801,
                            SourceSerial = controller.SerialNumber,
                            SourceKind = "MassLynx",
                            Code = "10A801",
                            Level = ErrorDefinition.ErrorLevel.B.GetEnumStringValue(),
                            Timestamp = DateTime.Now,
                            DefaultErrorMessage = "Faillure in starting the MassLynx action",
                            DefaultFixMessage = "Please check that AutoLynx and MassLynx are properly running and that the batch file is present in "+@"C:\",
                            ErrorMessageParams = new List<ErrorParameter>(),
                            FixMessageParams = new List<ErrorParameter>(),
                            LocationParams = new List<ErrorParameter>(),
                            When = ErrorDefinition.TriggerMoment.RUNNING.GetEnumStringValue()
                        });

                    }
                }
            }

            else
            {
                // This covers a Handler that is null or any type other than ControllerZaldalor.
                Logger.ERR("No valid handler for step [" + Type + "], this should never happen !");
                result = Error.AAERROR_NOT_INITIALIZED;
            }


            // No real asynchronous work happens, so the returned task is already complete.
            return await Task.FromResult(result);
        }



    }

}
