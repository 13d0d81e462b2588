// Stand-in for Risk of Rain 2, the game that the plugin adds its skins to: the skin definition and how it is applied,
// the parts of a character's model that skins touch, the body catalog and the language table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
	public class SkinDef : ScriptableObject
	{
		public Sprite icon;
		public string nameToken;
		public GameObject rootObject;
		public SkinDef[] baseSkins;
		public UnlockableDef unlockableDef;
		public GameObjectActivation[] gameObjectActivations;
		public CharacterModel.RendererInfo[] rendererInfos;
		public MeshReplacement[] meshReplacements;
		public MinionSkinReplacement[] minionSkinReplacements;
		public ProjectileGhostReplacement[] projectileGhostReplacements;

		public struct GameObjectActivation
		{
			public GameObject gameObject;
			public bool shouldActivate;
		}

		public struct MeshReplacement
		{
			public Renderer renderer;
			public Mesh mesh;
		}

		public struct MinionSkinReplacement
		{
		}

		public struct ProjectileGhostReplacement
		{
		}

		// The game finalizes the skin here; the stand-in has nothing to finalize.
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Awake()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Apply(GameObject modelObject)
		{
			foreach (CharacterModel.RendererInfo rendererInfo in rendererInfos)
				rendererInfo.renderer.sharedMaterial = rendererInfo.defaultMaterial;
			foreach (MeshReplacement meshReplacement in meshReplacements)
				((SkinnedMeshRenderer)meshReplacement.renderer).sharedMesh = meshReplacement.mesh;
			foreach (GameObjectActivation activation in gameObjectActivations)
				activation.gameObject.SetActive(activation.shouldActivate);
		}
	}

	public class UnlockableDef : ScriptableObject
	{
	}

	public class CharacterModel : MonoBehaviour
	{
		public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

		public struct RendererInfo
		{
			public Renderer renderer;
			public Material defaultMaterial;
			public ShadowCastingMode defaultShadowCastingMode;
			public bool ignoreOverlays;
		}
	}

	public class ModelLocator : MonoBehaviour
	{
		public Transform modelTransform;
	}

	public class ModelSkinController : MonoBehaviour
	{
		public SkinDef[] skins = Array.Empty<SkinDef>();
	}

	public enum BodyIndex
	{
	}

	public class ResourceAvailability
	{
		private bool available;
		private Action onAvailable;

		public void CallWhenAvailable(Action callback)
		{
			if (available)
				callback();
			else
				onAvailable += callback;
		}

		public void MakeAvailable()
		{
			available = true;
			onAvailable?.Invoke();
			onAvailable = null;
		}
	}

	public static class BodyCatalog
	{
		public static ResourceAvailability availability = new ResourceAvailability();
		public static SkinDef[][] skins = Array.Empty<SkinDef[]>();
		private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

		public static GameObject FindBodyPrefab(string bodyName)
		{
			return bodyPrefabs.FirstOrDefault(bodyPrefab => bodyPrefab.name == bodyName);
		}

		public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
		{
			return (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
		}

		// The game's catalog init: the body prefabs, each body's skins from its model, then the catalog is available.
		public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
		{
			bodyPrefabs = newBodyPrefabs;
			skins = bodyPrefabs.Select(bodyPrefab => bodyPrefab.GetComponent<ModelLocator>()?.modelTransform?.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
			availability.MakeAvailable();
		}
	}

	public class Language
	{
		private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

		// The game reads its language files here; the stand-in has none.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LoadStrings()
		{
		}

		public void SetStringByToken(string token, string localizedString)
		{
			strings[token] = localizedString;
		}

		public string GetLocalizedStringByToken(string token)
		{
			return strings.TryGetValue(token, out string localizedString) ? localizedString : token;
		}
	}
}
