/*
 * Data shapes for device error reports sent as JSON. An ErrorDefinition holds the source, code,
 * level, timestamp and default messages, each with name/value parameters, plus the moment the
 * error was raised. The nested enums supply the string values for levels and trigger moments.
 */
using Harmony.Grounds;
using Harmony.Grounds.Tools;

namespace Companion.ZaldaLor.Payloads
{
  public class ErrorParameter : JSON
  {
    public required string Name { get; set; }
    public required string Value { get; set; }
  }

  public class ErrorDefinition : JSON
  {
    public required int Id { get; set; }
    public required string SourceSerial { get; set; }
    public required string SourceKind { get; set; }
    public required string Code { get; set; }
    public required string Level { get; set; }
    public required DateTime Timestamp { get; set; }
    public required string DefaultFixMessage { get; set; }
    public required string DefaultErrorMessage { get; set; }
    public required List<ErrorParameter> ErrorMessageParams { get; set; }
    public required List<ErrorParameter> FixMessageParams { get; set; }
    public required List<ErrorParameter> LocationParams { get; set; }
    public required string When { get; set; }
    /// <summary>
    /// Nullable, so a fix state that was never set can be told apart from false.
    /// </summary>
    public bool? Fixed { get; set; }

   
    /// <summary>
    /// Level is stored as a string property; these members map to its strings through
    /// EnumStringValue, for example C maps to "fatal".
    /// </summary>
    public enum ErrorLevel {
      [EnumStringValue("recoverable")]
      A,
      [EnumStringValue("standard")]
      B,
      [EnumStringValue("fatal")]
      C, 
      [EnumStringValue("blocking")]
      X
    };
    public enum TriggerMoment {
      [EnumStringValue("Ready")]
      READY, 
      [EnumStringValue("Validating Bench")]
      DURING_WORKBENCH_VALIDATION,
      [EnumStringValue("Running")]
      RUNNING,
      [EnumStringValue("Not Initialized")]
      NOT_INITIALIZED
    };
  };

}
