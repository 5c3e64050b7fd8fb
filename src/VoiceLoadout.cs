using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace JiraiyaMod{
/// <summary>
/// The voice language is a loadout row: one more GenericSkill on the body whose family holds
/// Japanese (variant 0, the default) and English (variant 1). Nothing activates it; only the chosen
/// variant is read.
/// </summary>
public static class VoiceLoadout{
public enum Lang{Japanese,English}
static SkillFamily voices;static SkillDef english;
/// <summary>
/// The row's index among the body's GenericSkills, which is its skill slot in a Loadout.
/// </summary>
public static int Slot=-1;
public static void Register(GameObject body,string prefix,Sprite jp,Sprite en,Action<SkillFamily> family,Action<SkillDef> skill){
var japanese=Make(prefix,"JP","Japanese",jp);english=Make(prefix,"EN","English",en);
var row=body.AddComponent<GenericSkill>();var f=ScriptableObject.CreateInstance<SkillFamily>();f.name=prefix+"VoiceFamily";f.variants=new[]{new SkillFamily.Variant{skillDef=japanese,viewableNode=new ViewablesCatalog.Node(japanese.skillName,false,null)},new SkillFamily.Variant{skillDef=english,viewableNode=new ViewablesCatalog.Node(english.skillName,false,null)}};
typeof(GenericSkill).GetField("_skillFamily",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(row,f);voices=f;Slot=Array.IndexOf(body.GetComponents<GenericSkill>(),row);
family(f);skill(japanese);skill(english);}
static SkillDef Make(string prefix,string key,string title,Sprite icon){var d=ScriptableObject.CreateInstance<SkillDef>();d.name=d.skillName=prefix+"_VOICE_"+key;d.skillNameToken=d.skillName;d.skillDescriptionToken=d.skillName+"_DESC";d.icon=icon;d.activationState=new SerializableEntityStateType(typeof(Idle));d.activationStateMachineName="Weapon";LanguageAPI.Add(d.skillNameToken,title+" Voice");LanguageAPI.Add(d.skillDescriptionToken,"Jiraiya speaks "+title+".");return d;}
public static Lang Get(Loadout loadout,BodyIndex body)=>loadout!=null&&Slot>=0&&loadout.bodyLoadoutManager.GetSkillVariant(body,Slot)==1?Lang.English:Lang.Japanese;
/// <summary>
/// Reads the variant the body was spawned with, so it holds for any master and survives respawn.
/// </summary>
public static Lang Get(CharacterBody body){var row=body.GetComponents<GenericSkill>().FirstOrDefault(s=>s.skillFamily==voices);return row&&row.baseSkill==english?Lang.English:Lang.Japanese;}
}}
