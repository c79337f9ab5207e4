/*
 * Implements the run subcommand, which validates the script path, sets up daily NLog logging,
 * prepares the platform and loads the script. It then optionally imports namespaces from the
 * project file that lists the script, fills parameters from JSON, runs the script through
 * ExecutionManager and maps its final Status to an ExitCode. Event handlers write exceptions and,
 * on finish, the top-level context variables to the console. SetDefaultCoderNamespaces reads
 * _logger, so it relies on OnExecuteAsync having set it first.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using BR;
using BR.Engine;
using BR.Logic.Savers;
using CodeContractor.FeatureManagement;
using McMaster.Extensions.CommandLineUtils;
using NLog;
using PIX.FeatureFlags;
using PixRpa.Helpers;
using Robot.Helpers;

namespace Robot.CommandLine;

[Command("run", Description = "Run PIX script.")]
internal sealed class RunOptions
{
	private ILogger? _logger;

	/// <summary>
	/// CommandLineUtils checks Required and FileExists before OnExecuteAsync runs.
	/// </summary>
	[Option(CommandOptionType.SingleValue, Template = "-f|--file"), Required, FileExists]
	internal string FilePath { get; set; }

	/// <summary>
	/// SingleOrNoValue lets a bare --detailLog set this to true.
	/// </summary>
	[Option(CommandOptionType.SingleOrNoValue, Template = "--detailLog")]
	internal bool IsDetailLog { get; set; }
	
	[Option(CommandOptionType.SingleValue, Template = "--logFolder")]
	internal string LogFolderPath { get; set; }

	/// <summary>
	/// A JSON object whose property names match script parameter names.
	/// </summary>
	[Option(CommandOptionType.SingleValue, Template = "-p|--parameters")]
	internal string ScriptParams { get; set; }

	internal async Task<int> OnExecuteAsync(CommandLineApplication app)
	{
		ExecutionManager? exManager = null;
		if (!File.Exists(FilePath))
		{
			Console.Error.WriteLine($"File '{FilePath}' does not exist.");
			return (int)ExitCode.ScriptFileNotFound;
		}

		// ${shortdate} is an NLog layout token, so the file name carries the current date and a
		// new file starts each day.
		string logFileName = "Robot Log ${shortdate}.txt";
		string logFilePath = string.IsNullOrWhiteSpace(LogFolderPath)
			? Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"PIX", "PIX Robot", logFileName)
			: Path.Combine(LogFolderPath, logFileName);
		// Logging must be configured before the logger is fetched, so that the logger writes to
		// the configured targets.
		LogHelper.ConfigureLog(logFilePath);
		_logger = LogManager.GetLogger("RobotLogger");
		ExecutionManagerHelper.PreparePlatformCore();
		var scriptFile = new FileInfo(FilePath);

		var saver = new FileSaver(scriptFile.FullName);
		// A read failure rethrows the saver's exception out of OnExecuteAsync instead of returning
		// an exit code.
		if (!saver.TryRead(out var script, out var scriptReadError))
			throw scriptReadError;

		if (RpaFeatureManager.IsEnabled(CodeContractor.FeatureManagement.Features.SupportAutomaticImportOfUsingsForCSharpScripts))
			SetDefaultCoderNamespaces(script);

		if (!string.IsNullOrWhiteSpace(ScriptParams))
			ExecutionManagerHelper.FillScriptParams(script, ScriptParams);

		// Handlers are attached before StartAsync so the start, exception and finish callbacks
		// reach them.
		exManager = new ExecutionManager();
		exManager.Directory = scriptFile.DirectoryName;
		exManager.OnStart += ExManager_OnStart;
		exManager.OnRuntimeException += ExManager_OnRuntimeException;
		exManager.OnScriptException += ExManager_OnScriptException;
		exManager.OnFinish += ExManager_OnFinish;

		await exManager.StartAsync(script, detailedLog: IsDetailLog);

		// Each known final status maps to its own exit code, and any other status becomes
		// GenericFailure.
		return exManager.Status switch
		{
			Status.Finished => (int)ExitCode.Success,
			Status.StoppedWithException => (int)ExitCode.RuntimerFailure,
			Status.StoppedWithScriptException => (int)ExitCode.ScriptFailure,
			_ => (int)ExitCode.GenericFailure,
		};
	}

	private static void ExManager_OnFinish(ExecutionManager manager)
	{
		// The marker line with the JSON of top-level variables is printed only when the context
		// holds at least one entry.
		if (manager.Context.Count > 0)
		{
			string parameters = ExecutionManagerHelper.CreateSentParameters(manager.Context);

			Console.WriteLine($"------End_params {parameters}");
		}
	}

	private static void ExManager_OnScriptException(ScriptExceptionInfo exceptionInfo)
	{
		var ex = exceptionInfo.Exception;
		Console.WriteLine("Script exception:");
		Console.Error.WriteLine(ex.Message);
		Console.WriteLine(ex.StackTrace);
	}

	private static void ExManager_OnRuntimeException(ScriptExceptionInfo exceptionInfo)
	{
		var ex = exceptionInfo.Exception;
		Console.WriteLine("Runtime exception:");
		Console.WriteLine(ex.Message);
		Console.WriteLine(ex.StackTrace);
	}

	private static void ExManager_OnStart(ExecutionManager manager) { }

	/// <summary>
	/// Scans project files for the first one that lists this script and hands that project's
	/// namespaces to Coder.
	/// </summary>
	[Feature(CodeContractor.FeatureManagement.Features.SupportAutomaticImportOfUsingsForCSharpScripts, true)]
	private void SetDefaultCoderNamespaces(BR.Logic.Script script)
	{
		var directory = new DirectoryInfo(Path.GetDirectoryName(script.Path)!);
		// Case-insensitive matching lets an upper-case .PIXPROJ extension count as well.
		var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
		// Starting the projection enumeration (without materialization, although lazy) at project level
		foreach (var projectItem in
			directory
				.EnumerateToRoot()
				.SelectMany(directory => directory.EnumerateFiles("*.pixproj", options)))
		{
			XDocument document;
			try
			{
				document = XDocument.Load(projectItem.FullName);
			}
			catch (Exception ex) when (ex is System.Xml.XmlException or IOException)
			{
				// Malformed XML or an unreadable file is logged and skipped, while any other
				// exception propagates.
				_logger?.Warn(ex, "Failed to read the project file {ProjectFile}.", projectItem.FullName);
				continue;
			}

			// Project path can be relative, need to be resolved to the full path
			string projectDirectoryPath = projectItem.DirectoryName!;
			// Non-empty Path entries have backslashes turned into the platform separator and are
			// resolved against the project folder; for example, "Scripts\Main.pix" in /work/proj
			// becomes /work/proj/Scripts/Main.pix. That result is then compared with script.Path
			// by exact string equality.
			if (document.Elements(XNames.robotizationProject)
				.Elements(XNames.files)
				.Elements(XNames.projectFileItem)
				.Elements(XNames.path)
				.Where(element => element.Value.Length > 0)
				.Select(element => element.Value.Replace('\\', Path.DirectorySeparatorChar))
				.Select(path => Path.GetFullPath(path, projectDirectoryPath))
				.Contains(script.Path))
			{
				// Empty ProjectNamespaces items are dropped.
				var namespaces =
					document
						.Elements(XNames.robotizationProject)
						.Elements(XNames.projectNamespaces)
						.Elements(XNames.stringArrayItem)
						.Where(element => element.Value.Length > 0)
						.Select(element => element.Value)
						.ToArray();
				Coder.SetNamespaces(namespaces);
				_logger?.Debug("Found {NamespaceCount} namespace(s) in the project {ProjectFile}.", namespaces.Length, projectItem.FullName);
				// Stopping at the first match means the first listing project in enumeration order
				// wins, and because the query is lazy, later directories are never scanned.
				break;
			}
		}
	}

	/// <summary>
	/// XML names of the data-contract project format, where array items use the serialization
	/// arrays namespace.
	/// </summary>
	private static class XNames
	{
		private static readonly XNamespace _rootNamespace = "http://schemas.datacontract.org/2004/07/BR.Logic";
		private static readonly XNamespace _arrays = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";

		internal static readonly XName robotizationProject = _rootNamespace + "RobotizationProject";
		internal static readonly XName files = _rootNamespace + "Files";
		internal static readonly XName projectFileItem = _rootNamespace + "ProjectFileItem";
		internal static readonly XName path = _rootNamespace + "Path";
		internal static readonly XName projectNamespaces = _rootNamespace + "ProjectNamespaces";
		internal static readonly XName stringArrayItem = _arrays + "string";
	}
}
