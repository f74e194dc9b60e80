/*
 * Lists the kinds of payload the service pushes. Each member carries an EnumStringValue attribute,
 * and that string, read through GetEnumStringValue, is the name used outside the code. Renaming a
 * member therefore keeps its string, while editing an attribute changes what receivers see.
 */

using Harmony.Grounds;
using Harmony.Grounds.Tools;


namespace Companion.ZaldaLor.Payloads
{
    /// <summary>
    /// Enumeration representation of the types of payload pushed by the Service
    /// Its string values are explicit to be sure they won't be changed in the futur
    /// </summary>
    public enum ExperimentPayloadType
    {
        [EnumStringValue("PreDeployResponse")]
        PRE_DEPLOY_RESPONSE,
        [EnumStringValue("DeployResponse")]
        DEPLOY_RESPONSE,
        [EnumStringValue("ActionReturned")]
        ACTION_RETURNED,
        /// <summary>
        /// Unlike its neighbours, this string differs from the member name: it carries a "Request"
        /// suffix.
        /// </summary>
        [EnumStringValue("StartActionRequest")]
        START_ACTION,
        [EnumStringValue("ActionStepStarted")]
        ACTION_STEP_STARTED,
        [EnumStringValue("NewError")]
        NEW_ERROR,
        [EnumStringValue("PauseResponse")]
        PAUSE_RESPONSE,
        [EnumStringValue("AbortResponse")]
        ABORT_RESPONSE,
        [EnumStringValue("ResumeResponse")]
        RESUME_RESPONSE,
        [EnumStringValue("EndResponse")]
        END_RESPONSE,
    }
}
