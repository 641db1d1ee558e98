/*
 * Replaces the four garland renderers' meshes and materials with a generated evergreen bough, and
 * can put the originals back. Geometry is built once per source mesh from the native bulb mesh. It
 * is cached statically with five shared materials and reused by every instance. The constructor
 * validates the targets and builds or fetches geometry. Bind swaps in either the whole mesh, with
 * bulbs merged by colour, or the split mesh, with one submesh per bulb. Animate writes emission
 * through property blocks, and Unbind restores the saved mesh, materials and submesh-0 block.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace FeylightBloom
{
    internal sealed class ChristmasVisual
    {
        /// <summary>
        /// Glass is the first glass submesh index, the split mesh has Split+1 submeshes, and Count
        /// is the number of bulbs the native mesh must supply.
        /// </summary>
        private const int Glass = 5, Split = 16, Count = 12;
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Bulb i takes Palette[i % 4], and the whole mesh merges bulbs by that same index into its
        /// four glass submeshes.
        /// </summary>
        private static readonly Color[] Palette = { new Color(1, .10f, .055f), new Color(1,.64f,.2f), new Color(.16f,.94f,.23f), new Color(.17f,.65f,1) };
        internal static readonly Color Warm = new Color(1,.77f,.46f);
        /// <summary>
        /// Keyed by the garland's original mesh, so renderers sharing a mesh share one Geometry
        /// until DisposeAll.
        /// </summary>
        private static readonly Dictionary<Mesh,Geometry> Cache = new Dictionary<Mesh,Geometry>();
        private static Material[] shared;
        private readonly Renderer[] renderers;
        /// <summary>
        /// Whole has 9 submeshes (cord, fir, frost, berries, caps and four colour groups of glass)
        /// and Individual has 17, each with a material array of matching length.
        /// </summary>
        private sealed class Geometry { public Mesh Whole,Individual; public Material[] WholeMaterials,IndividualMaterials; public float[] Along; }
        private sealed class Builder
        {
            public readonly List<Vector3> P,N; public readonly List<Vector4> T; public readonly List<Vector2> UV;
            /// <summary>
            /// Submesh index lists: 0 cord, 1 fir, 2 frosted needle tips, 3 berries, 4 bulb caps,
            /// and 5 to 16 one per bulb.
            /// </summary>
            public readonly List<int>[] Groups = new List<int>[Split+1];
            /// <summary>
            /// Starts from copies of the native vertex streams, so native indices copied into group
            /// 0 stay valid.
            /// </summary>
            public Builder(TurnipVisual.Data native){P=new List<Vector3>(native.p);N=new List<Vector3>(native.n);T=new List<Vector4>(native.t);UV=new List<Vector2>(native.uv);for(int i=0;i<Groups.Length;i++)Groups[i]=new List<int>();}
            /// <summary>
            /// Each triangle gets three fresh vertices with its own flat normal. Degenerate
            /// triangles, whose normal normalizes to zero, are dropped, and both adds a reversed
            /// copy so the face shows from either side.
            /// </summary>
            public void Face(int group,Vector3 a,Vector3 b,Vector3 c,bool both=false){Vector3 n=Vector3.Cross(b-a,c-a).normalized; if(n.sqrMagnitude<.001f)return; int s=P.Count;P.Add(a);P.Add(b);P.Add(c);for(int j=0;j<3;j++){N.Add(n);T.Add(new Vector4(1,0,0,1));UV.Add(Vector2.zero);Groups[group].Add(s+j);} if(both) Face(group,c,b,a);}
            public void Jewel(int group,Vector3 center,float radius,float top,float shoulder,float bottom,float shoulderRadius,int sides)
            {
                // Builds a sides-gon gem: a fan from the apex down to a ring of radius at top, a
                // band to a ring scaled by shoulderRadius at shoulder, and a fan to a point at
                // bottom. For bulb glass, .030 × 1.6 gives a widest ring of .048.
                for(int i=0;i<sides;i++){float t0=i*2*Mathf.PI/sides,t1=(i+1)*2*Mathf.PI/sides;Vector3 r0=new Vector3(Mathf.Cos(t0),0,Mathf.Sin(t0))*radius,r1=new Vector3(Mathf.Cos(t1),0,Mathf.Sin(t1))*radius;Vector3 a=center+r0+Vector3.up*top,b=center+r1+Vector3.up*top,c=center+r0*shoulderRadius+Vector3.up*shoulder,d=center+r1*shoulderRadius+Vector3.up*shoulder;Face(group,center+Vector3.up*top,b,a);Face(group,a,b,d);Face(group,a,d,c);Face(group,c,d,center+Vector3.up*bottom);}
            }
            /// <summary>
            /// Bounds are computed once after all submeshes are set. UploadMeshData(true) leaves
            /// the mesh unreadable afterwards, and on failure the half-built mesh is destroyed
            /// before rethrowing.
            /// </summary>
            public Mesh Make(string name,List<int>[] groups){Mesh m=new Mesh();m.name=name;m.hideFlags=HideFlags.DontSave;try{m.SetVertices(P);m.SetNormals(N);m.SetTangents(T);m.SetUVs(0,UV);m.subMeshCount=groups.Length;for(int i=0;i<groups.Length;i++)m.SetTriangles(groups[i],i,false);m.RecalculateBounds();m.UploadMeshData(true);return m;}catch{UnityEngine.Object.Destroy(m);throw;}}
        }
        private static Material MakeMaterial(Shader shader,string name,Color tint,float shine,bool glow=false)
        {var m=new Material(shader);m.name="FeylightBloom_"+name;m.color=tint;m.hideFlags=HideFlags.DontSave;m.SetFloat("_Glossiness",shine);if(glow){m.EnableKeyword("_EMISSION");m.SetColor(Emission,Color.white);}return m;}
        private static bool PrepareMaterials()
        {
            if(shared!=null)return true;
            var prefab=ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab("piece_jackoturnip");
            var glass=prefab==null?null:prefab.transform.Find("New");var donor=glass==null?null:glass.GetComponent<MeshRenderer>()?.sharedMaterial;
            // Uses the jack-o-turnip glass shader when it is Standard, otherwise looks Standard up
            // by name.
            Shader standard=donor!=null&&donor.shader.name=="Standard"?donor.shader:Shader.Find("Standard");
            if(standard==null){Debug.LogWarning("Feylight Bloom: Christmas material shader unavailable.");return false;}
            shared=new[]{MakeMaterial(standard,"Fir",new Color(.105f,.35f,.17f),.13f),MakeMaterial(standard,"Frost",new Color(.73f,.82f,.81f),.03f),MakeMaterial(standard,"Elderberries",new Color(.14f,.055f,.15f),.54f),MakeMaterial(standard,"Bronze",new Color(.36f,.20f,.09f),.42f),MakeMaterial(standard,"YuleGlass",new Color(.22f,.19f,.16f),.65f,true)};
            shared[3].SetFloat("_Metallic",.4f);return true;
        }
        /// <summary>
        /// The cord's parabolic sag: y is -.686 at x=0 and -.006 at x=±2.
        /// </summary>
        private static Vector3 CordAt(float x){float u=x/2;return new Vector3(x,-.686f+.68f*u*u,0);}
        private static Geometry Build(Mesh source,Material cord)
        {
            // An unrecognised mesh throws here, and the constructor turns that into a warning.
            var bulb=BulbMesh.Get(source)??throw new InvalidOperationException("Unsupported garland mesh");var native=TurnipVisual.Read(bulb.Mesh);
            var b=new Builder(native);var sub=bulb.Mesh.GetSubMesh(0);for(int i=sub.indexStart;i<sub.indexStart+sub.indexCount;i++)b.Groups[0].Add(native.ix[i]);
            // Each bulb centre is the mean of its 14 unique vertices. Any other count, or centres
            // not increasing along x by at least .01, aborts the build.
            var center=new Vector3[Count];for(int k=0;k<Count;k++){sub=bulb.Mesh.GetSubMesh(k+1);var unique=new HashSet<int>();for(int i=sub.indexStart;i<sub.indexStart+sub.indexCount;i++)if(unique.Add(native.ix[i]))center[k]+=native.p[native.ix[i]];if(unique.Count!=14)throw new InvalidOperationException("Unsupported bulb positions");center[k]/=unique.Count;if(k>0&&center[k].x-center[k-1].x<.01f)throw new InvalidOperationException("Unsupported cord direction");
                b.Jewel(4,center[k]+Vector3.up*.063f,.035f,.030f,.004f,-.022f,1.2f,6); b.Jewel(Glass+k,center[k],.030f,.047f,-.016f,-.111f,1.6f,6);
            }
            // The fixed seed makes every build identical, but draws are consumed in loop order, so
            // reordering any step reshuffles the whole layout.
            var rng=new System.Random(1745);const int Cols=51,Rows=3,Tufts=8;
            for(int c=0;c<Cols;c++)
            {float x=Mathf.Lerp(-1.93f,1.93f,(c+.5f)/Cols),width=Mathf.Lerp(.43f,1,Mathf.Clamp01((1.98f-Mathf.Abs(x))*4.5f));Vector3 trunk=CordAt(x);
             // Three twigs per column are rotated round the cord by ph in the y-z plane. When
             // (c+r)%4 is 0 the twig leans toward -x, otherwise toward +x.
             for(int r=0;r<Rows;r++){float ph=c*.86f+r*2.09f;Vector3 outward=new Vector3(0,Mathf.Cos(ph),Mathf.Sin(ph)),across=new Vector3(0,-outward.z,outward.y);int lean=(c+r)%4==0?-1:1;Vector3 along=new Vector3(lean*(.10f+.10f*(float)rng.NextDouble())*width,0,0);along.y=.34f*x*along.x;along+=outward*(.12f+.088f*(float)rng.NextDouble())*width;Vector3 tuftBase=trunk+outward*.027f*width,tip=tuftBase+along;Vector3 along2=along.normalized,across2=Vector3.Cross(across,along2).normalized;
              b.Face(1,tuftBase-across*.0042f,tuftBase+across*.0042f,tip,true);b.Face(1,tuftBase-across2*.0042f,tuftBase+across2*.0042f,tip,true);
              // Eight needle pairs sit at .13 to .844 along the twig, with the +1 side .034
              // further out. Needle length falls from about .128 to .081 with height, jittered by
              // ×.76 to ×1.24. Tips frost only on twigs facing up or sideways where (c+2t+r)%7 <
              // 3.
              for(int t=0;t<Tufts;t++){float height=.13f+t*.102f;for(int side=-1;side<=1;side+=2){Vector3 node=tuftBase+along*(height+(side==1?.034f:0)),baseDir=(across*side+across2*(((float)rng.NextDouble()-.5f)*.56f)).normalized,grow=(along2*(.45f+height*.52f)+baseDir).normalized;float length=Mathf.Lerp(.136f,.071f,height)*width*(.76f+.48f*(float)rng.NextDouble());Vector3 tipNeedle=node+grow*length,axisEnd=node+grow*(length*.25f),sideOff=Vector3.Cross(grow,across2).normalized*(.0058f*width),over=axisEnd+across2*.0025f*width;bool frost=outward.y>-.15f&&(c+2*t+r)%7<3;
                 b.Face(1,node,axisEnd+sideOff,over,true);b.Face(frost?2:1,axisEnd+sideOff,tipNeedle,over,true);b.Face(frost?2:1,over,tipNeedle,axisEnd-sideOff,true);}}}
                // Columns 8, 22, 35 and 45 carry five berries in two rows. Column 22's cluster
                // hangs toward +z and the others toward -z.
                if(c==8||c==22||c==35||c==45)for(int m=0;m<5;m++){float drop=(c==22?1:-1)*(.15f+m%2*.014f);b.Jewel(3,trunk+new Vector3((m%3-1)*.038f,.053f+m/3*.038f,drop),.021f,.021f,0,-.023f,1.2f,5);}
            }
            // Groups 0 to 4 are kept, and bulb i is merged into submesh 5+i%4. Both meshes share
            // the builder's vertices and differ only in grouping.
            var wholeGroups=new List<int>[Glass+4];for(int i=0;i<wholeGroups.Length;i++)wholeGroups[i]=i<Glass?b.Groups[i]:new List<int>();for(int i=0;i<Count;i++)wholeGroups[Glass+i%4].AddRange(b.Groups[Glass+i]);
            var g=new Geometry{Along=bulb.Along,WholeMaterials=Materials(cord,wholeGroups.Length),IndividualMaterials=Materials(cord,b.Groups.Length)};
            // If the split mesh fails, the whole mesh is destroyed so no mesh from a failed build
            // remains.
            try{g.Whole=b.Make("FeylightBloom_Yule_Whole",wholeGroups);g.Individual=b.Make("FeylightBloom_Yule_Split",b.Groups);return g;}catch{if(g.Whole!=null)UnityEngine.Object.Destroy(g.Whole);throw;}
        }
        /// <summary>
        /// Slot 0 keeps the garland's cord material. Capping i-1 at 4 sends slot 3 to Elderberries
        /// and every slot from 5 up to YuleGlass.
        /// </summary>
        private static Material[] Materials(Material cord,int size){var m=new Material[size];m[0]=cord;for(int i=1;i<size;i++)m[i]=shared[Math.Min(i-1,Palette.Length)];return m;}
        private readonly MeshFilter[] filters=new MeshFilter[4];private readonly Mesh[] originalMeshes=new Mesh[4];private readonly Material[][] originalMaterials=new Material[4][];
        private readonly Geometry[] geometries=new Geometry[4];private readonly MaterialPropertyBlock[] originalSlots=new MaterialPropertyBlock[4],glowBlocks=new MaterialPropertyBlock[Count];
        internal ChristmasVisual(Renderer[] targets)
        {
            // If the shader is missing or any check below fails, Supported stays false and Bind
            // does nothing.
            renderers=targets;if(!PrepareMaterials())return;
            // Each of the first four targets needs a MeshFilter, a mesh and exactly one material.
            // Its submesh-0 property block is saved now, before binding replaces anything.
            try{for(int i=0;i<4;i++){filters[i]=targets[i].GetComponent<MeshFilter>();if(filters[i]==null)return;originalMeshes[i]=filters[i].sharedMesh;originalMaterials[i]=targets[i].sharedMaterials;if(originalMeshes[i]==null||originalMaterials[i].Length!=1)return;if(!Cache.TryGetValue(originalMeshes[i],out geometries[i]))Cache[originalMeshes[i]]=geometries[i]=Build(originalMeshes[i],originalMaterials[i][0]);originalSlots[i]=new MaterialPropertyBlock();targets[i].GetPropertyBlock(originalSlots[i],0);}
                for(int i=0;i<Count;i++)glowBlocks[i]=new MaterialPropertyBlock();Supported=true;}
            catch(Exception e){Debug.LogWarning("Feylight Bloom: Christmas visual unavailable; using native bulbs: "+e.Message);}
        }
        public bool Active{get;private set;}public bool Supported{get;private set;}private bool individual;
        public void Bind(bool split)
        {
            // Rebinding in the same mode is skipped, and switching modes unbinds first, which
            // clears the old glow blocks.
            if(!Supported||(Active&&individual==split))return;Unbind();individual=split;
            for(int i=0;i<4;i++){filters[i].sharedMesh=split?geometries[i].Individual:geometries[i].Whole;renderers[i].sharedMaterials=split?geometries[i].IndividualMaterials:geometries[i].WholeMaterials;}
            Active=true;
        }
        public float Animate(float time,float phase,int mode,float glow)
        {
            if(!Active)return 1;float activity=0;int count=individual?Count:4;
            // Split mode samples at each bulb's Along from the first renderer's geometry, and
            // whole mode samples at 0. For example, glow 1 with amount .5 gives .475 of the
            // palette colour.
            for(int i=0;i<count;i++){float amount=BloomMath.Sample(mode,time,phase,individual?geometries[0].Along[i]:0);activity+=amount;var block=glowBlocks[i];block.SetColor(Emission,Palette[i%Palette.Length]*(.95f*glow*amount));}
            // Block i goes to submesh Glass+i, the glass of bulb i or colour group i. Hidden
            // renderers are skipped but still count toward the returned mean.
            for(int c=0;c<4;c++){var r=renderers[c];if(r==null||!r.enabled||!r.gameObject.activeInHierarchy)continue;for(int i=0;i<count;i++)r.SetPropertyBlock(glowBlocks[i],Glass+i);}
            return activity/count;
        }
        public void Unbind()
        {
            if(!Active)return;
            for(int c=0;c<4;c++)
            {
                if(renderers[c]==null||filters[c]==null)continue;
                // Clears submeshes 1 to 16 in split mode or 1 to 8 in whole mode, then restores
                // the originals. An empty saved block is replaced by null.
                for(int i=1;i<(individual?Split+1:Glass+4);i++)renderers[c].SetPropertyBlock(null,i);
                filters[c].sharedMesh=originalMeshes[c];renderers[c].sharedMaterials=originalMaterials[c];renderers[c].SetPropertyBlock(originalSlots[c].isEmpty?null:originalSlots[c],0);
            }
            Active=false;
        }
        public static void DisposeAll()
        {
            // The next constructor rebuilds these. Unbind restores originals without needing them.
            foreach(var g in Cache.Values){UnityEngine.Object.Destroy(g.Whole);UnityEngine.Object.Destroy(g.Individual);}Cache.Clear();
            if(shared!=null)foreach(var m in shared)UnityEngine.Object.Destroy(m);shared=null;
        }
    }
}
