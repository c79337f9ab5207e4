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
}
