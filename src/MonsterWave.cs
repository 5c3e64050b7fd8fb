using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
namespace JiraiyaMod{
/// <summary>
/// A rank of three beetles 4 apart across the line from point to the body, facing the body, on the
/// monster team. Their AI is off so they stay put; the caller moves or fires for them and destroys
/// them.
/// </summary>
public static class MonsterWave{
public static CharacterMaster[] Start(CharacterBody body,Vector3 point){var prefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/BeetleMaster");Vector3 f=Vector3.ProjectOnPlane(body.corePosition-point,Vector3.up).normalized,side=Vector3.Cross(Vector3.up,f);var wave=new CharacterMaster[3];
for(int i=0;i<3;i++){wave[i]=new MasterSummon{masterPrefab=prefab,position=Combat.Ground(point+side*(i-1)*4f)+Vector3.up,rotation=Util.QuaternionSafeLookRotation(f),teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();if(wave[i])foreach(var ai in wave[i].GetComponents<BaseAI>())ai.enabled=false;}
return wave;}
}}
