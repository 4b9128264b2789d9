/*
 * Attaches a custom skinned mesh to the CharacterModel of the character it sits under, so the
 * model's material handling treats it like its own renderers. A few frames after Start, it looks
 * for a reference object by name among its ancestors and their other descendants, then finds the
 * CharacterModel above it. It optionally copies the reference's skeleton bindings, picks a
 * material, and adds or updates its entry in baseRendererInfos before refreshing materials.
 * OnDestroy removes that entry again, and the registered flag ensures only a registered renderer
 * is removed.
 */
using System.Collections;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;
using UnityEngine.SceneManagement;

namespace LormeRio_Huntress
    {
    public class MeshActivator : MonoBehaviour
    {
        [Header("Reference Settings")]
        [Tooltip("Name of the in-game original mesh object to look for, e.g. 'MageMesh' or 'MageCapeMesh'.")]
        public string referenceObjectName = "MageMesh";
        
        /// <summary>
        /// Applied with SetActive at the end of a successful registration; false hides this object
        /// right after it is added.
        /// </summary>
        [Tooltip("Active state applied once the mesh has been registered.")]
        public bool initialActiveState = true;

        [Header("Renderer & Material Configuration")]
        [Tooltip("Custom configuration for the renderer info applied to the CharacterModel.")]
        public CustomRendererInfo customRendererInfo = new CustomRendererInfo
        {
            shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
            ignoreOverlays = false
        };

        /// <summary>
        /// When false, the renderer keeps its own rootBone and bones.
        /// </summary>
        [Tooltip("Copy rootBone/bones from the reference renderer so this custom mesh follows the character's skeleton.")]
        public bool copyBones = true;

        /// <summary>
        /// Zero or a negative value registers during Start's first step without waiting.
        /// </summary>
        [Tooltip("Frames to wait before registration to ensure parent hierarchy is fully initialized.")]
        [SerializeField] private int delayFrames = 5;

        private CharacterModel characterModel;
        private SkinnedMeshRenderer ownRenderer;
        /// <summary>
        /// Set only after the renderer info is written. It guards against double registration and
        /// tells OnDestroy whether there is an entry to remove.
        /// </summary>
        private bool registered;

        [System.Serializable]
        public struct CustomRendererInfo
        {
            [Tooltip("Direct material asset reference from your asset bundle or project.")]
            public Material material;
            
            [Tooltip("Addressable path to load an in-game vanilla material (e.g., 'RoR2/Base/Mage/matMage.mat'). Takes precedence if specified.")]
            public string addressableMaterialPath;
            
            [Tooltip("Whether this renderer ignores visual status overlays (e.g., stealth, low health red tint).")]
            public bool ignoreOverlays;
            
            [Tooltip("Shadow casting mode for this renderer.")]
            public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode;
        }

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, and each yield of null waits one frame
        /// before Register.
        /// </summary>
        private IEnumerator Start()
        {
            // Wait for a few frames to let the parent CharacterModel and vanilla meshes instantiate and resolve.
            for (var i = 0; i < delayFrames; i++)
            {
                yield return null;
            }

            Register();
        }

        /// <summary>
        /// Register is called only from Start, so any early return below leaves this object
        /// unregistered for its lifetime.
        /// </summary>
        private void Register()
        {
            if (registered)
                return;

            ownRenderer = GetComponent<SkinnedMeshRenderer>();
            if (!ownRenderer)
            {
                Debug.LogWarning($"[MeshActivator] '{name}' has no SkinnedMeshRenderer.", this);
                return;
            }

            var reference = FindReference();
            if (!reference)
            {
                Debug.LogWarning($"[MeshActivator] '{name}': no object named '{referenceObjectName}' found in its hierarchy.", this);
                return;
            }

            // The CharacterModel above the reference is preferred; this object's own ancestors are
            // the fallback.
            characterModel = reference.GetComponentInParent<CharacterModel>();
            if (!characterModel)
            {
                characterModel = GetComponentInParent<CharacterModel>();
            }

            if (!characterModel)
            {
                Debug.LogWarning($"[MeshActivator] '{name}': no CharacterModel found above '{reference.name}'.", this);
                return;
            }

            // Mirror skeletal info from the original mesh so this custom mesh deforms with the character.
            if (copyBones)
            {
                // The reference may be a container rather than the mesh itself, so its children
                // are searched too, including inactive ones.
                var refRenderer = reference.GetComponent<SkinnedMeshRenderer>();
                if (!refRenderer)
                {
                    refRenderer = reference.GetComponentInChildren<SkinnedMeshRenderer>(true);
                }

                if (refRenderer)
                {
                    ownRenderer.rootBone = refRenderer.rootBone;
                    // The mesh's bone weights index into this array, so the custom mesh must have
                    // been skinned to the same bone order as the reference.
                    ownRenderer.bones = refRenderer.bones;
                }
                else
                {
                    Debug.LogWarning($"[MeshActivator] '{reference.name}' has no SkinnedMeshRenderer to copy bones from.", this);
                }
            }

            // Create custom configuration for the materials and shadow casting mode.
            var customMaterial = customRendererInfo.material;
            // In code, a directly assigned material wins, the Addressables path is loaded only
            // when none is assigned, and the renderer's sharedMaterial is the last fallback.
            if (!customMaterial && !string.IsNullOrEmpty(customRendererInfo.addressableMaterialPath))
            {
                var assetRef = Addressables.LoadAssetAsync<Material>(customRendererInfo.addressableMaterialPath);
                // WaitForCompletion blocks the frame until the load finishes.
                customMaterial = assetRef.WaitForCompletion();
                if (!customMaterial)
                {
                    Debug.LogWarning($"[MeshActivator] Failed to load material via Addressables path: '{customRendererInfo.addressableMaterialPath}'. Falling back to sharedMaterial.", this);
                }
            }

            if (!customMaterial)
            {
                customMaterial = ownRenderer.sharedMaterial;
            }

            var newRendererInfo = new CharacterModel.RendererInfo
            {
                renderer = ownRenderer,
                defaultMaterial = customMaterial,
                defaultShadowCastingMode = customRendererInfo.shadowCastingMode,
                ignoreOverlays = customRendererInfo.ignoreOverlays
            };

            // Add/update our own entry in the list CharacterModel uses to drive its materials.
            var infos = characterModel.baseRendererInfos;
            // Looks for an entry already holding this renderer, so a second registration replaces
            // it rather than adding a duplicate.
            int existingIndex = -1;
            for (var i = 0; i < infos.Length; i++)
            {
                if (infos[i].renderer == ownRenderer)
                {
                    existingIndex = i;
                    break;
                }
            }

            if (existingIndex >= 0)
            {
                // infos is the same array the model holds, so this writes straight into it.
                infos[existingIndex] = newRendererInfo;
            }
            else
            {
                // Resize builds a new array and stores it back into the model's field through ref;
                // for example, 10 entries become 11 with ours last.
                System.Array.Resize(ref characterModel.baseRendererInfos, infos.Length + 1);
                characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - 1] = newRendererInfo;
            }

            registered = true;
            // Makes the CharacterModel apply the updated infos, including this renderer's material
            // and shadow mode.
            characterModel.UpdateMaterials();

            gameObject.SetActive(initialActiveState);
        }

        // Walks upward through parents looking for the first (or any) GameObject named 'referenceObjectName'.
        private Transform FindReference()
        {
            if (string.IsNullOrEmpty(referenceObjectName)) return null;

            // Example: for Root/Model/Self, Model is checked by name, then every descendant of
            // Model except Self and its children, then Root the same way. A match under the
            // nearest ancestor therefore wins.
            for (var ancestor = transform.parent; ancestor; ancestor = ancestor.parent)
            {
                if (ancestor.name == referenceObjectName)
                    return ancestor;

                var descendants = ancestor.GetComponentsInChildren<Transform>(true);
                foreach (var descendant in descendants)
                {
                    // Skips this object and its own subtree so the custom mesh never picks itself
                    // or its children as the reference.
                    if (descendant == transform || descendant.IsChildOf(transform))
                        continue;

                    if (descendant.name == referenceObjectName)
                        return descendant;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a new array without this renderer's entry and assigns it back, keeping the
        /// model's other renderer infos in their original order.
        /// </summary>
        private void OnDestroy()
        {
            if (!registered || !characterModel || characterModel.baseRendererInfos == null)
                return;

            var list = new System.Collections.Generic.List<CharacterModel.RendererInfo>(characterModel.baseRendererInfos.Length);
            foreach (var info in characterModel.baseRendererInfos)
            {
                if (info.renderer != ownRenderer)
                    list.Add(info);
            }

            characterModel.baseRendererInfos = list.ToArray();
        }
    }
}
