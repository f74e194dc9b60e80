/*
 * Wraps a list of ErrorDefinition records as one JSON error report.
 */
using Harmony.Grounds;
using Harmony.Grounds.Tools;

namespace Companion.ZaldaLor.Payloads
{

  public class ErrorMessage : JSON
  {
    public List<ErrorDefinition> Errors { get; set; } = new List<ErrorDefinition>();
  }

}
