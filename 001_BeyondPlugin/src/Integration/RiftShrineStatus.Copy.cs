/*
 * Keeps a status effect on a character only while RiftShrineBuffs reports a compatible shrine
 * buff. Each update runs a heal tick, and speed, stamina-regen or eitr-regen bonuses are added
 * according to which shrine kind TryEffect reports.
 */
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.World;
namespace Beyond.Plugin.Integration;
internal sealed class RiftShrineStatus:StatusEffect{
public override bool CanAdd(Character character)=>character!=null&&RiftShrineBuffs.AnyCompatible(character);
public override bool IsDone()=>m_character==null||!RiftShrineBuffs.AnyCompatible(m_character);
public override void UpdateStatusEffect(float dt){base.UpdateStatusEffect(dt);
if(m_character!=null)RiftShrineBuffs.HealTick(m_character,dt);}
public override void ModifySpeed(float baseSpeed,ref float speed,Character character,Vector3 dir){
// Celerity adds half the base speed to whatever speed already holds. For example, baseSpeed 4 adds
// 2.
if(m_character!=null&&character==m_character&&RiftShrineBuffs.TryEffect(character,RiftShrineKind.Celerity,out _))speed+=baseSpeed*.5f;}
public override void ModifyStaminaRegen(ref float multiplier){if(m_character is Player
&&RiftShrineBuffs.TryEffect(m_character,RiftShrineKind.Fortitude,out _))multiplier+=1f;}
public override void ModifyEitrRegen(ref float multiplier){if(m_character is Player
&&RiftShrineBuffs.TryEffect(m_character,RiftShrineKind.Clarity,out _))multiplier+=1f;}}
