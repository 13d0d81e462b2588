/*
 * Runs the plugin inside a started host and checks what it adds to the Huntress: the game shader
 * on its bundle materials, two named skins, and the accessory bones, DynamicBones and colliders
 * that a skin attaches and the default skin removes. All tests share one HostFixture and so one
 * model, which is why each accessory test ends on Skins[0] and the catalog test restores the real
 * body prefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HoloHuntress.Example;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace HoloHuntress.Tests
{
	// The plugin keeps its state and hooks for the life of the process, so the host starts it once for all tests.
	public class HostFixture
	{
		/// <summary>
		/// Field initializers run in declaration order, so the host starts before the body lookup
		/// below; FindBodyPrefab returns null while the catalog is empty.
		/// </summary>
		public readonly Language Language = Host.Start();
		public readonly GameObject Body = BodyCatalog.FindBodyPrefab("HuntressBody");
		public GameObject Model => Body.GetComponent<ModelLocator>().modelTransform.gameObject;
		/// <summary>
		/// Recomputed on each access and includes inactive renderers; the indices 1, 10 and 11 used
		/// by the tests rely on the hierarchy order this returns.
		/// </summary>
		public Renderer[] Renderers => Model.GetComponentsInChildren<Renderer>(true);
		public SkinDef[] Skins => Model.GetComponent<ModelSkinController>().skins;
		public readonly Transform[] FirstBones;

		public HostFixture()
		{
			// Taken in the constructor, before any test applies a skin, so it records renderer
			// 10's bones as the default skin leaves them.
			FirstBones = ((SkinnedMeshRenderer)Renderers[10]).bones;
		}
	}

	public class PluginTests : IClassFixture<HostFixture>
	{
		/// <summary>
		/// Expected bone names of renderers 1 and 10 with accessories on: each accessory chain sits
		/// right after its parent's existing descendants, so tailBased follows the thighs under
		/// pelvis and the hair chains follow head.
		/// </summary>
		private const string AccessoryBones = "ROOT pelvis thigh.l thigh.r tailBased tail.001 tail.002 tail.003 stomach chest neck head"
			+ " haircontrol hair.001 hair.002 hairsideL hairsideL.001 hairsideL.002 hairsideL.003 hairsideR hairsideR.001 hairsideR.002 hairsideR.003 upper_arm.l upper_arm.r";
		private readonly HostFixture host;

		public PluginTests(HostFixture host)
		{
			this.host = host;
		}

		[Fact]
		public void StartGivesTheBundleMaterialsTheGameShader()
		{
			// Reads a private static field by name, so renaming it in the plugin breaks this test.
			List<Material> materials = (List<Material>)typeof(HoloHuntressPlugin).GetField("materialsWithRoRShader", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			Shader shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();

			Assert.Equal(new[] { "HoloHuntress", "Bun 1" }, materials.Select(material => material.name));
			Assert.All(materials, material => Assert.Same(shader, material.shader));
			Assert.All(host.Skins.Skip(1), skin => Assert.Equal(materials, skin.rendererInfos.Select(info => info.defaultMaterial)));
		}

		[Fact]
		public void SkinsAreAddedToTheHuntress()
		{
			Renderer[] renderers = host.Renderers;

			// The catalog row and the controller must hold the same array object, so the added
			// skins show through both.
			Assert.Same(host.Skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(host.Body)]);
			Assert.Equal(new[] { "HoloHuntressSkin", "HoloHuntressEarsSkin" }, host.Skins.Skip(1).Select(skin => skin.name));
			// Each skin pairs its name token with the suffix its mesh names carry; the ears
			// variant uses "-ears".
			foreach ((SkinDef skin, string token, string suffix) in new[] { (host.Skins[1], "HOLOHUNTRESSSKIN", ""), (host.Skins[2], "HOLOHUNTRESSEARSSKIN", "-ears") })
			{
				Assert.Equal($"WELREVAN_SKIN_{token}_NAME", skin.nameToken);
				Assert.Equal($"{skin.name}Icon", skin.icon.name);
				Assert.Equal(new[] { renderers[10], renderers[1] }, skin.rendererInfos.Select(info => info.renderer));
				Assert.Equal(new[] { $"wolf-final{suffix}", $"BowMesh{suffix}" }, skin.meshReplacements.Select(replacement => replacement.mesh.name));
				Assert.Equal(new[] { renderers[10], renderers[1] }, skin.meshReplacements.Select(replacement => replacement.renderer));
				SkinDef.GameObjectActivation activation = Assert.Single(skin.gameObjectActivations);
				Assert.Same(renderers[11].gameObject, activation.gameObject);
				Assert.False(activation.shouldActivate);
			}
		}

		[Fact]
		public void LanguageNamesTheSkins()
		{
			Assert.Equal("HoloHuntress", host.Language.GetLocalizedStringByToken("WELREVAN_SKIN_HOLOHUNTRESSSKIN_NAME"));
			Assert.Equal("HoloHuntressEars", host.Language.GetLocalizedStringByToken("WELREVAN_SKIN_HOLOHUNTRESSEARSSKIN_NAME"));
		}

		[Fact]
		public void ApplyingASkinAddsTheAccessories()
		{
			foreach (SkinDef skin in host.Skins.Skip(1))
			{
				skin.Apply(host.Model);
				AssertAccessories();
				// Reverting to Skins[0] after each check makes the next skin, and later tests,
				// start from the plain model.
				host.Skins[0].Apply(host.Model);
			}
		}

		[Fact]
		public void SwitchingBackTakesTheAccessoriesOff()
		{
			host.Skins[1].Apply(host.Model);
			host.Skins[0].Apply(host.Model);

			// The default skin must remove every DynamicBone and collider and give both renderers
			// back the bone arrays captured at startup.
			Assert.Empty(host.Model.GetComponentsInChildren<DynamicBone>(true));
			Assert.Empty(host.Model.GetComponentsInChildren<DynamicBoneCollider>(true));
			Assert.All(new[] { host.Renderers[1], host.Renderers[10] }, renderer => Assert.Equal(host.FirstBones, ((SkinnedMeshRenderer)renderer).bones));

			host.Skins[2].Apply(host.Model);
			AssertAccessories();
			host.Skins[0].Apply(host.Model);

			// A second Huntress, as in multiplayer: each model's accessories come off with its own skin only.
			GameObject other = Host.BuildHuntressBody().GetComponent<ModelLocator>().modelTransform.gameObject;
			host.Skins[1].Apply(host.Model);
			host.Skins[1].Apply(other);
			host.Skins[0].Apply(host.Model);
			Assert.Empty(host.Model.GetComponentsInChildren<DynamicBone>(true));
			// Four: one DynamicBone for each accessory, haircontrol, hairsideL, hairsideR and
			// tailBased.
			Assert.Equal(4, other.GetComponentsInChildren<DynamicBone>(true).Length);
			host.Skins[0].Apply(other);
			Assert.Empty(other.GetComponentsInChildren<DynamicBone>(true));
		}

		[Fact]
		public void BodyCatalogInitWarnsAndAddsNoSkinToABrokenHuntress()
		{
			// Each broken body is named HuntressBody so the lookup finds it and fails at a later
			// step: no ModelLocator, no ModelSkinController, or a controller on a model with no
			// renderers.
			GameObject noModelLocator = new GameObject("HuntressBody");
			GameObject noSkinController = new GameObject("HuntressBody");
			noSkinController.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlHuntress").transform;
			GameObject fewRenderers = new GameObject("HuntressBody");
			fewRenderers.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlHuntress").transform;
			fewRenderers.GetComponent<ModelLocator>().modelTransform.gameObject.AddComponent<ModelSkinController>();
			(GameObject body, string warning)[] cases =
			{
				(new GameObject("CommandoBody"), "Failed to add \"{0}\" skin because \"HuntressBody\" doesn't exist"),
				(noModelLocator, "Failed to add \"{0}\" skin to \"HuntressBody\" because it doesn't have \"ModelLocator\" component"),
				(noSkinController, "Failed to add \"{0}\" skin to \"HuntressBody\" because it doesn't have \"ModelSkinController\" component"),
				(fewRenderers, "Failed to add \"{0}\" skin to \"HuntressBody\"\n[Warning:HoloHuntress] Field causing issue: Game Object Activations"),
			};
			TextWriter console = Console.Out;
			try
			{
				foreach ((GameObject body, string warning) in cases)
				{
					StringWriter log = new StringWriter();
					Console.SetOut(log);
					BodyCatalog.SetBodyPrefabs(new[] { body });
					// BodyCatalogInit is invoked directly because MakeAvailable clears its
					// callbacks after running them, so a callback registered at startup never runs
					// again.
					typeof(HoloHuntressPlugin).GetMethod("BodyCatalogInit", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

					foreach (string skinName in new[] { "HoloHuntressSkin", "HoloHuntressEarsSkin" })
					{
						// The last case expects two log lines; newlines are normalized so the "\n"
						// in the expectation matches on any platform.
						Assert.Contains("[Warning:HoloHuntress] " + string.Format(warning, skinName), log.ToString().Replace(Environment.NewLine, "\n"));
					}
					Assert.Empty(BodyCatalog.skins[0]);
				}
			}
			finally
			{
				Console.SetOut(console);
				BodyCatalog.SetBodyPrefabs(new[] { host.Body });
			}
			// The real Huntress still has the default skin plus two; the failed runs added nothing
			// to it.
			Assert.Equal(3, host.Skins.Length);
		}

		private void AssertAccessories()
		{
			Transform model = host.Model.transform;
			foreach ((string accessory, string parent, float damping, string collider) in new[]
			{
				("haircontrol", "head", 0.427f, "chest"),
				("hairsideL", "head", 0.794f, "upper_arm.l"),
				("hairsideR", "head", 0.794f, "upper_arm.r"),
				("tailBased", "pelvis", 0.306f, null),
			})
			{
				Transform instance = RuneFoxMods.Utils.FindChildInTree(model, accessory);
				DynamicBone dynamicBone = instance.gameObject.GetComponent<DynamicBone>();
				Assert.Equal(parent, instance.parent.name);
				Assert.Same(instance, dynamicBone.m_Root);
				Assert.Equal(damping, dynamicBone.m_Damping);
				// tailBased expects no collider, so SingleOrDefault gives null; the other
				// accessories each expect exactly one.
				Assert.Equal(collider, dynamicBone.m_Colliders.SingleOrDefault()?.name);
			}
			Assert.Equal(new[] { "chest", "upper_arm.l", "upper_arm.r" }, host.Model.GetComponentsInChildren<DynamicBoneCollider>(true).Select(collider => collider.name));
			Assert.Single(host.Model.GetComponentsInChildren<DynamicBone>(true), dynamicBone => dynamicBone.name == "haircontrol");
			foreach (Renderer renderer in new[] { host.Renderers[1], host.Renderers[10] })
			{
				Transform[] bones = ((SkinnedMeshRenderer)renderer).bones;
				Assert.Equal(AccessoryBones, string.Join(" ", bones.Select(bone => bone.name)));
				// Every bone must lie under this model, which catches bones still pointing into
				// another hierarchy.
				Assert.All(bones, bone => Assert.True(bone.IsChildOf(model)));
			}
		}
	}
}
