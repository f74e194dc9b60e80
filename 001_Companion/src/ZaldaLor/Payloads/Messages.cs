/*
 * JSON message types exchanged with the lab platform. GenericMessage carries a Type, an optional
 * device id and free-form Content, and each subclass adds the fields of one kind of message, such
 * as experiment results, pairing checks or log requests. DeviceStatus and the Tool types describe
 * the device and what each of its tools can do.
 */
using System.Text.Json.Nodes;
using Harmony.Grounds;
using Harmony.Grounds.Tools;

namespace Companion.ZaldaLor.Payloads
{
  public class DeviceExperimentMessage : GenericMessage
  {
    public int? LabDeviceId {get;set;}
    public int? ExperimentId {get;set;}
    public string? Result {get;set;}
    public ExperimentDeployedResult? Experiment {get;set;}
    public ActionDetails? Action {get;set;}
    public int? ActionIndex {get;set;}
    public int? ActionStepIndex {get;set;}
    /// <summary>
    /// Typed as object so an error payload of any shape can be attached.
    /// </summary>
    public Object? Errors {get;set;}
  }

  public class DeviceStatus: JSON
  {
    public required string Model { get; set; }
    public required string SerialNumber { get; set; }
    public required string Status { get; set; } //cannot use enum, there are too many status types
    public required string Firmware { get; set; }
    public required string Ip { get; set; }
    public required string Mac { get; set; }
    public required string ConnectionType { get; set; }
    public Object? ExtraProperties { get; set; }
  }

  public class ToolOperation : JSON
  {
    public required string Type { get; set; }
    /// <summary>
    /// Each parameter pairs a name with a value of any type.
    /// </summary>
    public required List<(string, Object)> Parameters { get; set; }
  }

  public class ToolFeature : JSON
  {
    /// <summary>
    /// ProtocolAction.HandledByThisDevice compares this Type with the action's Type.
    /// </summary>
    public required string Type { get; set; }
    public required List<ToolOperation> Operations { get; set; }
  }

  public class Tool : JSON
  {
    /// <summary>
    /// Compared with ProtocolAction.ToolId, while Type is compared with ToolName.
    /// </summary>
    public required string SerialNumber { get; set; }
    public required string Model { get; set; }
    public required string Type { get; set; }
    public required List<ToolFeature> Features { get; set; }
    /// <summary>
    /// These defaults apply when the incoming JSON leaves the fields out.
    /// </summary>
    public bool Removable { get; set; } = false;
    public int Battery { get; set; } = 100;
    public string Firmware { get; set; } = "1.0";
  }

  public class DeviceFeatures : JSON
  {
    public required List<Tool> Tools { get; set; }
  }

  public class GenericMessage : JSON
  {
    /// <summary>
    /// Names the kind of message and is required on every subclass as well.
    /// </summary>
    public required string Type { get; set; }
    public string? DeviceId { get; set; }
    public Object? Content { get; set; }
  }

  public class ZaldaLorMessage : GenericMessage
  {
    public required int LabId {get;set;}
    public required int LabDeviceId {get;set;}
  }

  public class ZaldaLorPairingCheck  : GenericMessage 
  {
    public required string ReplyTo {get;set;}
    public required string Token {get;set;}
  }

  public class ZaldaLorPairingIdentification : GenericMessage 
  {
    public required string Token {get;set;}
    public required int LabId {get;set;}
    public required int LabDeviceId {get;set;}
  }

  public class ZaldaLorGetLogs : GenericMessage 
  {
    public required string LogsUploadURL {get;set;}
  }

}
