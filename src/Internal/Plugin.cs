/*
 * Adds two extra skins to the game's Huntress body and attaches physics-driven accessory prefabs
 * to any model wearing one of them. Start loads an embedded asset bundle and hooks SkinDef.Apply
 * and Language.LoadStrings. It also builds the static ModificationList templates, while a
 * BodyCatalog callback creates the two SkinDefs and records them in SkinDefs by name token.
 * Whenever a skin is applied, SkinDefApply compares the skin token with SkinDefs. It then
 * instantiates cloned templates onto the model, recording them in ModifiedObjects, or tears down a
 * model's recorded accessories when a foreign skin replaces them. Removal relies on the bone
 * indices and instances stored on each clone at apply time.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using DynamicSkinBuilder;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RuneFoxMods;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HoloHuntress
{
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	public class HoloHuntressPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Identity passed to the BepInPlugin attribute above; BepInEx uses the GUID to identify
		/// this plugin.
		/// </summary>
		private const string PluginGuid = "com.Welrevan.HoloHuntress";
		private const string PluginName = "HoloHuntress";
		private const string PluginVersion = "1.0.0";

		/// <summary>
		/// Used as the nameToken of each created skin, as the SkinDefs key, as
		/// Modification.parentSkinToken and as the language token given a display string.
		/// </summary>
		private const string WELREVAN_SKIN_HOLOHUNTRESSSKIN_NAME = "WELREVAN_SKIN_HOLOHUNTRESSSKIN_NAME";
		private const string WELREVAN_SKIN_HOLOHUNTRESSEARSSKIN_NAME = "WELREVAN_SKIN_HOLOHUNTRESSEARSSKIN_NAME";

		/// <summary>
		/// Filled only by the two ...SkinAdded methods; SkinDefApply treats a skin as this plugin's
		/// exactly when its nameToken is a key here.
		/// </summary>
		public static Dictionary<string, SkinDef> SkinDefs = new();
		/// <summary>
		/// Shared templates, never instantiated directly: each application works on a Clone so
		/// per-model state is written to the copy.
		/// </summary>
		private static List<Modification> ModificationList = new();
		/// <summary>
		/// Maps each model GameObject that currently carries accessories to the record needed to
		/// undo them. Keys can become destroyed Unity objects, which RemoveInvalidModelObjects
		/// prunes.
		/// </summary>
		private static Dictionary<GameObject, AppliedModifications> ModifiedObjects = new();
		/// <summary>
		/// Collects every bundle material whose shader LoadMaterialsWithReplacedShader swapped.
		/// </summary>
		private static readonly List<Material> materialsWithRoRShader = new List<Material>();

		/// <summary>
		/// Hook body wrapped around SkinDef.Apply. There are three cases: a foreign skin on a
		/// tracked model clears its accessories; a plugin skin on an untracked model applies them;
		/// a plugin skin on a model that is already tracked changes nothing, so switching between
		/// the two plugin skins keeps the first set.
		/// </summary>
		private static void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
		{
			// The original runs first so the skin's own meshes, materials and activations are in
			// place before accessories are added on top.
			orig(self, modelObject);
			RemoveInvalidModelObjects();
			
			// Leaves modifications null when the model has never received accessories.
			ModifiedObjects.TryGetValue(modelObject, out var modifications);
			try
			{
				if (!SkinDefs.TryGetValue(self.nameToken, out SkinDef skin))
				{
					if (modifications != null)
						ClearSkinModifications(modelObject, modifications);
					return;
				}
				// The entry is registered before applying, so a later foreign skin clears whatever
				// was recorded, even if applying threw partway through.
				if (modifications == null)
				{
					modifications = new AppliedModifications();
					ModifiedObjects.Add(modelObject, modifications);
					ApplySkinModifications(self, modelObject, modifications);
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and swallowed, so the original skin application still
				// stands.
				InstanceLogger.LogWarning("An error occured while adding accessories to a skin");
				InstanceLogger.LogError(ex);				
			}
		}

		/// <summary>
		/// Unity's bool conversion is false for destroyed GameObjects. ToList copies the keys first
		/// because removing from a dictionary while enumerating it throws.
		/// </summary>
		private static void RemoveInvalidModelObjects()
        {
			foreach (var modelObject in ModifiedObjects.Keys.Where(el => !el).ToList())
            {
				ModifiedObjects.Remove(modelObject);
            }
        }

		/// <summary>
		/// Base-model modifications are popped in reverse order of insertion so each stored
		/// boneIndex is valid again when it is removed. If A inserted 2 bones at 5 and then B
		/// inserted 3 at 2, A's bones sit at 8 until B is removed, which puts them back at 5.
		/// </summary>
		private static void ClearSkinModifications(GameObject modelObject, AppliedModifications modifications)
        {
			while(modifications.BaseModelModifications.Count != 0)
            {
				Modification modification = modifications.BaseModelModifications.Pop();
				clearModification(modification,modelObject,modifications);
            }
			// Every modification is also in OtherModifications, including those just popped, and
			// clearModification removes its argument from it. Each pass therefore shrinks the list
			// by its first element until it is empty.
			while (modifications.OtherModifications.Count != 0)
			{
				clearModification(modifications.OtherModifications[0], modelObject, modifications);
			}

			// Dropping the entry lets a later plugin skin application rebuild accessories from
			// scratch.
			ModifiedObjects.Remove(modelObject);
        }

		/// <summary>
		/// Applies every template whose parentSkinToken equals this skin's token, in
		/// ModificationList order. That order decides bone insertion order and therefore the
		/// reverse order used to clear them.
		/// </summary>
		private static void ApplySkinModifications(SkinDef skindef, GameObject modelObject, AppliedModifications modifications)
		{			
			CharacterModel characterModel = modelObject.GetComponent<CharacterModel>();

			LastModelObject = modelObject;

			foreach (Modification modification in ModificationList)
            {
				  if(modification.parentSkinToken == skindef.nameToken)    ApplyModification(modelObject, characterModel,modification.Clone(),modifications);
            }
		}

		/// <summary>
		/// Instantiates one cloned modification onto the model, rigs it to the model's bones,
		/// optionally adds DynamicBone physics, and registers its skinned renderers with the
		/// CharacterModel. The parent bone is found by name anywhere under the model.
		/// </summary>
		private static void ApplyModification(GameObject modelObject, CharacterModel characterModel,Modification modification, AppliedModifications modifications)
        {
			string parent_name = modification.parentname;
			Transform parent_child = Utils.FindChildInTree(modelObject.transform, parent_name);
			GameObject instance;
			// Base-model path: the prefab's own bones are spliced into the bone array shared by
			// the model's base skin renderers, so the accessory deforms with the body skeleton.
			if (modification.affectsbasemodel)
			{
				// Passing false keeps the prefab's local transform relative to the parent bone
				// instead of preserving its world position.
				instance = modification.instance
				 = GameObject.Instantiate(modification.prefab, parent_child, false);
				modification.instance.name =
					Utils.RemoveCloneNaming(modification.instance.name);
				modification.inst_armature = modification.instance;


				var target = DynamicSkinHelpers.GetBaseSkinRenderers(modelObject);
				// The first base renderer's bones are taken as the shared array, and the merged
				// result is written back to every base renderer so all of them stay consistent.
				var bonelist = target[0].bones.ToList();

				var index = DynamicSkinHelpers.FindBoneIndex(parent_child, bonelist);
				var newbones = DynamicSkinHelpers.BoneArrayBuilder(modification.instance.transform);
				bonelist.InsertRange(index, newbones);
				// Index and count are kept on the clone so clearModification can cut exactly this
				// span out again.
				modification.boneIndex = index;
				modification.boneCount = newbones.Length;
				foreach (var skin in target)
				{
					skin.bones = bonelist.ToArray();
				}

				modifications.BaseModelModifications.Push(modification);
			}
			else
			{
				// Other path: the prefab stays under the model root while only its armature is
				// moved under the parent bone, so the bones follow the body while the meshes stay
				// under the instance.
				instance = modification.instance
				 = GameObject.Instantiate(modification.prefab, modelObject.transform, false);
				instance.name = Utils.RemoveCloneNaming(instance.name);


				var armature = DynamicSkinHelpers.GetArmature(instance);

				armature.transform.SetParent(parent_child, false);
				modification.inst_armature = armature.gameObject;
			}
			modification.instance = instance;
			

			// Rebuilds a DynamicBone from the plain data. Colliders are added to the model's own
			// bones by name, and the root and exclusions are looked up inside the instantiated
			// armature.
			if (modification.dynamicBoneData != null)
			{
				DynamicBone dynamicBone = modification.inst_dynamicBone = modification.instance.AddComponent<DynamicBone>();

				var dynamic_bone_data = modification.dynamicBoneData;

				List<DynamicBoneCollider> dbcolliders = new List<DynamicBoneCollider>();
				// A fresh list is assigned because Clone is shallow and would otherwise share the
				// template's list with every model.
				modification.inst_DB_colliders = dbcolliders;
				Transform rootcopy;
				foreach (DynamicBoneColliderData dbcollider in dynamic_bone_data.m_Colliders)
				{
					Transform copy_child = Utils.FindChildInTree(modelObject.transform, dbcollider.m_parent_name);
					// These colliders live on the character's bones rather than on the instance,
					// so they are tracked here for clearModification to destroy.
					DynamicBoneCollider dbc = copy_child.gameObject.AddComponent<DynamicBoneCollider>();
					dbc.m_Direction = dbcollider.m_Direction;
					dbc.m_Center = dbcollider.m_Center;
					dbc.m_Bound = dbcollider.m_Bound;
					dbc.m_Radius = dbcollider.m_Radius;
					dbc.m_Height = dbcollider.m_Height;
					dbcolliders.Add(dbc);
				}
				rootcopy = Utils.FindChildInTree(modification.inst_armature.transform, dynamic_bone_data.m_Root);
				dynamicBone.m_Root = rootcopy;
				dynamicBone.m_Damping = dynamic_bone_data.m_Damping;
				dynamicBone.m_DampingDistrib = dynamic_bone_data.m_DampingDistrib;
				dynamicBone.m_Elasticity = dynamic_bone_data.m_Elasticity;
				dynamicBone.m_ElasticityDistrib = dynamic_bone_data.m_ElasticityDistrib;
				dynamicBone.m_Stiffness = dynamic_bone_data.m_Stiffness;
				dynamicBone.m_StiffnessDistrib = dynamic_bone_data.m_StiffnessDistrib;
				dynamicBone.m_Inert = dynamic_bone_data.m_Inert;
				dynamicBone.m_InertDistrib = dynamic_bone_data.m_InertDistrib;
				dynamicBone.m_Radius = dynamic_bone_data.m_Radius;
				dynamicBone.m_RadiusDistrib = dynamic_bone_data.m_RadiusDistrib;
				dynamicBone.m_EndLength = dynamic_bone_data.m_EndLength;
				dynamicBone.m_EndOffset = dynamic_bone_data.m_EndOffset;
				dynamicBone.m_Gravity = dynamic_bone_data.m_Gravity;
				dynamicBone.m_Force = dynamic_bone_data.m_Force;

				dynamicBone.m_Colliders = dbcolliders;

				dynamicBone.m_Exclusions = new List<Transform>();
				// Exclusion names are searched under the dynamic root; names that are not found
				// are logged and skipped rather than failing the application.
				foreach (string exclusion in dynamic_bone_data.m_Exclusions)
				{
					Transform t = Utils.FindChildInTree(rootcopy, exclusion);
					if (t != null)
						dynamicBone.m_Exclusions.Add(t);
					else
					{
						Debug.LogWarning("Tried to exclude a transform that could not be found");
					}
				}
				dynamicBone.m_FreezeAxis = dynamic_bone_data.m_FreezeAxis;
			}
			// Inactive renderers are included. The renderer-info array grows by their count, and
			// the loop fills the new tail slots in order.
			SkinnedMeshRenderer[] Skinnedrends = modification.instance.GetComponentsInChildren<SkinnedMeshRenderer>(true);
			Array.Resize<CharacterModel.RendererInfo>(ref characterModel.baseRendererInfos, characterModel.baseRendererInfos.Length + Skinnedrends.Length);

			var length = Skinnedrends.Length;
			if (length != 0)
			{
				// length counts down, so slot Length - length and Skinnedrends[n - length] advance
				// together. With 5 existing infos and 2 renderers, the array becomes 7, slot 5
				// gets renderer 0, then slot 6 gets renderer 1.
				foreach (SkinnedMeshRenderer skinrend in Skinnedrends)
				{
					characterModel.baseRendererInfos[(characterModel.baseRendererInfos.Length - length)] = new CharacterModel.RendererInfo
					{
						renderer = Skinnedrends[Skinnedrends.Length - length],
						defaultMaterial = skinrend.sharedMaterial,
						ignoreOverlays = false,
						defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
					};
					length--;
				}
			}
			// Every applied modification is recorded here, including base-model ones that are also
			// on the stack.
			modifications.OtherModifications.Add(modification);
		}

        /// <summary>
        /// Undoes one applied modification: it destroys its colliders, removes its inserted bone
        /// span, destroys its components and objects, and removes it from the record.
        /// </summary>
        private static void clearModification(Modification modification, GameObject modelObject, AppliedModifications modifications)
        {
			if (modification.inst_DB_colliders != null)
			{
				foreach (DynamicBoneCollider inst_DB_collider in modification.inst_DB_colliders)
				{
					UnityEngine.Object.Destroy(inst_DB_collider);
				}
			}
			// Removes the same index and count inserted at apply time. This is only correct when
			// later insertions have already been removed, which the stack order in
			// ClearSkinModifications provides.
			if (modification.affectsbasemodel )
			{
				SkinnedMeshRenderer[] skinrenderers = DynamicSkinHelpers.GetBaseSkinRenderers(modelObject);


				var bonelist = skinrenderers[0].bones.ToList();
				bonelist.RemoveRange(modification.boneIndex, modification.boneCount);
				foreach (var skin in skinrenderers)
				{
					skin.bones = bonelist.ToArray();
				}
			}
			UnityEngine.Object.Destroy(modification.inst_dynamicBone);
			// On the non-base path the armature was reparented away from the instance, so
			// destroying the instance alone would leave it on the character's bone.
			UnityEngine.Object.Destroy(modification.inst_armature);
			UnityEngine.Object.Destroy(modification.instance);


			// Logs rather than throws when the modification is absent from the record.
			bool removesuccess = modifications.OtherModifications.Remove(modification);
			if (!removesuccess) InstanceLogger.LogError("Skin Modification was not removed");
		}

		/// <summary>
		/// Describes one accessory: the bundle prefab, the bone to attach it to, the owning skin
		/// token, how it is rigged, and optional physics, plus per-application state filled in by
		/// ApplyModification.
		/// </summary>
		private class Modification
        {
			public Modification(string PrefabPath, string ParentName, string BodyName, string ParentSkinToken, bool AffectsBaseModel,AssetBundle assetBundle)
            {
				bodyname = BodyName;
				prefabpath = PrefabPath;
				parentname = ParentName;
				parentSkinToken = ParentSkinToken;
				affectsbasemodel = AffectsBaseModel;

				// A missing asset is logged but the object is still built. Instantiating the null
				// prefab later fails inside SkinDefApply's try and is logged there.
				prefab = assetBundle.LoadAsset<GameObject>(prefabpath);
				if (prefab == null)
				{
					Debug.LogWarning("Asset at " + PrefabPath + " was not loaded");
				}
			}
			// each model gets its own copy, so that its dynamic state below is not shared with other models
			public Modification Clone()
			{
				// MemberwiseClone is shallow: prefab, dynamicBoneData and the initial collider
				// list are references shared with the template.
				return (Modification)MemberwiseClone();
			}
			public string prefabpath;
			public string bodyname;
			/// <summary>
			/// Bone name searched for under the model as the attachment point.
			/// </summary>
			public string parentname;

			public GameObject prefab;

			/// <summary>
			/// Chooses between splicing the prefab's bones into the base skin and reparenting its
			/// armature under the parent bone.
			/// </summary>
			public bool affectsbasemodel;

			public DynamicBoneData dynamicBoneData;
			public string parentSkinToken;

			//Dynamic State (things to be applied/Determine state of other things after applying;
			public int boneIndex;
			/// <summary>
			/// Number of bones inserted at boneIndex; meaningful only on the base-model path.
			/// </summary>
			public int boneCount;
			public GameObject instance;
			/// <summary>
			/// Same object as instance on the base-model path; otherwise the reparented armature,
			/// which must be destroyed separately.
			/// </summary>
			public GameObject inst_armature;

			public DynamicBone inst_dynamicBone;
			public List<DynamicBoneCollider> inst_DB_colliders = new List<DynamicBoneCollider>();
		}
		/// <summary>
		/// Per-model record of what was applied, kept in ModifiedObjects.
		/// </summary>
		private class AppliedModifications
		{
			//defines applied modifications
			public Stack<Modification> BaseModelModifications = new Stack<Modification>();
			/// <summary>
			/// Holds every applied modification, so clearing it is what finally empties the record.
			/// </summary>
			public List<Modification> OtherModifications = new List<Modification>();
		}

		//define dynamic bone data, a class to send it all
		private class DynamicBoneData
		{
			/// <summary>
			/// Plain copy of every argument. Every call in this class passes null for the
			/// distribution curves.
			/// </summary>
			public DynamicBoneData(string root, float damping, AnimationCurve damping_dist, float elasticity, AnimationCurve elasticity_dist,
				float stiffness, AnimationCurve stiffness_dist, float inert, AnimationCurve inert_dist, float radius, AnimationCurve radius_dist,
				float end_length, Vector3 end_offset, Vector3 gravity, Vector3 force,List<DynamicBoneColliderData> colliders, List<string> exclusions,
				DynamicBone.FreezeAxis freeze_axis)
            {
				m_Root = root;

				m_Damping = damping;
				m_DampingDistrib = damping_dist;

				m_Elasticity = elasticity;
				m_ElasticityDistrib = elasticity_dist;

				m_Stiffness = stiffness;
				m_StiffnessDistrib = stiffness_dist;

				m_Inert = inert;
				m_InertDistrib = inert_dist;

				m_Radius = radius;
				m_RadiusDistrib = radius_dist;

				m_EndLength = end_length;
				m_EndOffset = end_offset;

				m_Gravity = gravity;
				m_Force = force;

				m_Colliders = colliders;

				m_Exclusions = exclusions;

				m_FreezeAxis = freeze_axis;
			}
			/// <summary>
			/// Name looked up inside the instantiated armature to become the DynamicBone root.
			/// </summary>
			public string m_Root;

			public float m_Damping;
			public AnimationCurve m_DampingDistrib;

			public float m_Elasticity;
			public AnimationCurve m_ElasticityDistrib;

			public float m_Stiffness;
			public AnimationCurve m_StiffnessDistrib;

			public float m_Inert;
			public AnimationCurve m_InertDistrib;

			public float m_Radius;
			public AnimationCurve m_RadiusDistrib;

			public float m_EndLength;
			public Vector3 m_EndOffset;

			public Vector3 m_Gravity;
			public Vector3 m_Force;

			public List<DynamicBoneColliderData> m_Colliders;

			/// <summary>
			/// Names looked up under the resolved root; unmatched names are skipped with a warning.
			/// </summary>
			public List<string> m_Exclusions;

			public DynamicBone.FreezeAxis m_FreezeAxis;
		}
		/// <summary>
		/// Collider settings whose m_parent_name names a bone of the character model, not of the
		/// prefab.
		/// </summary>
		private class DynamicBoneColliderData
		{
			public DynamicBoneColliderData(string parent_name, DynamicBoneCollider.Direction direction, Vector3 Center, DynamicBoneCollider.Bound bound,
				float radius, float height)
			{
				m_parent_name = parent_name;
				m_Direction = direction;
				m_Center = Center;
				m_Bound = bound;
				m_Radius = radius;
				m_Height = height;
			}
			public string m_parent_name;
			public DynamicBoneCollider.Direction m_Direction;
			public Vector3 m_Center;
			public DynamicBoneCollider.Bound m_Bound;
			public float m_Radius;
			public float m_Height;
		}


		/// <summary>
		/// Eight templates, four per skin; each Ears template matches its counterpart except for
		/// the skin token.
		/// </summary>
		private Modification HoloHuntressSkinhaircontrolModification;
		private Modification HoloHuntressSkinhairsideLModification;
		private Modification HoloHuntressSkinhairsideRModification;
		private Modification HoloHuntressSkintailBasedModification;
		private Modification HoloHuntressEarsSkinhaircontrolModification;
		private Modification HoloHuntressEarsSkinhairsideLModification;
		private Modification HoloHuntressEarsSkinhairsideRModification;
		private Modification HoloHuntressEarsSkintailBasedModification;

		/// <summary>
		/// Set to the most recent model given accessories by ApplySkinModifications.
		/// </summary>
		private static GameObject LastModelObject;

		internal static HoloHuntressPlugin Instance { get; private set; }
		/// <summary>
		/// Evaluates to null until Start has assigned Instance.
		/// </summary>
		internal static ManualLogSource InstanceLogger => Instance?.Logger;
		//initialize asset bundle loading
		private static AssetBundle assetBundle;

		/// <summary>
		/// Order matters: the SkinDef.Apply hook goes in first, then the bundle is loaded, and only
		/// after that do the catalog callback, shader replacement and template construction read
		/// assets from it.
		/// </summary>
		private void Start()
		{
			Instance = this;
			BeforeStart();

			using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("HoloHuntress.nixholohuntress"))
			{
				assetBundle = AssetBundle.LoadFromStream(assetStream);
			}

			// Runs BodyCatalogInit once the body catalog is available, since it looks up the
			// Huntress body prefab.
			BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

			// Wraps Language.LoadStrings so the two skin tokens get display names whenever strings
			// are loaded.
			HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

			ReplaceShaders();
			AfterStart();
		}

		private void BeforeStart()
		{
			Instance = this;
			// Skin Modification
			new Hook(typeof(SkinDef).GetMethod(nameof(SkinDef.Apply)), new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(SkinDefApply)).Apply();
		}
						
		/// <summary>
		/// Builds the accessory templates from bundle prefabs and attaches their physics settings.
		/// A null material in ReplaceShaders throws before this runs, leaving ModificationList
		/// empty.
		/// </summary>
		private void AfterStart()
        {

			//initialize modifications

			HoloHuntressSkinhaircontrolModification = new Modification("haircontrol.prefab", "head", "HuntressBody",
				WELREVAN_SKIN_HOLOHUNTRESSSKIN_NAME, true, assetBundle);
			HoloHuntressSkinhairsideLModification = new Modification("hairsideL.prefab", "head", "HuntressBody",
				WELREVAN_SKIN_HOLOHUNTRESSSKIN_NAME, true, assetBundle);
			HoloHuntressSkinhairsideRModification = new Modification("hairsideR.prefab", "head", "HuntressBody",
				WELREVAN_SKIN_HOLOHUNTRESSSKIN_NAME, true, assetBundle);
			HoloHuntressSkintailBasedModification = new Modification("tailBased.prefab", "pelvis", "HuntressBody",
				WELREVAN_SKIN_HOLOHUNTRESSSKIN_NAME, true, assetBundle);
			HoloHuntressEarsSkinhaircontrolModification = new Modification("haircontrol.prefab", "head", "HuntressBody",
				WELREVAN_SKIN_HOLOHUNTRESSEARSSKIN_NAME, true, assetBundle);
			HoloHuntressEarsSkinhairsideLModification = new Modification("hairsideL.prefab", "head", "HuntressBody",
				WELREVAN_SKIN_HOLOHUNTRESSEARSSKIN_NAME, true, assetBundle);
			HoloHuntressEarsSkinhairsideRModification = new Modification("hairsideR.prefab", "head", "HuntressBody",
				WELREVAN_SKIN_HOLOHUNTRESSEARSSKIN_NAME, true, assetBundle);
			HoloHuntressEarsSkintailBasedModification = new Modification("tailBased.prefab", "pelvis", "HuntressBody",
				WELREVAN_SKIN_HOLOHUNTRESSEARSSKIN_NAME, true, assetBundle);


			// Arguments in order: root name, damping, elasticity, stiffness and inert, each
			// followed by its curve, then radius, its curve, end length, end offset, gravity,
			// force, colliders, exclusions and freeze axis. Here that gives damping 0.427,
			// elasticity 0.349, stiffness 0.44, inert 0.375 and one collider on the chest bone.
			HoloHuntressSkinhaircontrolModification.dynamicBoneData = new DynamicBoneData(
				"haircontrol", 0.427f , null, 0.349f, null, 0.44f, null,
				0.375f, null, 
				0f, null, 0f, new Vector3(0f,0f,0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>() 
				{ new DynamicBoneColliderData(
					"chest", DynamicBoneCollider.Direction.Z, new Vector3(0f, 0.16f, 0.10f), DynamicBoneCollider.Bound.Outside, 0.24f, 0f
				) }, new List<string>(), DynamicBone.FreezeAxis.None
			);
			HoloHuntressSkinhairsideLModification.dynamicBoneData = new DynamicBoneData(
				"hairsideL", 0.794f, null, 0.23f, null, 0.235f, null,
				0.043f, null,
				0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>()
				{ new DynamicBoneColliderData(
					"upper_arm.l", DynamicBoneCollider.Direction.Z, new Vector3(0.03f, 0.06f, -0.06f), DynamicBoneCollider.Bound.Outside, 0.09f, 0.37f
				) }, new List<string>(), DynamicBone.FreezeAxis.None
			);
			HoloHuntressSkinhairsideRModification.dynamicBoneData = new DynamicBoneData(
				"hairsideR", 0.794f, null, 0.23f, null, 0.235f, null,
				0.043f, null,
				0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>()
				{ new DynamicBoneColliderData(
					"upper_arm.r", DynamicBoneCollider.Direction.Z, new Vector3(0.03f, 0.06f, -0.06f), DynamicBoneCollider.Bound.Outside, 0.09f, 0.37f
				) }, new List<string>(), DynamicBone.FreezeAxis.None
			);
			// The tail gets lower elasticity and stiffness (0.1), zero inert and no colliders.
			HoloHuntressSkintailBasedModification.dynamicBoneData = new DynamicBoneData(
				"tailBased", 0.306f, null, 0.1f, null, 0.1f, null,
				0f, null,
				0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>()
				{}, new List<string>(), DynamicBone.FreezeAxis.None
			);

			HoloHuntressEarsSkinhaircontrolModification.dynamicBoneData = new DynamicBoneData(
				"haircontrol", 0.427f, null, 0.349f, null, 0.44f, null,
				0.375f, null,
				0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>()
				{ new DynamicBoneColliderData(
					"chest", DynamicBoneCollider.Direction.Z, new Vector3(0f, 0.16f, 0.10f), DynamicBoneCollider.Bound.Outside, 0.24f, 0f
				) }, new List<string>(), DynamicBone.FreezeAxis.None
			);
			HoloHuntressEarsSkinhairsideLModification.dynamicBoneData = new DynamicBoneData(
				"hairsideL", 0.794f, null, 0.23f, null, 0.235f, null,
				0.043f, null,
				0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>()
				{ new DynamicBoneColliderData(
					"upper_arm.l", DynamicBoneCollider.Direction.Z, new Vector3(0.03f, 0.06f, -0.06f), DynamicBoneCollider.Bound.Outside, 0.09f, 0.37f
				) }, new List<string>(), DynamicBone.FreezeAxis.None
			);
			HoloHuntressEarsSkinhairsideRModification.dynamicBoneData = new DynamicBoneData(
				"hairsideR", 0.794f, null, 0.23f, null, 0.235f, null,
				0.043f, null,
				0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>()
				{ new DynamicBoneColliderData(
					"upper_arm.r", DynamicBoneCollider.Direction.Z, new Vector3(0.03f, 0.06f, -0.06f), DynamicBoneCollider.Bound.Outside, 0.09f, 0.37f
				) }, new List<string>(), DynamicBone.FreezeAxis.None
			);
			HoloHuntressEarsSkintailBasedModification.dynamicBoneData = new DynamicBoneData(
				"tailBased", 0.306f, null, 0.1f, null, 0.1f, null,
				0f, null,
				0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>()
				{ }, new List<string>(), DynamicBone.FreezeAxis.None
			);


			//now add to the modification list


			ModificationList.Add(HoloHuntressSkinhaircontrolModification);
			// Insertion order here is the order ApplySkinModifications applies templates, and
			// therefore the order in which base-model bones are spliced in.
			ModificationList.Add(HoloHuntressSkinhairsideLModification);
			ModificationList.Add(HoloHuntressSkinhairsideRModification);
			ModificationList.Add(HoloHuntressSkintailBasedModification);
			ModificationList.Add(HoloHuntressEarsSkinhaircontrolModification);
			ModificationList.Add(HoloHuntressEarsSkinhairsideLModification);
			ModificationList.Add(HoloHuntressEarsSkinhairsideRModification);
			ModificationList.Add(HoloHuntressEarsSkintailBasedModification);
		}
		private static void ReplaceShaders()
		{
			//replace shader here
			LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", new[] { // Normal HGStandard shader
				"Assets/wolf and spice/HoloHuntress.mat",
				"Assets/robo bunny/Bun 1.mat"
			});
		}
        /// <summary>
        /// Loads the game's shader synchronously through Addressables and assigns it to each named
        /// bundle material. A path missing from the bundle yields null and throws on the shader
        /// assignment.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
		{			
			var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

			foreach (var materialPath in materialPaths)
			{
				var material = assetBundle.LoadAsset<Material>(materialPath);
				material.shader = shader;

				materialsWithRoRShader.Add(material);
			}
		}

		private static void LanguageLoadStrings(Action<Language> orig, Language self)
		{
			// The original load runs first so these entries are set after the language's own
			// strings are loaded.
			orig(self);
			self.SetStringByToken(WELREVAN_SKIN_HOLOHUNTRESSSKIN_NAME, "HoloHuntress");
			self.SetStringByToken(WELREVAN_SKIN_HOLOHUNTRESSEARSSKIN_NAME, "HoloHuntressEars");
		}

		/// <summary>
		/// Replacement for SkinDef.Awake that never calls the original, so Awake's body is skipped
		/// while the hook is attached.
		/// </summary>
		private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
		}
		/// <summary>
		/// ScriptableObject.CreateInstance runs Awake immediately, before the creating code has
		/// filled in any skin fields. Awake is suppressed only while the two skins are built, then
		/// the hook is removed.
		/// </summary>
		private static void BodyCatalogInit()
        {
			var orig = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
			HookEndpointManager.Add(orig, new Action<Action<SkinDef>, SkinDef>(Nothing));
			AddHuntressBodyHoloHuntressSkinSkin();
			AddHuntressBodyHoloHuntressEarsSkinSkin();
			HookEndpointManager.Remove(orig, new Action<Action<SkinDef>, SkinDef>(Nothing));
		}

		private static void HuntressBodyHoloHuntressSkinSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
			// Dictionary.Add throws on a duplicate token; that exception reaches the caller's
			// general catch and is logged.
			SkinDefs.Add(skinDef.nameToken, skinDef);
        }
		/// <summary>
		/// Creates the HoloHuntress SkinDef from bundle assets and appends it to the Huntress skin
		/// controller and body catalog. Each guard logs and returns without registering anything.
		/// </summary>
		private static void AddHuntressBodyHoloHuntressSkinSkin()
		{
			string bodyName = "HuntressBody";
			string skinName = "HoloHuntressSkin";
			try
			{
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
				if (!bodyPrefab)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
					return;
				}

				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				if (!modelLocator)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
					return;
				}

				GameObject model = modelLocator.modelTransform.gameObject;
				ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
				if (!skinController)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
					return;
				}

				// Inactive renderers are included, and the fixed indices 1, 10 and 11 below refer
				// to positions in this hierarchy order; an index out of range is reported as the
				// failing field.
				Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
				// Each field assignment goes through TryCatchThrow so a failure is reported with
				// the name of the field that caused it.
				TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\HoloHuntress\Icons\HoloHuntressSkinIcon.png"));
				skin.name = skinName;
				skin.nameToken = WELREVAN_SKIN_HOLOHUNTRESSSKIN_NAME;
				skin.rootObject = model;

				TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
				TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
				{
					new SkinDef.GameObjectActivation
					{
						// Renderer 11 is switched off when this skin is applied.
						gameObject = renderers[11].gameObject,
						shouldActivate = false
					}
				});

				{
					TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[] {
					new CharacterModel.RendererInfo
					{
						// Both materials are the ones whose shader ReplaceShaders swapped.
						defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/wolf and spice/HoloHuntress.mat"),
						defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[10]
					},
					new CharacterModel.RendererInfo{
						defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/robo bunny/Bun 1.mat"),
						defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[1]
					}

				});
				}

				TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
				{
					new SkinDef.MeshReplacement
					{
                         mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\HoloHuntress\Meshes\wolf-final.mesh"),
						 renderer = renderers[10]
					},
					new SkinDef.MeshReplacement
					{
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\HoloHuntress\Meshes\BowMesh.mesh"),
						renderer = renderers[1]

					}
				});


				TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
				TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

				{
					// Array.Resize allocates a new array, so the catalog's entry is reassigned to
					// it; otherwise the catalog would keep the old array without the new skin.
					Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
					skinController.skins[skinController.skins.Length - 1] = skin;
					BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
				}
				// Reached only when everything above succeeded, so a failed skin never enters
				// SkinDefs and SkinDefApply treats it as foreign.
				HuntressBodyHoloHuntressSkinSkinAdded(skin, bodyPrefab);
			}
			catch (FieldException ex2)
			{
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogWarning($"Field causing issue: {ex2.Message}");
				InstanceLogger.LogError(ex2.InnerException);
			}
			catch (Exception ex)
			{
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogError(ex);
			}
		}

		private static void HuntressBodyHoloHuntressEarsSkinSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
		{
			SkinDefs.Add(skinDef.nameToken, skinDef);
		}
		/// <summary>
		/// Same construction as AddHuntressBodyHoloHuntressSkinSkin, differing only in skin name,
		/// token, icon and the two replacement meshes.
		/// </summary>
		private static void AddHuntressBodyHoloHuntressEarsSkinSkin()
		{
			string bodyName = "HuntressBody";
			string skinName = "HoloHuntressEarsSkin";
			try
			{
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
				if (!bodyPrefab)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
					return;
				}

				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				if (!modelLocator)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
					return;
				}

				GameObject model = modelLocator.modelTransform.gameObject;
				ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
				if (!skinController)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
					return;
				}

				Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
				TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\HoloHuntress\Icons\HoloHuntressEarsSkinIcon.png"));
				skin.name = skinName;
				skin.nameToken = WELREVAN_SKIN_HOLOHUNTRESSEARSSKIN_NAME;
				skin.rootObject = model;

				TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
				TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
				{
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[11].gameObject,
						shouldActivate = false
					}
				});

				{
					TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[] {
					new CharacterModel.RendererInfo
					{
						defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/wolf and spice/HoloHuntress.mat"),
						defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[10]
					},
					new CharacterModel.RendererInfo{
						defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/robo bunny/Bun 1.mat"),
						defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[1]
					}

				});
				}

				TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
				{
					new SkinDef.MeshReplacement
					{
                         mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\HoloHuntress\Meshes\wolf-final-ears.mesh"),
						 renderer = renderers[10]
					},
					new SkinDef.MeshReplacement
					{
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\HoloHuntress\Meshes\BowMesh-ears.mesh"),
						renderer = renderers[1]

					}
				});


				TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
				TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

				{
					// Appended after the other skin when both succeed, with the catalog entry
					// reassigned to the resized array as before.
					Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
					skinController.skins[skinController.skins.Length - 1] = skin;
					BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
				}
				HuntressBodyHoloHuntressEarsSkinSkinAdded(skin, bodyPrefab);
			}
			catch (FieldException ex2)
			{
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogWarning($"Field causing issue: {ex2.Message}");
				InstanceLogger.LogError(ex2.InnerException);
			}
			catch (Exception ex)
			{
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogError(ex);
			}
		}
		/// <summary>
		/// Carries the field label as Message and the original failure as InnerException.
		/// </summary>
		private class FieldException : Exception
		{
			public FieldException(string message, Exception innerException) : base(message, innerException) { }
		}
		/// <summary>
		/// Rethrows any failure of action as a FieldException labelled with message; a null action
		/// does nothing.
		/// </summary>
		private static void TryCatchThrow(string message, Action action)
		{
			try
			{
				action?.Invoke();
			}
			catch (Exception ex)
			{
				throw new FieldException(message, ex);
			}
		}
	}
}
