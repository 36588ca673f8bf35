/*
 * Status effect that lasts only while RiftShrineBuffs reports a compatible buff for its character.
 * Each update it heals for the frame delta, and it adds speed, stamina regen or eitr regen bonuses
 * for the matching active buff kinds.
 */
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal sealed class RiftShrineStatus : StatusEffect
    {
        public override bool CanAdd(Character character)
            => character != null && RiftShrineBuffs.AnyCompatible(character);

        public override bool IsDone()
            => m_character == null || !RiftShrineBuffs.AnyCompatible(m_character);

        public override void UpdateStatusEffect(float dt)
        {
            // Base update runs first, then the heal is applied for the same dt, only while the
            // effect still has a character.
            base.UpdateStatusEffect(dt);
            if (m_character != null)
                RiftShrineBuffs.HealTick(m_character, dt);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed,
                                         Character character, Vector3 dir)
        {
            double multiplier;
            // The boost applies only to the effect's own character with Alacrity active: half of
            // baseSpeed is added, so a base of 4 adds 2.
            if (m_character != null && character == m_character &&
                RiftShrineBuffs.TryEffect(character, RiftShrineKind.Alacrity, out multiplier))
                speed += baseSpeed * 0.5f;
        }

        public override void ModifyStaminaRegen(ref float multiplier)
        {
            double value;
            // Only players get this; it adds 1 to the multiplier, so a neutral 1 becomes 2. Arcane
            // below does the same for eitr.
            if (m_character is Player && RiftShrineBuffs.TryEffect(m_character, RiftShrineKind.Fortitude, out value))
                multiplier += 1f;
        }

        public override void ModifyEitrRegen(ref float multiplier)
        {
            double value;
            if (m_character is Player && RiftShrineBuffs.TryEffect(m_character, RiftShrineKind.Arcane, out value))
                multiplier += 1f;
        }
    }
}
