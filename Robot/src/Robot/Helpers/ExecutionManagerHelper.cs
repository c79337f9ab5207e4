/*
 * Static helpers used by RunOptions for the platform, script parameters and end-of-run output.
 * PreparePlatformCore must run before the script is read. FillScriptParams copies JSON values into
 * matching script parameters, converting each one by its declared type. CreateSentParameters turns
 * the top-level context variables into JSON for the finish output.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.Loader;
using BR;
using BR.Core;
using BR.Engine;
using BR.Extensions;
using BR.Logic;
using CodeContractor.FeatureManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PIX.FeatureFlags.Extensions;
using Robot.SerializationTypes;

namespace Robot.Helpers;

internal static class ExecutionManagerHelper
{
	internal static void PreparePlatformCore()
	{
		// Touching PackUriHelper.UriSchemePack runs PackUriHelper's static initialisation, which
		// registers the pack URI scheme; the Equals result is discarded.
		if (!UriParser.IsKnownScheme("pack"))
			PackUriHelper.UriSchemePack.Equals("pack");

		ActivityManager.Reload(false);
		AssemblyLoadContext.Default.AllowResolvingFromAssemblyDirectory(typeof(Program).Assembly);

		// The second reload with true happens only under this feature and after assembly-directory
		// resolving is enabled.
		if (RpaFeatureManager.Default.IsEnabled(Features.UseTypesFromProjectReferences))
		{
			ActivityManager.Reload(true);
		}
	}

	internal static void FillScriptParams(Script script, string scriptParamsJson)
	{
		// Each top-level property's value token is taken, and its Path equals the property name;
		// for example, {"count": 3} yields a token with Path "count".
		var parameters = JObject.Parse(scriptParamsJson).Children().Values();

		// An empty JSON object leaves every parameter unchanged.
		if (!parameters.Any())
			return;

		// Parameters with no matching property keep their current value.
		foreach (var param in script.Params)
		{
			foreach (var value in parameters)
			{
				if (value.Path == param.Name)
				{
					if (param.Type == typeof(System.Collections.Generic.List<object>))
					{
						param.Value = value.Values().ToArray().Values().Select(c => (object)c).ToList();
						break;
					}
					if (param.Type == typeof(System.Collections.Generic.List<int>))
					{
						// Each element is parsed from its text, so a non-integer element throws
						// FormatException.
						param.Value = value.Values().ToArray().Values().Select(c => int.Parse(c.ToString())).ToList();
						break;
					}
					if (param.Type == typeof(System.Collections.Generic.List<string>))
					{
						param.Value = value.Values().ToArray().Values().Select(c => c.ToString()).ToList();
						break;
					}
					else if (param.Type == typeof(int))
					{
						param.Value = value.Value<int>(); break;
					}
					else if (param.Type == typeof(string))
					{
						param.Value = value.Value<string>(); break;
					}
					else if (param.Type == typeof(bool))
					{
						param.Value = value.Value<bool>(); break;
					}
					// Any other declared type receives the token's ToString text.
					param.Value = value.ToString(); break;
				}
			}
		}
	}

	internal static string CreateSentParameters(Context? managerContext)
	{

		FinishedScriptParameters parameters = new FinishedScriptParameters();
		// Only Level 0 entries are sent; a null Value becomes "null" and a null Type becomes
		// "object", so an int variable holding 5 is sent with Value "5".
		parameters.ScriptParameters = (from p in managerContext where p.Level == 0 select new ComplexTaskParameters() { Name = p?.Name, Value = p?.Value?.ToString() ?? "null", DataType = p?.Type?.ToString() ?? "object" }).ToList();
		return JsonConvert.SerializeObject(parameters);
	}
}
