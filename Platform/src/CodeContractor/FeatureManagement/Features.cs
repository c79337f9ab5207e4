/*
 * Feature flags that RpaFeatureManager reports as on unless the environment variable FEATURE_
 * followed by the member name says false.
 */
namespace CodeContractor.FeatureManagement;

public enum Features
{
    SupportAutomaticImportOfUsingsForCSharpScripts,
    UseTypesFromProjectReferences,
    HttpResponseWithFileUseDefaultNetworkCredentials,
    InteropExcelFormulaActivity,
    CancelLongRunningActivityInteropExcel,
    ProjectHubAgentController,
    TaskSoftStop,
    AgentLogBatch,
    Feat39956_BrowserBindSync,
}
