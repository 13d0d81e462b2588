/*
 * Walks a model's transform tree: flattens it depth-first with each parent before its children,
 * picks the first node whose name contains "armature" in any case, and lists only the skinned
 * renderers directly under the model.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicSkinBuilder
{
	public static class DynamicSkinHelpers
	{
		public static SkinnedMeshRenderer[] GetBaseSkinRenderers(GameObject modelObject)
		{
			return modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true)
				.Where(renderer => renderer.transform.parent == modelObject.transform).ToArray();
		}

		/// <summary>
		/// Returns the slot just past parentBone's descendants in such a list: with [root, a, a1,
		/// b] and a, the scan starts at 2, steps over a1 and returns 3. An absent bone starts the
		/// scan at 0.
		/// </summary>
		public static int FindBoneIndex(Transform parentBone, List<Transform> bones)
		{
			int index = bones.IndexOf(parentBone) + 1;
			while (index < bones.Count && bones[index].IsChildOf(parentBone))
			{
				index++;
			}
			return index;
		}

		public static Transform[] BoneArrayBuilder(Transform root)
		{
			List<Transform> bones = new List<Transform> { root };
			for (int i = 0; i < root.childCount; i++)
			{
				bones.AddRange(BoneArrayBuilder(root.GetChild(i)));
			}
			return bones.ToArray();
		}

		public static Transform GetArmature(GameObject obj)
		{
			return BoneArrayBuilder(obj.transform).FirstOrDefault(transform => transform.name.ToLower().Contains("armature"));
		}
	}
}
