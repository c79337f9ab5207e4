namespace CodeContractor.FeatureManagement;

public enum Features
{
    SupportAutomaticImportOfUsingsForCSharpScripts,
    UseTypesFromProjectReferences,
    HttpResponseWithFileUseDefaultNetworkCredentials,
    Feat39956_BrowserBindSync,
}
