using RoR2;
namespace JiraiyaMod{
/// <summary>
/// Before the voice row, the skin chose the voice: skin 0 Japanese, skin 1 English. Once per local
/// profile, an old skin 1 becomes the English variant of the voice row and the skin returns to 0.
/// The config remembers the profiles already moved.
/// </summary>
public static class VoiceMigration{
const string Section="Voice language (managed automatically)";
public static void Install(){LocalUserManager.onUserSignIn+=user=>{try{Move(user.userProfile);}catch(System.Exception e){Plugin.Instance.Log.LogWarning("JIRAIYA_VOICE migration skipped: "+e);}};}
/// <summary>
/// Profiles without a file name are never saved, so they are left alone. Until the body catalog
/// knows the body nothing is marked, so a later sign-in still moves the choice.
/// </summary>
static void Move(UserProfile profile){if(profile==null||string.IsNullOrEmpty(profile.fileName))return;var index=BodyCatalog.FindBodyIndex(Plugin.Body);if(index==BodyIndex.None||VoiceLoadout.Slot<0)return;
var done=Plugin.Instance.Config.Bind(Section,"Moved "+profile.fileName,false,"The old skin-based voice choice of this RoR2 profile was moved into the Voice loadout row.");if(done.Value)return;done.Value=true;
var loadout=new Loadout();profile.CopyLoadout(loadout);if(loadout.bodyLoadoutManager.GetSkinIndex(index)!=1u)return;
loadout.bodyLoadoutManager.SetSkillVariant(index,VoiceLoadout.Slot,1u);loadout.bodyLoadoutManager.SetSkinIndex(index,0u);profile.SetLoadout(loadout);
Plugin.Instance.Log.LogInfo("JIRAIYA_VOICE profile "+profile.fileName+" skin 1 moved to the English voice");}
}}
