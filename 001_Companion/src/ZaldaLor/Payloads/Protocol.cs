/*
 * Describes an experiment protocol and runs it. A Protocol wraps a ProtocolObject, whose ordered
 * actions each hold steps. ProtocolAction.Execute walks its steps from a remembered position and
 * notifies each step's handler before running it. It stops on failure, pause, cancellation or the
 * last step, so a later call carries on where the previous one stopped. HandledByThisDevice
 * matches an action against the tools a device reports.
 */
using Harmony.Grounds;
using Harmony.Grounds.Tools;

using System.Text.Json.Serialization;

using System.Diagnostics.CodeAnalysis;

namespace Companion.ZaldaLor.Payloads
{
  [UseDynamicConversion(typeof(ProtocolStep))]
  public class ProtocolStep : JSON
  {

    public required string Type {get;set;}
    public required int Index {get;set;}
    public required int EstimatedTime {get;set;}
    /// <summary>
    /// Left out of the JSON, so only step data is serialized.
    /// </summary>
    [JsonIgnore]
    public Client? Handler {get;set;}

    /// <summary>
    /// The base step does nothing and reports success; overrides supply the real work.
    /// </summary>
    virtual public async Task<Result<_>> Execute(References pausedToken, CancellationToken token)
    {
      return await Task.FromResult( Result<_>.Ok(true) );
    }
  }

  [UseDynamicConversion(typeof(ProtocolAction))]
  public class ProtocolAction : JSON
  {
    public enum AutoType
    {
      [EnumStringValue("unknown")]
      UNKNOWN,
      [EnumStringValue("none")]
      NONE,
      [EnumStringValue("partial")]
      PARTIAL,
      [EnumStringValue("auto")]
      AUTO
    };
    public required int Index {get;set;}
    public required string Type {get;set;}
    public required string Operation {get;set;}
    public required string ToolId {get;set;}
    public required string ToolName {get;set;}
    public int? EstimatedTime { get; set; } = 0;
    public AutoType? Automatized { get; set; } = AutoType.UNKNOWN;
    public List<ProtocolStep> Steps {get;set;} = new List<ProtocolStep>();
    /// <summary>
    /// Position of the next step to run. It is kept across Execute calls and is never reset in this
    /// class.
    /// </summary>
    private int m_activeIndex = 0;

    virtual public void BuildSteps(Client client)
    {
      // The default is a single step of type "waitForZaldalor" with index 1 and zero estimated
      // time.
      Steps.Add(new ProtocolStep() { Type = "waitForZaldalor", Index = 1, EstimatedTime = 0});
    }

    public async Task<Result<_>> Execute(References pausedToken, CancellationToken token)
    {
      Result<_> result = Error.AAOK;
      
      if( Steps != null)
      {
        // The loop exits as soon as any condition fails. An action halted by pause or cancellation
        // returns the last success result, not an error.
        while(result.Ok() && pausedToken.TryWaitZero()  && !token.IsCancellationRequested &&  m_activeIndex < Steps.Count )
        {
          if(Steps[m_activeIndex].Handler != null)
          {
            await Steps[m_activeIndex].Handler!.NotifyStepStart( Index, Steps[m_activeIndex].Index);
          }
          result = await Steps[m_activeIndex].Execute(pausedToken, token);
          if(result.Err())
          {
            // This decrement cancels the increment below, so m_activeIndex stays on the failed
            // step and the next Execute runs it again.
            m_activeIndex --; 
            Logger.ERR($"Failure while executing the step {m_activeIndex}, the procedure returned the following result: {result}");
          }
          m_activeIndex++;
        }
      }
      return result;
    }

    public bool HandledByThisDevice(DeviceFeatures features)
    {
      bool ret = false;
      if(features.Tools != null)
      {

        // True when some tool has a Type equal to ToolName, a SerialNumber equal to ToolId, and a
        // feature whose Type equals this action's Type. For example, an action with ToolName
        // "pipette" and Type "dispense" needs that pipette's serial number and a "dispense"
        // feature. Null Tools gives false.
        ret = features.Tools
                      .Where( tool => tool.Type == ToolName && tool.SerialNumber == ToolId && tool.Features.Where( feature => feature.Type == this.Type).Count() > 0 )
                      .Count() > 0;
      }
      return ret;
    }

  }

  public class ProtocolObject : JSON
  {
    public required int Id { set; get; }
    public required int? SetupScenarioId { set; get; }
    public required string Name { set; get; }
    public required bool DebugMode { set; get; }
    public required List<ProtocolAction> Actions { set; get; }
  }

  public class Protocol : JSON
  {
    public required ProtocolObject Experiment { set; get; }
  }

  /// <summary>
  /// Summary of one action sent back to the platform; ProtocolRunner.GetActionDetails builds it
  /// from a ProtocolAction.
  /// </summary>
  public class ActionDetails: JSON
  {
    public required int Index { set; get; }
    public required int EstimatedTime { set; get; }
    public required string Auto { set; get; }

  }

  public class DominoAllocation : JSON
  {
  }

  public class ExperimentDeployedResult : JSON
  {
    public required int Id { set; get; }
    public required int SetupScenarioId { set; get; }
    public required string Name { set; get; }
    public required List<ActionDetails> Actions { set; get; }
    public required List<DominoAllocation> Allocation { set; get; }
    public required bool Result { set; get; }
  }

}
