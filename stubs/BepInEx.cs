// Stand-in for BepInEx, the plugin loader that hosts the plugin inside the game: the attribute that marks a plugin,
// its base class and its console log.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.Name = Name;
		}
		public string Name { get; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
		}
		protected ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		private readonly string sourceName;

		public ManualLogSource(string sourceName)
		{
			this.sourceName = sourceName;
		}

		public void LogWarning(object data)
		{
			Log("Warning", data);
		}

		public void LogError(object data)
		{
			Log("Error", data);
		}

		private void Log(string level, object data)
		{
			Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
		}
	}
}
