/*
 * Drives a wing Animator from the owning character's movement speed, looking up the CharacterBody
 * once through the parent CharacterModel and updating two animator values each physics step.
 */
using UnityEngine;
using RoR2;

namespace BeetleGuard_Acolyte
{
    public class BeetleGuard_AcolyteWingController : MonoBehaviour
    {
        private const float FullOpenWingValue = 30f;
        private const float MaxWingSpeedValue = 60f;

        private Animator animator;
        private CharacterBody characterBody;

        private void Start()
        {
            animator = GetComponent<Animator>();

            var characterModel = GetComponentInParent<CharacterModel>();
            if (characterModel && characterModel.body)
            {
                characterBody = characterModel.body;
            }
        }

        private void FixedUpdate()
        {
            if (characterBody && animator)
            {
                float velocity = characterBody.characterMotor.velocity.magnitude;

                // Speed from 0 to 30 opens the wings through Velocity 0 to 1; from 30 to 60, layer
                // 1 fades in. At speed 45, Velocity is 1 and the layer weight 0.5.
                float wingInterpolationValue = Mathf.InverseLerp(0, FullOpenWingValue, velocity);
                float layerWeightInterpolationValue = Mathf.InverseLerp(FullOpenWingValue, MaxWingSpeedValue, velocity);
                animator.SetFloat("Velocity", wingInterpolationValue);
                animator.SetLayerWeight(1, layerWeightInterpolationValue);
            }
        }
    }
}
