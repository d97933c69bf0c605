// Stand-in for the Office core interop assembly (Microsoft.Office.Core): the enums the app passes to Office.
namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
    }

    public enum MsoAutomationSecurity
    {
        msoAutomationSecurityLow = 1,
        msoAutomationSecurityByUI = 2,
        msoAutomationSecurityForceDisable = 3,
    }

    public enum MsoFileValidationMode
    {
        msoFileValidationDefault = 0,
        msoFileValidationSkip = 1,
    }
}
