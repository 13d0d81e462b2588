/*
 * Sets up in memory what BepInEx and the game provide before the plugin's skins can be shown.
 * Start runs each [BepInPlugin] type of the plugin's assembly as a component, registers a built
 * Huntress body with BodyCatalog, then loads and returns a Language. BuildHuntressBody gives the
 * body a ModelLocator pointing at a model that holds an armature tree and twelve renderer objects.
 * The same renderer list feeds the CharacterModel and a default SkinDef, which is set on a
 * ModelSkinController and applied once so the model starts in its default look.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HoloHuntress.Example
{
	// What BepInEx and the game do around the plugin, as far as its jobs reach.
	public static class Host
	{
		/// <summary>
		/// Space-separated child:parent pairs; each parent must appear before its child (or be
		/// HuntressArmature), because the loop looks the parent up in bones when it makes the
		/// child, so "thigh.l:pelvis" needs pelvis made first.
		/// </summary>
		private const string Armature = "ROOT:HuntressArmature pelvis:ROOT thigh.l:pelvis thigh.r:pelvis stomach:ROOT chest:stomach neck:chest head:neck upper_arm.l:chest upper_arm.r:chest";

		// Starts the plugins, hands the Huntress to the body catalog and loads the language, in the game's order.
		public static Language Start()
		{
			StartPlugins(typeof(HoloHuntressPlugin).Assembly);
			BodyCatalog.SetBodyPrefabs(new[] { BuildHuntressBody() });
			Language language = new Language();
			language.LoadStrings();
			return language;
		}

		// BepInEx's part: each plugin becomes a component, and Unity calls its Start before the first frame.
		private static void StartPlugins(Assembly assembly)
		{
			GameObject manager = new GameObject("BepInEx_Manager");
			foreach (Type type in assembly.GetTypes().Where(type => type.GetCustomAttribute<BepInPlugin>() != null))
			{
				Component plugin = manager.AddComponent(type);
				// Start is called at once, right after AddComponent; a plugin type without a Start
				// method is passed over by the null check.
				type.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
			}
		}

		// The game's Huntress: a body whose model has an armature and twelve renderers, [1] the bow and [10] the body.
		public static GameObject BuildHuntressBody()
		{
			GameObject body = new GameObject("HuntressBody");
			GameObject model = new GameObject("mdlHuntress");
			model.transform.SetParent(body.transform, false);
			body.AddComponent<ModelLocator>().modelTransform = model.transform;

			Dictionary<string, Transform> bones = new Dictionary<string, Transform> { ["HuntressArmature"] = new GameObject("HuntressArmature").transform };
			bones["HuntressArmature"].SetParent(model.transform, false);
			foreach (string[] bone in Armature.Split(' ').Select(bone => bone.Split(':')))
			{
				bones[bone[0]] = new GameObject(bone[0]).transform;
				bones[bone[0]].SetParent(bones[bone[1]], false);
			}

			Shader shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
			List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
			List<SkinDef.MeshReplacement> meshReplacements = new List<SkinDef.MeshReplacement>();
			for (int i = 0; i < 12; i++)
			{
				GameObject rendererObject = new GameObject(i == 1 ? "HuntressBowMesh" : i == 10 ? "HuntressMesh" : "HuntressPart" + i);
				// The armature was added to the model first and holds no renderer, so listing the
				// model's renderers meets these in loop order, which Program relies on for [10]
				// and [11].
				rendererObject.transform.SetParent(model.transform, false);
				Renderer renderer = i == 1 || i == 10 ? rendererObject.AddComponent<SkinnedMeshRenderer>() : rendererObject.AddComponent<Renderer>();
				if (renderer is SkinnedMeshRenderer skinnedMeshRenderer)
				{
					// Skip(1) drops HuntressArmature, the first entry added, so each skinned
					// renderer gets the ten bones from ROOT to upper_arm.r.
					skinnedMeshRenderer.bones = bones.Values.Skip(1).ToArray();
					// Names are built from the object name, e.g. i = 10 gives mesh mdlHuntressMesh
					// and material matHuntressMesh.
					meshReplacements.Add(new SkinDef.MeshReplacement { renderer = renderer, mesh = new Mesh { name = "mdl" + rendererObject.name } });
				}
				rendererInfos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = new Material { name = "mat" + rendererObject.name, shader = shader } });
			}
			model.AddComponent<CharacterModel>().baseRendererInfos = rendererInfos.ToArray();

			SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
			skin.name = "skinHuntressDefault";
			skin.nameToken = "HUNTRESS_DEFAULT_SKIN_NAME";
			skin.rootObject = model;
			skin.rendererInfos = rendererInfos.ToArray();
			skin.meshReplacements = meshReplacements.ToArray();
			skin.gameObjectActivations = new[] { new SkinDef.GameObjectActivation { gameObject = rendererInfos[11].renderer.gameObject, shouldActivate = true } };
			model.AddComponent<ModelSkinController>().skins = new[] { skin };
			skin.Apply(model);
			return body;
		}
	}
}
