/*
 * Pairing data: the stored authentication token with its connection details, login credentials,
 * and the platform's response to a pairing request.
 */
using Harmony.Grounds;
using Harmony.Grounds.Tools;

namespace Companion.ZaldaLor.Payloads
{
	public class AuthenticationToken : JSON
	{
    public int? LabId {get;set;} = null;
    public int? LabDeviceId {get;set;} = null;
    public string Host {get;set;} = string.Empty;
    public int Port {get;set;} = 5671;
    public string Token {get;set;} = string.Empty;
    public string SerialNumber {get;set;} = string.Empty;
    public string Model {get;set;} = string.Empty;

    /// <summary>
    /// Both ids must be set and the token must be non-empty. Host, Port, serial number and model
    /// are not checked, so a token with an empty Host still passes.
    /// </summary>
    public bool IsValid()
    {
      return LabId != null && LabDeviceId != null && Token.Length > 0;
    }    
  }

  public class Credentials : JSON
  {
    public required string UserName {get;set;}
    public required string Password {get;set;}
  }
  public class PairingResponse: JSON
  {
    public required int UserId {get;set;}
    public required string Token {get;set;}
    public required string SerialNumber {get;set;}
    public required string Host {get;set;}
    public required string Model {get;set;}
  }


}
