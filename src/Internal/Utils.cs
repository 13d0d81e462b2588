/*
 * FindChildInTree searches breadth-first from root, root included, and returns the shallowest
 * transform with exactly that name, or null when none matches. RemoveCloneNaming strips one
 * trailing "(Clone)", so "mdl(Clone)" becomes "mdl" and other names pass unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RuneFoxMods
{
	public static class Utils
	{
		public static Transform FindChildInTree(Transform root, string name)
		{
			Queue<Transform> queue = new Queue<Transform>();
			queue.Enqueue(root);
			while (queue.Count != 0)
			{
				Transform transform = queue.Dequeue();
				if (transform.name == name)
					return transform;
				for (int i = 0; i < transform.childCount; i++)
				{
					queue.Enqueue(transform.GetChild(i));
				}
			}
			return null;
		}

		public static string RemoveCloneNaming(string name)
		{
			const string clone = "(Clone)";
			return name.EndsWith(clone) ? name.Substring(0, name.Length - clone.Length) : name;
		}
	}
}
