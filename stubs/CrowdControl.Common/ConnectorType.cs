// Stand-in for the CrowdControl.Common library: only ConnectorType, which 001_ScriptInstance imports.
namespace CrowdControl.Common
{
    public enum ConnectorType
    {
        None
    }
}
