using System;
using System.Threading;
using Splat;
namespace Splat
{
	internal static class SplatRegistrations
	{
		/// <summary>
		/// Registers a type as a singleton under an interface type.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void Register<TInterface, TConcrete>()
			where TInterface : class
			where TConcrete : class, TInterface
		{
		}

		/// <summary>
		/// Registers <c>TConcrete</c> with interface <c>TInterface</c> in the optional contract <c>contract</c>.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void Register<TInterface, TConcrete>(string contract)
			where TInterface : class
			where TConcrete : class, TInterface
		{
		}

		/// <summary>
		/// Registers a type as a singleton under an interface type.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void RegisterLazySingleton<TInterface, TConcrete>()
			where TInterface : class
			where TConcrete : class, TInterface
		{
		}

		/// <summary>
		/// Registers a type as a singleton under an interface type.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void RegisterLazySingleton<TInterface, TConcrete>(LazyThreadSafetyMode mode)
			where TInterface : class
			where TConcrete : class, TInterface
		{
		}

		/// <summary>
		/// Registers <c>TConcrete</c> with interface <c>TInterface</c> in the optional contract <c>contract</c>.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void RegisterLazySingleton<TInterface, TConcrete>(string contract)
			where TInterface : class
			where TConcrete : class, TInterface
		{
		}

		/// <summary>
		/// Registers <c>TConcrete</c> with interface <c>TInterface</c> in the optional contract <c>contract</c>.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void RegisterLazySingleton<TInterface, TConcrete>(string contract, LazyThreadSafetyMode mode)
			where TInterface : class
			where TConcrete : class, TInterface
		{
		}

		/// <summary>
		/// Registers <c>T</c> as its own concrete class.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void Register<T>()
			where T : class
		{
		}

		/// <summary>
		/// Registers <c>T</c> as its own concrete class.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void Register<T>(string contract)
			where T : class
		{
		}

		/// <summary>
		/// Registers <c>T</c> as its own concrete class as singleton.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void RegisterLazySingleton<T>()
			where T : class
		{
		}

		/// <summary>
		/// Registers <c>T</c> as its own concrete class as singleton.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void RegisterLazySingleton<T>(string contract)
			where T : class
		{
		}

		/// <summary>
		/// Registers a constant instance as a singleton.
		/// This method should typically be called last.
		/// Note: T must be a reference type,
		/// as setting constants on value types is not supported.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void RegisterConstant<T>(T instance)
			where T : class
		{
			Locator.CurrentMutable.RegisterConstant(instance);
		}

		/// <summary>
		/// Registers a constant instance as a singleton in the contract <c>contract</c>.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void RegisterConstant<T>(T instance, string contract)
			where T : class
		{
			Locator.CurrentMutable.RegisterConstant(instance, contract);
		}

		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void SetupIOC()
		{
			SetupIOCInternal(Locator.GetLocator());
		}

		[System.CodeDom.Compiler.GeneratedCode("Splat.SourceGenerator", "14.8.15.60607")]
		public static void SetupIOC(IDependencyResolver resolver)
		{
			SetupIOCInternal(resolver);
		}
		
		private static void SetupIOCInternal(IDependencyResolver resolver)
		{
			
		}
	}

	/// <summary>
	/// This Attribute is used to annotate properties that should be injected as dependence by <c>DependencyResolverMixins.RegisterConstant</c>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	internal class DependencyInjectionPropertyAttribute : Attribute
	{
	}

	/// <summary>
	/// This Attribute is used to annotate constructors that should be used be <c>DependencyResolverMixins.RegisterConstant</c>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Constructor)]
	internal class DependencyInjectionConstructorAttribute : Attribute
	{
	}
}
