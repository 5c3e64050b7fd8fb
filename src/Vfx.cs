/*
 * Builds the mod's visual effects in code: transparent materials, radial-gradient textures drawn
 * per pixel, line strands, particle bursts and procedural ground meshes. Materials are created on
 * first use and cached in static fields or a dictionary, so every effect shares the same
 * instances, and editing one changes them all. Most entry points create a root GameObject, hang
 * children under it and schedule its destruction with Object.Destroy after a fixed lifetime.
 * Particles is the shared builder that the others call before overriding its modules. Some paths
 * hand off to RasenganVisuals, Flames, M2Visuals or OilBlob.
 */
using R2API; using RoR2; using System.Collections.Generic;using System.IO;using UnityEngine; using UnityEngine.Networking;
namespace JiraiyaMod { public static class Vfx {
/// <summary>
/// Caches one material per texture file name; a file is read only on its first request, and entries
/// are never removed.
/// </summary>
static readonly Dictionary<string,Material> sourceMaterials=new Dictionary<string,Material>();
/// <summary>
/// Each call allocates a new Material, so callers that want sharing must cache the result. It sets
/// SrcAlpha/OneMinusSrcAlpha blending, turns off depth writes and culling so both faces draw, and
/// puts it in queue 3000. White cloud textures and white colours leave the main texture and vertex
/// colour to decide the output.
/// </summary>
public static Material Transparent(){Material m=new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")){renderQueue=3000}; m.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.SrcAlpha);m.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);m.SetInt("_ZWrite",0);m.SetInt("_ZTest",(int)UnityEngine.Rendering.CompareFunction.LessEqual);m.SetInt("_Cull",(int)UnityEngine.Rendering.CullMode.Off);m.SetFloat("_AlphaBoost",1);m.SetFloat("_AlphaBias",0);m.SetFloat("_Boost",1);m.SetFloat("_InvFade",0);m.EnableKeyword("DISABLEREMAP");m.DisableKeyword("USE_CLOUDS");m.DisableKeyword("CALCTEXTUREALPHA");m.SetTexture("_Cloud1Tex",Texture2D.whiteTexture);m.SetTexture("_Cloud2Tex",Texture2D.whiteTexture); m.SetColor("_Color",Color.white);m.SetColor("_TintColor",Color.white);return m;}
/// <summary>
/// Each stays null until its getter or builder first runs. Unity's bool check also treats a
/// destroyed material as missing, which triggers a rebuild.
/// </summary>
static Material luminous,oilMaterial,burnMaterial,chakraCore,softGround,oilBody,glossyPool,poolSheen,debrisMaterial;public static Material GlowMaterial=>Glow;
/// <summary>
/// The 2x2 texture is only a placeholder that LoadImage resizes to the file's size. If the file is
/// missing, ReadAllBytes throws before anything is cached.
/// </summary>
public static Material Source(string file){ if(sourceMaterials.TryGetValue(file,out Material cached)) return cached; var tex=new Texture2D(2,2); tex.LoadImage(File.ReadAllBytes(Path.Combine(Media.Assets,"VFX",file))); tex.wrapMode=TextureWrapMode.Repeat; var m=Transparent(); m.mainTexture=tex; return sourceMaterials[file]=m; }
/// <summary>
/// Alpha is (1-r²)² for the radial falloff times a vertical ramp. SmoothStep clamps, so rows below
/// 12% height (y=0 gives (0-.12)/.4=-0.3) are fully transparent and rows above 52% get the full
/// radial value. Pixels past r=1, such as the corners, are 0.
/// </summary>
public static Material SoftGroundGlow{ get{ if(!softGround){ softGround=Transparent(); softGround.color=Color.white; var t=new Texture2D(64,64,TextureFormat.RGBA32,false); var px=new Color[64*64]; for(int y=0;y<64;y++)for(int x=0;x<64;x++){float r=Vector2.Distance(new Vector2(x,y),new Vector2(31.5f,31.5f))/31.5f,h=y/63f;px[y*64+x]=new Color(1,1,1,Mathf.Pow(Mathf.Clamp01(1-r*r),2)*Mathf.SmoothStep(0,1,(h-.12f)/.4f));} t.SetPixels(px);t.Apply();t.wrapMode=TextureWrapMode.Clamp;softGround.mainTexture=t;} return softGround; } }
/// <summary>
/// Same radial falloff with no ramp. For example, pixel (47,31) lies about 15.5 from the centre, so
/// r≈0.49, 1-r²≈0.76 and alpha≈0.58.
/// </summary>
static Material Glow{get{if(!luminous){luminous=Transparent();luminous.color=Color.white;var t=new Texture2D(64,64,TextureFormat.RGBA32,false);var px=new Color[64*64];for(int y=0;y<64;y++)for(int x=0;x<64;x++){float r=Vector2.Distance(new Vector2(x,y),new Vector2(31.5f,31.5f))/31.5f;px[y*64+x]=new Color(1,1,1,Mathf.Pow(Mathf.Clamp01(1-r*r),2));}t.SetPixels(px);t.Apply();t.wrapMode=TextureWrapMode.Clamp;luminous.mainTexture=t;}return luminous;}}
/// <summary>
/// Falls back to the built-in Standard shader when the custom one is absent. The burning material
/// is copied from the oil one and recoloured, and both are built together on the first call.
/// </summary>
static Material TerrainMaterial(bool burning){if(!oilMaterial){oilMaterial=new Material(Shader.Find("Hopoo Games/Deferred/Standard")??Shader.Find("Standard"));oilMaterial.color=new Color(0.11f,0.075f,0.035f);burnMaterial=new Material(oilMaterial);burnMaterial.color=new Color(0.25f,0.07f,0.015f);}return burning?burnMaterial:oilMaterial;}
/// <summary>
/// Width tapers to 40% at the end. The strand is unparented and never destroyed here, so the caller
/// sets its positions, parent and lifetime.
/// </summary>
public static LineRenderer Strand(Color color,float width,int points){var child=new GameObject("Jiraiya energy strand");var l=child.AddComponent<LineRenderer>();l.sharedMaterial=Glow;l.startColor=color;l.endColor=color;l.startWidth=width;l.endWidth=width*.4f;l.positionCount=points;l.numCapVertices=4;l.numCornerVertices=3;l.useWorldSpace=true;return l;}
/// <summary>
/// Vector3.Lerp clamps reach to 0..1, so values above 1 act as 1. The offset is scaled by sin(fπ),
/// which is zero at both ends, so endpoints stay put while the middle bulges. At f=0.5 the y offset
/// is 1.3*0.35=0.455. Time.time makes the bend move when this is called every frame, and seed
/// shifts the phase.
/// </summary>
public static void Curve(LineRenderer l,Vector3 start,Vector3 end,float reach,int seed){if(!l)return;end=Vector3.Lerp(start,end,reach);for(int i=0;i<l.positionCount;i++){float f=i/(float)(l.positionCount-1),arch=Mathf.Sin(f*Mathf.PI);Vector3 spiral=new Vector3(Mathf.Sin(f*9+Time.time*4+seed),1.3f,Mathf.Cos(f*7+seed))*0.35f*arch;l.SetPosition(i,Vector3.Lerp(start,end,f)+spiral);}}
/// <summary>
/// Delegates entirely to RasenganVisuals.Build; RasenganDraft below assembles its own version from
/// this class's parts.
/// </summary>
public static GameObject Rasengan(Transform socket,Vector3 fallback,float radius,float life)
{
    return RasenganVisuals.Build(socket,fallback,radius,life);
}
/// <summary>
/// With a socket, the root follows it at zero local offset; otherwise it sits at the fallback world
/// position and follows nothing.
/// </summary>
public static GameObject RasenganDraft(Transform socket,Vector3 fallback,float radius,float life){var root=new GameObject("Rasengan");if(socket)root.transform.SetParent(socket,false);else root.transform.position=fallback;
 // Five closed circles of radius radius, with point 64 equal to point 0. Each is tilted by
 // i*(37,61,19) degrees, so no two share a plane.
 for(int i=0;i<5;i++){var ring=Strand(new Color(.35f,.8f,1,.9f),radius*.2f,65);ring.sharedMaterial=Source("4efb_rsn1_01_0.png");ring.transform.SetParent(root.transform,false);ring.useWorldSpace=false;for(int p=0;p<65;p++){float a=p/64f*Mathf.PI*2;Vector3 v=new Vector3(Mathf.Cos(a),Mathf.Sin(a),0)*radius;v=Quaternion.Euler(i*37,i*61,i*19)*v;ring.SetPosition(p,v);}}
 // The primitive sphere has diameter 1, so scale 1.65*radius gives radius 0.825*radius, inside the
 // rings. Its collider is destroyed so it cannot block physics.
 if(!chakraCore){chakraCore=new Material(Shader.Find("Hopoo Games/Deferred/Standard"));chakraCore.color=new Color(.22f,.64f,.95f);chakraCore.SetColor("_EmColor",new Color(.15f,.7f,1));chakraCore.SetFloat("_EmPower",1.5f);chakraCore.SetFloat("_SpecularStrength",.5f);} var sphere=GameObject.CreatePrimitive(PrimitiveType.Sphere);Object.Destroy(sphere.GetComponent<Collider>());sphere.transform.SetParent(root.transform,false);sphere.transform.localScale=Vector3.one*radius*1.65f;sphere.GetComponent<Renderer>().sharedMaterial=chakraCore;
 // A spiral with 7 turns (14π of longitude) climbing from -1.4 to 1.4 radians latitude, at 95% of
 // radius.
 var sine=Strand(new Color(.6f,.92f,1,.85f),radius*.11f,97);sine.sharedMaterial=Source("4efb_rsn1_12_0.png");sine.transform.SetParent(root.transform,false);sine.useWorldSpace=false;for(int p=0;p<97;p++){float u=p/96f,lat=Mathf.Lerp(-1.4f,1.4f,u),lon=u*Mathf.PI*14;sine.SetPosition(p,new Vector3(Mathf.Cos(lon)*Mathf.Cos(lat),Mathf.Sin(lat),Mathf.Sin(lon)*Mathf.Cos(lat))*radius*.95f);}
 // The root is destroyed 0.1 s after life, and the particles go with it.
 root.AddComponent<ChakraSpin>();Particles(root.transform,Color.cyan,radius,.35f,18,.5f);Object.Destroy(root,life+.1f);return root;}
public static GameObject Projectile(Transform parent,float radius,bool fire){var root=new GameObject(fire?"Burning oil wave":"Dense traveling oil bomb");root.transform.SetParent(parent,false);
 // At radius 6 or less it tries the dedicated builder and returns only if that reports true.
 // Otherwise, and always above 6, it falls through to the generic build.
 if(radius<=6 && (fire?M2Visuals.FireShot(root.transform):OilBlob.Flight(root.transform))) return root;
 // Three spheres step back 0.32 each and shrink. Destroy is deferred to the end of the frame, so
 // the collider is disabled first to keep it out of physics now.
 if(!fire){if(!oilBody){oilBody=new Material(Shader.Find("Hopoo Games/Deferred/Standard"));oilBody.color=new Color(.09f,.055f,.018f);oilBody.SetFloat("_SpecularStrength",.8f);oilBody.SetFloat("_SpecularExponent",8);}for(int i=0;i<3;i++){var part=GameObject.CreatePrimitive(PrimitiveType.Sphere);var col=part.GetComponent<Collider>();col.enabled=false;Object.Destroy(col);part.transform.SetParent(root.transform,false);part.transform.localPosition=Vector3.back*i*.32f;part.transform.localScale=new Vector3(.8f-i*.18f,.72f-i*.15f,1.05f-i*.16f);part.GetComponent<Renderer>().sharedMaterial=oilBody;}var trail=root.AddComponent<TrailRenderer>();trail.sharedMaterial=Source("2jryeff1_09_0.png");trail.startColor=new Color(.22f,.13f,.035f,.8f);trail.endColor=new Color(.08f,.04f,.015f,0);trail.startWidth=.42f;trail.endWidth=.04f;trail.time=.17f;trail.minVertexDistance=.12f;}
 // Above radius 6 only Flames.Wave is added, though a non-fire bomb still keeps its spheres and
 // trail from above. The fire colour (1,.7,.2) passes the flame test in Particles, so it gets the
 // animated flame sheet; the oil colour does not.
 if(radius>6){Flames.Wave(root.transform,radius);return root;} Particles(root.transform,fire?new Color(1,.7f,.2f):new Color(.22f,.15f,.05f),radius,fire?.85f:.35f,fire?38:24,fire?2f:.5f);return root;}
/// <summary>
/// The second position assignment wins: the effect starts 0.35 along aim from mouth. Its colour
/// passes the flame test, so the flame sheet is used, but the upward drift is turned off here and
/// frames start at a random point. With zero emission, only the 8 emitted particles appear before
/// the root is destroyed at 0.4 s.
/// </summary>
public static void FlameExpulsion(Vector3 mouth,Vector3 aim){var root=new GameObject("Aimed short flame expulsion");root.transform.position=mouth;root.transform.rotation=Quaternion.LookRotation(aim);root.transform.position=mouth+aim.normalized*.35f;var f=Particles(root.transform,new Color(1,.62f,.1f),1,.14f,0,9);var shape=f.shape;shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=12;shape.radius=.08f;var main=f.main;main.startSize=new ParticleSystem.MinMaxCurve(.22f,.4f);var tex=f.textureSheetAnimation;tex.frameOverTime=new ParticleSystem.MinMaxCurve(0,.99f);var vel=f.velocityOverLifetime;vel.enabled=false;f.Emit(8);Object.Destroy(root,.4f);}
/// <summary>
/// The root's local up is rotated onto the surface normal, so all meshes below are built flat in
/// local XZ.
/// </summary>
public static GameObject Patch(Transform parent,float radius,Vector3 normal,bool burning){var root=new GameObject(burning?"Burning terrain":"Oil deposit");root.transform.SetParent(parent,false);root.transform.rotation=Quaternion.FromToRotation(Vector3.up,normal);
 var surfaceObject=new GameObject("Irregular oil surface");surfaceObject.transform.SetParent(root.transform,false);surfaceObject.transform.localPosition=Vector3.up*.035f;
 // Vertex layout: index 0 is the centre, rings 1..4 of 40 vertices start at 1+(ring-1)*40, and an
 // outer tip ring starts at tipStart=161, for 201 vertices. There are 40*(3+24)=1080 triangle
 // indices. Burning patches use a much fainter alpha (.2 against .72).
 const int ringCount=4,sides=40;var vertices=new Vector3[1+(ringCount+1)*sides];var colors=new Color[vertices.Length];var uvs=new Vector2[vertices.Length];var triangles=new int[sides*(3+ringCount*6)];Color spread=burning?new Color(.09f,.045f,.015f,.2f):new Color(.12f,.09f,.035f,.72f);colors[0]=spread;uvs[0]=Vector2.one*.5f;Vector3[] outline=new Vector3[sides];int tipStart=1+ringCount*sides,triangle=0;
 // The wobble ranges from about 0.795 to 1.005 times radius. The parent's x position shifts the
 // phase so patches at different places differ. Inner rings divide the 0.8-scaled outline by
 // ring/4. The tip ring sits at full wobble with alpha 0, which feathers the edge. All UVs sample
 // the texture centre, so vertex colour sets the look.
 for(int s=0;s<sides;s++){float a=s*Mathf.PI*2/sides,wobble=radius*(.9f+.07f*Mathf.Sin(a*5+parent.position.x)+.035f*Mathf.Cos(a*9));Vector3 dir=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));outline[s]=dir*wobble*.8f;for(int ring=1;ring<=ringCount;ring++){int i=1+(ring-1)*sides+s;vertices[i]=outline[s]*ring/ringCount;colors[i]=spread;uvs[i]=Vector2.one*.5f;}vertices[tipStart+s]=dir*wobble;colors[tipStart+s]=new Color(spread.r,spread.g,spread.b,0);uvs[tipStart+s]=Vector2.one*.5f;}
 // A fan joins the centre to ring 1, then two triangles per quad bridge each ring to the next. The
 // last ring joins the tip ring instead.
 for(int s=0;s<sides;s++){int next=(s+1)%sides;triangles[triangle++]=0;triangles[triangle++]=1+next;triangles[triangle++]=1+s;for(int ring=1;ring<=ringCount;ring++){int a=1+(ring-1)*sides+s,b=1+(ring-1)*sides+next,c=ring<ringCount?a+sides:tipStart+s,d=ring<ringCount?b+sides:tipStart+next;triangles[triangle++]=a;triangles[triangle++]=b;triangles[triangle++]=c;triangles[triangle++]=b;triangles[triangle++]=d;triangles[triangle++]=c;}}
 // The same OilHug receives every filter built below through Add, after Init(radius).
 var mesh=new Mesh{name="Oil feathered surface"};mesh.vertices=vertices;mesh.colors=colors;mesh.uv=uvs;mesh.triangles=triangles;mesh.RecalculateBounds();var surfaceFilter=surfaceObject.AddComponent<MeshFilter>();surfaceFilter.sharedMesh=mesh;surfaceObject.AddComponent<MeshRenderer>().sharedMaterial=Glow;surfaceObject.AddComponent<OwnedEffectMesh>().mesh=mesh;var hug=root.AddComponent<OilHug>();hug.Init(radius);hug.Add(surfaceFilter);
 // Both glossy materials are built together on first use and then shared by every unburnt patch.
 if(!burning){if(!glossyPool){glossyPool=new Material(Shader.Find("Hopoo Games/Deferred/Standard"));glossyPool.color=new Color(.66f,.4f,.09f);glossyPool.SetFloat("_SpecularStrength",1);glossyPool.SetFloat("_SpecularExponent",48);glossyPool.SetColor("_EmColor",new Color(.34f,.18f,.03f));glossyPool.SetFloat("_EmPower",.7f);poolSheen=new Material(Shader.Find("Hopoo Games/Deferred/Standard"));poolSheen.color=new Color(1,.9f,.58f);poolSheen.SetFloat("_SpecularStrength",1);poolSheen.SetColor("_EmColor",new Color(1,.82f,.45f));poolSheen.SetFloat("_EmPower",1.1f);}
  var poolObject=new GameObject("Glossy oil surface");poolObject.transform.SetParent(root.transform,false);poolObject.transform.localPosition=Vector3.up*.05f;
  // The pool has no tip ring: 161 vertices, with vertex 0 left at the centre. Each triangle is
  // written in both windings, giving 40*(6+3*12)=1680 indices, so it shows from either side.
  var pool=new Mesh{name="Oil glossy pool"};var poolVertices=new Vector3[1+ringCount*sides];var poolTriangles=new int[sides*(6+(ringCount-1)*12)];int poolTriangle=0;
  // Reuses the surface rings at 97% scale, so the pool stays inside the feathered edge.
  for(int s=0;s<sides;s++){for(int ring=1;ring<=ringCount;ring++)poolVertices[1+(ring-1)*sides+s]=vertices[1+(ring-1)*sides+s]*.97f;int next=(s+1)%sides;poolTriangles[poolTriangle++]=0;poolTriangles[poolTriangle++]=1+next;poolTriangles[poolTriangle++]=1+s;poolTriangles[poolTriangle++]=0;poolTriangles[poolTriangle++]=1+s;poolTriangles[poolTriangle++]=1+next;for(int ring=1;ring<ringCount;ring++){int a=1+(ring-1)*sides+s,b=1+(ring-1)*sides+next,c=a+sides,d=b+sides;poolTriangles[poolTriangle++]=a;poolTriangles[poolTriangle++]=b;poolTriangles[poolTriangle++]=c;poolTriangles[poolTriangle++]=b;poolTriangles[poolTriangle++]=d;poolTriangles[poolTriangle++]=c;poolTriangles[poolTriangle++]=a;poolTriangles[poolTriangle++]=c;poolTriangles[poolTriangle++]=b;poolTriangles[poolTriangle++]=b;poolTriangles[poolTriangle++]=c;poolTriangles[poolTriangle++]=d;}}
  // All normals point straight up, so lighting treats the pool as flat whatever the vertex layout.
  pool.vertices=poolVertices;pool.triangles=poolTriangles;var poolNormals=new Vector3[poolVertices.Length];for(int n=0;n<poolNormals.Length;n++)poolNormals[n]=Vector3.up;pool.normals=poolNormals;pool.RecalculateBounds();var poolFilter=poolObject.AddComponent<MeshFilter>();poolFilter.sharedMesh=pool;poolObject.AddComponent<MeshRenderer>().sharedMaterial=glossyPool;poolObject.AddComponent<OwnedEffectMesh>().mesh=pool;hug.Add(poolFilter);
  // A double-sided single-ring fan at 97% of the outline.
  var sheenMesh=new Mesh{name="Oil glossy highlight"};var sheenVertices=new Vector3[1+sides];var sheenTriangles=new int[sides*6];for(int s=0;s<sides;s++){sheenVertices[1+s]=outline[s]*.97f;int next=(s+1)%sides;sheenTriangles[s*6]=0;sheenTriangles[s*6+1]=1+next;sheenTriangles[s*6+2]=1+s;sheenTriangles[s*6+3]=0;sheenTriangles[s*6+4]=1+s;sheenTriangles[s*6+5]=1+next;}
  // Squashed to 0.32 by 0.12, rotated 35° and offset toward +x/+z, which turns the disc into a
  // narrow off-centre highlight.
  sheenMesh.vertices=sheenVertices;sheenMesh.triangles=sheenTriangles;var sheenNormals=new Vector3[sheenVertices.Length];for(int n=0;n<sheenNormals.Length;n++)sheenNormals[n]=Vector3.up;sheenMesh.normals=sheenNormals;sheenMesh.RecalculateBounds();var sheen=new GameObject("Oil highlight");sheen.transform.SetParent(root.transform,false);sheen.transform.localPosition=new Vector3(radius*.22f,.07f,radius*.18f);sheen.transform.localRotation=Quaternion.Euler(0,35,0);sheen.transform.localScale=new Vector3(.32f,1,.12f);var sheenFilter=sheen.AddComponent<MeshFilter>();sheenFilter.sharedMesh=sheenMesh;sheen.AddComponent<MeshRenderer>().sharedMaterial=poolSheen;sheen.AddComponent<OwnedEffectMesh>().mesh=sheenMesh;hug.Add(sheenFilter);}
 // Every patch gets PatchFade; only burning ones get flames.
 if(burning)Flames.Build(root,radius);root.AddComponent<PatchFade>();return root;}
/// <summary>
/// life sets start lifetime and speed sets start speed. With rate 0 nothing emits over time, so
/// such callers rely on Emit bursts.
/// </summary>
public static ParticleSystem Particles(Transform parent,Color color,float radius,float life,float rate=0,float speed=0){
    var root=new GameObject("Jiraiya particles");
    root.transform.SetParent(parent,false);
    var p=root.AddComponent<ParticleSystem>();
    // A new ParticleSystem starts playing, so it is stopped and cleared while the modules are set
    // up; Play comes at the end.
    p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
    var main=p.main;
    main.loop=true;main.startLifetime=life;main.startSpeed=speed;
    main.startSize=new ParticleSystem.MinMaxCurve(radius*.12f,radius*.35f);
    // World simulation space keeps emitted particles where they spawned when the parent moves; at
    // most 96 are alive at once.
    main.startColor=Color.white;main.maxParticles=96;main.simulationSpace=ParticleSystemSimulationSpace.World;
    var shape=p.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=radius;
    var emission=p.emission;emission.rateOverTime=rate;
    var fade=p.colorOverLifetime;
    fade.enabled=true;
    var gradient=new Gradient();
    // Alpha rises from 0 to .65 by 12% of lifetime and falls back to 0, while colour darkens to
    // 65%.
    gradient.SetKeys(new[]{new GradientColorKey(color,0),new GradientColorKey(color*.65f,1)},
        new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(.65f,.12f),new GradientAlphaKey(0,1)});
    fade.color=gradient;
    var rend=p.GetComponent<ParticleSystemRenderer>();
    // Flame is chosen from colour alone. (1,.62,.1) qualifies, but (1,.86,.55) fails on green and
    // (.22,.15,.05) fails on red.
    bool flame=color.r>.8f && color.g<.8f && color.b<.3f;
    rend.sharedMaterial=flame?Source("1efb_ktn09_0.png")
        :Glow;
    if(flame){
        var tex=p.textureSheetAnimation;
        tex.enabled=true;tex.numTilesX=4;tex.numTilesY=2;
        tex.animation=ParticleSystemAnimationType.WholeSheet;
        // Runs once through all 8 tiles of the 4x2 sheet over each particle's life.
        tex.frameOverTime=new ParticleSystem.MinMaxCurve(1,new AnimationCurve(new Keyframe(0,0),new Keyframe(1,1)));
        // Replaces the earlier size with clamped bounds. At radius 1, .18 is raised to .45 and .32
        // to .8. At radius 10, 1.8 and 3.2 are capped to 1.6 and 2.8.
        main.startSize=new ParticleSystem.MinMaxCurve(Mathf.Clamp(radius*.18f,.45f,1.6f),Mathf.Clamp(radius*.32f,.8f,2.8f));
        var vel=p.velocityOverLifetime;vel.enabled=true;vel.space=ParticleSystemSimulationSpace.World;
        vel.x=new ParticleSystem.MinMaxCurve(0,0);vel.z=new ParticleSystem.MinMaxCurve(0,0);
        // Adds a steady upward drift of 1 to 3 with no sideways motion.
        vel.y=new ParticleSystem.MinMaxCurve(1,3);
    }
    p.Play();
    return p;}
/// <summary>
/// Emits 45 particles at once, moving at twice radius. They are spread over a sphere of 0.3*radius
/// and removed when the object is destroyed after 1 s.
/// </summary>
public static void Burst(Vector3 position,float radius,Color color){var g=new GameObject("Jiraiya impact"){transform={position=position}};Particles(g.transform,color,radius*.3f,.65f,0,radius*2).Emit(45);Object.Destroy(g,1);}
 public static void Ignition(Vector3 point,Vector3 flat,bool airborne){var anchor=new GameObject("Goemon convergence ignition");anchor.transform.position=point;Object.Destroy(anchor,2.2f);
  // SoftGroundGlow replaces the chosen material. Glow particles are emitted only in the air, so a
  // grounded ignition shows none.
  var glow=Particles(anchor.transform,new Color(1f,.86f,.55f),.4f,.22f,0,0);var gm=glow.main;gm.startSize=new ParticleSystem.MinMaxCurve(1.2f,1.8f);glow.transform.localPosition=Vector3.up*.5f;glow.GetComponent<ParticleSystemRenderer>().sharedMaterial=SoftGroundGlow;if(airborne)glow.Emit(4);
  // On the ground the wave is delegated with a fixed radius of 2.5.
  if(!airborne)Flames.WaveBirth(point,flat,2.5f);
  // The bloom colour passes the flame test, so it animates the flame sheet. Its cap is raised to
  // 120 so 35 large particles fit.
  if(airborne){var bloom=Particles(anchor.transform,new Color(1f,.55f,.08f),1.6f,.6f,0,4);var bm=bloom.main;bm.startSize=new ParticleSystem.MinMaxCurve(1.2f,2.4f);bm.maxParticles=120;bloom.Emit(35);}var smoke=Particles(anchor.transform,new Color(.86f,.84f,.78f),.3f,.6f,0,0);var sm=smoke.main;sm.startSize=new ParticleSystem.MinMaxCurve(.7f,1.4f);sm.maxParticles=96;
  // On the ground the smoke is recoloured orange, shrunk and given gravity 1.4 so it falls. In the
  // air it keeps its grey colour and fires 72 particles evenly around a horizontal ring at 12 to
  // 20.
  if(!airborne){var ramp=smoke.colorOverLifetime;var gradient=new Gradient();gradient.SetKeys(new[]{new GradientColorKey(new Color(1f,.82f,.45f),0),new GradientColorKey(new Color(1f,.5f,.12f),1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(.85f,.1f),new GradientAlphaKey(0,1)});ramp.color=gradient;sm.startSize=new ParticleSystem.MinMaxCurve(.18f,.4f);sm.gravityModifier=1.4f;
   // Particles are spread up to 0.6 either side of the path and thrown mostly along flat at 9 to
   // 16, fanning sideways. sideways is zero if flat is vertical.
   for(int i=0;i<44;i++){float side=Random.Range(-1f,1f);Vector3 sideways=Vector3.Cross(Vector3.up,flat).normalized;smoke.Emit(new ParticleSystem.EmitParams{position=point+Vector3.up*.08f+sideways*side*.6f,velocity=flat*Random.Range(9f,16f)+sideways*side*Random.Range(2f,5f)+Vector3.up*Random.Range(.2f,1.2f),startLifetime=Random.Range(.35f,.6f)},1);}}
  else{for(int i=0;i<72;i++){float angle=i/72f*Mathf.PI*2;Vector3 dir=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));smoke.Emit(new ParticleSystem.EmitParams{position=point+Vector3.up*.2f,velocity=dir*Random.Range(12f,20f)+Vector3.up*Random.Range(.2f,1f),startLifetime=Random.Range(.4f,.65f)},1);}}
  // The light fades over 0.7 s and is removed with the anchor at 2.2 s.
  var lightGo=new GameObject("Goemon ignition light");lightGo.transform.SetParent(anchor.transform,false);lightGo.transform.localPosition=Vector3.up*2;var lightComp=lightGo.AddComponent<Light>();lightComp.type=LightType.Point;lightComp.color=new Color(1f,.55f,.18f);lightComp.range=34;lightComp.intensity=7;lightComp.gameObject.AddComponent<LightFade>().Duration=.7f;}
public static void WaveFront(Vector3 point,Vector3 flat,float radius){Flames.WaveBirth(point,flat,radius);}
public static GameObject ConvergencePool(Vector3 point)
{
    return Flames.ConvergenceBoil(point);
}
public static void LandingDebris(Vector3 point,float radius){var anchor=new GameObject("Gamabunta landing debris");anchor.transform.position=point;Object.Destroy(anchor,3.2f);
 /* dust ring: a radial burst along the ground that puffs and scales up as it spreads outward */
 var dust=Particles(anchor.transform,new Color(.62f,.56f,.47f),.5f,1.6f,0,0);var dm=dust.main;dm.maxParticles=140;dm.startSize=new ParticleSystem.MinMaxCurve(radius*.16f,radius*.3f);var dfade=dust.sizeOverLifetime;dfade.enabled=true;dfade.size=new ParticleSystem.MinMaxCurve(1,new AnimationCurve(new Keyframe(0,.5f),new Keyframe(1,1.6f)));
 // Dust starts 25–55% of radius out and travels outward at 1.1 to 2 radii per second, growing from
 // half to 1.6 times its start size.
 for(int i=0;i<110;i++){float a=Random.value*Mathf.PI*2;Vector3 dir=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));dust.Emit(new ParticleSystem.EmitParams{position=point+dir*radius*Random.Range(.25f,.55f)+Vector3.up*radius*.05f,velocity=dir*radius*Random.Range(1.1f,2f)+Vector3.up*Random.Range(.5f,2.5f),startLifetime=Random.Range(1.1f,1.8f)},1);}
 if(!debrisMaterial){debrisMaterial=new Material(Shader.Find("Hopoo Games/Deferred/Standard"));debrisMaterial.color=new Color(.30f,.25f,.19f);}
 // Set up directly rather than through Particles: it does not loop or emit on its own, draws
 // meshes, collides and has no colour fade. It is stopped before configuration.
 var chipFx=new GameObject("Debris chunks").AddComponent<ParticleSystem>();chipFx.transform.SetParent(anchor.transform,false);chipFx.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
 var chips=chipFx.main;chips.loop=false;chips.playOnAwake=false;chips.maxParticles=60;chips.gravityModifier=2.2f;
 chips.simulationSpace=ParticleSystemSimulationSpace.World;chips.startRotation3D=true;chips.startColor=Color.white;
 // With zero rate and no shape, chips come only from the explicit Emit calls below.
 var chipEmission=chipFx.emission;chipEmission.rateOverTime=new ParticleSystem.MinMaxCurve(0f);
 var chipShape=chipFx.shape;chipShape.enabled=false;
 // Size holds near full until 60% of life, then shrinks to nothing.
 var chipGrowth=chipFx.sizeOverLifetime;chipGrowth.enabled=true;chipGrowth.size=new ParticleSystem.MinMaxCurve(1,new AnimationCurve(new Keyframe(0,1),new Keyframe(.6f,.9f),new Keyframe(1,0)));
 var chipTumble=chipFx.rotationOverLifetime;chipTumble.enabled=true;chipTumble.separateAxes=true;chipTumble.x=new ParticleSystem.MinMaxCurve(-6f,6f);chipTumble.y=new ParticleSystem.MinMaxCurve(-6f,6f);chipTumble.z=new ParticleSystem.MinMaxCurve(-6f,6f);
 // Collides only with the world layer. lifetimeLoss 0 means bounces do not shorten a chip's life.
 var chipBounce=chipFx.collision;chipBounce.enabled=true;chipBounce.type=ParticleSystemCollisionType.World;chipBounce.collidesWith=RoR2.LayerIndex.world.mask;
 chipBounce.bounce=new ParticleSystem.MinMaxCurve(.25f);chipBounce.dampen=new ParticleSystem.MinMaxCurve(.5f);chipBounce.lifetimeLoss=new ParticleSystem.MinMaxCurve(0f);
 var chipRenderer=chipFx.GetComponent<ParticleSystemRenderer>();chipRenderer.renderMode=ParticleSystemRenderMode.Mesh;
 // The cube exists only to lend its built-in mesh. Destroying the GameObject leaves that shared
 // mesh in use.
 var chipModel=GameObject.CreatePrimitive(PrimitiveType.Cube);chipModel.SetActive(false);chipRenderer.mesh=chipModel.GetComponent<MeshFilter>().sharedMesh;Object.Destroy(chipModel);
 chipRenderer.sharedMaterial=debrisMaterial;chipFx.Play();
 // Chip size is 2–6.5% of radius, so radius 10 gives 0.2 to 0.65, with the other two axes scaled
 // at random for uneven chunks.
 for(int i=0;i<44;i++){float angle=Random.value*Mathf.PI*2;Vector3 dir=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));float chip=radius*Random.Range(.02f,.065f);chipFx.Emit(new ParticleSystem.EmitParams{position=point+dir*radius*Random.Range(.2f,.5f)+Vector3.up*.3f,velocity=dir*radius*Random.Range(.5f,1.3f)+Vector3.up*radius*Random.Range(.6f,1.4f),startSize3D=new Vector3(chip,chip*Random.Range(.5f,1f),chip*Random.Range(.6f,1.2f)),startLifetime=Random.Range(.7f,1f),rotation3D=Random.insideUnitSphere*180f},1);}
}
public static void GroundScar(Vector3 center,Vector3 along,float length){
    /* charred scar along a slash path: gravel specks burst up along the path, then a dark streak fades out */
    var anchor=new GameObject("Gamabunta slash ground scar");
    // center is the midpoint; the scar spans length/2 each way along the path.
    anchor.transform.position=center;Object.Destroy(anchor,3.2f);
    along=along.normalized;
    var scatter=Particles(anchor.transform,new Color(.66f,.6f,.5f),.2f,1.1f,0,0);
    var main=scatter.main;main.maxParticles=120;
    main.startSize=new ParticleSystem.MinMaxCurve(length*.05f,length*.1f);
    for(int i=0;i<90;i++){
        float along01=Random.Range(-.5f,.5f);
        Vector3 point=center+along*along01*length;
        // The ray runs from 8 above down 20, so ground up to 12 below is found. On a miss the flat
        // point is kept.
        if(Physics.Raycast(point+Vector3.up*8f,Vector3.down,out var hit,20f,RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore))point=hit.point;
        scatter.Emit(new ParticleSystem.EmitParams{position=point+Vector3.up*.3f,velocity=Vector3.up*Random.Range(3f,9f)+Vector3.Cross(along,Vector3.up)*(Random.Range(-2f,2f)),startLifetime=Random.Range(.7f,1.2f)},1);}
    // Width is 3.5% of length; a length of 20 gives 0.7, tapering to 0.28.
    var streak=Strand(new Color(.1f,.07f,.04f,.85f),length*.035f,24);
    streak.transform.SetParent(anchor.transform,false);
    // A fresh untextured transparent material per scar replaces the shared Glow.
    streak.sharedMaterial=Transparent();
    for(int i=0;i<24;i++){
        // Runs from -0.5 to 0.5 across the 24 points.
        float at=i/23f-.5f;
        Vector3 point=center+along*at*length;
        if(Physics.Raycast(point+Vector3.up*8f,Vector3.down,out var hit,20f,RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore))point=hit.point;
        // sin(i*1.7) jitters each point up to 0.25 sideways so the streak zigzags.
        streak.SetPosition(i,point+Vector3.up*.08f+Vector3.Cross(along,Vector3.up)*Mathf.Sin(i*1.7f)*.25f);}
    // The fade lasts 3 s, just before the anchor's 3.2 s destruction.
    streak.gameObject.AddComponent<LineFade>().Duration=3f;
}
/// <summary>
/// Centre sits 0.2*radius above position; 24 particles are emitted once and removed at 1.4 s.
/// </summary>
public static void Smoke(Vector3 position,float radius){var cloud=new GameObject("Summoning smoke cloud"){transform={position=position+Vector3.up*radius*.2f}};var p=Particles(cloud.transform,new Color(.75f,.8f,.84f),radius*.45f,1f,0,radius*.22f);var main=p.main;main.startSize=new ParticleSystem.MinMaxCurve(radius*.15f,radius*.32f);p.Emit(24);Object.Destroy(cloud,1.4f);}
public static void Song(Vector3 position,float radius){
    /* three glowing bands, one per axis */
    for(int axis=0;axis<3;axis++){
        // Each band is an unparented strand with its own 1.7 s lifetime. SongWave receives the
        // centre, radius and axis index 0, 1 or 2.
        var line=Strand(new Color(.65f,.35f,1,.75f),.14f,97);
        var song=line.gameObject.AddComponent<SongWave>();song.line=line;song.center=position;song.radius=radius;song.axis=axis;
        Object.Destroy(line.gameObject,1.7f);}
}}}
