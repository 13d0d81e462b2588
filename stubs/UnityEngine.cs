// Stand-in for the Unity engine that runs the game: objects, components and the transform tree in memory, an asset
// bundle read from the placeholder text format of src/nixholohuntress, and Addressables for the game's content.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
	public class Object
	{
		private bool destroyed;

		public virtual string name { get; set; }

		public static implicit operator bool(Object obj)
		{
			return obj is not null && !obj.destroyed;
		}

		public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
		{
			GameObject copy = original.Copy();
			copy.name = original.name + "(Clone)";
			copy.transform.SetParent(parent, worldPositionStays);
			return copy;
		}

		/// <summary>
		/// Unlike Unity, which destroys at the end of the frame and takes the children along, this
		/// stub marks only this object destroyed, at once; a destroyed GameObject is detached from
		/// its parent, but its children still test true.
		/// </summary>
		public static void Destroy(Object obj)
		{
			obj.destroyed = true;
			if (obj is GameObject gameObject)
				gameObject.transform.SetParent(null, false);
			else if (obj is Component component)
				component.gameObject.RemoveComponent(component);
		}
	}

	public class GameObject : Object
	{
		private readonly List<Component> components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
			AddComponent<Transform>();
		}

		public Transform transform => (Transform)components[0];
		public bool activeSelf { get; private set; } = true;

		public void SetActive(bool value)
		{
			activeSelf = value;
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type componentType)
		{
			Component component = (Component)Activator.CreateInstance(componentType);
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		public T GetComponent<T>()
		{
			return components.OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// includeInactive is ignored: inactive objects are always included, whereas Unity with
		/// false skips them.
		/// </summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> found = components.OfType<T>().ToList();
			for (int i = 0; i < transform.childCount; i++)
				found.AddRange(transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive));
			return found.ToArray();
		}

		internal void RemoveComponent(Component component)
		{
			components.Remove(component);
		}

		internal GameObject Copy()
		{
			GameObject copy = new GameObject(name) { activeSelf = activeSelf };
			foreach (Component component in components.Skip(1))
			{
				// MemberwiseClone copies fields shallowly, so a copied component's references and
				// arrays still point at the original's objects, whereas Unity's Instantiate remaps
				// references inside the copied hierarchy to the copies.
				Component clone = component.Clone();
				clone.gameObject = copy;
				copy.components.Add(clone);
			}
			for (int i = 0; i < transform.childCount; i++)
				transform.GetChild(i).gameObject.Copy().transform.SetParent(copy.transform, false);
			return copy;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public override string name => gameObject.name;

		internal Component Clone()
		{
			return (Component)MemberwiseClone();
		}
	}

	public class Transform : Component
	{
		private readonly List<Transform> children = new List<Transform>();

		public Transform parent { get; private set; }
		public int childCount => children.Count;

		public Transform GetChild(int index)
		{
			return children[index];
		}

		public void SetParent(Transform parent, bool worldPositionStays)
		{
			this.parent?.children.Remove(this);
			this.parent = parent;
			parent?.children.Add(this);
		}

		public bool IsChildOf(Transform parent)
		{
			for (Transform current = this; current != null; current = current.parent)
			{
				if (current == parent)
					return true;
			}
			return false;
		}
	}

	public class MonoBehaviour : Component
	{
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject, new()
		{
			T instance = new T();
			typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(instance, null);
			return instance;
		}
	}

	public class Renderer : Component
	{
		public Material sharedMaterial;
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Transform[] bones;
		public Mesh sharedMesh;
	}

	public class Material : Object
	{
		public Shader shader;
	}

	public class Shader : Object
	{
	}

	public class Sprite : Object
	{
	}

	public class Mesh : Object
	{
	}

	public class AnimationCurve
	{
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	public static class Debug
	{
		public static void LogWarning(object message)
		{
			Console.WriteLine($"[Warning:Unity Log] {message}");
		}
	}

	public class AssetBundle
	{
		private readonly Dictionary<string, string[]> entries = new Dictionary<string, string[]>();
		private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

		// The first line says what the file is; then one asset a line, a prefab followed by "|" and its chain of bones.
		public static AssetBundle LoadFromStream(Stream stream)
		{
			AssetBundle bundle = new AssetBundle();
			using (StreamReader reader = new StreamReader(stream))
			{
				reader.ReadLine();
				for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
				{
					string[] parts = line.Split('|');
					bundle.entries[parts[0]] = parts.Skip(1).ToArray();
				}
			}
			return bundle;
		}

		public T LoadAsset<T>(string name) where T : Object
		{
			if (!entries.TryGetValue(name, out string[] chain))
				return null;
			if (!loaded.TryGetValue(name, out Object asset))
			{
				string assetName = Path.GetFileNameWithoutExtension(name.Replace('\\', '/'));
				asset = loaded[name] = typeof(T) == typeof(GameObject) ? MakePrefab(assetName, chain) : (Object)Activator.CreateInstance(typeof(T));
				asset.name = assetName;
			}
			return (T)asset;
		}

		private static GameObject MakePrefab(string name, string[] chain)
		{
			GameObject prefab = new GameObject(name);
			Transform bone = prefab.transform;
			foreach (string child in chain)
			{
				Transform next = new GameObject(child).transform;
				next.SetParent(bone, false);
				bone = next;
			}
			return prefab;
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		On
	}
}

namespace UnityEngine.AddressableAssets
{
	public static class Addressables
	{
		private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

		public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object, new()
		{
			// Any key yields an asset here: an unknown key makes a new T named after the key and
			// caches it, where Addressables fails to load a key it does not know.
			if (!assets.TryGetValue(key, out Object asset))
				assets[key] = asset = new T { name = key };
			return new AsyncOperationHandle<T>((T)asset);
		}
	}
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
	public struct AsyncOperationHandle<T>
	{
		private readonly T result;

		public AsyncOperationHandle(T result)
		{
			this.result = result;
		}

		public T WaitForCompletion()
		{
			return result;
		}
	}
}
