/*
 * Entry point that registers platform services in the Splat locator and makes sure the first
 * argument is a declared subcommand, prepending run otherwise. It then hooks the registered
 * assembly resolver, if any, and hands the arguments to CommandLineUtils with RobotOptions as the
 * root command.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Activities.Interactive;
using Activities.Web.Core.Extensions;
using BR.Core;
using BR.Core.ScriptEnvironment;
using BR.Extensions;
using Desktop.Core.Extensions;
using Images.Core.Extensions;
using McMaster.Extensions.CommandLineUtils;
using PixRpa.Assemblies;
using Splat;
using Robot.CommandLine;

namespace Robot;

internal class Program
{
	private const string DefaultCommand = "run";

	private static Task<int> Main(string[] args)
	{
		// One instance backs both IRunModeGetter and IRunModeSetter, so reads see what was set.
		var scriptVariantEnvironment = new ScriptVariantEnvironment();
		Locator
			.CurrentMutable
			.RegisterFingerprint()
			.RegisterFileSystem()
			.RegisterXdo()
			.RegisterBlockInputProvider()
			.RegisterKeyboardEmulator()
			.RegisterMouseEmulator()
			.RegisterVirtualScreen()
			.RegisterImageMatcher()
			.BuildsDesktopSplatRegistrations()
			.RegisterWebHostMessageServices()
			.RegisterLazySingletonAnd<IRunModeGetter>(() => scriptVariantEnvironment)
			.RegisterLazySingletonAnd<IRunModeSetter>(() => scriptVariantEnvironment)
			.RegisterLazySingletonAnd<IMessage<MessageBox>>(() => new Interactive.WPF.MessageBox())
			.RegisterLazySingletonAnd<IMessage<InputBox>>(() => new Interactive.WPF.InputBox());

		// If command is not specified, than add a default command which is run. This shortens command
		// when running agent.
		if (args.Length > 0)
		{
			// Commands match case-insensitively, so "RUN" counts as declared.
			var comparer = StringComparer.OrdinalIgnoreCase;
			var contains = false;
			var commands = GetDeclaredCommands();
			foreach (var command in commands)
			{
				if (comparer.Equals(command, args[0]))
				{
					contains = true;
					break;
				}
			}

			// An unknown first argument is shifted right behind run; for example, "-f a.pix"
			// becomes "run -f a.pix".
			if (!contains)
			{
				string[] newArgs = new string[args.Length + 1];
				newArgs[0] = DefaultCommand;
				args.CopyTo(newArgs, 1);
				args = newArgs;
			}
		}
		else
		{
			args = new[] { DefaultCommand };
		}

		// This lookup depends on the registrations above having run first.
		var assemblyResolveService = Locator.Current.GetService<IAssemblyLoadContextService>();
		if (assemblyResolveService is not null)
			AppDomain.CurrentDomain.AssemblyResolve += assemblyResolveService.AssemblyResolver;

		return CommandLineApplication.ExecuteAsync<RobotOptions>(args);
	}

	/// <summary>
	/// Collects the Name of every type in this assembly that carries CommandAttribute, such as run
	/// from RunOptions.
	/// </summary>
	private static string[] GetDeclaredCommands()
	{
		var types = typeof(Program).Assembly.GetTypes();
		List<string> commands = new();
		foreach (var type in types)
		{
			var attribute = type.GetCustomAttribute<CommandAttribute>();
			if (attribute is not null)
			{
				commands.Add(attribute.Name);
			}
		}

		return commands.ToArray();
	}
}
