/*
 * Starts the host, finds the Huntress body and its model, and prints each skin registered for that
 * body with its localized name. Then it applies every skin after the first, reporting the body
 * renderer's mesh, material, shader and bone count, whether renderer [11] is shown, and any
 * DynamicBone accessories and colliders found under the model.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace HoloHuntress.Example
{
	// Hosts the plugin as BepInEx and the game do, then shows each of its skins on the Huntress.
	public static class Program
	{
		public static void Main()
		{
			Language language = Host.Start();
			GameObject body = BodyCatalog.FindBodyPrefab("HuntressBody");
			GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
			// Skins are looked up by the body's index; skins[0] is treated as the default below.
			SkinDef[] skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)];
			foreach (SkinDef skin in skins)
			{
				Console.WriteLine($"Skin {skin.name}: \"{language.GetLocalizedStringByToken(skin.nameToken)}\"");
			}
			foreach (SkinDef skin in skins.Skip(1))
			{
				Show(skin, model);
				// Re-applying skins[0] after each other skin prints the state that switching back
				// to the default leaves.
				Show(skins[0], model);
			}
		}

		private static void Show(SkinDef skin, GameObject model)
		{
			skin.Apply(model);
			Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
			// The cast relies on Host making renderer [10] a SkinnedMeshRenderer.
			SkinnedMeshRenderer bodyRenderer = (SkinnedMeshRenderer)renderers[10];
			Console.WriteLine();
			Console.WriteLine($"{skin.name} applied:");
			Console.WriteLine($"  body: mesh {bodyRenderer.sharedMesh.name}, material {bodyRenderer.sharedMaterial.name}, shader {bodyRenderer.sharedMaterial.shader.name}, {bodyRenderer.bones.Length} bones");
			Console.WriteLine($"  {renderers[11].name} shown: {renderers[11].gameObject.activeSelf}");
			foreach (DynamicBone dynamicBone in model.GetComponentsInChildren<DynamicBone>(true))
			{
				Console.WriteLine($"  accessory {dynamicBone.name} on {dynamicBone.transform.parent.name}, DynamicBone root {dynamicBone.m_Root.name}");
			}
			foreach (DynamicBoneCollider collider in model.GetComponentsInChildren<DynamicBoneCollider>(true))
			{
				Console.WriteLine($"  collider on {collider.name}");
			}
		}
	}
}
