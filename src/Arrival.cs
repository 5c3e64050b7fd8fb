using UnityEngine;
namespace JiraiyaMod{
/// <summary>
/// Gamabunta shows inside the summoning smoke at ShowAt and drops onto origin, touching down at
/// 0.45 s, the age of the server's landing blast.
/// </summary>
public static class ArrivalFall{
public const float ShowAt=.1f;
/// <summary>
/// Height above origin at scale 1: a fall from rest, 6 at age 0, 0 from 0.45 s on. At 0.3 s it is
/// 6 × (1 - 0.44) ≈ 3.33.
/// </summary>
public static float Fall(float age){float t=Mathf.Clamp01(age/.45f);return 6f*(1f-t*t);}
/// <summary>
/// The cloud billows around the height where he shows, so the renderers switching on at ShowAt
/// happen inside it.
/// </summary>
public static void Appear(Vector3 origin,float scale){Vfx.Smoke(origin+Vector3.up*(Fall(ShowAt)*scale),18f*scale);}
}
public static class ArrivalGround{
/// <summary>
/// Touchdown: the landing fissures and a dust ring with flying chips. Radius 10 gives chips of .2
/// to .65.
/// </summary>
public static void Land(Vector3 origin,float scale){Cracks.Create(origin,scale);Vfx.LandingDebris(origin,10f*scale);}
/// <summary>
/// He goes up in the same cloud he came in.
/// </summary>
public static void Leave(Vector3 pos,float scale){Vfx.Smoke(pos,18f*scale);}
}}
