namespace CodeContractor.FeatureManagement;

public enum Features
{
    SupportAutomaticImportOfUsingsForCSharpScripts,
    UseTypesFromProjectReferences,
    HttpResponseWithFileUseDefaultNetworkCredentials,
    ProjectHubAgentController,
    TaskSoftStop,
    AgentLogBatch,
}
