// Stand-in for MonoMod.RuntimeDetour, the hooks that BepInEx mods use, done for real with Harmony: while a hook is on,
// every call of its method goes to the hook delegate, with an orig delegate that runs the method itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
	public class Hook
	{
		private readonly MethodBase from;
		private readonly Delegate to;

		/// <summary>
		/// Unlike MonoMod, which applies a Hook in its constructor by default, this stub redirects
		/// nothing until Apply is called.
		/// </summary>
		public Hook(MethodBase from, Delegate to)
		{
			this.from = from;
			this.to = to;
		}

		public void Apply()
		{
			HookGen.HookEndpointManager.Add(from, to);
		}
	}
}

namespace MonoMod.RuntimeDetour.HookGen
{
	public static class HookEndpointManager
	{
		private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
		private static readonly MethodInfo prefix = typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic);
		private static readonly Dictionary<MethodBase, Delegate> hooks = new Dictionary<MethodBase, Delegate>();
		[ThreadStatic]
		private static bool callingOrig;

		public static void Add(MethodBase method, Delegate hookDelegate)
		{
			// A second hook on the same method throws at Dictionary.Add here, whereas MonoMod
			// allows several hooks on one method.
			hooks.Add(method, hookDelegate);
			harmony.Patch(method, new HarmonyMethod(prefix));
		}

		public static void Remove(MethodBase method, Delegate hookDelegate)
		{
			if (hooks.TryGetValue(method, out Delegate hook) && hook.Equals(hookDelegate))
			{
				hooks.Remove(method);
				harmony.Unpatch(method, prefix);
			}
		}

		private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
		{
			if (callingOrig)
			{
				callingOrig = false;
				return true;
			}
			Delegate hook = hooks[__originalMethod];
			hook.DynamicInvoke(new[] { MakeOrig(hook, __originalMethod), __instance }.Concat(__args).ToArray());
			return false;
		}

		private static Delegate MakeOrig(Delegate hook, MethodBase method)
		{
			Type origType = hook.Method.GetParameters()[0].ParameterType;
			ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
			Expression arguments = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
			Expression call = Expression.Call(typeof(HookEndpointManager).GetMethod(nameof(CallOrig), BindingFlags.Static | BindingFlags.NonPublic), Expression.Constant(method), arguments);
			return Expression.Lambda(origType, call, parameters).Compile();
		}

		private static void CallOrig(MethodBase method, object[] arguments)
		{
			callingOrig = true;
			method.Invoke(arguments[0], arguments.Skip(1).ToArray());
		}
	}
}
