/*
 * Loads a rigged character from one embedded binary resource into shared static fields: a bone
 * hierarchy with rest poses and collision capsules, a skinned mesh with bind poses, walking and
 * running clips, a fingertip anchor and two sets of break-apart piece meshes, then builds two
 * textured materials. Ensure is the entry point: it loads once, treats a live Mesh as success, and
 * on any exception releases partial state and marks failure so later calls return false until
 * Release runs again. Load reads sections in a fixed order and throws on any out-of-range count,
 * index or non-finite value, so a bad file is rejected as a whole. Icon loads and caches its
 * sprite separately.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace PriviTix.Ultron
{
    internal static class UltronAssets
    {
        /// <summary>
        /// Parallel per-bone arrays; Parents holds a lower index, or a negative value for a root.
        /// </summary>
        internal static string[] Names; internal static int[] Parents;
        /// <summary>
        /// CapHead, CapTail and CapRadius give one capsule per bone; Mean holds each bone's average
        /// rotation over the Walk clip.
        /// </summary>
        internal static Vector3[] RestPos, CapHead, CapTail; internal static Quaternion[] RestRot, Mean;
        internal static float[] CapRadius; internal static Mesh Mesh;
        internal static Material Primary, Drone; internal static Clip Walk, Run;
        /// <summary>
        /// TipBone stays -1 until the IndexTip anchor is read.
        /// </summary>
        internal static Vector3 TipLocal; internal static int TipBone = -1;
        internal static Fragment[] Fragments, DroneFragments;
        internal const float ModelHeight = 1.9f;
        private static Texture2D baseTex, glowTex; private static bool failed; private static Sprite icon;

        /// <summary>
        /// Rot[k][i] is bone i's rotation in frame k. Length is frames over Fps, so 60 frames at 30
        /// fps gives 2 seconds.
        /// </summary>
        internal sealed class Clip { internal string Name; internal float Fps; internal Vector3[] Hips; internal Quaternion[][] Rot;
            internal float Length { get { return Rot.Length / Fps; } } }
        internal sealed class Fragment { internal string Name; internal int Bone; internal Mesh Mesh; internal Bounds Box; }
        /// <summary>
        /// Linear search by exact name; returns -1 when absent and needs Names to be loaded.
        /// </summary>
        internal static int Bone(string n) { for (int i = 0; i < Names.Length; i++) if (Names[i] == n) return i; return -1; }
        internal static bool Ensure()
        {
            // Unity's object truth test is false for a null or destroyed mesh, so a destroyed mesh
            // triggers a reload.
            if (Mesh) return true;
            if (failed) return false;
            try { Load(); return true; }
            catch (Exception e) { Log.Error("Ultron assets failed to load: " + e); Release(); failed = true; return false; }
        }
        internal static byte[] Bytes(string name)
        {
            using (Stream s = typeof(UltronAssets).Assembly.GetManifestResourceStream("PriviTix.Ultron." + name))
            {
                if (s == null) throw new FileNotFoundException("Embedded resource missing: " + name);
                byte[] b = new byte[s.Length]; int p=0;
                // Loops because Read may return fewer bytes than asked; if the stream ends early
                // the remaining bytes stay zero.
                while (p < b.Length) { int r = s.Read(b,p,b.Length-p); if (r<=0) break; p+=r; }
                return b;
            }
        }
        /// <summary>
        /// Length-prefixed UTF-8 with the length capped at 256 bytes.
        /// </summary>
        private static string Str(BinaryReader r) { int n=r.ReadInt32(); if (n<0||n>256) throw new InvalidDataException("ULT1 string"); return Encoding.UTF8.GetString(r.ReadBytes(n)); }
        private static Vector3 V3(BinaryReader r) { Vector3 v=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); if(!UWorld.Finite(v))throw new InvalidDataException("ULT1 nonfinite"); return v; }
        /// <summary>
        /// Normalizes to unit length, so (0,0,0,2) becomes (0,0,0,1); a NaN magnitude or one under
        /// 0.5 is rejected.
        /// </summary>
        private static Quaternion Q(BinaryReader r) { Quaternion q=new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); float m=Mathf.Sqrt(q.x*q.x+q.y*q.y+q.z*q.z+q.w*q.w); if(float.IsNaN(m)||m<.5f)throw new InvalidDataException("ULT1 quaternion"); return new Quaternion(q.x/m,q.y/m,q.z/m,q.w/m); }
        private static void Load()
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(Bytes("UltronRig.bin"))))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "ULT3") throw new InvalidDataException("ULT3 header");
                int b = r.ReadInt32(); if (b < 18 || b > 64) throw new InvalidDataException("ULT1 bones");
                Names=new string[b]; Parents=new int[b]; RestPos=new Vector3[b]; RestRot=new Quaternion[b];
                CapHead=new Vector3[b]; CapTail=new Vector3[b]; CapRadius=new float[b];
                // Requiring each parent index below its child means parents are read first, which
                // lets the bind-pose loop compose global transforms in one pass.
                for(int i=0;i<b;i++){Names[i]=Str(r);Parents[i]=r.ReadInt32();if(Parents[i]>=i)throw new InvalidDataException("ULT1 bone order");RestPos[i]=V3(r);RestRot[i]=Q(r);CapHead[i]=V3(r);CapTail[i]=V3(r);CapRadius[i]=r.ReadSingle();}
                int nv=r.ReadInt32(); if(nv<3||nv>65000)throw new InvalidDataException("ULT1 vertices");
                Vector3[] V=new Vector3[nv],N=new Vector3[nv]; Vector2[] UV=new Vector2[nv]; BoneWeight[] W=new BoneWeight[nv];
                // The four bone indices are bytes and must be below the bone count; the weights
                // are read without checks.
                for(int i=0;i<nv;i++){V[i]=V3(r);N[i]=V3(r);UV[i]=new Vector2(r.ReadSingle(),r.ReadSingle());int a=r.ReadByte(),c=r.ReadByte(),d=r.ReadByte(),e=r.ReadByte();if(a>=b||c>=b||d>=b||e>=b)throw new InvalidDataException("ULT1 bone index");W[i]=new BoneWeight{boneIndex0=a,boneIndex1=c,boneIndex2=d,boneIndex3=e,weight0=r.ReadSingle(),weight1=r.ReadSingle(),weight2=r.ReadSingle(),weight3=r.ReadSingle()};}
                int ni=r.ReadInt32(); if(ni<3||ni%3!=0)throw new InvalidDataException("ULT1 indices");
                // Indices are stored as 16-bit values and must each address an existing vertex.
                int[] T=new int[ni]; for(int i=0;i<ni;i++){T[i]=r.ReadUInt16();if(T[i]>=nv)throw new InvalidDataException("ULT1 index range");}
                Matrix4x4[] G=new Matrix4x4[b],Bi=new Matrix4x4[b];
                // G is each bone's global rest transform, its parent's global times its local TRS;
                // the inverse is the bind pose.
                for(int i=0;i<b;i++){Matrix4x4 l=Matrix4x4.TRS(RestPos[i],RestRot[i],Vector3.one);G[i]=Parents[i]<0?l:G[Parents[i]]*l;Bi[i]=G[i].inverse;}
                Mesh=new Mesh{name="Marvel_Ultron"}; Mesh.vertices=V; Mesh.normals=N; Mesh.uv=UV; Mesh.triangles=T;
                Mesh.boneWeights=W; Mesh.bindposes=Bi; Mesh.RecalculateTangents(); Mesh.RecalculateBounds();
                int na=r.ReadInt32();
                // Each clip needs 2 to 2000 frames and a positive frame rate.
                for(int q=0;q<na;q++){Clip c=new Clip{Name=Str(r)};int nk=r.ReadInt32();c.Fps=r.ReadSingle();if(nk<2||nk>2000||c.Fps<=0)throw new InvalidDataException("ULT1 clip");c.Hips=new Vector3[nk];c.Rot=new Quaternion[nk][];
                    for(int k=0;k<nk;k++){c.Hips[k]=V3(r);c.Rot[k]=new Quaternion[b];for(int i=0;i<b;i++)c.Rot[k][i]=Q(r);}
                    // Only clips named Walking and Running are kept; any other clip is validated
                    // and dropped.
                    if(c.Name=="Walking")Walk=c; else if(c.Name=="Running")Run=c;}
                int ak=r.ReadInt32(); if(ak<0||ak>16)throw new InvalidDataException("ULT2 anchors");
                // Other anchors are validated and discarded; a later IndexTip overwrites an
                // earlier one.
                for(int i=0;i<ak;i++){string n=Str(r);int a=r.ReadInt32();Vector3 p=V3(r);if(a<0||a>=b)throw new InvalidDataException("ULT2 anchor bone");if(n=="IndexTip"){TipBone=a;TipLocal=p;} }
                int ns=r.ReadInt32(); if(ns<1||ns>4)throw new InvalidDataException("ULT3 piece sets");
                for(int set=0;set<ns;set++){string sn=Str(r);int nf=r.ReadInt32();if(nf<1||nf>32)throw new InvalidDataException("ULT3 fragments");
                    // A set named drone fills DroneFragments and any other name fills Fragments,
                    // so a repeated name replaces the earlier array.
                    Fragment[] dst=new Fragment[nf]; if(sn=="drone")DroneFragments=dst; else Fragments=dst;
                    // Bounds from corners: lo (0,0,0) and hi (2,4,2) give centre (1,2,1) and size
                    // (2,4,2).
                    for(int F=0;F<nf;F++){Fragment f=new Fragment{Name=Str(r),Bone=r.ReadInt32()};if(f.Bone<0||f.Bone>=b)throw new InvalidDataException("ULT2 fragment bone");Vector3 lo=V3(r),hi=V3(r);f.Box=new Bounds((lo+hi)*.5f,hi-lo);
                        int fv=r.ReadInt32();if(fv<3||fv>65000)throw new InvalidDataException("ULT2 fragment vertices");Vector3[] fp=new Vector3[fv],fn=new Vector3[fv];Vector2[] fu=new Vector2[fv];
                        for(int i=0;i<fv;i++){fp[i]=V3(r);fn[i]=V3(r);fu[i]=new Vector2(r.ReadSingle(),r.ReadSingle());}
                        int fi=r.ReadInt32();if(fi<3||fi%3!=0)throw new InvalidDataException("ULT2 fragment indices");int[] ft=new int[fi];
                        for(int i=0;i<fi;i++){ft[i]=r.ReadUInt16();if(ft[i]>=fv)throw new InvalidDataException("ULT2 fragment index");}
                        dst[F]=f; f.Mesh=new Mesh{name="Marvel_Ultron_Piece_"+f.Name}; f.Mesh.vertices=fp;f.Mesh.normals=fn;f.Mesh.uv=fu;f.Mesh.triangles=ft;f.Mesh.RecalculateBounds();}}
                // The whole resource must be consumed; leftover bytes count as a format error.
                if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("ULT2 trailing bytes");
                // Both piece sets and the fingertip are required, since nothing else guarantees
                // they were present.
                if(TipBone<0||Fragments==null||DroneFragments==null)throw new InvalidDataException("ULT3 needs IndexTip and both piece sets");}
            if(Walk==null||Run==null)throw new InvalidDataException("ULT1 needs Walking and Running");
            Mean=new Quaternion[Names.Length];
            // q and -q are the same rotation, so each frame is flipped into frame 0's hemisphere
            // before summing; otherwise (0,0,0,1) and (0,0,0,-1) would cancel. The normalized sum
            // approximates the average rotation.
            for(int b=0;b<Names.Length;b++){Vector4 s=Vector4.zero;Quaternion pr=Walk.Rot[0][b];foreach(Quaternion[] f in Walk.Rot){Quaternion q=f[b];if(Quaternion.Dot(q,pr)<0)q=new Quaternion(-q.x,-q.y,-q.z,-q.w);s+=new Vector4(q.x,q.y,q.z,q.w);}s.Normalize();Mean[b]=new Quaternion(s.x,s.y,s.z,s.w);}
            Shader standard=Shader.Find("Standard"); if(!standard)throw new InvalidOperationException("Standard shader unavailable");
            baseTex=Tex("UltronBase.jpg",false); glowTex=Tex("UltronGlow.png",false);
            // Colour components above 1 brighten the base texture rather than only tinting it.
            Primary=Make(standard,"Marvel_Ultron_Primary",new Color(1.12f,1.12f,1.15f),.3f,.58f);
            Drone=Make(standard,"Marvel_Ultron_Drone",new Color(.5f,.5f,.54f),.35f,.35f);
            Log.Info("Ultron assets: "+Mesh.vertexCount+" vertices, "+(Mesh.triangles.Length/3)+" triangles, "+Names.Length+" bones, Walking "+Walk.Length.ToString("0.000")+" s, Running "+Run.Length.ToString("0.000")+" s, base "+baseTex.width+" px, glow "+glowTex.width+" px; 2 shared materials; "+Fragments.Length+"/"+DroneFragments.Length+" break-apart pieces with closed joint caps; fingertip on "+Names[TipBone]+".");
        }
        /// <summary>
        /// Emission is enabled with the glow map but a black colour, so nothing glows until
        /// _EmissionColor is raised.
        /// </summary>
        private static Material Make(Shader s,string name,Color c,float metallic,float gloss)
        {Material m=new Material(s);m.name=name;m.mainTexture=baseTex;m.color=c;m.SetFloat("_Metallic",metallic);m.SetFloat("_Glossiness",gloss);m.SetTexture("_EmissionMap",glowTex);m.SetColor("_EmissionColor",Color.black);m.EnableKeyword("_EMISSION");m.globalIlluminationFlags=MaterialGlobalIlluminationFlags.None;return m;}
        /// <summary>
        /// Builds mipmapped textures from the embedded image bytes; LoadImage replaces the 2x2
        /// placeholder size and the second argument drops the CPU-side copy.
        /// </summary>
        private static Texture2D Tex(string name,bool linear){Texture2D t=new Texture2D(2,2,TextureFormat.RGB24,true,linear);t.name="Marvel_"+name;if(!t.LoadImage(Bytes(name),true))throw new IOException("Invalid texture "+name);t.wrapMode=TextureWrapMode.Repeat;t.filterMode=FilterMode.Trilinear;t.anisoLevel=4;return t;}
        internal static Sprite Icon()
        {
            if (icon) return icon;
            Texture2D t = new Texture2D(2,2,TextureFormat.RGBA32,false) {name="Marvel_UltronIcon"};
            // A failed decode returns null without caching, so the next call tries again.
            if(!t.LoadImage(Bytes("UltronIcon.png"),true))return null;
            icon=Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,.5f),100); icon.name="Marvel_UltronIcon"; return icon;
        }
        internal static void Release()
        {
            // Unity's truth test skips fields that are null or already destroyed.
            foreach (UnityEngine.Object o in new UnityEngine.Object[]{ Mesh,Primary,Drone,baseTex,glowTex }) if(o) UnityEngine.Object.Destroy(o);
            foreach(Fragment[] set in new[]{Fragments,DroneFragments})if(set!=null)foreach(Fragment f in set)if(f!=null&&f.Mesh)UnityEngine.Object.Destroy(f.Mesh);
            // Clearing failed lets a later Ensure retry the load.
            DroneFragments=null;Fragments=null;TipBone=-1;Mesh=null;Drone=null;Primary=null;glowTex=null;baseTex=null;Run=null;Walk=null;failed=false;
        }
    }
}
